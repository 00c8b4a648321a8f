using Rhino.Geometry;

namespace Flattening
{
    /// <summary>
    /// The outcome of resolving an <see cref="EdgeSignature"/> against the current Brep:
    /// Unique, Ambiguous or Missing. Only a Unique resolution carries an edge.
    /// </summary>
    public sealed class EdgeResolution
    {
        private readonly GalneVio.Core.Building.State.EdgeResolutionStatus _status;
        private readonly Rhino.Geometry.BrepEdge _edge;
        private readonly System.Collections.Generic.IReadOnlyList<int> _matchingIndices;

        /// <summary>
        /// The constructor is private so the three factories keep status, edge and indices
        /// consistent with each other.
        /// </summary>
        private EdgeResolution(
            GalneVio.Core.Building.State.EdgeResolutionStatus status,
            Rhino.Geometry.BrepEdge edge,
            System.Collections.Generic.IReadOnlyList<int> matchingIndices)
        {
            _status = status;
            _edge = edge;
            _matchingIndices = matchingIndices;
        }

        /// <summary>Resolution status.</summary>
        public GalneVio.Core.Building.State.EdgeResolutionStatus Status => _status;

        /// <summary>The resolved edge when Status == Unique; null otherwise.</summary>
        public Rhino.Geometry.BrepEdge Edge => _edge;

        /// <summary>
        /// Indices into BrepEdgeCollection that matched. One entry when Status == Unique;
        /// two or more when Status == Ambiguous; empty when Status == Missing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> MatchingIndices => _matchingIndices;

        /// <summary>True iff Status == Unique.</summary>
        public bool IsUnique => Status == GalneVio.Core.Building.State.EdgeResolutionStatus.Unique;

        /// <summary>Build a Unique resolution.</summary>
        public static EdgeResolution CreateUnique(Rhino.Geometry.BrepEdge edge, int index)
        {
            // The index must be the position of this same edge in Brep.Edges; nothing here checks
            // that they agree.
            return new EdgeResolution(
                GalneVio.Core.Building.State.EdgeResolutionStatus.Unique,
                edge,
                new[] { index });
        }

        /// <summary>Build an Ambiguous resolution carrying every matching index.</summary>
        public static EdgeResolution CreateAmbiguous(System.Collections.Generic.IReadOnlyList<int> indices)
        {
            // The list is kept by reference, not copied. ResolveEdge passes a list it no longer
            // touches.
            return new EdgeResolution(
                GalneVio.Core.Building.State.EdgeResolutionStatus.Ambiguous,
                null,
                indices);
        }

        /// <summary>Build a Missing resolution.</summary>
        public static EdgeResolution CreateMissing()
        {
            // Missing carries an empty array rather than null, so callers can always iterate
            // MatchingIndices.
            return new EdgeResolution(
                GalneVio.Core.Building.State.EdgeResolutionStatus.Missing,
                null,
                new int[0]);
        }
    }
}
