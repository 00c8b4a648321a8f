/*
 * Grasshopper component that unrolls a Sheet into a flat Brep using a bend compensation strategy,
 * optionally on background tasks. When it runs in parallel, GH_TaskCapableComponent calls
 * SolveInstance in two passes. The pre-solve pass reads the inputs, configures UnrollOptions and
 * queues Compute on a task; the second pass takes the finished UnrollResults from GetSolveResults.
 * If no queued result is available, the same inputs are read again and Compute runs inline.
 * Compute wraps SheetUnroller and packs either the flat geometry, bend axes, bend regions and raw
 * UnrollerResult, or an error string, into UnrollResults for output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.Plugin_Grasshopper.Components.Params;
using Point = System.Drawing.Point;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling;

public class GhUnroller : GH_TaskCapableComponent<GhUnroller.UnrollResults>
{
    public GhUnroller() : base("Unroller", "U", "Unrolls a sheet model based on its topology and K factor.",
        "GalneVio", "Unroller")
    {
    }

    public override Guid ComponentGuid => new("0119E026-2E8A-49B2-9899-F5486A3ADCBE");

    protected override Bitmap Icon => Properties.Resources.Unroll;

    /// <summary>
    /// Carries one unroll's outputs from Compute to SolveInstance. A non-empty Error means no
    /// outputs are set; the two lists start empty, so a failed result still holds non-null lists.
    /// </summary>
    public class UnrollResults
    {
        public Brep UnrolledBrep { get; set; }
        public List<Curve> BendAxes { get; set; } = new List<Curve>();
        public List<Curve> BendRegions { get; set; } = new List<Curve>();
        public UnrollerResult UnrollResult { get; set; }

        public string Error { get; set; }
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to be unrolled", GH_ParamAccess.item);
        pManager.AddGenericParameter("Compensation Strategy", "CS", "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Back Side Up", "BSU", "If true the opposite side of the root face will be used for unrolling. Resulting also in a flipped unrolled sheet.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Thicken", "T", "Thickens the unrolled sheet. This will increase computation time", GH_ParamAccess.item, false);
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
        // The pre-solve pass only gathers inputs and starts work without setting outputs; the
        // result is collected in the later pass.
        if (InPreSolve)
        {
            GH_Sheet sheetGoo = null;
            var kFactor = new GH_ObjectWrapper();
            bool thicken = false;
            bool useBackSide = false;
            
            if (!DA.GetData(0, ref sheetGoo))
            {
                return;
            }

            if (!DA.GetData(1, ref kFactor))
            {
                return;
            }

            if (!DA.GetData(2, ref useBackSide))
            {
                return;
            }
            
            if (!DA.GetData(3, ref thicken))
            {
                return;
            }

            // A goo of another type gives null here, which Compute turns into an error result
            // instead of an exception.
            var sheet = sheetGoo?.ScriptVariable() as Sheet;
            var settings = new UnrollOptions();

            // The strategy is resolved before the task starts. A bad K-factor input only adds a
            // message here, and the unroll still runs with whatever strategy settings holds.
            ConfigureKFactor(kFactor.ScriptVariable(), settings);

            // CancelToken lets Grasshopper cancel queued work, and adding the task to TaskList
            // lets the base class collect its result.
            var task = Task.Run(() => Compute(sheet, settings, thicken, useBackSide), CancelToken);
            TaskList.Add(task);
            return;
        }

        // This returns false when no pre-computed result exists for the iteration, such as when
        // parallel solving is off. In that case the inputs are read again and Compute runs
        // synchronously.
        if (!GetSolveResults(DA, out UnrollResults result))
        {
            GH_Sheet sheetGoo = null;
            var kFactor = new GH_ObjectWrapper();
            bool thicken = false;
            bool useBackSide = false;
            
            if (!DA.GetData(0, ref sheetGoo))
            {
                return;
            }

            if (!DA.GetData(1, ref kFactor))
            {
                return;
            }

            if (!DA.GetData(2, ref useBackSide))
            {
                return;
            }
            
            if (!DA.GetData(3, ref thicken))
            {
                return;
            }

            var sheet = sheetGoo?.ScriptVariable() as Sheet;
            var settings = new UnrollOptions();

            ConfigureKFactor(kFactor.ScriptVariable(), settings);
            result = Compute(sheet, settings, thicken, useBackSide);
        }

        // An error result adds a message and leaves every output unset.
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

    /// <summary>
    /// In the parallel path this runs on a task. Any exception from unrolling or from geometry
    /// extraction is caught and returned as Error, so the exception does not propagate out of the
    /// task.
    /// </summary>
    private UnrollResults Compute(Sheet sheet, UnrollOptions settings, bool thicken, bool useBackSide)
    {
        var result = new UnrollResults();

        if (sheet == null)
        {
            result.Error = "Invalid or null Sheet object.";
            return result;
        }

        try
        {
            var unroller = new SheetUnroller(sheet, settings, useBackSide);

            var unrollResult = unroller.Unroll();
            // thicken asks for the unrolled geometry with material thickness added, at extra
            // computation cost.
            var unrolledGeometryResult = unrollResult.GetUnrolledGeometry(thicken);
            // Self-intersection is only a warning; the geometry is still returned.
            if (unrolledGeometryResult.IsSelfIntersecting)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Unrolled geometry is self-intersecting. Please check the sheet model.");
            }

            result.UnrolledBrep = unrolledGeometryResult.Geometry;
            result.BendAxes = unrollResult.GetBendAxes().Axes.ToList();
            result.BendRegions = unrollResult.GetBendRegions().Regions.ToList();
            result.UnrollResult = unrollResult;
        }
        catch (Exception ex)
        {
            result.Error = $"Error during unrolling: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Sets settings.BendCompensationStrategy from the Compensation Strategy input. An
    /// IBendCompensationStrategy, such as one built by the table components, is used as is, and a
    /// number becomes a constant K-factor as given. Text must parse to a value in 0 to 1, so "0.44"
    /// gives 0.44, while "1.5" or "abc" add an error. Any other input only adds an error message
    /// and leaves settings unchanged.
    /// </summary>
    private void ConfigureKFactor(object kFactorObject, UnrollOptions settings)
    {
        switch (kFactorObject)
        {
            case IBendCompensationStrategy compensationStrategy:
                settings.BendCompensationStrategy = compensationStrategy;
                break;
            case GH_Number ghNumber:
                settings.BendCompensationStrategy = new ConstantKFactorCompensation(ghNumber.Value);
                break;
            case GH_String ghString:
                // double.TryParse uses the current culture, so the accepted decimal separator
                // depends on system settings.
                var isNumber = double.TryParse(ghString.Value, out var number);
                if (isNumber && number >= 0 && number <= 1)
                {
                    settings.BendCompensationStrategy = new ConstantKFactorCompensation(number);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
                }

                break;
            default:
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");

                break;
        }
    }
}
