using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Building.State;

namespace GalneVio.Core.Building.Selectors
{
    /// <summary>
    /// The immutable result of evaluating a selector: zero, one, or many structural
    /// edge references plus honest diagnostics. "Unique" matters because a point
    /// feature needs exactly one target edge -- an ambiguous query becomes a clear,
    /// attributable fault rather than a silent guess. "Many" (an <see cref="EdgeRef"/>
    /// collection) feeds features such as <see cref="Features.EdgeFlangeUniformFeature"/>
    /// that take a whole selection.
    /// </summary>
    public sealed class EdgeQuery
    {
        /// <summary>
        /// Construction goes only through the factories. Edges is non-empty only for resolved
        /// queries and empty for ambiguous or failed ones, so IsResolved and FailureReason agree.
        /// </summary>
        private EdgeQuery(IReadOnlyList<EdgeRef> edges, bool isAmbiguous, string failureReason)
        {
            Edges = edges;
            IsAmbiguous = isAmbiguous;
            FailureReason = failureReason;
        }

        /// <summary>All matching structural edges (empty when unresolved or ambiguous).</summary>
        public IReadOnlyList<EdgeRef> Edges { get; }

        /// <summary>The single structural edge when exactly one matched, otherwise null.</summary>
        public EdgeRef EdgeRef => Edges.Count == 1 ? Edges[0] : null;

        /// <summary>True when at least one target edge was found.</summary>
        public bool IsResolved => Edges.Count > 0;

        /// <summary>True when more than one edge matched an intentionally single-target query.</summary>
        public bool IsAmbiguous { get; }

        /// <summary>Why resolution failed, or null when it succeeded.</summary>
        public string FailureReason { get; }

        /// <summary>
        /// A single-edge query: EdgeRef and Edges[0] both return this reference.
        /// </summary>
        public static EdgeQuery Resolved(EdgeRef edgeRef) =>
            new EdgeQuery(new[] { edgeRef }, isAmbiguous: false, failureReason: null);

        /// <summary>Resolves to an ordered collection of every matching edge (one or more).</summary>
        public static EdgeQuery ResolvedMany(IEnumerable<EdgeRef> edges)
        {
            // The sequence is materialised once, so the count check and the stored list see the
            // same items. An empty input becomes a Failed query rather than a resolved empty one.
            List<EdgeRef> list = edges.ToList();
            return list.Count > 0
                ? new EdgeQuery(list, isAmbiguous: false, failureReason: null)
                : Failed("Selection matched no attachable edges.");
        }

        /// <summary>
        /// An ambiguous query carries no edges, so IsResolved is false and EdgeRef is null. The
        /// reason text is the only record of the tied candidates.
        /// </summary>
        public static EdgeQuery Ambiguous(string reason) =>
            new EdgeQuery(new EdgeRef[0], isAmbiguous: true, failureReason: reason);

        public static EdgeQuery Failed(string reason) =>
            new EdgeQuery(new EdgeRef[0], isAmbiguous: false, failureReason: reason);
    }
}
