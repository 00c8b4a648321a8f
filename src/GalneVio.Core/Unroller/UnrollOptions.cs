using GalneVio.Core.Unroller.Abstractions;
using GalneVio.Core.Unroller.Alignment;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.Core.Unroller.EdgeMatching;
using GalneVio.Core.Unroller.Engines;
using GalneVio.Core.Unroller.Traversal;
using System;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Null component properties fall back to defaults in the Get* methods. These create a new
    /// instance on every call, so calls share no state.
    /// </summary>
    public class UnrollOptions
    {
        /// <summary>
        /// Null means AnalyticUnrollEngine.
        /// </summary>
        public IUnrollEngine UnrollEngine { get; set; }
        public IEdgeMatcher EdgeMatcher { get; set; }
        public INeighborAligner NeighborAligner { get; set; }
        /// <summary>
        /// Null means BreadthFirstTraverser.
        /// </summary>
        public IGraphTraverser GraphTraverser { get; set; }
        /// <summary>
        /// None is the default orientation.
        /// </summary>
        public FlatOrientation Orientation { get; set; } = FlatOrientation.None;
        
        // Global, immutable tolerance overrides that replace hardcoded statics
        public UnrollTolerances ToleranceOverrides { get; set; }

        // Optional hook for per-face / per-step diagnostics.
        // Invoked with the current stage name and the just-completed value.
        public Action<string, object> OnStepCompleted { get; set; }

        // Error-handling policy. Strict (default) preserves the all-or-nothing
        // contract: any per-face failure aborts the build. Lenient opts into
        // partial-result mode where per-face failures are surfaced instead.
        public UnrollErrorHandling ErrorHandling { get; set; } = UnrollErrorHandling.Strict;

        /// <summary>
        /// When true, the orchestrator keeps per-face intermediate results.
        /// Default false.
        /// </summary>
        public bool CaptureIntermediateResults { get; set; } = false;

        /// <summary>
        /// Bend k-factor compensation strategy. Defaults to ConstantKFactorStrategy(0.45).
        /// </summary>
        public IBendCompensationStrategy BendCompensationStrategy { get; set; }
            = new ConstantKFactorStrategy(0.45);

        /// <summary>
        /// Get unroll engine, defaulting to AnalyticUnrollEngine when none supplied.
        /// </summary>
        internal IUnrollEngine GetUnrollEngine() => 
            UnrollEngine ?? new AnalyticUnrollEngine();

        /// <summary>
        /// Get edge matcher, defaulting to DefaultEdgeMatcher when none supplied.
        /// </summary>
        internal IEdgeMatcher GetEdgeMatcher() => 
            EdgeMatcher ?? new DefaultEdgeMatcher();

        /// <summary>
        /// Get neighbor aligner, defaulting to DefaultNeighborAligner when none supplied.
        /// </summary>
        internal INeighborAligner GetNeighborAligner() => 
            NeighborAligner ?? new DefaultNeighborAligner();

        /// <summary>
        /// Get graph traverser, defaulting to BreadthFirstTraverser when none supplied.
        /// </summary>
        internal IGraphTraverser GetGraphTraverser() => 
            GraphTraverser ?? new BreadthFirstTraverser();
    }
}
