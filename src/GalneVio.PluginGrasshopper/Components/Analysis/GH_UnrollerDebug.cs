/*
 * Takes a sheet, a back-side flag and an optional K-factor source, runs FaceUnroller's
 * error-collecting unroll, and outputs the flat BREP, a per-failure integer list and a text
 * report. ConfigureKFactor first sets the bend compensation on a fresh UnrollSettings, and its
 * returned description becomes the report's first line, so the dump states which compensation was
 * applied. UnrollCollectingErrors hands back stage timings, per-face failures and any fatal
 * exception through out parameters. Together with the result, these feed both the runtime messages
 * and ReportWriter.BuildReport.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
    /// <summary>
    /// Diagnostic version of the Unroller component that lets the caller set the K-factor.
    /// Runs the unroll pipeline with per-stage timings and surfaces per-face
    /// failures without throwing. Outputs the (possibly partial) flat Brep plus a
    /// textual diagnostic dump that can be pasted into chat for offline analysis.
    /// </summary>
    public class GH_UnrollerDebug : GH_Component
    {
        public GH_UnrollerDebug()
            : base("Unroller Debug", "UDebug",
                   "Runs the unroll pipeline with per-stage timings and surfaces per-face failures without throwing. Outputs the (possibly partial) flat BREP plus a diagnostic text dump. Paste the diagnostic into chat for debugging.",
                   "GalneVio", "Analysis") { }

        public override Guid ComponentGuid => new Guid("AD7E1F4B-5C6D-4E8F-9A1B-2C3D4E5F6A7B");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to unroll.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Back Side Up", "BSU", "If true, unrolls from the opposite side of the root face.", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("K Factor", "K",
                "Bend compensation, exactly as on the Unroller: a compensation strategy (from Bend Correction Table or Bend Deduction), or a plain number for a constant K-factor. Leave unset to run the constant 0.45 default. Which one was used is named in the dump, so a diagnostic can never quietly report the default as though a table had been applied.",
                GH_ParamAccess.item);
            // The K factor is optional. When it is unwired, ConfigureKFactor receives null and
            // leaves the settings' own compensation in place.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Unrolled", "U", "Partial unrolled BREP. Null on fatal failure.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Failed Faces", "FF", "Indices of faces that failed to unroll, in stage-encounter order.", GH_ParamAccess.list);
            pManager.AddTextParameter("Diagnostic", "D", "Textual dump of timings, failures, and unrolled-face results. Paste into chat for debugging.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Sheet ghSheet = null;
            bool backSide = false;
            var kFactorWrapper = new GH_ObjectWrapper();

            if (!DA.GetData(0, ref ghSheet)) return;
            DA.GetData(1, ref backSide);
            DA.GetData(2, ref kFactorWrapper);

            // ScriptVariable unwraps the goo to a Sheet. If that yields null, an error is raised,
            // only the diagnostic output receives a placeholder, and the unroll never runs.
            var sheet = ghSheet?.ScriptVariable() as Sheet;
            if (sheet == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Sheet input is null or invalid.");
                DA.SetData(2, "<null sheet input>");
                return;
            }

            var unrollerOptions = new UnrollSettings();
            // Runs before the FaceUnroller is built, so the settings object handed to its
            // constructor already carries the chosen compensation.
            var compensationDescription = ConfigureKFactor(kFactorWrapper?.ScriptVariable(), unrollerOptions);

            var manager = new FaceUnroller(sheet, unrollerOptions, backSide);
            
            // A fatal exception becomes an error message, while per-face failures become one
            // warning with their count. For example, three failures read "3 face(s) failed to
            // unroll".
            var result = manager.UnrollCollectingErrors(out var stageTimings, out var failedFaces, out var fatal);
            if (fatal != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Unroll fatal: {fatal.GetType().Name}: {fatal.Message}");
            if (failedFaces.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{failedFaces.Count} face(s) failed to unroll. See Diagnostic for details.");

            // Prepends the compensation line to the report, giving for example "Compensation:
            // constant K-factor 0.5" followed by ReportWriter's text.
            var diagnostic = $"Compensation: {compensationDescription}{Environment.NewLine}" +
                             ReportWriter.BuildReport(manager, result, stageTimings, failedFaces, fatal);

            Brep unrolledBrep = null;
            try
            {
                // The null-conditional chain leaves unrolledBrep null when there is no result or
                // no FlatResult. The catch swallows anything thrown while reading the Brep, so
                // outputs 1 and 2 are still set.
                unrolledBrep = result?.FlatResult?.Brep;
            }
            catch { /* keep diagnostic intact even if serialisation fails */ }

            var failedFaceIds = new List<int>(failedFaces.Count);
            // Collects each failure's ErrorCode, in the order failedFaces holds them.
            foreach (var f in failedFaces) failedFaceIds.Add(f.ErrorCode);

            DA.SetData(0, unrolledBrep);
            DA.SetDataList(1, failedFaceIds);
            DA.SetData(2, diagnostic);
        }

        /// <summary>
        /// Uses the connected K-factor source exactly as the Unroller does: a compensation strategy
        /// (Bend Correction Table or Bend Deduction), a plain number read as a constant K-factor, or
        /// nothing at all. Returns a description of what was used so the dump never presents the
        /// constant 0.45 default as though a table had been applied.
        /// </summary>
        private string ConfigureKFactor(object kFactorObject, UnrollSettings options)
        {
            // Cases are tried top to bottom: a compensation strategy, then a GH_Number, then text
            // that parses as a number. A GH_Number is used without a range check. Text must parse
            // with the current culture and fall within [0, 1], so "0.33" becomes 0.33, while "1.5"
            // fails the guard and lands in default.
            switch (kFactorObject)
            {
                case IBendCompensationStrategy strategy:
                    options.BendCompensation = strategy;
                    return strategy.GetType().Name;

                case GH_Number number:
                    options.BendCompensation = new ConstantKFactorStrategy(number.Value);
                    return $"constant K-factor {number.Value}";

                case GH_String text when double.TryParse(text.Value, out var k) && k >= 0 && k <= 1:
                    options.BendCompensation = new ConstantKFactorStrategy(k);
                    return $"constant K-factor {k}";

                // Neither this case nor default touches BendCompensation, so UnrollSettings keeps
                // whatever compensation it was created with.
                case null:
                    return "none wired — constant K-factor 0.45 (the unroller's default)";

                default:
                    // The error is only reported. The method still returns, so the unroll proceeds
                    // with the settings unchanged.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or a compensation strategy.");
                    return "INVALID input — fell back to constant K-factor 0.45";
            }
        }
    }
}
