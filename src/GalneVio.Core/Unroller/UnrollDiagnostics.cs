using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Formats an <see cref="UnrollerResult"/> into a single human-readable dump
    /// suitable for pasting into a text viewer or log, so the full unroller output
    /// (timings, per-face failures, unrolled faces) can be inspected.
    /// </summary>
    public static class UnrollDiagnostics
    {
        /// <summary>
        /// Build a debug dump for a completed unroll attempt. Accepts the orchestrator
        /// and any timing data the caller captured; all sections are optional, so the
        /// method is safe to call with nulls in the parts that aren't available.
        /// </summary>
        public static string Dump(
            GalneVio.Core.Unroller.Pipeline.UnrollOrchestrator orchestrator,
            UnrollerResult result,
            List<(string Label, double Ms)> timings,
            List<GalneVio.Core.Unroller.Pipeline.UnrollFailure> failures,
            Exception fatalException)
        {
            var sb = new StringBuilder();

            sb.AppendLine("=== Unroller Debug Dump ===");
            sb.AppendLine($"Tolerances: absolute={Tolerances.AbsoluteTolerance:F4}  angle={Tolerances.AngleToleranceRadians:F6} rad");

            // A null orchestrator or null FaceResults counts as zero.
            int unrolledCount = orchestrator?.FaceResults?.Count ?? 0;
            int failCount = failures?.Count ?? 0;
            // A fatal exception outranks per-face failures.
            string status = fatalException != null ? "FATAL ERROR"
                          : failCount > 0          ? "PARTIAL FAILURE"
                          :                          "OK";
            sb.AppendLine($"Status: {status}  Unrolled faces: {unrolledCount}  Per-face failures: {failCount}");
            sb.AppendLine();

            // Fatal exception at the top of the dump — nothing else matters if this is set.
            if (fatalException != null)
            {
                sb.AppendLine("— FATAL EXCEPTION —");
                sb.AppendLine($"  {fatalException.GetType().Name}: {fatalException.Message}");
                sb.AppendLine();
            }

            AppendTimings(sb, timings);
            AppendFailureTable(sb, failures);
            AppendFaceResultTable(sb, orchestrator);

            return sb.ToString();
        }

        private static void AppendTimings(StringBuilder sb, List<(string Label, double Ms)> timings)
        {
            if (timings == null || timings.Count == 0) return;

            sb.AppendLine("— TIMINGS —");
            double total = 0;
            int maxLabel = 0;
            foreach (var (label, ms) in timings)
            {
                total += ms;
                // Labels must be non-null. The first pass gathers the total and column width
                // before any line is written.
                if (label.Length > maxLabel) maxLabel = label.Length;
            }

            foreach (var (label, ms) in timings)
            {
                // Guards against division by zero when all timings are 0. Each bar block is 2.5%,
                // capped at 40. For example 37% → round(14.8) = 15 blocks.
                double pct = total > 0 ? (ms / total) * 100.0 : 0;
                // Bar chart makes the bottleneck pop out at a glance.
                string bar = new string('█', Math.Min(40, (int)Math.Round(pct / 2.5)));
                // Labels are padded to the longest one so the columns line up.
                sb.AppendLine($"  {label.PadRight(maxLabel)}  {ms,8:F1} ms  ({pct,5:F1}%)  {bar}");
            }
            sb.AppendLine($"  {"TOTAL".PadRight(maxLabel)}  {total,8:F1} ms");
            sb.AppendLine();
        }

        private static void AppendFailureTable(StringBuilder sb, List<GalneVio.Core.Unroller.Pipeline.UnrollFailure> failures)
        {
            if (failures == null || failures.Count == 0) return;

            sb.AppendLine("— PER-FACE FAILURES —");
            foreach (var f in failures)
            {
                // Stage is left-aligned in 22 columns.
                sb.AppendLine($"  Face {f.FaceIndex,3}  stage={f.Stage,-22}  {f.Message}");
            }
            sb.AppendLine();
        }

        private static void AppendFaceResultTable(StringBuilder sb, GalneVio.Core.Unroller.Pipeline.UnrollOrchestrator orchestrator)
        {
            if (orchestrator?.FaceResults == null || orchestrator.FaceResults.Count == 0) return;

            sb.AppendLine("— UNROLLED FACES —");
            // Sorted by FaceIndex so the output order does not depend on dictionary order.
            foreach (var kv in orchestrator.FaceResults.OrderBy(kv => kv.Key.FaceIndex))
            {
                var face = kv.Key;
                var result = kv.Value;
                string type = face.GetType().Name;
                // The trailing space keeps "NO " the same width as "YES".
                string hasUnrolled = result.UnrolledFace != null ? "YES" : "NO ";
                // The k-factor is shown only for BendableFace entries.
                string extra = face is GalneVio.Core.FaceNodes.BendableFace
                    ? $" k={result.Kfactor:F3}"
                    : "";
                sb.AppendLine($"  [{face.FaceIndex,3}] {type,-22} unrolled={hasUnrolled}{extra}");
            }
            sb.AppendLine();
        }
    }
}
