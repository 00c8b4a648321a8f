using System.Collections.Generic;
using Rhino.Geometry;
using Common;
using GalneVio.Core.FaceNodes;

namespace Nesting
{
    /// <summary>
    /// Unrolls one face into the flat (the face step of <see cref="Common.FaceUnroller"/>).
    /// </summary>
    internal interface IUnrollOption
    {
        string DisplayName { get; }

        /// <summary>
        /// The returned UnrollContext has Success and ErrorMessage fields for reporting a failed
        /// unroll.
        /// </summary>
        UnrollContext UnrollFace(FaceNode face, BendParameters parameters);
    }

    /// <summary>
    /// Matches the flat boundary curves of a face to its bend edges.
    /// </summary>
    internal interface BendMatcher
    {
        UnrollInput Classify(Curve[] flattenedBoundaryCurves, IEnumerable<BendSegmentState> bendSegments, Dictionary<int, int> boundaryFaceIndexMap);
    }

    /// <summary>
    /// Places an unrolled face next to its unrolled neighbour along their shared edge.
    /// </summary>
    internal interface PlacementSolver
    {
        /// <summary>
        /// parameters defaults to null, so an implementation has to handle it being absent.
        /// </summary>
        Transform BrepTransform(UnrolledFace fixedNode, UnrolledFace transformedNode, EdgeLink intermediaryNode, SheetParameters parameters = null);
    }

    /// <summary>
    /// Orders the faces of a sheet for unrolling, each with the already placed face it hangs on.
    /// </summary>
    internal interface AdjacencyFinder
    {
        IEnumerable<FaceNodePair> GetLinks(FaceNode start, IEnumerable<FaceNode> faces);
    }
}
