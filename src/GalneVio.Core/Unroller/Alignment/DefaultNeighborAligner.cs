/*
 * Computes the planar transform that lays the neighbor face's flat outline against the current
 * face's along their shared edge. It finds that edge's flattened curve in each face's
 * UnrolledEdges2D by EdgeId. It then moves the neighbor edge's start onto the current edge's start
 * and turns it about world Z until the two chord directions agree. Every failed lookup, null curve
 * or zero-length edge throws an UnrollException with a code.
 */
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller.Abstractions;
using System;
using System.Linq;

namespace GalneVio.Core.Unroller.Alignment;

/// <summary>
/// Default implementation of neighbor alignment.
/// Uses rotation + translation to spatially position a child face relative to its parent.
/// </summary>
public class DefaultNeighborAligner : INeighborAligner
{
    /// <inheritdoc/>
    public Transform CalculateAlignment(
        UnrollFaceResult currentFace,
        UnrollFaceResult neighborFace,
        EdgeNode sharedEdge,
        AlignmentOptions? options = null)
    {
        if (currentFace == null)
            throw new ArgumentNullException(nameof(currentFace));
        if (neighborFace == null)
            throw new ArgumentNullException(nameof(neighborFace));
        if (sharedEdge == null)
            throw new ArgumentNullException(nameof(sharedEdge));

        // These indices only feed the error messages, with -1 when no source face is set.
        int parentFaceIdx = currentFace.SourceFace3D?.GetIndex() ?? -1;
        int childFaceIdx = neighborFace.SourceFace3D?.GetIndex() ?? -1;

        // Get the matched edge data from the current (parent) face
        var currentEdgeKVP = currentFace.UnrolledEdges2D
            .FirstOrDefault(kvp => kvp.Key.EdgeId == sharedEdge.EdgeId);

        // FirstOrDefault over key-value pairs returns a default pair with a null Key when no edge
        // matches, so a null Key means the edge is absent.
        if (currentEdgeKVP.Key == null)
        {
            throw new UnrollException(
                "UR-020",
                $"Neighbor alignment failed: shared edge {sharedEdge.EdgeId.ToString().Substring(0, 8)} " +
                $"missing from parent face {parentFaceIdx}'s matched edges (parent has " +
                $"{currentFace.UnrolledEdges2D.Count} matched edges).");
        }

        var neighborEdgeKVP = neighborFace.UnrolledEdges2D
            .FirstOrDefault(kvp => kvp.Key.EdgeId == sharedEdge.EdgeId);

        if (neighborEdgeKVP.Key == null)
        {
            throw new UnrollException(
                "UR-020",
                $"Neighbor alignment failed: shared edge {sharedEdge.EdgeId.ToString().Substring(0, 8)} " +
                $"missing from neighbor face {childFaceIdx}'s matched edges (neighbor has " +
                $"{neighborFace.UnrolledEdges2D.Count} matched edges).");
        }

        Curve currentEdge = currentEdgeKVP.Value.UnrolledEdge2D;
        Curve neighborEdge = neighborEdgeKVP.Value.UnrolledEdge2D;

        // An edge entry can exist while its flat curve is still null.
        if (currentEdge == null || neighborEdge == null)
        {
            throw new UnrollException(
                "UR-021",
                $"Neighbor alignment failed: null flat edge curve on shared edge between parent " +
                $"face {parentFaceIdx} and neighbor face {childFaceIdx} (parent null={currentEdge == null}, " +
                $"neighbor null={neighborEdge == null}).");
        }

        // Normalized start-to-end edge direction vectors.
        var currentStart = currentEdge.PointAtStart;
        // The direction comes from the start-to-end chord, not the tangent, so on curved edges
        // only the chords are aligned.
        var currentVec = currentEdge.PointAtEnd - currentStart;
        var neighborStart = neighborEdge.PointAtStart;
        var neighborVec = neighborEdge.PointAtEnd - neighborStart;

        // Unitize fails on a zero vector, for example when a closed edge starts and ends at the
        // same point.
        if (!currentVec.Unitize() || !neighborVec.Unitize())
        {
            throw new UnrollException(
                "UR-022",
                $"Neighbor alignment failed: degenerate shared edge between parent face {parentFaceIdx} " +
                $"and neighbor face {childFaceIdx} (parent edge length={currentEdge.GetLength():G3}, " +
                $"neighbor edge length={neighborEdge.GetLength():G3}).");
        }

        // Move the neighbor edge start onto the parent edge start, then rotate
        // the neighbor edge direction onto the parent edge direction.
        var translation = Transform.Translation(currentStart - neighborStart);
        // The angle is signed in the world XY plane. For a neighbor direction of (1,0,0) and a
        // parent direction of (0,1,0) it is π/2, so the rotation about +Z turns the neighbor edge
        // onto the parent's.
        var rotation = Transform.Rotation(
            Vector3d.VectorAngle(neighborVec, currentVec, Plane.WorldXY),
            Vector3d.ZAxis,
            currentStart);
        // The right-hand transform applies first. The translation puts the neighbor start on
        // currentStart, which is the rotation pivot, so that point stays fixed while the edge
        // turns.
        return rotation * translation;
    }
}
