/*
 * Collects wall-clock durations per caller name in a process-wide dictionary and echoes each one
 * to the Rhino command line. It prints aggregated rows on request until ClearTimings empties the
 * dictionary.
 */
using System.Linq;

namespace Nesting;

internal static class Profiler
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.List<double>> timings = new();

    public static void ClearTimings() => timings.Clear();

    public static void PrintTimingSummary()
    {
        Rhino.RhinoApp.WriteLine(App.Resources.StringTable.GetTimingSummaryHeader());

        // Rows are sorted by caller name. Each row passes the call count, then the total, average,
        // minimum and maximum in milliseconds, in that argument order.
        foreach (var kvp in timings.OrderBy(x => x.Key))
        {
            var times = kvp.Value;
            var avg = times.Average();
            var min = times.Min();
            var max = times.Max();
            var sum = times.Sum();

            Rhino.RhinoApp.WriteLine(string.Format(App.Resources.StringTable.GetTimingSummaryRowFormat(), kvp.Key, times.Count, sum, avg, min, max));
        }

        Rhino.RhinoApp.WriteLine(App.Resources.StringTable.GetTimingSummaryFooter());
    }

    public static void Measure(System.Action action, [System.Runtime.CompilerServices.CallerMemberName] string? callerName = "")
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // If the action throws, the exception propagates before anything is recorded or printed.
        action.Invoke();
        stopwatch.Stop();

        // Holds milliseconds: 2,500,000 elapsed ticks at a Stopwatch frequency of 10,000,000 per
        // second give 250.0.
        var ticks = stopwatch.ElapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        timings.GetOrAdd(callerName, _ => new System.Collections.Generic.List<double>()).Add(ticks);

        Rhino.RhinoApp.WriteLine(string.Format(App.Resources.StringTable.GetTimingMeasureFormat(), callerName, ticks));
    }
}
