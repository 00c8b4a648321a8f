using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Common
{
    /// <summary>
    /// Maps points, curves and planes of the 3D sheet to its unrolled flat and back.
    /// </summary>
    public interface FlatMap
    {
        IReadOnlyCollection<FaceNode> Faces { get; }
        /// <summary>
        /// Keyed by the same face nodes that Faces lists.
        /// </summary>
        IReadOnlyDictionary<FaceNode, Transform> FaceTransforms { get; }
        SegmentRunList Segments { get; }
        bool TryGetTransform(FaceNode face, out Transform faceTransform);
        Point3d MapPoint(Point3d point);
        Point3d MapPoint(FaceNode face, Point3d point);
        /// <summary>
        /// FlatPatternBuilder calls this to carry points from a 3D face onto the flat.
        /// </summary>
        Point3d UnmapPoint(FaceNode face, Point3d point);
        Plane MapPlane(Plane plane);
        Curve MapCurve(Curve curve);
        Curve MapCurve(FaceNode face, Curve curve);
        Curve MapCurve(FaceNode face, Curve curve, bool direct);
    }

    /// <summary>
    /// Maps one face of the 3D sheet to the flat and back.
    /// </summary>
    internal interface FaceMap
    {
        /// <summary>
        /// Built per face during unrolling, either from a cylinder frame or from a single
        /// transform.
        /// </summary>
        Point3d MapPoint(Point3d point);
        Curve MapCurve(Curve curve);
        bool TryGetTransform(out Transform transform);
        Point3d UnmapPoint(Point3d point);
    }
}
