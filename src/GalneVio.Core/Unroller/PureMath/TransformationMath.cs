using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Unroller.PureMath
{
    /// <summary>
    /// Pure transformation mathematics for aligning unrolled geometry across a shared edge.
    /// Computes transforms that map 3D edge/face onto already-unrolled 2D edge/face.
    /// </summary>
    public static class TransformationMath
    {
        /// <summary>
        /// Computes the transform that maps the first reference plane onto the second.
        /// </summary>
        public static Transform CalculatePlacementTransform(Plane referencePlane3D, Plane referencePlane2D)
        {
            // Both planes use edge start as origin and edge tangent as X, so the shared edge lands
            // on the 2D curve start, running along its tangent.
            return Transform.PlaneToPlane(referencePlane3D, referencePlane2D);
        }

        /// <summary>
        /// Creates the 3D reference plane at the start of a shared edge.
        /// Origin is edge start, X is edge direction, Y is cross product of X and normal.
        /// </summary>
        public static Plane CreateReferencePlane(Point3d edgeStart, Vector3d edgeTangent, Vector3d faceNormal)
        {
            // Operand order sets which side Y points to. It must match the tangent × Z order in
            // CreateReferencePlane2D or the placed face ends up on the wrong side of the edge.
            var yAxis = Vector3d.CrossProduct(edgeTangent, faceNormal);
            yAxis.Unitize();
            return new Plane(edgeStart, edgeTangent, yAxis);
        }

        /// <summary>
        /// Creates the 2D reference plane at the start of a curve using flat-up tangent.
        /// Origin is curve start, X is curve tangent, Y is cross product of X and Z.
        /// </summary>
        public static Plane CreateReferencePlane2D(Curve curve2D)
        {
            // Same tangent × axis order as the 3D plane, so both frames have matching handedness.
            var yAxis = Vector3d.CrossProduct(curve2D.TangentAtStart, Vector3d.ZAxis);
            return new Plane(curve2D.PointAtStart, curve2D.TangentAtStart, yAxis);
        }
    }
}
