/*
 * Collects per-thread stopwatch tick totals and event counts for face unrolling, and formats them
 * as one summary line. Callers add elapsed ticks and bump counters as each stage finishes.
 * ResetTimings clears these values and FormatStatistics reads them, both only for the calling
 * thread.
 */
using System;
using System.Diagnostics;

namespace Nesting
{
    /// <summary>
    /// Per-thread counters and accumulated stopwatch ticks for the face unroll pipeline.
    /// </summary>
    internal static class UnrollTimings {
        /// <summary>
        /// ThreadStatic gives every thread its own copy starting at zero, so unrolls on different
        /// threads never mix their totals and need no locking; values recorded on one thread are
        /// invisible to another.
        /// </summary>
        [ThreadStatic]
        private static long loopTicks;
        [ThreadStatic]
        private static long joinTicks;
        [ThreadStatic]
        private static long curveTicks;
        [ThreadStatic]
        private static long brepTicks;
        [ThreadStatic]
        private static long planarTicks;
        [ThreadStatic]
        private static long miscTicks;
        [ThreadStatic]
        private static int buildCount;
        [ThreadStatic]
        private static int lineCurveCount;
        [ThreadStatic]
        private static int interpolatedCount;
        [ThreadStatic]
        private static int trimmedPlaneCount;
        [ThreadStatic]
        private static int planarFallbackCount;
        [ThreadStatic]
        private static int fallbackSpanCount;
        [ThreadStatic]
        private static int skippedCount;

        /// <summary>
        /// Clears only the calling thread's fields; other threads keep their totals.
        /// </summary>
        public static void ResetTimings() {
            loopTicks = 0L;
            joinTicks = 0L;
            curveTicks = 0L;
            brepTicks = 0L;
            planarTicks = 0L;
            miscTicks = 0L;
            buildCount = 0;
            lineCurveCount = 0;
            interpolatedCount = 0;
            trimmedPlaneCount = 0;
            planarFallbackCount = 0;
            fallbackSpanCount = 0;
            skippedCount = 0;
        }

        /// <summary>
        /// Ticks are raw Stopwatch ticks and are converted to milliseconds only when formatted.
        /// </summary>
        public static void AddLoopTicks(long ticks) {
            loopTicks += ticks;
        }

        public static void AddJoinTicks(long ticks) {
            joinTicks += ticks;
        }

        public static void AddCurveTicks(long ticks) {
            curveTicks += ticks;
        }

        public static void AddBrepTicks(long ticks) {
            brepTicks += ticks;
        }

        public static void AddPlanarTicks(long ticks) {
            planarTicks += ticks;
        }

        public static void AddMiscTicks(long ticks) {
            miscTicks += ticks;
        }

        /// <summary>
        /// FaceBrepBuilder.BuildBrep calls this once per face after its null and geometry checks
        /// and before sampling, so faces that fail later still count.
        /// </summary>
        public static void CountBuild() {
            buildCount++;
        }

        public static void CountLineCurves() {
            lineCurveCount++;
        }

        public static void CountInterpolated() {
            interpolatedCount++;
        }

        public static void CountTrimmedPlanes() {
            trimmedPlaneCount++;
        }

        public static void CountPlanarFallbacks() {
            planarFallbackCount++;
        }

        public static void CountSkipped() {
            skippedCount++;
        }

        public static void CountFallbackSpans() {
            fallbackSpanCount++;
        }

        public static string FormatStatistics() {
            // Only builds and skips decide emptiness, so ticks or other counts recorded without
            // either still produce the placeholder text.
            if (buildCount == 0 && skippedCount == 0) {
                return "No unroll statistics collected.";
            }
            // Array positions map to placeholders 0 to 12 in order, so adding a value means
            // updating both the format string and the array.
            return string.Format(
                "Builds: {0}, loops {1:F1} ms, joins {2:F1} ms, curves {3:F1} ms (lines {4}, interpolated {5}), " +
                "breps {6:F1} ms (trimmed planes {7}, planar fallbacks {8}), planar {9:F1} ms, " +
                "fallback spans {10}, skipped {11}, other {12:F1} ms",
                new object[] {
                    buildCount, TicksToMilliseconds(loopTicks), TicksToMilliseconds(joinTicks), TicksToMilliseconds(curveTicks),
                    lineCurveCount, interpolatedCount, TicksToMilliseconds(brepTicks), trimmedPlaneCount, planarFallbackCount,
                    TicksToMilliseconds(planarTicks), fallbackSpanCount, skippedCount, TicksToMilliseconds(miscTicks)
                });
        }

        /// <summary>
        /// Divides by Stopwatch.Frequency, the number of ticks per second: at 10,000,000 ticks per
        /// second, 25,000 ticks give 2.5 ms.
        /// </summary>
        internal static double TicksToMilliseconds(long ticks) {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
