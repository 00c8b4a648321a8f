namespace Common
{
    internal class UnrollSettings
    {
        public GalneVio.Core.Unroller.CompensationStrategies.IBendCompensationStrategy BendCompensation { get; set; } = new GalneVio.Core.Unroller.CompensationStrategies.ConstantKFactorStrategy(0.45);

        public Nesting.IUnrollOption Geometry { get; set; }

        public Nesting.BendMatcher Outline { get; set; }

        public Nesting.PlacementSolver Profile { get; set; }

        public Nesting.AdjacencyFinder Walker { get; set; }

        public GalneVio.Core.Unroller.FlatOrientation Orientation { get; set; }

        public Nesting.ReliefOverrides Adjustments { get; set; }

        public System.Action<string, object> Logger { get; set; }

        public GalneVio.Core.Unroller.UnrollErrorHandling ErrorHandling { get; set; }

        public bool IsEnabled { get; set; }

        internal Nesting.IUnrollOption GeometryOrDefault() => this.Geometry ?? new Model.AnalyticFaceUnroller();
        internal Nesting.BendMatcher OutlineOrDefault() => this.Outline ?? new Model.CurveSegmentMatcher();
        internal Nesting.PlacementSolver ProfileOrDefault() => this.Profile ?? new Model.CurveAligner();
        internal Nesting.AdjacencyFinder WalkerOrDefault() => this.Walker ?? new FaceTraversal.FaceChainWalker();
    }
}
