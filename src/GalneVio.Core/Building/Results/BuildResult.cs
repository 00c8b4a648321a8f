using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.Domain;

namespace GalneVio.Core.Building.Results
{
    /// <summary>
    /// Result of building a <see cref="Sheet"/> through <see cref="ISheetBuilder"/>.
    /// Carries the candidate surface and structured faults; callers decide whether
    /// to accept a partial build.
    /// </summary>
    public sealed class BuildResult
    {
        /// <summary>
        /// A result can hold both a sheet and faults. Succeeded then stays false, and callers
        /// choose whether to accept the partial build.
        /// </summary>
        public BuildResult(Sheet sheet, Brep workingBrep, IReadOnlyList<FeatureFault> faults)
        {
            Sheet = sheet;
            WorkingBrep = workingBrep;
            // A null list becomes empty, so Faults is never null. FirstFault then returns null
            // when nothing was reported.
            Faults = faults ?? new List<FeatureFault>();
        }

        /// <summary>Resulting sheet when all features applied; may be null on fatal failure.</summary>
        public Sheet Sheet { get; }

        /// <summary>Joined working brep after successful features; null when nothing built.</summary>
        public Brep WorkingBrep { get; }

        /// <summary>Ordered faults from attempted features.</summary>
        public IReadOnlyList<FeatureFault> Faults { get; }

        /// <summary>True when a valid sheet was produced and no faults occurred.</summary>
        public bool Succeeded => Sheet != null && Faults.Count == 0;

        /// <summary>True when any feature reported a fault.</summary>
        public bool HasFaults => Faults.Count > 0;

        /// <summary>First fault for simple presentation paths.</summary>
        public FeatureFault FirstFault => Faults.FirstOrDefault();
    }
}
