/*
 * Flattens a sheet model into a flat pattern inside a hidden, task-capable Grasshopper component.
 * In the pre-solve pass, SolveInstance reads the four inputs on the UI thread, turns the
 * compensation input into an UnrollSettings strategy through ConfigureKFactor and starts Compute
 * as a background task. In the second pass it takes the UnrollResults back, or computes
 * synchronously if none is available, then posts messages and writes the outputs. Compute calls
 * the flattening service and packs the flat Brep, bend axis curves, bend region curves and the
 * full result into UnrollResults, and it writes nothing else.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

using Grasshopper.Kernel;

using Rhino.Geometry;

using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE;

public class OBSOLETE_GhUnroller_UntilAnalytic : GH_TaskCapableComponent<OBSOLETE_GhUnroller_UntilAnalytic.UnrollResults>
{
    public OBSOLETE_GhUnroller_UntilAnalytic()
        : base("Old Unroller", "U", "Unfolds a sheet into its flat pattern. It walks the sheet's bends in order, rotates each flange flat, and compensates the bend length so the flat pattern folds back to the correct dimensions. Bend length is compensated either by a static K-factor or by a compensation strategy (K-factor table, bend deduction, or a press-brake correction table). Besides the flat BREP it returns the bend axis lines and bend region surfaces (useful for drawings) and a detailed Unroll Result for the Unrolled Bend Info component.", "GalneVio", "Unroller")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override Guid ComponentGuid => new Guid("0119E026-2E8A-49B2-9899-F5486A3ADCBE");

    protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon11Alt();

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new PluginGrasshopper.Components.Params.Param_Sheet(), "Sheet", "S", "The sheet to unroll into a flat pattern.", GH_ParamAccess.item);

        pManager.AddGenericParameter(
            "Compensation Strategy",
            "CS",
            "How to compensate the bend length. Either a static K-factor as a number between 0 and 1 (0.5 is a reasonable start for most metals), or a compensation strategy from the K Factor Table, Direction-Sensitive K-Factor, Bend Deduction, or Bend Correction Table component.",
            GH_ParamAccess.item);

        pManager.AddBooleanParameter(
            "Back Side Up",
            "BSU",
            "If true, the sheet is unrolled from the opposite side of the root face, which produces a mirrored flat pattern. Use this when the flat pattern comes out facing the wrong way.",
            GH_ParamAccess.item,
            false);

        pManager.AddBooleanParameter(
            "Thicken",
            "T",
            "If true, the flat pattern is given the sheet's material thickness (a 3D solid) instead of a flat surface. This is slower; leave it off unless you need the solid.",
            GH_ParamAccess.item,
            false);
    }


    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Unrolled", "U", "The flat pattern. A surface, or a solid if Thicken is on.");
        pManager.AddCurveParameter("Bend Axes", "BA", "The centerline of each bend on the flat pattern, as a line. Useful for dimensioning and drawings.", GH_ParamAccess.list);
        pManager.AddCurveParameter("Bend Regions", "BR", "The flattened area each bend occupies on the flat pattern, as boundary curves.", GH_ParamAccess.list);
        pManager.AddGenericParameter("Unroll Result", "UR", "Detailed unroll data (angles, directions, allowances, transforms). Wire into Unrolled Bend Info.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        global::Nesting.Sheet? sheet;
        global::Common.UnrollSettings settings;
        bool thicken, useBackSide;

        // Grasshopper runs SolveInstance twice for task-capable components: first to gather inputs
        // and queue tasks, then to hand each task's result to the outputs.
        if (this.InPreSolve)
        {
            // --- PreSolve: Was der UI-Thread noch darf: Daten holen ---
            Params.GH_Sheet? sheetGoo = null;
            Grasshopper.Kernel.Types.GH_ObjectWrapper kFactorWrapper = new();
            thicken = false;
            useBackSide = false;

            // Return values are ignored, so a missing input keeps its default: a null sheet, and
            // false for both flags.
            DA.GetData(0, ref sheetGoo);
            DA.GetData(1, ref kFactorWrapper);      
            DA.GetData(2, ref useBackSide);
            DA.GetData(3, ref thicken);

            sheet = sheetGoo?.ScriptVariable() as global::Nesting.Sheet;
            settings = new global::Common.UnrollSettings();
            // With no compensation input, ConfigureKFactor is skipped and settings keeps whatever
            // default BendCompensation UnrollSettings has.
            var kFactorObj = kFactorWrapper?.ScriptVariable();
            if (kFactorObj != null)
            {
                // Called here on the UI thread, so any runtime messages it adds come from the UI
                // thread rather than from the task.
                ConfigureKFactor(kFactorObj, settings);
            }

            // Berechnung in einen Hintergrund-Thread verschieben
            var task = Task.Run(() => Compute(sheet!, settings, thicken, useBackSide), CancelToken);
            TaskList.Add(task);
        }
        else
        {
            // --- PostSolve: Ergebnisse aus dem Hintergrund-Thread abholen ---
            if (GetSolveResults(DA, out UnrollResults result) == false)
            {
                // Falls Task fehlschlägt oder abgebrochen wird (erzwingt einen Durchlauf falls noch nicht gelöst).
                Params.GH_Sheet? sheetGoo = null;
                Grasshopper.Kernel.Types.GH_ObjectWrapper kFactorWrapper = new();
                bool thickenTmp = false;
                bool useBackSideTmp = false;

                DA.GetData(0, ref sheetGoo);
                DA.GetData(1, ref kFactorWrapper);
                DA.GetData(2, ref useBackSideTmp);
                DA.GetData(3, ref thickenTmp);

                var s = sheetGoo?.ScriptVariable() as global::Nesting.Sheet;
                var cfg = new global::Common.UnrollSettings();
                var kFactorObj = kFactorWrapper?.ScriptVariable();
                if (kFactorObj != null)
                {
                    ConfigureKFactor(kFactorObj, cfg);
                }

                result = Compute(s!, cfg, thickenTmp, useBackSideTmp);
            }

            // An error is reported, but the outputs below are still set: the Brep is null and the
            // lists are empty, because Compute filled nothing after the exception.
            if (!string.IsNullOrEmpty(result?.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
            }

            // IsSelfIntersecting comes from the offset outcome's HasPoints flag set in Compute.
            if (result?.IsSelfIntersecting == true)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unrolled geometry is self-intersecting. Please check the sheet model.");
            }

            DA.SetData(0, result?.UnrolledBrep);
            // The ?? fallbacks keep both list outputs non-null even if result is null.
            DA.SetDataList(1, result?.BendAxes ?? new List<Curve>());
            DA.SetDataList(2, result?.BendRegions ?? new List<Curve>());
            DA.SetData(3, result?.UnrollResult);
        }
    }

    /// <summary>
    /// A null sheet returns empty results with no Error, so the component shows empty outputs
    /// without a message. Any exception from the flattening service is turned into the Error text
    /// instead of being thrown.
    /// </summary>
    private UnrollResults Compute(global::Nesting.Sheet sheet, global::Common.UnrollSettings settings, bool thicken, bool useBackSide)
    {
        var results = new UnrollResults();

        if (sheet == null) return results;

        try
        {
            var unroller = new global::Common.FlatteningService(sheet, settings, useBackSide);
            var unrollResult = unroller.Unroll();

            // Thicken selects whether the outcome's Brep is the thickened solid or the flat
            // surface; HasPoints is read as the self-intersection flag.
            var output = unrollResult.GetOffsetOutcome(thicken);

            results.IsSelfIntersecting = output.HasPoints;
            results.UnrolledBrep = output.Brep;
            // Bend axes come from the edge line curves and bend regions from the outline curves of
            // the same unroll result.
            results.BendAxes = unrollResult.EdgeLineCurves().Curves.ToList();
            results.BendRegions = unrollResult.OutlineCurves().Curves.ToList();
            results.UnrollResult = unrollResult;
        }
        catch (Exception ex)
        {
            results.Error = $"Error during unrolling: {ex.Message}";
        }

        return results;
    }

    /// <summary>
    /// Checks run in order. A compensation strategy object is used as given, and a GH_Number
    /// becomes a constant K-factor directly. A GH_String is parsed and accepted only in 0..1
    /// inclusive, so "0.33" gives 0.33, while "1.5" or "abc" posts an error and leaves settings
    /// unchanged. Any other type also posts an error.
    /// </summary>
    private void ConfigureKFactor(object? kFactorObject, global::Common.UnrollSettings settings)
    {
        if (kFactorObject is IBendCompensationStrategy strategy)
        {
            settings.BendCompensation = strategy;
            return;
        }

        if (kFactorObject is Grasshopper.Kernel.Types.GH_Number ghNum)
        {
            settings.BendCompensation = new ConstantKFactorStrategy(ghNum.Value);
            return;
        }
        else if (kFactorObject is Grasshopper.Kernel.Types.GH_String ghStr)
        {
            double kf;
            if (double.TryParse(ghStr.Value, out kf) && kf >= 0 && kf <= 1)
            {
                settings.BendCompensation = new ConstantKFactorStrategy(kf);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
            }
            return;
        }
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
    }

    /// <summary>
    /// Carries everything from the background task to the post-solve pass. The lists start empty,
    /// so they stay non-null when unrolling fails or the sheet is null.
    /// </summary>
    public class UnrollResults
    {
        public Brep? UnrolledBrep { get; set; }
        public List<Curve> BendAxes { get; set; } = [];
        public List<Curve> BendRegions { get; set; } = [];
        public UnrollerResult? UnrollResult { get; set; }
        public string? Error { get; set; }
        public bool IsSelfIntersecting { get; set; } = false;
    }

}
