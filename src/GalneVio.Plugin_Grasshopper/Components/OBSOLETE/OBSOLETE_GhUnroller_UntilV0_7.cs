/*
 * Unrolls one sheet using a K factor or a bend compensation strategy, and outputs the flat Brep,
 * bend axes, bend regions and the raw unroller result. During the pre-solve pass it reads inputs,
 * builds UnrollOptions and queues Compute on a background task. In the following pass it collects
 * that task's UnrollResults. If no result is available, it repeats the input steps and computes
 * synchronously. Compute returns failures in UnrollResults.Error instead of throwing, so the
 * output step either reports that error or sets all four outputs.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhUnroller_UntilV0_7 : GH_TaskCapableComponent<OBSOLETE_GhUnroller_UntilV0_7.UnrollResults>
    {
        public OBSOLETE_GhUnroller_UntilV0_7()
            : base("Unroller", "U", "Unrolls a sheet model based on its topology and K factor.", "GalneVio",
                "Unroller")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override Guid ComponentGuid => new Guid("dbe01e61-39db-4e45-8340-a81629e4a432");

        protected override Bitmap Icon => Resources.Unroll;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to be unrolled", GH_ParamAccess.item);

            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter("Thicken", "T",
                "Thickens the unrolled sheet. This will increase computation time",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Unrolled", "U", "Unrolled Sheet", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Axes", "BA", "Bend Axes", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Regions", "BR", "Bend Regions", GH_ParamAccess.list);
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                // 1. Collect input data
                GH_Sheet? goSheet = null;
                // A missing input ends this iteration without queuing a task.
                if (!DA.GetData(0, ref goSheet)) return;

                var goKFactor = new GH_ObjectWrapper();
                if (!DA.GetData(1, ref goKFactor)) return;

                var thicken = false;
                if (!DA.GetData(2, ref thicken)) return;

                var sheet = goSheet?.ScriptVariable() as Sheet;

                // 4. Prepare settings
                var settings = new UnrollOptions();
                // An unusable K factor adds an error but still lets the task run with whatever
                // strategy UnrollOptions already holds.
                ConfigureKFactor(goKFactor.ScriptVariable(), settings);

                // 5. Offload work to a background task
                var task = Task.Run(() => Compute(sheet, settings, thicken), CancelToken);
                TaskList.Add(task);
                return;
            }

            // A missing task result is handled by computing on the current thread with the same
            // input steps.
            if (!GetSolveResults(DA, out UnrollResults result))
            {
                GH_Sheet? goSheet = null;
                if (!DA.GetData(0, ref goSheet)) return;

                var goKFactor = new GH_ObjectWrapper();
                if (!DA.GetData(1, ref goKFactor)) return;

                var thicken = false;
                if (!DA.GetData(2, ref thicken)) return;

                var sheet = goSheet?.ScriptVariable() as Sheet;

                var settings = new UnrollOptions();
                ConfigureKFactor(goKFactor.ScriptVariable(), settings);
                result = Compute(sheet, settings, thicken);
            }


            // 6. Output results or report error
            if (!string.IsNullOrEmpty(result.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }

            DA.SetData(0, result.UnrolledBrep);
            DA.SetDataList(1, result.BendAxes);
            DA.SetDataList(2, result.BendRegions);
            DA.SetData(3, result.UnrollResult);
        }

        private UnrollResults Compute(Sheet? sheet, UnrollOptions settings, bool thicken)
        {
            var res = new UnrollResults();

            // This is reached when the input was missing or its script value was not a Sheet.
            if (sheet == null)
            {
                res.Error = "Invalid or null Sheet object.";
                return res;
            }

            try
            {
                var unroller = new SheetUnroller(sheet, settings);
                var result = unroller.Unroll();
                var unrollResultGeometry = result.GetUnrolledGeometry(thicken);

                // The warning is added from within Compute, which may be running on the background
                // task.
                if (unrollResultGeometry.IsSelfIntersecting)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Unrolled geometry is self-intersecting. Please check the sheet model.");

                res.UnrolledBrep = unrollResultGeometry.Geometry;
                res.BendAxes = result.GetBendAxes().Axes.ToList();
                res.BendRegions = result.GetBendRegions().Regions.ToList();
                res.UnrollResult = result;
            }
            catch (Exception ex)
            {
                // Any exception from unrolling or geometry extraction becomes an error message
                // instead of escaping the task.
                res.Error = "Error during unrolling: " + ex.Message;
            }

            return res;
        }


        private void ConfigureKFactor(object kFactorObject, UnrollOptions settings)
        {
            // A strategy object takes priority and is used exactly as supplied.
            if (kFactorObject is IBendCompensationStrategy strategy)
            {
                settings.BendCompensationStrategy = strategy;
                return;
            }

            switch (kFactorObject)
            {
                case GH_Number goNumber:
                    // The number is used as the K factor as is; the 0 to 1 range check below
                    // applies only to string input.
                    settings.BendCompensationStrategy = new ConstantKFactorCompensation(goNumber.Value);
                    return;
                case GH_String goString:
                    // Parse the string as a double
                    var parsed = double.TryParse(goString.Value, out var kFactor);
                    // For example, "0.33" is accepted, while "1.5" or "abc" leave settings
                    // unchanged and add an error.
                    if (parsed && kFactor >= 0 && kFactor <= 1)
                        settings.BendCompensationStrategy = new ConstantKFactorCompensation(kFactor);
                    else
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
                    return;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
                    break;
            }
        }

        /// <summary>
        /// Carries the outcome from Compute to the output step; a non-empty Error means the
        /// geometry fields were not filled, and the curve lists default to empty.
        /// </summary>
        public class UnrollResults
        {
            public Brep? UnrolledBrep { get; set; }

            public UnrollerResult? UnrollResult { get; set; }

            public string? Error { get; set; }

            public List<Curve> BendAxes { get; set; } = [];

            public List<Curve> BendRegions { get; set; } = [];
        }
    }
}
