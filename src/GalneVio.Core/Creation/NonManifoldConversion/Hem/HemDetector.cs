using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Hem;

/// <summary>
/// Responsible for identifying hem candidates in an AAG.
/// </summary>
public sealed class HemDetector
{
    private readonly AttributedAdjacencyGraph _aag;
    private readonly Dictionary<int, double> _hemCandidates;
    private readonly List<double> _hemDetectionThresholds;

    /// <summary>
    /// Initializes a new instance of the <see cref="HemDetector"/> class.
    /// </summary>
    /// <param name="aag">The attributed adjacency graph.</param>
    /// <param name="hemDetectionThresholds">The list of valid hem distance thresholds.</param>
    public HemDetector(AttributedAdjacencyGraph aag, List<double> hemDetectionThresholds)
    {
        _aag = aag ?? throw new ArgumentNullException(nameof(aag));
        // A null list becomes empty, so no distance can match and no face is ever reported as a
        // hem.
        _hemDetectionThresholds = hemDetectionThresholds ?? new List<double>();
        _hemCandidates = new Dictionary<int, double>();

        // Candidates are computed once here. Later changes to the graph or to the threshold list
        // have no effect on this instance.
        CollectHemCandidates();
    }

    /// <summary>
    /// Determines whether the specified face index is a hem candidate.
    /// </summary>
    /// <param name="faceIndex">The face index to check.</param>
    /// <returns>True if the face is a hem candidate; otherwise, false.</returns>
    public bool IsFacePartOfHem(int faceIndex)
    {
        return _hemCandidates.ContainsKey(faceIndex);
    }

    /// <summary>
    /// Determines whether the specified hem edge is part of a hem.
    /// </summary>
    /// <param name="edge">The edge to check.</param>
    /// <returns>True if the edge is a hem edge; otherwise, false.</returns>
    public bool IsEdgePartOfHem(BrepEdge? edge)
    {
        if (edge == null)
        {
            return false;
        }

        // True if any face on the edge is a candidate, so every edge bounding a connecting face
        // qualifies, not only the two shared edges.
        int[] adjacentFaces = edge.AdjacentFaces();
        foreach (int faceIndex in adjacentFaces)
        {
            if (_hemCandidates.ContainsKey(faceIndex))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries to get the hem width for the specified face.
    /// </summary>
    /// <param name="faceIndex">The face index.</param>
    /// <param name="width">The found hem width.</param>
    /// <returns>True if found; otherwise, false.</returns>
    public bool TryGetHemWidth(int faceIndex, out double width)
    {
        return _hemCandidates.TryGetValue(faceIndex, out width);
    }

    /// <summary>
    /// Identifies and collects potential hem candidates across all faces in the AAG.
    /// </summary>
    private void CollectHemCandidates()
    {
        foreach (KeyValuePair<int, FaceNode> kvp in _aag.Faces)
        {
            FaceNode face = kvp.Value;
            // Only a face with exactly two neighbours can be the connecting face, one neighbour
            // per shared edge.
            if (face.AdjacentFaces.Count != 2)
            {
                continue;
            }

            EdgeNode adjEdge1 = face.GetSharedEdge(face.AdjacentFaces[0]);
            EdgeNode adjEdge2 = face.GetSharedEdge(face.AdjacentFaces[1]);

            if (IsHemCandidate(adjEdge1, adjEdge2, out double distance))
            {
                // Dictionary.Add throws if two faces report the same FaceIndex.
                _hemCandidates.Add(face.FaceIndex, distance);
            }
        }
    }

    /// <summary>
    /// Determines whether the current and previous edge together form a hem based on their geometric relationship and angles.
    /// </summary>
    /// <param name="adjEdge1">The first adjacent edge node.</param>
    /// <param name="adjEdge2">The second adjacent edge node.</param>
    /// <param name="distance">The measured distance between the two edges.</param>
    /// <returns>True if the edges form a hem; otherwise false.</returns>
    private bool IsHemCandidate(EdgeNode adjEdge1, EdgeNode adjEdge2, out double distance)
    {
        distance = 0.0;

        // Edge lines are not parallel
        if (adjEdge1.EdgeCurve.TangentAtEnd.IsParallelTo(adjEdge2.EdgeCurve.TangentAtEnd, Tolerances.AngleToleranceRadians) is 0)
        {
            return false;
        }

        double angle1;
        BendDirection adjEdge1Direction = adjEdge1.DetermineBendDirection(out angle1);

        double angle2;
        BendDirection adjEdge2Direction = adjEdge2.DetermineBendDirection(out angle2);

        // Both edges bend at same direction down
        if (adjEdge1Direction != adjEdge2Direction)
        {
            return false;
        }

        // Sum of angles must be 180
        if (System.Math.Abs(System.Math.Abs(angle1) + System.Math.Abs(angle2) - 180) > Tolerances.HemAngleSumToleranceTotal)
        {
            return false;
        }

        // Edge to edge distance
        Line line1 = new(adjEdge1.EdgeCurve.PointAtStart, adjEdge1.EdgeCurve.PointAtEnd);
        Line line2 = new(adjEdge2.EdgeCurve.PointAtStart, adjEdge2.EdgeCurve.PointAtEnd);

        Point3d midPoint1 = line1.PointAt(0.5);
        // Unbounded line, so edges of different lengths or offset along their run still give the
        // perpendicular gap. For example, midpoint (5,0,0) against the line through (0,2,0) and
        // (10,2,0) gives 2.
        distance = midPoint1.DistanceTo(line2.ClosestPoint(midPoint1, false));

        // Takes into account that inline edgeLines have a 0 distance which is not a hem
        if (distance <= Tolerances.AbsoluteTolerance)
        {
            return false;
        }

        // Find a matching valid distance
        foreach (double validDistance in _hemDetectionThresholds)
        {
            // The measured distance is stored, not the threshold. A match must be strictly within
            // tolerance.
            if (System.Math.Abs(distance - validDistance) < Tolerances.AbsoluteTolerance)
            {
                return true;
            }
        }

        return false;
    }
}
