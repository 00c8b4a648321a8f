/*
 * Reports a sheet's feature counts and thickness plus one row per bend group, as a task-capable
 * Grasshopper component. In the pre-solve pass each sheet is read and a background task computes a
 * SheetStats. In the following pass, GetSolveResults picks up that result, and if none is
 * available the same work runs synchronously. ComputeStats fills the counts, and only when it
 * records no error does GetBendFeatures add the per-bend rows. SolveInstance then either raises
 * the error and nulls the data outputs, or writes the counts to outputs 0–6 and four parallel
 * lists to 8–11; output 7 is a separator that never receives data.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Nesting;
using Grasshopper.Kernel;
using GalneVio.Core.FaceNodes;
using GalneVio.PluginGrasshopper.Components.Params;
using System.Collections.Generic;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
    /// <summary>
    /// Surfaces structural details about a sheet for analysis purposes.
    /// </summary>
    public class GhSheetStats : GH_TaskCapableComponent<GhSheetStats.SheetStats>
    {
        public GhSheetStats()
            : base("Sheet Info", "SI", "Summarizes a sheet: how many flanges, bends, hems, and holes it has, plus the detected material thickness. Also lists the id, angle, fold direction, and inner radius of every bend. Use it to check what was detected before unrolling.", "GalneVio", "Analysis")
        {
        }

        public override Guid ComponentGuid => new Guid("DE194124-5030-498A-BF9D-41AFE13C2788");
        protected override System.Drawing.Bitmap Icon => Icons.Icon09Alt();
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// The outputs are numbers and text only, so there is nothing to draw in the viewport.
        /// </summary>
        public override bool IsPreviewCapable => false;

        /// <summary>The angle output on the plain "Sheet Info" component is in degrees.</summary>
        protected virtual bool AnglesInRadians => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to analyze.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Flanges", "F", "Number of flange faces.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bends", "B", "Number of bends.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Hems", "H", "Number of hems.", GH_ParamAccess.item);
            pManager.AddNumberParameter("I-Holes", "IH", "Number of isolated holes: holes that sit fully inside one flange.", GH_ParamAccess.item);
            pManager.AddNumberParameter("NI-Holes", "NIH", "Number of non-isolated holes: holes that touch a bend, inside it or across a bend line.", GH_ParamAccess.item);
            pManager.AddNumberParameter("C-Holes", "CSH", "Number of countersink holes.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Detected material thickness, in document units.", GH_ParamAccess.item);

            // This separator occupies index 7, which shifts the per-bend lists to 8–11. Those
            // indices are hard-coded in SolveInstance, so adding or reordering parameters means
            // updating them there too.
            pManager.AddGenericParameter("Per-Bend Lists", "---", "Separator. The outputs below are parallel per-bend lists.", GH_ParamAccess.item);
            pManager.AddTextParameter("Bend ID", "ID", "Per-bend id, for example B-A for a bend or HB-B for a hem.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend Angle", "BA", "Per-bend angle, in degrees.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Direction", "BD", "Per-bend fold direction (Up or Down).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend Radius", "BR", "Per-bend local inner radius, in document units.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The first pass queues one task per iteration. Each task captures its own ghSheet
            // local, so concurrent tasks do not share input.
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                DA.GetData(0, ref ghSheet);
                // Passing CancelToken lets Grasshopper cancel queued work when the solution is
                // interrupted.
                var task = Task.Run(() =>
                {
                    var solveData = ComputeStats(ghSheet?.ScriptVariable() as Sheet);
                    if (solveData.Error == null)
                    {
                        if (ghSheet?.Value != null) solveData.BendFeatures = GetBendFeatures(ghSheet.Value);
                    }
                    return solveData;
                }, CancelToken);
                
                // Returns without setting outputs, because results are written in the second pass
                // once GetSolveResults hands them back.
                TaskList.Add(task);
                return;
            }

            // GetSolveResults returns false when no precomputed result exists, for example when
            // parallel solving is off. The stats are then computed here on the calling thread,
            // using the same steps as the task.
            if (!GetSolveResults(DA, out SheetStats result))
            {
                GH_Sheet ghSheet = null;
                DA.GetData(0, ref ghSheet);

                result = ComputeStats(ghSheet?.ScriptVariable() as Sheet);
                if (result.Error == null)
                {
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
                    if (ghSheet?.Value != null) result.BendFeatures = GetBendFeatures(ghSheet.Value);
                }
            }

            // An error ends the solve after nulling outputs 0–6 and 8–11; the separator at 7 is
            // skipped as in the success path.
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                DA.SetData(0, null);
                DA.SetData(1, null);
                DA.SetData(2, null);
                DA.SetData(3, null);
                DA.SetData(4, null);
                DA.SetData(5, null);
                DA.SetData(6, null);
                DA.SetDataList(8, null);
                DA.SetDataList(9, null);
                DA.SetDataList(10, null);
                DA.SetDataList(11, null);
                return;
            }

            DA.SetData(0, result.Flanges);
            DA.SetData(1, result.Bends);
            DA.SetData(2, result.Hems);
            DA.SetData(3, result.IsolatedHoles);
            DA.SetData(4, result.NoneIsolatedHoles);
            DA.SetData(5, result.CountersinkHoles);
            DA.SetData(6, result.Thickness);

            // The fallback guards a null list. Otherwise BendFeatures is the initial empty list
            // whenever bend rows were not gathered, which yields four empty lists.
            var bendFeatures = result.BendFeatures ?? new List<BendFeature>();
            // The four projections walk the same list in the same order, so item i of each output
            // describes the same bend.
            DA.SetDataList(8, bendFeatures.Select(bf => bf.ID));
            DA.SetDataList(9, bendFeatures.Select(bf => bf.Angle));
            DA.SetDataList(10, bendFeatures.Select(bf => bf.Direction));
            DA.SetDataList(11, bendFeatures.Select(bf => bf.Radius));
        }

        private SheetStats ComputeStats(Sheet sheet)
        {
            var result = new SheetStats();
            // With no sheet, every count stays 0 and the error names the components that produce
            // sheets.
            if (sheet == null)
            {
                result.Error = "The sheet is empty. Connect a sheet from Manifold To Sheet or Non-Manifold To Sheet.";
                return result;
            }

            // An exception from any sheet property becomes the error text. The component then
            // shows an error instead of the task faulting.
            try
            {
                result.Thickness = sheet.Thickness;
                result.Radius = sheet.BendRadius;
                result.IsolatedHoles = sheet.NumberOfIsolatedHoles;
                result.CountersinkHoles = sheet.NumberOfCounterSinkHoles;
                result.Flanges = sheet.NumberOfFlanges;
                // Bends and Hems both come from the Bounds tuple, bends from Item1 and hems from
                // Item2.
                result.Bends = sheet.Bounds.Item1;
                result.Hems = sheet.Bounds.Item2;
                result.NoneIsolatedHoles = sheet.NumberOfNonIsolatedHoles;
            }
            catch (Exception ex)
            {
                result.Error = $"Could not read the sheet: {ex.Message}";
            }

            return result;
        }

        private List<BendFeature> GetBendFeatures(Sheet sheet)
        {
            var results = new List<BendFeature>();
            var handled = new HashSet<Guid>();
            // Bendable faces are ordered by index so rows come out in a stable order. The
            // bend-group set lets only the lowest-index face of each group produce a row. For
            // example, faces 4 and 9 sharing a group give one row, taken from face 4.
            foreach (var face in sheet.GetFaceNodes().Values.OfType<BendableFace>().OrderBy(f => f.GetIndex()))
            {
                // List each bend only once.
                if (handled.Contains(face.GetBendGroupId())) continue;
                handled.Add(face.GetBendGroupId());
                var prefix = face is HemFace ? "HB" : "B";
                // The ID joins the prefix and the face label, so a plain bend labelled A gives
                // "B-A" and a hem gives "HB-A". The angle is multiplied by DegreesPerRadian unless
                // AnglesInRadians is overridden to true, turning π/2 into 90.
                results.Add(new BendFeature
                {
                    ID = $"{prefix}-{face.GetLabel()}",
                    Angle = AnglesInRadians ? face.GetBendAngle() : face.GetBendAngle() * UnitSettings.DegreesPerRadian(),
                    Direction = face.GetBendDirection().ToString(),
                    Radius = face.GetLocalBendRadius()
                });
            }

            return results;
        }

        /// <summary>
        /// Carries one iteration's results from the background task to the output pass. A non-empty
        /// Error means the counts and bend rows are not written.
        /// </summary>
        public class SheetStats
        {
            public double Bends;
            public double Hems;
            public double Flanges;

            public double IsolatedHoles;

            public double CountersinkHoles;

            public double NoneIsolatedHoles;

            public double Radius;
            public double Thickness;

            public string Error;
            /// <summary>
            /// Starts as an empty list, so a sheet with no bendable faces still produces empty,
            /// non-null per-bend outputs.
            /// </summary>
            public List<BendFeature> BendFeatures { get; set; } = new List<BendFeature>();
        }

        /// <summary>
        /// Holds one per-bend row, whose four properties feed outputs 8–11 in parallel.
        /// </summary>
        public class BendFeature
        {
            public string ID { get; set; }
            public double Angle { get; set; }
            public string Direction { get; set; }
            public double Radius { get; set; }
        }
    }
}
