/*
 * Times delegates with Stopwatch, stores each duration in milliseconds under the caller's member
 * name in one static dictionary, and writes it to the Rhino command line. Both Time overloads
 * share that store, so a name gathers samples over many calls until ResetTimings clears it.
 * PrintTimingReport prints count, total, average, min and max for each name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;

namespace GalneVio.Core.Profiling
{
    public static class TimeElapsor
    {
        private static readonly ConcurrentDictionary<string, List<double>> _timings
            = new ConcurrentDictionary<string, List<double>>();

        public static void ResetTimings()
        {
            _timings.Clear();
        }

        public static void PrintTimingReport()
        {
            RhinoApp.WriteLine("=== Performance Timing Report ===");
            // Names are sorted so the report order does not depend on the dictionary's internal
            // order.
            foreach (var kvp in _timings.OrderBy(x => x.Key))
            {
                var timings = kvp.Value;
                var avg = timings.Average();
                var min = timings.Min();
                var max = timings.Max();
                var total = timings.Sum();

                RhinoApp.WriteLine(string.Format(
                    "{0}: {1} calls, Total: {2:F3}ms, Avg: {3:F3}ms, Min: {4:F3}ms, Max: {5:F3}ms",
                    kvp.Key, timings.Count, total, avg, min, max));
            }
            RhinoApp.WriteLine("==============================");
        }

        /// <summary>
        /// When the argument is omitted, callerName becomes the calling member's name, so different
        /// methods with the same name share one entry.
        /// </summary>
        public static TResult Time<TResult>(
            Func<TResult> action,
            [CallerMemberName] string callerName = "")
        {
            var stopwatch = Stopwatch.StartNew();
            // If action throws, the exception propagates and no timing is stored or printed.
            var result = action();
            stopwatch.Stop();

            // ElapsedTicks counts Stopwatch ticks, and Stopwatch.Frequency gives ticks per second.
            // For example, at 10,000,000 per second, 25,000 ticks gives 2.5 ms.
            var ms = stopwatch.ElapsedTicks * 1000.0 / Stopwatch.Frequency;

            // store timing
            _timings.GetOrAdd(callerName, _ => new List<double>())
                    .Add(ms);

            RhinoApp.WriteLine(string.Format("{0} took {1:F3} ms", callerName, ms));
            return result;
        }

        public static void Time(
            Action action,
            [CallerMemberName] string callerName = "")
        {
            var stopwatch = Stopwatch.StartNew();
            action();
            stopwatch.Stop();

            var ms = stopwatch.ElapsedTicks * 1000.0 / Stopwatch.Frequency;

            // store timing
            _timings.GetOrAdd(callerName, _ => new List<double>())
                    .Add(ms);

            RhinoApp.WriteLine(string.Format("{0} took {1:F3} ms", callerName, ms));
        }
    }
}
