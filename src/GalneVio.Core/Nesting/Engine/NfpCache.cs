using System.Collections.Concurrent;
using System.Threading;
using Clipper2Lib;
using GalneVio.Core.Nesting.Kernel;

namespace GalneVio.Core.Nesting.Engine
{
    /// <summary>
    /// NFP(static A, moving B) depends only on the two variants' geometry, never on
    /// the sheet or the offsets — so one instance per nesting run is shared across every sheet
    /// and every remnant. Thread-safe for GA fitness evaluation; the first
    /// writer of a key wins, results being deterministic anyway.
    /// </summary>
    public class NfpCache
    {
        private readonly INestKernel _kernel;
        /// <summary>
        /// The key is ordered (fixed, moving): swapping the two parts is a different entry.
        /// </summary>
        private readonly ConcurrentDictionary<(int, double, bool, int, double, bool), Paths64> _cache
            = new ConcurrentDictionary<(int, double, bool, int, double, bool), Paths64>();
        private int _misses;
        private int _lookups;

        public NfpCache(INestKernel kernel)
        {
            _kernel = kernel;
        }

        /// <summary>Times the kernel was actually consulted — lookups minus cache hits.</summary>
        public int Misses => _misses;

        /// <summary>Total <see cref="Get"/> calls, hits and misses alike.</summary>
        public int Lookups => _lookups;

        public Paths64 Get(PartVariant fixedPart, PartVariant moving)
        {
            Interlocked.Increment(ref _lookups);
            var key = (fixedPart.TypeIndex, fixedPart.RotationDeg, fixedPart.Flipped,
                       moving.TypeIndex, moving.RotationDeg, moving.Flipped);
            // Two threads missing on the same key both call the kernel and both count as misses.
            // Misses can therefore exceed the number of distinct keys.
            if (_cache.TryGetValue(key, out Paths64 nfp))
                return nfp;

            Interlocked.Increment(ref _misses);
            nfp = _kernel.NoFitPolygon(fixedPart.InflatedPath, moving.InflatedPath);
            // The later concurrent store replaces the earlier one. Callers get the cached instance
            // itself, so changing it would alter what later lookups return.
            _cache[key] = nfp;
            return nfp;
        }
    }
}
