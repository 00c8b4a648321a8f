/*
 * Times delegates, writes each duration to the Rhino command line, and keeps every sample per
 * caller name in a shared static dictionary. A later report can then print the count, total,
 * average, min and max for each caller. Samples build up across calls until ResetTimings clears
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalneVio.Core.Debugging;

public static class TimeElapsor
{
    /// <summary>
    /// Keyed by the caller's member name, so methods that share a name add their timings to one
    /// list.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<double>> _timings = new();

    public static void ResetTimings()
    {
        _timings.Clear();
    }

    public static void PrintTimingReport()
    {
        Rhino.RhinoApp.WriteLine("=== Performance Timing Report ===");
        // Sorted by key so the report order stays the same from run to run.
        foreach (var kvp in _timings.OrderBy(x => x.Key))
        {
            var times = kvp.Value;
            var avg = times.Average();
            var min = times.Min();
            var max = times.Max();
            var total = times.Sum();

            Rhino.RhinoApp.WriteLine($"{kvp.Key}: {times.Count} calls, Total: {total:F3}ms, Avg: {avg:F3}ms, Min: {min:F3}ms, Max: {max:F3}ms");
        }
        Rhino.RhinoApp.WriteLine("==============================");
    }

    public static T Time<T>(Func<T> action, [CallerMemberName] string callerName = "")
    {
        var sw = Stopwatch.StartNew();
        var result = action();
        sw.Stop();

        // Converts raw ticks to milliseconds; for example, 20,000 ticks at 10,000,000 ticks per
        // second gives 2.000 ms.
        double ms = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;

        // Add to collection
        _timings.GetOrAdd(callerName, _ => new List<double>()).Add(ms);

        Rhino.RhinoApp.WriteLine($"{callerName} took {ms:F3} ms");
        return result;
    }

    public static void Time(Action action, [CallerMemberName] string callerName = "")
    {
        var sw = Stopwatch.StartNew();
        action();
        sw.Stop();

        double ms = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;

        // Add to collection
        _timings.GetOrAdd(callerName, _ => new List<double>()).Add(ms);

        Rhino.RhinoApp.WriteLine($"{callerName} took {ms:F3} ms");
    }
}
