/*
 * Internal contract that maps points and curves to flat, maps flat points back to the solid, and
 * optionally returns a flat transform.
 */
using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Mapping {
    internal interface IFaceMap {
        Point3d MapToFlat(Point3d point);
        Curve MapToFlat(Curve curve);
        bool TryGetFlatTransform(out Transform transform);
        Point3d MapToSolid(Point3d flatPoint);
    }
}
