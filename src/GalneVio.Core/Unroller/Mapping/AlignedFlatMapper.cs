/*
 * Wraps an inner flat mapper and applies a fixed alignment transform after it. Points, curves,
 * planes and per-face flat transforms from the inner mapper are all multiplied by the alignment.
 * Diagnostics and the set of mapped faces are passed straight through. Rerolling runs the other
 * way: the inverse alignment is applied first, then the inner mapper is called. That inverse is
 * computed lazily, as is the flange-transform dictionary, and both are cached.
 */
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Wraps another <see cref="IFlatMapper"/> and applies a fixed alignment transform
    /// to the flat coordinates it produces. Mapping back to the solid applies the
    /// inverse alignment before delegating to the inner mapper.
    /// </summary>
    internal sealed class AlignedFlatMapper : IFlatMapper
    {
        private readonly IFlatMapper _inner;
        private readonly Transform _alignment;
        private Dictionary<FaceNode, Transform> _flangeTransformsCache;
        private Transform? _alignmentInverse;

        public AlignedFlatMapper(IFlatMapper inner, Transform alignment)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _alignment = alignment;
        }

        public FlatMapDiagnostics Diagnostics => _inner.Diagnostics;

        public Point3d MapPoint(Point3d point3d) => _alignment * _inner.MapPoint(point3d);

        public Point3d MapPoint(FaceNode face, Point3d point3d) => _alignment * _inner.MapPoint(face, point3d);

        public Curve MapCurve(Curve curve3d) => Apply(_inner.MapCurve(curve3d));

        public Curve MapCurve(FaceNode face, Curve curve3d) => Apply(_inner.MapCurve(face, curve3d));

        public Curve MapCurve(FaceNode face, Curve curve3d, bool noWalk) =>
            Apply(_inner.MapCurve(face, curve3d, noWalk));

        public bool TryGetFlatTransform(FaceNode face, out Transform transform)
        {
            if (_inner.TryGetFlatTransform(face, out var innerTransform))
            {
                // The alignment is on the left, so it acts after the inner transform: a face point
                // is first flattened by the inner map and then aligned.
                transform = _alignment * innerTransform;
                return true;
            }
            transform = Transform.Identity;
            return false;
        }

        public Plane MapPlane(Plane plane3d)
        {
            var mapped = _inner.MapPlane(plane3d);
            mapped.Transform(_alignment);
            return mapped;
        }

        public IReadOnlyDictionary<FaceNode, Transform> FlangeTransforms
        {
            get
            {
                // Built on first read and then reused, so changes made later to the inner mapper's
                // flange transforms are not seen here.
                if (_flangeTransformsCache != null) return _flangeTransformsCache;
                var d = new Dictionary<FaceNode, Transform>();
                foreach (var kv in _inner.FlangeTransforms)
                    d[kv.Key] = _alignment * kv.Value;
                _flangeTransformsCache = d;
                return d;
            }
        }

        public Point3d MapPointToSolid(FaceNode face, Point3d flatPoint)
        {
            // The inverse is computed on the first reroll and cached; a singular alignment caches
            // nothing, so it throws again on every call.
            if (_alignmentInverse is null)
                if (!_alignment.TryGetInverse(out var inv))
                    throw new InvalidOperationException(
                        "Alignment transform is singular — cannot invert for reroll.");
                else _alignmentInverse = inv;
            // Undo the alignment first so the inner mapper receives a point in its own flat frame.
            return _inner.MapPointToSolid(face, _alignmentInverse.Value * flatPoint);
        }

        public IReadOnlyCollection<FaceNode> MappedFaces => _inner.MappedFaces;

        private Curve Apply(Curve mapped)
        {
            if (mapped is null) return null;
            // Duplicating keeps the curve returned by the inner mapper unchanged; a null result is
            // passed through as null.
            var clone = mapped.DuplicateCurve();
            clone.Transform(_alignment);
            return clone;
        }
    }
}
