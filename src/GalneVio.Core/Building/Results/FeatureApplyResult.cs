using GalneVio.Core.Building.State;

namespace GalneVio.Core.Building.Results
{
    /// <summary>
    /// Outcome of applying one feature to a <see cref="BuildState"/>.
    /// </summary>
    public sealed class FeatureApplyResult
    {
        /// <summary>
        /// Construction goes only through Ok or Faulted. Succeeded depends solely on Fault being
        /// null.
        /// </summary>
        private FeatureApplyResult(BuildState state, FeatureFault fault)
        {
            State = state;
            Fault = fault;
        }

        /// <summary>Updated build state on success; on failure often the unchanged input.</summary>
        public BuildState State { get; }

        /// <summary>Fault when the feature could not be applied; null on success.</summary>
        public FeatureFault Fault { get; }

        /// <summary>True when the feature applied without a fault.</summary>
        public bool Succeeded => Fault == null;

        public static FeatureApplyResult Ok(BuildState state) =>
            new FeatureApplyResult(state, null);

        /// <summary>
        /// Passing a null fault here produces a result whose Succeeded is true.
        /// </summary>
        public static FeatureApplyResult Faulted(BuildState unchangedState, FeatureFault fault) =>
            new FeatureApplyResult(unchangedState, fault);
    }
}
