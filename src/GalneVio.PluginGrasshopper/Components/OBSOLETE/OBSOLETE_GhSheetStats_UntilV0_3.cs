/*
 * Reports a sheet's feature counts, bend radius and thickness, and computes them on a background
 * task when Grasshopper runs the component in parallel. In that mode SolveInstance is called twice
 * per iteration. The pre-solve pass reads the sheet and queues ComputeStats, and the second pass
 * collects the finished SheetStats through GetSolveResults. If no result is waiting, the second
 * pass computes the stats itself. ComputeStats catches exceptions and a missing sheet into
 * SheetStats.Error, which SolveInstance reports as an error message with no outputs set.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Common;
using Grasshopper.Kernel;
using Nesting;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Analyzes a sheet and outputs its feature counts and physical properties.
    /// </summary>
    public class OBSOLETE_GhSheetStats_UntilV0_3 : GH_TaskCapableComponent<OBSOLETE_GhSheetStats_UntilV0_3.SheetStats>
    {
        public OBSOLETE_GhSheetStats_UntilV0_3()
          : base("Sheet Info", "SI",
              "Analyzes sheet and outputs comprehensive statistics including features and physical properties.",
              "GalneVio", "Analysis") { }

        protected override Bitmap Icon => Icons.Icon09Alt();

        public override Guid ComponentGuid => new Guid("749498fe-b2ca-40f2-98ca-873b893c6aa1");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool IsPreviewCapable => false;


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Sheet(),
                "Sheet",
                "S",
                "Sheet to analyze",
                GH_ParamAccess.item
            );
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Every output is a number parameter, so the counts are sent out as doubles.
            pManager.AddNumberParameter("Flanges", "F", "Number of flanges", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bends", "B", "Number of bends", GH_ParamAccess.item);
            pManager.AddNumberParameter("Hems", "H", "Number of hems", GH_ParamAccess.item);
            pManager.AddNumberParameter("I-Holes", "Ho", "Isolated holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("NI-Holes", "NIH", "Non-isolated holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("C-Holes", "CSH", "Countersink holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bend Radius", "R", "Inner bend radius", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Material thickness", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // True only during the first pass of a parallel solve, when inputs are gathered and
            // tasks are queued.
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet))
                {
                    // Adding null keeps one TaskList entry per iteration, so the results of later
                    // iterations still line up with their own data.
                    TaskList.Add(null);
                    return;
                }

                // Anything that is not a Sheet becomes null through the cast, and ComputeStats
                // then returns an error instead of throwing. The token is handed to Task.Run along
                // with the work.
                var task = Task.Run(() => ComputeStats((ghSheet?.ScriptVariable() as Sheet)), CancelToken);
                TaskList.Add(task);
            }
            else
            {
                // When no task result is available, the sheet is read again and the stats are
                // computed on this thread.
                if (!GetSolveResults(DA, out SheetStats sheetStats))
                {
                    GH_Sheet ghSheet = null;

                    if (!DA.GetData(0, ref ghSheet))
                        return;

                    sheetStats = ComputeStats((ghSheet?.ScriptVariable() as Sheet));
                }

                // A null result ends the solve with no outputs and no message.
                if (sheetStats == null) return;

                if (!string.IsNullOrWhiteSpace(sheetStats.Error))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, sheetStats.Error);
                    return;
                }

                DA.SetData(0, sheetStats.Flanges);
                DA.SetData(1, sheetStats.Bends);
                DA.SetData(2, sheetStats.Hems);
                DA.SetData(3, sheetStats.IsolatedHoles);
                DA.SetData(4, sheetStats.NoneIsolatedHoles);
                DA.SetData(5, sheetStats.CountersinkHoles);
                DA.SetData(6, sheetStats.Radius);
                DA.SetData(7, sheetStats.Thickness);
            }
        }

        private SheetStats ComputeStats(Sheet sheet)
        {
            SheetStats stats = new SheetStats();

            if (sheet == null)
            {
                stats.Error = "Invalid or null Sheet object.";
                return stats;
            }

            try
            {
                stats.Thickness = sheet.Thickness;
                stats.Radius = sheet.BendRadius;
                stats.IsolatedHoles = sheet.NumberOfIsolatedHoles;
                stats.CountersinkHoles = sheet.NumberOfCounterSinkHoles;
                stats.Flanges = sheet.NumberOfFlanges;
                // Bends and hems are read from sheet.Bounds: Item1 gives bends and Item2 gives
                // hems.
                stats.Bends = sheet.Bounds.Item1;
                stats.Hems = sheet.Bounds.Item2;
                stats.NoneIsolatedHoles = sheet.NumberOfNonIsolatedHoles;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; fields assigned before the throw stay set
                // but are never output.
                stats.Error = $"Error during stat extraction: {ex.Message}";
            }

            return stats;
        }

        /// <summary>
        /// Carries results from the task back to SolveInstance; when Error holds text, the numeric
        /// fields are not used.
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
        }
    }
}
