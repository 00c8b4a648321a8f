/*
 * Turns an edge resolution into a FeatureFault carrying the feature's id and name. An Ambiguous
 * status becomes an AmbiguousTarget fault that lists the matching edge indices, and any other
 * status becomes TargetNotFound.
 */
using System;
using System.Linq;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;

namespace GalneVio.Core.Building.Features
{
    /// <summary>
    /// Converts edge-resolution problems into consistent <see cref="FeatureFault"/> values.
    /// Does not mask ambiguity or missing references as success.
    /// </summary>
    internal static class EdgeFaultHelper
    {
        public static FeatureFault ToFault(EdgeResolution resolution, Guid featureId, string featureName)
        {
            if (resolution.Status == EdgeResolutionStatus.Ambiguous)
            {
                // For matches at edge indices 3 and 7, this gives "3, 7", and the message reports
                // 2 edges.
                string candidates = string.Join(", ", resolution.CandidateEdgeIndices);
                return new FeatureFault(
                    FeatureFaultKind.AmbiguousTarget,
                    $"The target edge is ambiguous: {resolution.CandidateEdgeIndices.Count} edges matched " +
                    $"(indices {candidates}). Refine the selection.",
                    featureId,
                    featureName);
            }

            // Missing, and every status other than Ambiguous, reaches this branch.
            return new FeatureFault(
                FeatureFaultKind.TargetNotFound,
                "The target edge could not be found on the current model. " +
                "An upstream edit may have removed or moved it; re-pick the edge.",
                featureId,
                featureName);
        }
    }
}
