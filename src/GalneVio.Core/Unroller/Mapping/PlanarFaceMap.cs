/*
 * Maps a planar face to the flat layout with one rigid transform and maps flat points back with
 * its inverse. The inverse is computed on the first MapToSolid call and then cached.
 */
using Rhino.Geometry;
using System;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Analytic map for a planar face: a single rigid transform into the flat frame.
    /// </summary>
    internal sealed class PlanarFaceMap : IFaceMap
    {
        private readonly Transform _transform;
        private Transform? _inverse;

        public PlanarFaceMap(Transform transform)
        {
            _transform = transform;
        }

        public Point3d MapToFlat(Point3d point) => _transform * point;

        public Curve MapToFlat(Curve curve)
        {
            // Work on a copy so the caller's curve is not transformed in place.
            var clone = curve.DuplicateCurve();
            clone.Transform(_transform);
            return clone;
        }

        public bool TryGetFlatTransform(out Transform transform)
        {
            // Always succeeds, so every planar face gets an entry in
            // AnalyticFlatMapper.FlangeTransforms.
            transform = _transform;
            return true;
        }

        public Point3d MapToSolid(Point3d flatPoint)
        {
            if (_inverse is null)
                if (!_transform.TryGetInverse(out var inv))
                    throw new InvalidOperationException(
                        "Planar flat transform is singular — cannot invert for reroll.");
                else _inverse = inv;
            return _inverse.Value * flatPoint;
        }
    }
}
