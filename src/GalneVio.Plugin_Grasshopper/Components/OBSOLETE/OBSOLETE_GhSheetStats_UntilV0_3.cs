/*
 * Reads a Sheet and reports its counts of flanges, bends, hems and three kinds of holes, plus its
 * bend radius and thickness. It follows the task-capable pattern: the pre-solve pass queues
 * ComputeStats on a worker task, and the output pass collects the SheetStats or computes them
 * inline when none is waiting. ComputeStats turns a null sheet or any exception into error text
 * instead of throwing, and SolveInstance writes no outputs whenever that text is set.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Domain;
using GalneVio.Plugin_Grasshopper.Components.Params;
using System;
using System.Threading.Tasks;
namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhSheetStats_UntilV0_3 : GH_TaskCapableComponent<OBSOLETE_GhSheetStats_UntilV0_3.SheetStats>
    {
        public OBSOLETE_GhSheetStats_UntilV0_3()
            : base("Sheet Info", "SI",
                  "Analyzes sheet and outputs comprehensive statistics including features and physical properties.",
                  "GalneVio", "Utils")
        { }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SheetInfo;

        public override Guid ComponentGuid => new Guid("749498fe-b2ca-40f2-98ca-873b893c6aa1");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool IsPreviewCapable { get { return false; } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to analyze", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Counts are registered as number parameters, matching the double fields of
            // SheetStats.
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
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet)) return;

                // A wrapper whose value is not a Sheet, or a null wrapper, becomes null here;
                // ComputeStats then reports it as an error.
                var task = Task.Run(() => ComputeStats(ghSheet?.ScriptVariable() as Sheet), CancelToken);
                TaskList.Add(task);
                return;
            }

            // When no task result is waiting for this iteration, the input is read again and the
            // stats are computed on the calling thread.
            if (!GetSolveResults(DA, out SheetStats results))
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet)) return;
                results = ComputeStats(ghSheet?.ScriptVariable() as Sheet);
            }

            // Any error text ends the iteration before an output is set, so all eight outputs stay
            // empty.
            if (!string.IsNullOrWhiteSpace(results.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, results.Error);
                return;
            }

            DA.SetData(0, results.Flanges);
            DA.SetData(1, results.Bends);
            DA.SetData(2, results.Hems);
            DA.SetData(3, results.IsolatedHoles);
            DA.SetData(4, results.NoneIsolatedHoles);
            DA.SetData(5, results.CountersinkHoles);
            DA.SetData(6, results.Radius);
            DA.SetData(7, results.Thickness);
        }

        private SheetStats ComputeStats(Sheet sheet)
        {
            SheetStats results = new SheetStats();

            if (sheet == null)
            {
                results.Error = "Invalid or null Sheet object.";
                return results;
            }

            // Any exception thrown while reading the properties becomes the error text, so the
            // worker task does not fault.
            try
            {
                results.Thickness = sheet.Thickness;
                results.Radius = sheet.BendRadius;
                results.IsolatedHoles = sheet.NumberOfIsolatedHoles;
                results.CountersinkHoles = sheet.NumberOfCounterSinkHoles;
                results.Flanges = sheet.NumberOfFlanges;
                // BendCount is read as a pair: Item1 is the bend count and Item2 the hem count.
                results.Bends = sheet.BendCount.Item1;
                results.Hems = sheet.BendCount.Item2;
                results.NoneIsolatedHoles = sheet.NumberOfNonIsolatedHoles;
            }
            catch (Exception ex)
            {
                results.Error = $"Error during stat extraction: {ex.Message}";
            }

            return results;
        }

        /// <summary>
        /// Holds one sheet's values as doubles; Error stays null on success and is the only field
        /// set when the sheet is null.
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
