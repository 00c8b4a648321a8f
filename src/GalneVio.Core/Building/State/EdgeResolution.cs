using System.Collections.Generic;
using Rhino.Geometry;

namespace GalneVio.Core.Building.State
{
    /// <summary>
    /// Outcome of resolving an <see cref="EdgeRef"/> against a build state.
    /// Makes ambiguity explicit instead of silently picking the first match.
    /// </summary>
    public sealed class EdgeResolution
    {
        /// <summary>
        /// Construction goes only through the factories, which fix the pairing of status, edge and
        /// index list.
        /// </summary>
        private EdgeResolution(EdgeResolutionStatus status, BrepEdge edge, IReadOnlyList<int> candidateEdgeIndices)
        {
            Status = status;
            Edge = edge;
            CandidateEdgeIndices = candidateEdgeIndices;
        }

        /// <summary>Resolution outcome.</summary>
        public EdgeResolutionStatus Status { get; }

        /// <summary>Resolved edge when <see cref="Status"/> is Unique, otherwise null.</summary>
        public BrepEdge Edge { get; }

        /// <summary>Indices of all matching edges (length &gt; 1 when ambiguous).</summary>
        public IReadOnlyList<int> CandidateEdgeIndices { get; }

        /// <summary>True when the reference resolved to exactly one edge.</summary>
        public bool IsUnique => Status == EdgeResolutionStatus.Unique;

        /// <summary>
        /// A unique match still fills CandidateEdgeIndices with its one index, so the index can be
        /// read the same way for every status.
        /// </summary>
        public static EdgeResolution UniqueMatch(BrepEdge edge, int edgeIndex) =>
            new EdgeResolution(EdgeResolutionStatus.Unique, edge, new[] { edgeIndex });

        public static EdgeResolution AmbiguousMatch(IReadOnlyList<int> candidateEdgeIndices) =>
            new EdgeResolution(EdgeResolutionStatus.Ambiguous, null, candidateEdgeIndices);

        /// <summary>
        /// A missing match uses an empty array, never null, so callers can enumerate indices
        /// without a null check.
        /// </summary>
        public static EdgeResolution MissingMatch() =>
            new EdgeResolution(EdgeResolutionStatus.Missing, null, new int[0]);
    }
}
