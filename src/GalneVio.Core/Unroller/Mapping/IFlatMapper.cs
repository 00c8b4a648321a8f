/*
 * Declares two-way mapping between the solid and its flat layout. Points, curves and planes map to
 * flat, either generally or for a given face, and flat points map back to the solid for a face.
 * Each face's flat transform is available through a try-get. It also exposes diagnostics, the
 * mapped faces and flange transforms keyed by face.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace GalneVio.Core.Unroller.Mapping {
    public interface IFlatMapper {
        Point3d MapPoint(Point3d point3d);
        Point3d MapPoint(FaceNode face, Point3d point3d);
        Curve MapCurve(Curve curve3d);
        Curve MapCurve(FaceNode face, Curve curve3d);
        Curve MapCurve(FaceNode face, Curve curve3d, bool noWalk);
        bool TryGetFlatTransform(FaceNode face, out Transform transform);
        Plane MapPlane(Plane plane3d);
        FlatMapDiagnostics Diagnostics { get; }
        Point3d MapPointToSolid(FaceNode face, Point3d flatPoint);
        IReadOnlyCollection<FaceNode> MappedFaces { get; }
        IReadOnlyDictionary<FaceNode, Transform> FlangeTransforms { get; }
    }
}
