using Rhino.Geometry;
using System;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Geometry;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Represents an unbent edge connection between two faces in the adjacency graph.
    /// Contains topological relationships, geometric data, and classification metadata.
    /// </summary>
    public class EdgeNode
    {
        /// <summary>
        /// A fresh Guid is created per instance, so two nodes built for the same Brep edge still
        /// get different ids.
        /// </summary>
        public Guid EdgeId { get; } = Guid.NewGuid();

        // Classification Metadata
        public EdgeRelationshipType Relationship { get; set; } = EdgeRelationshipType.FlangeFlange;

        /// <summary>
        /// The curve is duplicated so the node does not share the caller's curve. A null curve
        /// throws ArgumentNullException.
        /// </summary>
        public EdgeNode(FaceNode faceA, FaceNode faceB, Curve edgeCurve, int brepEdgeId)
        {
            FaceA = faceA ?? throw new ArgumentNullException(nameof(faceA));
            FaceB = faceB ?? throw new ArgumentNullException(nameof(faceB));

            var curveDuplicate = edgeCurve?.DuplicateCurve();
            EdgeCurve = curveDuplicate ?? throw new ArgumentNullException(nameof(edgeCurve));

            BrepEdgeId = brepEdgeId;
        }

        /// <summary>
        /// Index of the corresponding BREP edge in the original Brep.
        /// This allows direct cross-reference between graph edges and BREP edges.
        /// </summary>
        public int BrepEdgeId { get; set; }

        public FaceNode FaceA { get; set; }
        public FaceNode FaceB { get; set; }

        /// <summary>
        /// 3D geometry of the unbent edge curve.
        /// </summary>
        public Curve EdgeCurve { get; private set; }

        /// <summary>
        /// Anchor point on the edge curve, used for computing surface normals. Typically midpoint, but can be adjusted for geometry.
        /// </summary>
        public Point3d AnchorPoint { get; set; }

        /// <summary>
        /// Determines if this edge is soft, i.e. the angle between the two faces at the
        /// anchor point is below the given threshold.
        /// </summary>
        /// <param name="maxTangentAngleRad">Maximum allowed angle in radians to consider the edge soft.</param>
        /// <returns>True if the edge is considered soft, false otherwise.</returns>
        public bool IsSoftEdge(double maxTangentAngleRad)
        {
            // An unset or otherwise invalid anchor throws instead of returning false.
            if (!AnchorPoint.IsValid)
            {
                throw new InvalidOperationException("AnchorPoint must be set before determining if the edge is soft.");
            }

            double angleDeg = GeometryHelpers.ComputeFacesAngle(FaceA.Face3D, FaceB.Face3D, AnchorPoint);

            if (angleDeg < 0) return false; // Unable to compute angle

            return angleDeg < maxTangentAngleRad;
        }

        /// <summary>
        /// Returns the bend direction based on the dihedral angle between faces.
        /// Also outputs the signed angle.
        /// </summary>
        public BendDirection DetermineBendDirection(out double angleDeg)
        {
            // Only the signed angle is used and the helper's return value is ignored. An angle of
            // exactly zero gives Unknown.
            BrepHelpers.IsDihedralAngleConvex(this, out angleDeg);

            if (angleDeg > 0)
                return BendDirection.Up;
            else if (angleDeg < 0)
                return BendDirection.Down;
            else
                return BendDirection.Unknown;
        }

        /// <summary>
        /// Safely replaces the internal EdgeCurve with a modified geometry.
        /// </summary>
        /// <param name="newEdgeCurve">The new curve (e.g., offset curve) to set.</param>
        public void ReplaceEdgeCurve(Curve newEdgeCurve)
        {
            if (newEdgeCurve == null)
                throw new ArgumentNullException(nameof(newEdgeCurve));

            // The given curve is stored as passed, without duplicating it.
            EdgeCurve = newEdgeCurve;
        }
    }
}
