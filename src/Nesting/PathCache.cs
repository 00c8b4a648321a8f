/*
 * Memoizes no-fit results for ordered pairs of shapes, keyed by each shape's part index, rotation
 * and mirror flag, and counts both lookups and misses.
 */
using System.Collections.Concurrent;
using System.Threading;
using Clipper2Lib;

namespace Nesting;

internal sealed class PathCache
{
    private readonly IClipperOperations _clipper;
    /// <summary>
    /// The key keeps pair order, so (A, B) and (B, A) are stored as separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<(int, double, bool, int, double, bool), Paths64> _cache = new ConcurrentDictionary<(int, double, bool, int, double, bool), Paths64>();
    private int _cacheMisses;
    private int _cacheRequests;

    public PathCache(IClipperOperations clipper)
    {
        _clipper = clipper;
    }

    public int LookupCount() => _cacheRequests;

    public int ComputeCount() => _cacheMisses;

    public Paths64 GetCombinedPaths(RotatedShape first, RotatedShape second)
    {
        Interlocked.Increment(ref _cacheRequests);

        (int, double, bool, int, double, bool) key = (
            first.Index(),
            first.Rotation(),
            first.IsMirrored(),
            second.Index(),
            second.Rotation(),
            second.IsMirrored());

        if (_cache.TryGetValue(key, out Paths64 cached))
        {
            return cached;
        }

        // On a miss, the result is computed from the InnerOutline paths of both shapes;
        // Interlocked keeps the counters atomic under concurrent calls.
        Interlocked.Increment(ref _cacheMisses);
        cached = _clipper.ComputeNoFitPolygon(first.InnerOutline(), second.InnerOutline());
        _cache[key] = cached;
        return cached;
    }
}
