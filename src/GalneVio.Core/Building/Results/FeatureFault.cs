using System;

namespace GalneVio.Core.Building.Results
{
    /// <summary>
    /// Structured feature-level problem; suitable for Grasshopper faults or
    /// logs without collapsing the build to a single boolean.
    /// </summary>
    public sealed class FeatureFault
    {
        /// <summary>
        /// A null message is stored as empty. A default id is kept as given rather than replaced.
        /// </summary>
        public FeatureFault(FeatureFaultKind kind, string message, Guid featureId = default, string featureName = null)
        {
            Kind = kind;
            Message = message ?? string.Empty;
            FeatureId = featureId;
            FeatureName = featureName;
        }

        /// <summary>Classification of the fault.</summary>
        public FeatureFaultKind Kind { get; }

        /// <summary>Human-readable explanation for diagnostics and UI.</summary>
        public string Message { get; }

        /// <summary>Feature that produced the fault.</summary>
        public Guid FeatureId { get; }

        /// <summary>Optional display name for grouping in tools.</summary>
        public string FeatureName { get; }

        public override string ToString()
        {
            // The id is used when the name is null or empty. Otherwise the text reads like
            // "[AmbiguousTarget] Flange 2: message".
            string name = string.IsNullOrEmpty(FeatureName) ? FeatureId.ToString() : FeatureName;
            return $"[{Kind}] {name}: {Message}";
        }
    }
}
