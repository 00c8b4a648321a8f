using System;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;

namespace GalneVio.Core.Building
{
    /// <summary>
    /// A single node in the sheet-construction feature DAG. A feature consumes the
    /// <see cref="BuildState"/> produced by its predecessor and produces the next
    /// state.
    /// </summary>
    public abstract class SheetFeature
    {
        protected SheetFeature(Guid id, string name, bool suppressed)
        {
            // An empty Guid is swapped for a fresh one, so no feature carries the empty id that
            // editor lookups compare against.
            Id = id == default(Guid) ? Guid.NewGuid() : id;
            // A null name is stored as an empty string, so Name is never null.
            Name = name ?? string.Empty;
            Suppressed = suppressed;
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool Suppressed { get; }

        public abstract SheetFeatureKind Kind { get; }

        /// <summary>
        /// Evaluate this feature against the state produced by its predecessor.
        /// Faults are returned in the <see cref="FeatureApplyResult"/>.
        /// </summary>
        public abstract FeatureApplyResult Apply(BuildState state);
    }
}
