namespace Common
{
    /// <summary>
    /// Runs the face unroller over a sheet.
    /// </summary>
    internal class FlatteningService
    {
        /// <summary>
        /// Built once in the constructor, so Engine() and Unroll() always work on the same unroller
        /// and any state it keeps between calls.
        /// </summary>
        private readonly FaceUnroller engine;

        /// <summary>
        /// Create the computation service.
        /// </summary>
        /// <param name="sheet">Sheet to unroll.</param>
        /// <param name="settings">Optional unroll settings.</param>
        /// <param name="captureTimings">Whether to capture detailed timings.</param>
        public FlatteningService(global::Nesting.Sheet sheet, UnrollSettings settings = null, bool captureTimings = false) => this.engine = new FaceUnroller(sheet, settings, captureTimings);

        /// <summary>
        /// Underlying unroller.
        /// </summary>
        public FaceUnroller Engine() => this.engine;

        /// <summary>
        /// Compute an unroll without collecting timings.
        /// </summary>
        public GalneVio.Core.Unroller.UnrollerResult Unroll() => this.Engine().Unroll(null);
    }
}
