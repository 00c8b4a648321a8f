using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Exceptions;

namespace GalneVio.Core.Building.Results
{
    /// <summary>
    /// Thrown when a strict build cannot complete; carries the full fault list.
    /// </summary>
    public class SheetBuildException : SheetMetalException
    {
        public SheetBuildException(string code, string message, IReadOnlyList<FeatureFault> faults)
            : base(code, message, "Building")
        {
            // A null list becomes empty, so handlers can enumerate Faults without a null check.
            Faults = faults ?? new List<FeatureFault>();
        }

        /// <summary>All collected feature faults (may be empty).</summary>
        public IReadOnlyList<FeatureFault> Faults { get; }

        /// <summary>From a failed <see cref="BuildResult"/>.</summary>
        public static SheetBuildException FromResult(BuildResult result)
        {
            // Faults are joined with "; " in their original order, e.g. "[TargetNotFound] A: ...;
            // [AmbiguousTarget] B: ...". An empty list gets a fixed sentence instead.
            string summary = result.Faults.Count == 0
                ? "Build failed without a specific fault."
                : string.Join("; ", result.Faults.Select(f => f.ToString()));

            return new SheetBuildException(
                "BUILD_001",
                "Sheet build failed: " + summary,
                result.Faults);
        }
    }
}
