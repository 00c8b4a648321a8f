/*
 * Holds the settings for an unroll run: bend compensation, the pluggable parts that unroll faces,
 * match edges, place faces and walk adjacency, plus orientation, relief overrides, logging and
 * error handling. Each OrDefault method returns the configured part or, when it is null, a new
 * default instance on every call, so callers should read through them rather than the raw
 * properties.
 */
namespace Common
{
    internal class UnrollSettings
    {
        /// <summary>
        /// Defaults to a constant K-factor strategy using that strategy's own default K-factor.
        /// </summary>
        public GalneVio.Core.Unroller.CompensationStrategies.IBendCompensationStrategy BendCompensation { get; set; } = new GalneVio.Core.Unroller.CompensationStrategies.ConstantKFactorStrategy(GalneVio.Core.Unroller.CompensationStrategies.ConstantKFactorStrategy.DefaultKFactor);

        public Nesting.IUnrollOption FaceUnroller { get; set; }

        public Nesting.BendMatcher EdgeMatcher { get; set; }

        public Nesting.PlacementSolver Aligner { get; set; }

        public Nesting.AdjacencyFinder Walker { get; set; }

        public GalneVio.Core.Unroller.FlatOrientation Orientation { get; set; }

        public Nesting.ReliefOverrides ReliefOverrides { get; set; }

        public System.Action<string, object> Logger { get; set; }

        public GalneVio.Core.Unroller.UnrollErrorHandling ErrorHandling { get; set; }

        public bool IsEnabled { get; set; }

        internal Nesting.IUnrollOption FaceUnrollerOrDefault() => this.FaceUnroller ?? new Model.AnalyticFaceUnroller();
        internal Nesting.BendMatcher EdgeMatcherOrDefault() => this.EdgeMatcher ?? new Model.CurveSegmentMatcher();
        internal Nesting.PlacementSolver AlignerOrDefault() => this.Aligner ?? new Model.CurveAligner();
        internal Nesting.AdjacencyFinder WalkerOrDefault() => this.Walker ?? new FaceTraversal.FaceChainWalker();
    }
}
