/*
 * Builds a plain-text unroll report in a fixed order: a header with the document tolerances, a
 * status line, the aborting exception when there is one, then the timing, error and per-face
 * sections. Each section helper returns without writing when its input is null or empty, so a
 * failed or never-attempted run still gets the header and status lines.
 */
namespace Common
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using Grasshopper.Kernel;
    using Rhino.Geometry;

    /// <summary>
    /// Text report for an unroll: overall status, reported errors, timings and per-face results.
    /// </summary>
    internal static class ReportWriter
    {
        /// <summary>
        /// Build the report.
        /// </summary>
        /// <param name="unroller">Unroller that ran, or null when computation was not attempted.</param>
        /// <param name="result">Unroll result.</param>
        /// <param name="timings">Per-step timings.</param>
        /// <param name="errors">Reported errors.</param>
        /// <param name="error">Exception that aborted the unroll, if any.</param>
        public static string BuildReport(FaceUnroller unroller, GalneVio.Core.Unroller.UnrollerResult result, System.Collections.Generic.List<System.ValueTuple<string, double>> timings, System.Collections.Generic.List<ErrorRecord> errors, System.Exception error)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(App.Resources.StringTable.aM());
            builder.AppendLine(string.Format(App.Resources.StringTable.am(), UnitSettings.AbsoluteTolerance(), UnitSettings.AngleTolerance()));

            // A null unroller or a null face map counts as zero unrolled faces, so a run that
            // never started still gets a status line.
            var unrolled = unroller?.GetUnrolledFaces()?.Count ?? 0;
            var issues = errors?.Count ?? 0;
            // The aborting exception takes precedence over reported errors. For example, one error
            // and no exception picks the middle string, while no errors and no exception picks the
            // last.
            var status = error != null ? App.Resources.StringTable.aO() : issues > 0 ? App.Resources.StringTable.an() : App.Resources.StringTable.aN();
            builder.AppendLine(string.Format(App.Resources.StringTable.ao(), status, unrolled, issues));
            builder.AppendLine();

            if (error != null)
            {
                builder.AppendLine(App.Resources.StringTable.aP());
                // Only the exception's type name and message are written, not its stack trace.
                builder.AppendLine(App.Resources.StringTable.ap() + error.GetType().Name + App.Resources.StringTable.aQ() + error.Message);
                builder.AppendLine();
            }

            // These calls fix the order in which the sections appear in the report.
            TimingSection.Append(builder, timings);
            AppendErrors(builder, errors);
            AppendFaces(builder, unroller);

            return builder.ToString();
        }

        private static void AppendErrors(System.Text.StringBuilder builder, System.Collections.Generic.List<ErrorRecord> errors)
        {
            if (errors == null || errors.Count == 0)
            {
                return;
            }

            builder.AppendLine(App.Resources.StringTable.aq());
            foreach (var issue in errors)
            {
                builder.AppendLine(string.Format(App.Resources.StringTable.aR(), issue.ErrorCode, issue.Message, issue.Source));
            }

            builder.AppendLine();
        }

        private static void AppendFaces(System.Text.StringBuilder builder, FaceUnroller unroller)
        {
            if (unroller?.GetUnrolledFaces() == null || unroller.GetUnrolledFaces().Count == 0)
            {
                return;
            }

            builder.AppendLine(App.Resources.StringTable.ar());
            // Faces are listed by ascending index rather than in the map's own enumeration order.
            foreach (var pair in unroller.GetUnrolledFaces().OrderBy(x => x.Key.GetIndex()))
            {
                var face = pair.Key;
                var diag = pair.Value;
                var type = face.GetType().Name;
                // A face counts as unrolled when its result carries a brep.
                var status = diag.Brep != null ? App.Resources.StringTable.@as() : App.Resources.StringTable.aS();
                // The K-factor is shown only for bendable faces; every other face gets a fixed
                // resource string instead.
                var kFactorText = face is GalneVio.Core.FaceNodes.BendableFace ? string.Format(App.Resources.StringTable.at(), diag.KFactor) : App.Resources.StringTable.aT();
                builder.AppendLine(string.Format(App.Resources.StringTable.aU(), face.GetIndex(), type, status, kFactorText));
            }

            builder.AppendLine();
        }
    }
}
