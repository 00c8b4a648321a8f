using GalneVio.Core.Domain;
using GalneVio.Core.Unroller.Pipeline;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Simple facade for the unrolling pipeline.
    /// For advanced usage: use UnrollOrchestrator directly.
    /// 
    /// Hierarchy:
    /// - Simple users: call SheetUnroller.Unroll()
    /// - Advanced users: access Advanced property or use UnrollOrchestrator directly
    /// </summary>
    public class SheetUnroller
    {
        /// <summary>
        /// Settings may be null and are passed through unchanged.
        /// </summary>
        public SheetUnroller(Sheet sheet, UnrollOptions settings = null, bool backUp = false)
        {
            // All work is delegated. Unroll() is simply Advanced.Unroll(null).
            Advanced = new UnrollOrchestrator(sheet, settings, backUp);
        }

        /// <summary>
        /// Execute unrolling - simple API
        /// </summary>
        public UnrollerResult Unroll() => Advanced.Unroll(null);

        /// <summary>
        /// Access the orchestrator for advanced operations.
        /// </summary>
        public UnrollOrchestrator Advanced { get; }
    }
}
