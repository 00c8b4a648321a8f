using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Kernel;
using GalneVio.Core.Nesting.Model;

namespace GalneVio.Core.Nesting.Engine
{
    /// <summary>
    /// One orientation of a part: a (typeIndex, rotationDeg, flipped) triple
    /// plus the resulting Clipper geometry. Two variants with the same Type
    /// are rotations/mirrors of each other and are interchangeable for
    /// repetition purposes.
    /// </summary>
    public class PartVariant
    {
        public int TypeIndex { get; }
        public double RotationDeg { get; }
        public bool Flipped { get; }
        public double CanonicalRotationDeg { get; }

        /// <summary>Outline polygon at this orientation. NOT inflated for spacing.</summary>
        public Path64 RawPath { get; }

        /// <summary>Outline polygon at this orientation, inflated by spacing/2.</summary>
        public Path64 InflatedPath { get; }

        /// <summary>Bounding rectangle of the raw path (no spacing inflation).</summary>
        public Rect64 RawBounds { get; }

        /// <summary>Net face area in document units squared, hole-subtracted (NOT inflated).</summary>
        public double NetAreaDoc { get; }

        public PartVariant(
            int typeIndex,
            double rotationDeg,
            bool flipped,
            Path64 rawPath,
            Path64 inflatedPath,
            double netAreaDoc,
            double canonicalRotationDeg)
        {
            TypeIndex = typeIndex;
            RotationDeg = rotationDeg;
            Flipped = flipped;
            RawPath = rawPath;
            InflatedPath = inflatedPath;
            NetAreaDoc = netAreaDoc;
            CanonicalRotationDeg = canonicalRotationDeg;
            // Bounds come from the raw path, so spacing inflation never enlarges them.
            RawBounds = Clipper.GetBounds(new Paths64 { rawPath });
        }
    }

    /// <summary>
    /// Per-run cache of part orientations. Builds the raw and inflated
    /// Path64 at any (part, rotationDeg, flipped) request on first access and
    /// reuses it on subsequent calls.
    /// </summary>
    public class PartVariantCache
    {
        private readonly INestKernel _kernel;
        private readonly NestOptions _options;

        // Stable per-NestPart type indices for this run.
        private readonly Dictionary<NestPart, int> _typeIndices = new Dictionary<NestPart, int>();

        // Per-(typeIndex, rotation, flipped) cached variant.
        private readonly Dictionary<(int TypeIndex, double RotationDeg, bool Flipped), PartVariant> _variants
            = new Dictionary<(int, double, bool), PartVariant>();

        // Base shape per type: simplified outline aligned to its minimum-area
        // rectangle, before any per-variant rotation. Kept so variants can be
        // stamped out without resimplifying or re-offsetting per rotation.
        private readonly Dictionary<int, (Path64 BaseOutline, Path64 InflatedBase, double NetAreaDoc, double CanonicalRotationDeg)> _baseShapes
            = new Dictionary<int, (Path64, Path64, double, double)>();

        public PartVariantCache(INestKernel kernel, NestOptions options)
        {
            _kernel = kernel;
            _options = options;
        }

        /// <summary>
        /// Get the type index for a part. Stable for the lifetime of this
        /// cache; indices are assigned in order of first request.
        /// </summary>
        public int TypeIndexOf(NestPart part)
        {
            // Indices count up from 0 in first-request order. The same parts requested in another
            // order get different indices.
            if (!_typeIndices.TryGetValue(part, out int idx))
            {
                idx = _typeIndices.Count;
                _typeIndices[part] = idx;
            }
            return idx;
        }

        /// <summary>
        /// Returns (and lazily builds) the cached variant at (part,
        /// rotationDeg, flipped).
        /// </summary>
        public PartVariant Get(NestPart part, double rotationDeg, bool flipped)
        {
            int type = TypeIndexOf(part);
            // Rotation is part of an exact-equality key, so 90 and 90.0000001 build two separate
            // variants.
            var key = (type, rotationDeg, flipped);
            if (_variants.TryGetValue(key, out var cached))
                return cached;

            // Build (or fetch the cached base shape).
            var (baseOutline, inflatedBase, netAreaDoc, canonicalRotationDeg) = GetBaseShape(part, type);

            Path64 outline = baseOutline;
            Path64 inflated = inflatedBase;

            // Mirroring comes before rotating. Rotating first and then mirroring would turn the
            // part by the opposite angle.
            if (flipped)
            {
                outline = ClipperConvert.MirrorX(outline);
                inflated = ClipperConvert.MirrorX(inflated);
            }

            // The inflated path is transformed rather than offset again. Offsetting commutes with
            // rotation and mirroring, so the result matches offsetting the transformed outline.
            double radians = RhinoMath.ToRadians(rotationDeg);
            outline = ClipperConvert.EnsurePositive(
                ClipperConvert.Rotate(outline, radians));
            inflated = ClipperConvert.EnsurePositive(
                ClipperConvert.Rotate(inflated, radians));

            var variant = new PartVariant(
                type,
                rotationDeg,
                flipped,
                outline,
                inflated,
                netAreaDoc,
                canonicalRotationDeg);

            _variants[key] = variant;
            return variant;
        }

        // ──────────────────────────────────────────────────────────────────
        // Private helpers
        // ──────────────────────────────────────────────────────────────────

        /// <summary>
        /// Bakes the canonical (min-area-rectangle aligned, then inflated) base shape for
        /// a part TYPE. Subsequent calls return the cached result.
        /// </summary>
        private (Path64 BaseOutline, Path64 InflatedBase, double NetAreaDoc, double CanonicalRotationDeg)
            GetBaseShape(NestPart part, int type)
        {
            if (_baseShapes.TryGetValue(type, out var cached))
                return cached;

            // Fewer than three points cannot enclose an area, so such parts are rejected before
            // anything is cached.
            if (part.Outline == null || part.Outline.Count < 3)
                throw new ArgumentException(
                    $"Part '{part.Id}' has no valid outline polygon.");

            // ① Outer outline → Path64 (decimal → integer).
            Path64 baseOutline = ClipperConvert.EnsurePositive(
                ClipperConvert.ToPath(part.Outline));

            // ② Simplify away features smaller than the polygon tolerance.
            long ptInt = ClipperConvert.ToInt(_options.PolygonTolerance);
            // A tolerance that rounds to zero integer units skips simplification. A result with
            // fewer than three points is discarded and the unsimplified outline is kept.
            if (ptInt > 0)
            {
                Paths64 simplified = Clipper.SimplifyPaths(
                    new Paths64 { baseOutline }, ptInt, true);
                if (simplified.Count > 0 && simplified[0].Count >= 3)
                    baseOutline = ClipperConvert.EnsurePositive(simplified[0]);
            }

            // ③ Align the outline to its minimum-area bounding rectangle.
            double canonicalRotation = ClipperConvert.MinAreaRectAngle(baseOutline);
            // The angle is in radians, as it is passed to Rotate and converted with ToDegrees.
            // Zero skips the extra rotation.
            if (canonicalRotation != 0.0)
                baseOutline = ClipperConvert.EnsurePositive(
                    ClipperConvert.Rotate(baseOutline, canonicalRotation));
            double canonicalRotationDeg = RhinoMath.ToDegrees(canonicalRotation);

            // ④ Inflate by half the spacing and keep the largest resulting loop.
            double spacing = _options.ResolveSpacing(part);
            // Each part grows by half the spacing, so two touching inflated outlines leave the
            // full spacing between raw outlines. A spacing of 4 inflates each part by 2.
            long halfSpacingInt = ClipperConvert.ToInt(spacing / 2.0);
            Paths64 offset = _kernel.Offset(baseOutline, halfSpacingInt);
            if (offset.Count == 0)
                throw new InvalidOperationException(
                    string.Format("Offsetting part '{0}' by {1:0.###} produced no geometry.", part.Id, spacing / 2.0));

            // An offset can yield several loops, and only the one with the largest absolute area
            // is kept.
            Path64 inflatedBase = offset
                .OrderByDescending(p => Math.Abs(Clipper.Area(p)))
                .First();

            // ⑤ Net face area (outline minus holes, no inflation).
            double netArea = Math.Abs(Clipper.Area(baseOutline));
            // Holes only reduce the reported area and are not part of either path.
            foreach (Polyline hole in part.Holes)
            {
                if (hole != null && hole.Count >= 3)
                    netArea -= Math.Abs(Clipper.Area(ClipperConvert.ToPath(hole)));
            }
            // Negative results clamp to zero. Dividing by 1e8 turns squared integer units into
            // document units squared, so 2.5e9 gives 25.
            double netAreaDoc = Math.Max(0.0, netArea) / 1e8;

            var result = (
                BaseOutline: baseOutline,
                InflatedBase: inflatedBase,
                NetAreaDoc: netAreaDoc,
                CanonicalRotationDeg: canonicalRotationDeg);

            _baseShapes[type] = result;
            return result;
        }
    }
}
