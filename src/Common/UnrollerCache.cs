/*
 * Holds one unroll result that callers share and that is set at most once: the first non-null
 * result with a Source wins and later ones are ignored. Both methods take the same lock, so other
 * callers wait while the factory in GetOrCompute runs.
 */
namespace Common {
    internal sealed class UnrollerCache {
        private GalneVio.Core.Unroller.UnrollerResult cachedResult;

        public void SetResult(GalneVio.Core.Unroller.UnrollerResult result) {
            if (result?.Source == null) {
                return;
            }

            lock (this.syncRoot) {
                if (this.cachedResult == null) {
                    this.cachedResult = result;
                }
            }
        }

        public GalneVio.Core.Unroller.UnrollerResult GetOrCompute(System.Func<GalneVio.Core.Unroller.UnrollerResult> factory) {
            lock (this.syncRoot) {
                if (this.cachedResult == null) {
                    GalneVio.Core.Unroller.UnrollerResult computed = factory.Invoke();
                    // A bad result is not stored, so the next call runs the factory again.
                    if (computed?.Source == null) {
                        throw new System.InvalidOperationException(App.Resources.StringTable.bk());
                    }

                    this.cachedResult = computed;
                }

                return this.cachedResult;
            }
        }

        private readonly object syncRoot = new object();
    }
}
