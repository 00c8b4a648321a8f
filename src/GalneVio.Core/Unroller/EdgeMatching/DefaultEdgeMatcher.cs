using Rhino.Geometry;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller.EdgeMatching;

/// <summary>
/// Default implementation of edge matching that uses Rhino's curve tracking
/// and BiDirectional edge matching (EdgeNode → UnrolledEdgeData).
/// Works with Rhino.Geometry.Unroller output, mapping curves back to EdgeNodes.
/// </summary>
public class DefaultEdgeMatcher : IEdgeMatcher
{
    /// <inheritdoc/>
    public EdgeMatchResult MatchEdges(
        Curve[] flatCurves,
        IEnumerable<TrackedCurve> trackedCurves,
        Dictionary<int, int> curveMapping)
    {
        // The result is never null: every early return hands back empty lists and an empty map.
        var result = new EdgeMatchResult();

        if (flatCurves == null || flatCurves.Length == 0)
            return result;

        var trackedList = trackedCurves.ToList();

        // With no tracked curves the method returns before the leftover scan, so UnmatchedCurves
        // stays empty even when flat curves exist.
        if (trackedList.Count == 0)
            return result;

        // Match flat curves to EdgeNodes using curve mapping
        var matchedFlatIndices = new HashSet<int>();

        foreach (var tracked in trackedList)
        {
            if (tracked?.EdgeReference == null)
                continue;

            // Each flat index goes to the first tracked curve that maps to it. A later curve
            // mapping to the same index, or to one outside flatCurves, goes to UnmatchedEdges.
            var edgeNode = tracked.EdgeReference;

            // Try to find the flat curve using curve mapping
            if (curveMapping.TryGetValue(tracked.TrackingId, out int flatIndex) &&
                flatIndex >= 0 &&
                flatIndex < flatCurves.Length &&
                !matchedFlatIndices.Contains(flatIndex))
            {
                var flatCurve = flatCurves[flatIndex];

                if (flatCurve != null)
                {
                    // Create UnrolledEdgeData for this matched edge
                    var unrolledEdgeData = new UnrolledEdgeData(edgeNode)
                    {
                        UnrolledEdge2D = flatCurve,
                        RefrenceEdgeId = edgeNode.EdgeId
                    };

                    // The indexer overwrites, so two tracked curves with the same EdgeNode leave
                    // only the later entry.
                    result.MatchedEdges[edgeNode] = unrolledEdgeData;
                    matchedFlatIndices.Add(flatIndex);
                    continue;
                }
            }

            // If we couldn't match it, mark as unmatched
            result.UnmatchedEdges.Add(edgeNode);
        }

        // Collect any flat curves that couldn't be matched
        for (int i = 0; i < flatCurves.Length; i++)
        {
            // Null flat curves are neither matched nor reported.
            if (!matchedFlatIndices.Contains(i) && flatCurves[i] != null)
            {
                result.UnmatchedCurves.Add(flatCurves[i]);
            }
        }

        return result;
    }
}
