using System.Linq;

namespace GalneVio.Core.Unroller.Abstractions;

using Rhino.Geometry;
using GalneVio.Core.Graph;
using System.Collections.Generic;

/// <summary>
/// Represents the results of matching 3D edges to 2D unrolled edges using BiDirectional pattern.
/// The matching is done at the Unroller level and uses FollowingGeometry to track which 3D edges
/// produced which 2D edges, then stores them in BiDirectional UnrolledEdgeData keyed by EdgeNode.
///
/// This design eliminates the need for arbitrary tolerance-based geometric matching and instead
/// leverages the Unroller's internal index mapping.
/// </summary>
public class EdgeMatchResult
{
    /// <summary>
    /// Matched edges from 3D to 2D using BiDirectional pattern.
    /// Key: EdgeNode (3D edge), Value: UnrolledEdgeData with 2D curve and reference to 3D edge.
    /// </summary>
    public Dictionary<EdgeNode, UnrolledEdgeData> MatchedEdges { get; set; } = new();

    /// <summary>
    /// Edges from the 3D face that could not be matched in 2D.
    /// These indicate potential issues with unrolling or edge classification.
    /// </summary>
    public List<EdgeNode> UnmatchedEdges { get; set; } = [];

    /// <summary>
    /// 2D curves that didn't map to any tracked 3D edge.
    /// These are typically unexpected features created during unrolling.
    /// </summary>
    public List<Curve> UnmatchedCurves { get; set; } = [];
}
