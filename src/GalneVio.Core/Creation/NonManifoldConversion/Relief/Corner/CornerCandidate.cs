using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

/// <summary>
/// Represents a corner candidate identified by edge tangent convergence analysis
/// </summary>
public sealed class CornerCandidate {
    /// <summary>
    /// Collection of sides representing edges converging toward the corner point
    /// </summary>
    public List<CornerSide> Sides { get; } = new();

    /// <summary>
    /// List of faces involved in forming this corner
    /// </summary>
    public List<FaceNode> InvolvedPlanarFaceNodes { get; } = new();

    /// <summary>
    /// Unique endpoints detected at this corner location (excludes coincident duplicates from edge splitting)
    /// </summary>
    public List<Point3d> UniqueEndpoints { get; internal set; }

    /// <summary>
    /// Average corner point coordinate calculated from unique endpoints
    /// </summary>
    public Point3d AverageCornerPoint { get; internal set; }

    /// <summary>
    /// Gets the count of unique endpoints (backwards compatibility)
    /// </summary>
    public int UniqueEndpointCount => UniqueEndpoints?.Count ?? 0;

    /// <summary>
    /// Represents one side of a corner converging toward the corner point
    /// </summary>
    public sealed class CornerSide {
        /// <summary>
        /// The face node adjacent to this corner side
        /// </summary>
        public FaceNode FaceNode { get; set; }

        /// <summary>
        /// Index of the filleted edge on this face that forms the corner
        /// </summary>
        public int FilletEdgeIndex { get; set; }

        /// <summary>
        /// The qualifying cluster edge that was chosen for this corner side
        /// (from the shortest cluster among those with longest boundaries per face)
        /// </summary>
        public EdgeNode ClusterEdge { get; set; }

        /// <summary>
        /// Tangent vector pointing toward the corner point (from the cluster edge)
        /// </summary>
        public Vector3d TangentTowardCorner { get; set; }

        /// <summary>
        /// Merged curve from all cluster edges qualifying along the bendable boundary
        /// used for relief slot creation and sketch rendering
        /// </summary>
        public Curve JoinedCurve { get; set; }

        /// <summary>
        /// Indices of all cluster edges that qualified for this corner side
        /// </summary>
        public List<int> ChainEdgeIndices { get; set; } = new();
    }
}
