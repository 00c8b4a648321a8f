using System.Linq;
using App.Resources;

namespace Flattening
{
    /// <summary>
    /// The edge signatures matched by a lookup, or the reason why nothing matched.
    /// </summary>
    internal sealed class EdgeMatchResult
    {
        private readonly System.Collections.Generic.IReadOnlyList<EdgeSignature> _matches;
        private readonly bool _isError;
        private readonly string _failureReason;

        private EdgeMatchResult(
            System.Collections.Generic.IReadOnlyList<EdgeSignature> matches,
            bool isError,
            string failureReason)
        {
            _matches = matches;
            _isError = isError;
            _failureReason = failureReason;
        }

        /// <summary>Every matching signature.</summary>
        public System.Collections.Generic.IReadOnlyList<EdgeSignature> Matches => _matches;

        /// <summary>The match when there is exactly one; null otherwise.</summary>
        public EdgeSignature SingleMatch
        {
            get
            {
                // This is null both for no match and for several matches; use HasMatches or
                // Matches.Count to tell them apart.
                if (Matches.Count != 1)
                {
                    return null;
                }
                return Matches[0];
            }
        }

        /// <summary>True when at least one signature matched.</summary>
        public bool HasMatches => Matches.Count > 0;

        /// <summary>True when the lookup failed with an error.</summary>
        public bool IsError => _isError;

        /// <summary>Why nothing matched; null on success.</summary>
        public string FailureReason => _failureReason;

        /// <summary>Build a result holding a single match.</summary>
        public static EdgeMatchResult FromMatch(EdgeSignature match)
        {
            // A null match is not rejected. It gives a one-element list holding null, so
            // HasMatches is true.
            return new EdgeMatchResult(new[] { match }, false, null);
        }

        /// <summary>Build a result from the given matches; no matches gives a no-match result.</summary>
        public static EdgeMatchResult FromMatches(System.Collections.Generic.IEnumerable<EdgeSignature> matches)
        {
            // The matches are materialized once, so a lazy query is enumerated a single time. A
            // null sequence makes ToList throw ArgumentNullException.
            var list = matches.ToList();
            if (list.Count != 0)
            {
                return new EdgeMatchResult(list, false, null);
            }
            // An empty input is reported as NoMatch, never as Error.
            return NoMatch(StringTable.GetCachedString672());
        }

        /// <summary>Build an error result.</summary>
        public static EdgeMatchResult Error(string reason)
        {
            // Error and NoMatch both carry an empty list; only IsError separates them.
            return new EdgeMatchResult(new EdgeSignature[0], true, reason);
        }

        /// <summary>Build a result without matches that is not an error.</summary>
        public static EdgeMatchResult NoMatch(string reason)
        {
            return new EdgeMatchResult(new EdgeSignature[0], false, reason);
        }
    }
}
