using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller.Mapping;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Moves already unrolled 2D geometry back ONTO the original 3D solid — the
    /// inverse of <see cref="BRepUnroller"/>. It asks the result's analytic flat
    /// mapper for the point on each face's solid that corresponds to a flat point.
    ///
    /// A mapped point can be pulled to the face's underlying surface before it
    /// is used. Nothing is written back into the unroll result.
    /// </summary>
    public sealed class Reroller
    {
        private readonly UnrollerResult _result;
        private readonly IFlatMapper _mapper;
        private readonly List<FaceEntry> _faces;

        // A point further off the flat pattern than this is not ON it, and we
        // refuse to invent geometry. Coincident surfaces between adjacent faces are
        // routinely slightly off, so allow a small multiple of the sheet tolerance.
        private static double OffFlatGate => 2 * Tolerances.AbsoluteTolerance;

        public Reroller(UnrollerResult result)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _mapper = result.FlatMapper
                ?? throw new InvalidOperationException(
                    "Reroll requires the analytic flat mapper — the current result has none " +
                    "(likely a pure RhinoUnrollEngine run). Use the V2 Unroller.");

            // Only faces the mapper knows are kept, so every later MapPointToSolid or MapPoint
            // call gets a face it can handle.
            var mapped = new HashSet<Core.FaceNodes.FaceNode>(_mapper.MappedFaces);
            _faces = new List<FaceEntry>();
            foreach (var kv in result.FaceResults)
            {
                var faceResult = kv.Value;
                if (faceResult?.UnrolledFace == null || !mapped.Contains(kv.Key))
                {
                    continue;
                }

                _faces.Add(new FaceEntry
                {
                    Face = kv.Key,
                    FlatFootprint = faceResult.UnrolledFace,
                    TrimmedFace3D = kv.Key.Face3D.DuplicateFace(false)
                });
            }

            // The rest of the class relies on at least one face being present, since the
            // classification and nearest-face loops start from an empty best.
            if (_faces.Count == 0)
            {
                throw new InvalidOperationException(
                    "Reroll requires at least one analytically mapped face with flat " +
                    "geometry — found none.");
            }
        }

        /// <summary>
        /// Maps one already unrolled point back onto its original 3D surface through the
        /// analytic flat mapper and pulls it onto the face's surface.
        /// </summary>
        /// <exception cref="OffSurfaceCurveException">
        /// <paramref name="flatPoint"/> is not on any mapped face's flat footprint, so
        /// no 3D point can be inferred for it.
        /// </exception>
        public Point3d MapPoint(Point3d flatPoint)
        {
            FaceEntry face = ClassifyFlatPoint(flatPoint);
            Point3d raw = _mapper.MapPointToSolid(face.Face, flatPoint);
            return PullToSkin(face.Face, raw);
        }

        /// <summary>
        /// Maps a flat curve back onto the solid surface. Open curves stay open,
        /// closed curves stay closed; the result is a curve fitted through the
        /// mapped sample points.
        /// </summary>
        /// <exception cref="OffSurfaceCurveException">
        /// Some sample of the curve is not on any mapped face's flat footprint, so
        /// no 3D point can be inferred for it.
        /// </exception>
        public Curve MapCurve(Curve flatCurve)
        {
            if (flatCurve == null)
            {
                throw new ArgumentNullException(nameof(flatCurve));
            }

            bool closed = flatCurve.IsClosed;
            // Offset 0 keeps samples on the flat plane, and pulling snaps each mapped point onto
            // the face surface.
            var samples = SampleMapped(flatCurve, closed, 0.0, true);
            return FitCurve(samples, closed);
        }

        /// <summary>
        /// Cuts the sheet solid with a through-thickness cutter built from each
        /// flat cutout. Pieces with a face outside every cutout are kept; the
        /// others are waste.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// A cutout is null or open — an open curve cannot bound a closed cutter.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// A cutter could not be built, nothing would be cut, or every part would
        /// be discarded.
        /// </exception>
        public RerollCutResult CutSolid(IReadOnlyList<Curve> flatCutouts)
        {
            if (flatCutouts == null || flatCutouts.Count == 0)
            {
                throw new ArgumentException(
                    "At least one cutout curve is required.", nameof(flatCutouts));
            }

            for (int i = 0; i < flatCutouts.Count; i++)
            {
                if (flatCutouts[i] == null)
                {
                    throw new ArgumentException(
                        $"Cutout curve {i} is null.", nameof(flatCutouts));
                }

                if (!flatCutouts[i].IsClosed)
                {
                    throw new ArgumentException(
                        $"Cutout curve {i} is open — only closed curves can cut the solid.",
                        nameof(flatCutouts));
                }
            }

            double tolerance = Tolerances.AbsoluteTolerance;

            // The split works on a copy, so the sheet's own Brep is left untouched.
            Brep source = _result.Sheet.Brep.DuplicateBrep();
            double sourceVolume = ComputeVolume(source);
            double thickness = _result.Sheet.Thickness;
            // Each cutter spans twice this height, so it overshoots both skins by the added
            // margin. For example, thickness 2 and tolerance 0.01 give 2 + max(0.05, 0.2) = 2.2.
            double halfHeight = thickness + Math.Max(5 * tolerance, 0.1 * thickness);

            var cutters = new List<Brep>(flatCutouts.Count);
            foreach (Curve cutout in flatCutouts)
            {
                cutters.Add(BuildCutter(cutout, halfHeight, tolerance));
            }

            // Split every piece by each cutter in turn; a cutter that does not
            // split a piece leaves it unchanged.
            List<Brep> pieces = new List<Brep> { source };
            foreach (Brep cutter in cutters)
            {
                var next = new List<Brep>();
                foreach (Brep piece in pieces)
                {
                    // A null or empty split means this cutter misses the piece, so the piece
                    // passes on whole to the next cutter.
                    Brep[] split = Brep.CreateBooleanSplit(piece, cutter, tolerance);
                    if (split == null || split.Length == 0)
                    {
                        next.Add(piece);
                    }
                    else
                    {
                        next.AddRange(split);
                    }
                }
                // Pieces produced by one cutter are split again by every later cutter.
                pieces = next;
            }

            var kept = new List<Brep>();
            var waste = new List<Brep>();
            foreach (Brep piece in pieces)
            {
                // A piece counts as kept once any face lies outside every cutout. A piece sits in
                // waste only when all its faces fall inside some cutout.
                if (IsOutsideAllCutouts(piece, flatCutouts, tolerance))
                {
                    kept.Add(piece);
                }
                else
                {
                    waste.Add(piece);
                }
            }

            if (kept.Count == 0)
            {
                throw new InvalidOperationException(
                    "Reroll cut discarded every piece — the cutouts cover the whole " +
                    "sheet, or piece classification failed.");
            }

            // No volume move means the split failed to materialise the cuts, and
            // the result would silently be the un-cut sheet.
            double keptVolume = kept.Sum(ComputeVolume);
            // A kept volume within tolerance of the source means no cutter removed anything. That
            // is reported as a failure instead of returning the uncut sheet.
            if (keptVolume >= sourceVolume - tolerance)
            {
                throw new InvalidOperationException(
                    "Reroll cut removed no material — one or more cutters failed to split " +
                    "the solid. Check that every cutout lies inside the flat outline and " +
                    "crosses no fallback faces.");
            }

            return new RerollCutResult(kept, waste, cutters);
        }

        /// <summary>
        /// Lofts a cutter between a cutout's outline mapped at
        /// -<paramref name="halfHeight"/> and +<paramref name="halfHeight"/>
        /// off the flat plane, so it overshoots both skins of the sheet.
        /// </summary>
        private Brep BuildCutter(Curve cutout, double halfHeight, double tolerance)
        {
            // The offset outlines lie off the skin on purpose. Pulling them onto the surface would
            // collapse both outlines onto it and flatten the cutter. The cutouts were already
            // checked to be closed.
            Curve bottom = FitCurve(SampleMapped(cutout, true, -halfHeight, false), true);
            Curve top = FitCurve(SampleMapped(cutout, true, halfHeight, false), true);

            // A straight loft between the two mapped outlines.
            Brep[] lofted = Brep.CreateFromLoft(
                new[] { bottom, top },
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Straight,
                closed: false);

            if (lofted == null || lofted.Length == 0)
            {
                throw new InvalidOperationException(
                    "Failed to loft a through-thickness cutter from a cutout curve.");
            }

            if (lofted.Length == 1)
            {
                return lofted[0];
            }

            // If the loft returns several Breps, join them so the cutter remains a
            // single body rather than multiple fragments.
            Brep[] joined = Brep.JoinBreps(lofted, tolerance);
            if (joined != null && joined.Length > 0)
            {
                // JoinBreps can still return several bodies. Appending merges them into one Brep
                // so there is a single cutter per cutout.
                Brep body = joined[0];
                for (int i = 1; i < joined.Length; i++)
                {
                    body.Append(joined[i]);
                }
                return body;
            }

            // If joining fails, the loft pieces are appended unjoined, which still gives one Brep
            // per cutout.
            Brep fallback = lofted[0];
            for (int i = 1; i < lofted.Length; i++)
            {
                fallback.Append(lofted[i]);
            }
            return fallback;
        }

        /// <summary>
        /// Samples a flat curve, displaces each sample by <paramref name="offset"/>
        /// along Z, maps it onto the solid, and optionally pulls the result onto
        /// the face's surface.
        /// </summary>
        private Point3d[] SampleMapped(
            Curve flatCurve, bool closed, double offset, bool pullToSkin)
        {
            int count = SampleCount(flatCurve);
            Interval domain = flatCurve.Domain;
            var points = new Point3d[count];

            for (int i = 0; i < count; i++)
            {
                // A closed curve stops one step short of the end, because fraction 1 would repeat
                // the start point. An open curve divides by count - 1 so both ends are sampled.
                // The count is at least 32, so neither form divides by zero.
                double fraction = closed ? (double)i / count : (double)i / (count - 1);
                double t = domain.ParameterAt(fraction);
                Point3d flatPoint = flatCurve.PointAt(t);

                FaceEntry face = ClassifyFlatPoint(flatPoint);
                Point3d displaced = new Point3d(flatPoint.X, flatPoint.Y, flatPoint.Z + offset);
                Point3d raw = _mapper.MapPointToSolid(face.Face, displaced);
                points[i] = pullToSkin ? PullToSkin(face.Face, raw) : raw;
            }

            return points;
        }

        /// <summary>
        /// Sample count for a flat curve, tied to an absolute sample spacing
        /// and clamped to a fixed range.
        /// </summary>
        private static int SampleCount(Curve curve)
        {
            // ~5x the sheet tolerance per sample.
            double spacing = 5 * Tolerances.AbsoluteTolerance;
            // With tolerance 0.01 the spacing is 0.05, so a 100-long curve wants 2000 samples and
            // is clamped to 256. A 0.5-long curve wants 10 and is raised to 32.
            int wanted = (int)Math.Ceiling(curve.GetLength() / spacing);
            const int floor = 32;
            const int ceiling = 256;
            return Math.Max(floor, Math.Min(ceiling, wanted));
        }

        /// <summary>
        /// Interpolates a curve through the mapped points. A closed input gets
        /// its first point appended and is fitted as a periodic curve.
        /// Falls back to a polyline only if interpolation fails outright.
        /// </summary>
        private static Curve FitCurve(Point3d[] points, bool closed)
        {
            Point3d[] fit = points;
            if (closed)
            {
                // Closed samples omit the end point, so the start is repeated here to close the
                // interpolation.
                fit = new Point3d[points.Length + 1];
                Array.Copy(points, fit, points.Length);
                fit[points.Length] = points[0];
            }

            // Chord-length parameterisation, periodic for closed curves.
            var curve = Curve.CreateInterpolatedCurve(
                fit,
                3,
                closed
                    ? CurveKnotStyle.ChordPeriodic
                    : CurveKnotStyle.Chord);
            if (curve != null)
            {
                return curve;
            }

            // The polyline fallback closes itself the same way, by repeating the first point.
            var points2 = new List<Point3d>(points);
            if (closed)
            {
                points2.Add(points[0]);
            }

            return new PolylineCurve(points2);
        }

        /// <summary>
        /// The face whose flat footprint contains the flat point. Nearest flat
        /// footprint wins; the gate guards against inventing geometry off the
        /// flat pattern entirely.
        /// </summary>
        /// <remarks>
        /// The incumbent wins a tie within the sheet tolerance, with one rule:
        /// a tie between a <see cref="BendableFace"/> incumbent and a
        /// <see cref="FlangeFace"/> resolves to the flange.
        /// </remarks>
        private FaceEntry ClassifyFlatPoint(Point3d flatPoint)
        {
            // Z is dropped so that samples displaced off the flat plane by a cutter offset still
            // classify by their XY position alone.
            var queryPoint = new Point3d(flatPoint.X, flatPoint.Y, 0.0);
            FaceEntry best = null;
            double bestDistance = double.PositiveInfinity;
            double exactTie = Tolerances.AbsoluteTolerance;

            foreach (FaceEntry face in _faces)
            {
                Point3d nearest = face.FlatFootprint.ClosestPoint(queryPoint);
                double distance = nearest.DistanceTo(queryPoint);
                // A later face must beat the current best by more than the tolerance. Otherwise
                // the earlier face in list order keeps the point.
                if (distance + exactTie < bestDistance)
                {
                    best = face;
                    bestDistance = distance;
                    continue;
                }

                // This only applies to a near-tie, and only swaps a bendable incumbent for a
                // flange. A flange incumbent is never replaced on a tie.
                if (Math.Abs(distance - bestDistance) <= exactTie
                    && face.Face is FlangeFace
                    && best?.Face is BendableFace)
                {
                    best = face;
                    bestDistance = distance;
                }
            }

            // Beyond the gate the point lies off every footprint, so it throws rather than mapping
            // through an arbitrary face.
            if (best == null || bestDistance > OffFlatGate)
            {
                throw new OffSurfaceCurveException(bestDistance, OffFlatGate);
            }

            return best;
        }

        private static Point3d PullToSkin(Core.FaceNodes.FaceNode face, Point3d point)
        {
            Surface surface = face.Face3D.UnderlyingSurface();
            // When the projection fails, the unpulled mapped point is returned as it is.
            if (surface.ClosestPoint(point, out double u, out double v))
            {
                return surface.PointAt(u, v);
            }
            return point;
        }

        /// <summary>
        /// A piece is kept when any one of its faces has a centroid that maps
        /// outside every cutout; otherwise it is waste.
        /// </summary>
        private bool IsOutsideAllCutouts(
            Brep piece, IReadOnlyList<Curve> cutouts, double tolerance)
        {
            foreach (BrepFace brepFace in piece.Faces)
            {
                // Pull the face's centroid onto the face itself.
                Point3d centroid;
                using (Brep faceOnly = brepFace.DuplicateFace(false))
                {
                    // A face with no area properties falls back to its bounding-box centre. On a
                    // curved face either point can lie off the face, so it is projected back onto
                    // it.
                    Point3d amp = AreaMassProperties.Compute(faceOnly)?.Centroid
                        ?? faceOnly.GetBoundingBox(false).Center;
                    centroid = faceOnly.ClosestPoint(amp);
                }

                Point3d flat = LooseMapToFlat(centroid);

                bool outside = true;
                foreach (Curve cutout in cutouts)
                {
                    // Coincident counts as inside. A centroid sitting on a cutout edge therefore
                    // does not make its face count as outside.
                    if (cutout.Contains(flat, Plane.WorldXY, tolerance)
                        != PointContainment.Outside)
                    {
                        outside = false;
                        break;
                    }
                }
                if (outside)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a point onto the flat plane for containment tests only, through
        /// the face whose trimmed 3D surface is nearest to it.
        /// </summary>
        private Point3d LooseMapToFlat(Point3d point)
        {
            FaceEntry nearest = null;
            double nearestDistance = double.PositiveInfinity;
            foreach (FaceEntry face in _faces)
            {
                // The nearest face is chosen by true 3D distance to the trimmed face, with no tie
                // rule, unlike ClassifyFlatPoint.
                double distance = face.TrimmedFace3D.ClosestPoint(point).DistanceTo(point);
                if (distance < nearestDistance)
                {
                    nearest = face;
                    nearestDistance = distance;
                }
            }

            return _mapper.MapPoint(nearest.Face, point);
        }

        /// <summary>
        /// Volume of a Brep via Rhino's mass properties; null props collapse to
        /// 0, so an empty fragment from a boolean split is harmless to sum.
        /// </summary>
        private static double ComputeVolume(Brep brep)
        {
            // Null properties become 0, so a failed computation adds nothing to the kept volume.
            return VolumeMassProperties.Compute(brep)?.Volume ?? 0.0;
        }

        private sealed class FaceEntry
        {
            public Core.FaceNodes.FaceNode Face;
            public Brep FlatFootprint;
            public Brep TrimmedFace3D;
        }
    }

    /// <summary>
    /// Result of cutting the sheet solid with flat cutouts mapped onto its
    /// surface. Holds the cutters so callers can show them without rebuilding.
    /// </summary>
    public sealed class RerollCutResult
    {
        public RerollCutResult(
            List<Brep> kept, List<Brep> waste, List<Brep> cutters)
        {
            // Null lists become empty ones, so the properties are never null.
            Kept = kept ?? new List<Brep>();
            Waste = waste ?? new List<Brep>();
            Cutters = cutters ?? new List<Brep>();
        }

        /// <summary>Pieces kept after the cut.</summary>
        public IReadOnlyList<Brep> Kept { get; }

        /// <summary>Pieces that landed inside a cutout.</summary>
        public IReadOnlyList<Brep> Waste { get; }

        /// <summary>Through-thickness cutter solids, one per input cutout.</summary>
        public IReadOnlyList<Brep> Cutters { get; }
    }
}
