/*
 * Adapts FaceMap to subclasses that supply transform operations. MapPoint, MapCurve and UnmapPoint
 * just forward to the abstract transform methods, and the abstract TryGetTransform fulfils the
 * interface member of the same name directly.
 */
using Rhino.Geometry;
using Common;

namespace FaceTraversal
{
    /// <summary>
    /// A face map that moves its face by a transform.
    /// </summary>
    internal abstract class TransformFaceMap : FaceMap
    {
        public abstract Point3d TransformPoint(Point3d point);

        public abstract Curve TransformCurve(Curve curve);

        public abstract bool TryGetTransform(out Transform transform);

        public abstract Point3d UntransformPoint(Point3d point);

        public Point3d MapPoint(Point3d point) => TransformPoint(point);

        public Curve MapCurve(Curve curve) => TransformCurve(curve);

        public Point3d UnmapPoint(Point3d point) => UntransformPoint(point);
    }
}
