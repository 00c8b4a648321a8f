/*
 * Unrolls a sheet model into a flat pattern in a hidden, task-capable Grasshopper component,
 * always from the front side. The pre-solve pass of SolveInstance reads three inputs, configures
 * the bend compensation through ConfigureKFactor and queues Compute as a task. The second pass
 * collects the UnrollResults, or recomputes on the spot, then reports an error or writes the four
 * outputs. Any missing input stops that solve early in either pass.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE;

public class OBSOLETE_GhUnroller_UntilV0_7 : GH_TaskCapableComponent<OBSOLETE_GhUnroller_UntilV0_7.UnrollResults>
{
    public OBSOLETE_GhUnroller_UntilV0_7()
        : base("Unroller", "U", "Unrolls a sheet model based on its topology and K factor.", "GalneVio", "Unroller")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override Guid ComponentGuid => new Guid("dbe01e61-39db-4e45-8340-a81629e4a432");

    protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon11Alt();

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new PluginGrasshopper.Components.Params.Param_Sheet(), "Sheet", "S", "Sheet to be unrolled", GH_ParamAccess.item);
        pManager.AddGenericParameter("Compensation Strategy", "CS", "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Thicken", "T", "Thickens the unrolled sheet. This will increase computation time", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Unrolled", "U", "Unrolled Sheet");
        pManager.AddCurveParameter("Bend Axes", "BA", "Bend Axes", GH_ParamAccess.list);
        pManager.AddCurveParameter("Bend Regions", "BR", "Bend Regions", GH_ParamAccess.list);
        pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        global::Nesting.Sheet? sheet;
        global::Common.UnrollSettings settings;
        bool thicken;

        if (this.InPreSolve)
        {
            // --- PreSolve: Was der UI-Thread noch darf: Daten holen ---
            Params.GH_Sheet? sheetGoo = null;
            Grasshopper.Kernel.Types.GH_ObjectWrapper kFactorWrapper = new();
            thicken = false;

            // If any input can't be read, a null entry takes the task's place in TaskList and the
            // pre-solve pass ends for this iteration.
            if (!DA.GetData(0, ref sheetGoo))
            {
                TaskList.Add(null!);
                return;
            }
            if (!DA.GetData(1, ref kFactorWrapper))
            {
                TaskList.Add(null!);
                return;
            }
            if (!DA.GetData(2, ref thicken))
            {
                TaskList.Add(null!);
                return;
            }

            sheet = sheetGoo?.ScriptVariable() as global::Nesting.Sheet;
            settings = new global::Common.UnrollSettings();
            // GetData for input 1 succeeded above, so the wrapper's value is always handed to
            // ConfigureKFactor here. An unusable value posts an error and leaves settings at its
            // default compensation.
            ConfigureKFactor(kFactorWrapper.ScriptVariable(), settings);

            // Berechnung in einen Hintergrund-Thread verschieben
            var task = Task.Run(() => Compute(sheet!, settings, thicken), CancelToken);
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
                    
                if (!DA.GetData(0, ref sheetGoo)) return;
                if (!DA.GetData(1, ref kFactorWrapper)) return;
                if (!DA.GetData(2, ref thickenTmp)) return;

                var s = sheetGoo?.ScriptVariable() as global::Nesting.Sheet;
                var cfg = new global::Common.UnrollSettings();
                ConfigureKFactor(kFactorWrapper.ScriptVariable(), cfg);

                result = Compute(s!, cfg, thickenTmp);
            }

            // A null result leaves all outputs unset.
            if (result == null) return;

            // An error returns before any SetData call, so no partial geometry is output alongside
            // the message.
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
    }

    /// <summary>
    /// A null sheet sets an Error message rather than returning silently. The flattening service is
    /// always built with false as its third argument, so the back side is never used. Exceptions
    /// become the Error text.
    /// </summary>
    private UnrollResults Compute(global::Nesting.Sheet sheet, global::Common.UnrollSettings settings, bool thicken)
    {
        var results = new UnrollResults();

        if (sheet == null)
        {
            results.Error = "Invalid or null Sheet object.";
            return results;
        }

        try
        {
            var unroller = new global::Common.FlatteningService(sheet, settings, false);
            var unrollResult = unroller.Unroll();

            var output = unrollResult.GetOffsetOutcome(thicken);

            // A self-intersection warning is added here while the geometry is still returned, so
            // the warning and the outputs appear together.
            if(output.HasPoints)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unrolled geometry is self-intersecting. Please check the sheet model.");
            }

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
    /// A compensation strategy object is used as given, and a GH_Number becomes a constant K-factor
    /// without further checks. A GH_String must parse to a value in 0..1 inclusive, so "0.5" is
    /// accepted and "-0.1" posts an error. Any other type, including null, posts the same error and
    /// leaves settings unchanged.
    /// </summary>
    private void ConfigureKFactor(object? kFactorObject, global::Common.UnrollSettings settings)
    {
        var strategy = kFactorObject as Core.Unroller.CompensationStrategies.IBendCompensationStrategy;
        if (strategy != null)
        {
            settings.BendCompensation = strategy;
            return;
        }

        if (kFactorObject is Grasshopper.Kernel.Types.GH_Number ghNum)
        {
            settings.BendCompensation = new Core.Unroller.CompensationStrategies.ConstantKFactorStrategy(ghNum.Value);
            return;
        }
        else if (kFactorObject is Grasshopper.Kernel.Types.GH_String ghStr)
        {
            double kf;
            if (double.TryParse(ghStr.Value, out kf) && kf is >= 0 and <= 1)
            {
                settings.BendCompensation = new Core.Unroller.CompensationStrategies.ConstantKFactorStrategy(kf);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
            }
            return;
        }
        
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
    }

    // Eine Hilfsklasse, um mehrere Ergebnisse gleichzeitig zurückzugeben
    public class UnrollResults
    {
        public Brep? UnrolledBrep { get; set; }
        /// <summary>
        /// Lists start empty, so the SetDataList calls get non-null lists even when Compute stopped
        /// early.
        /// </summary>
        public List<Curve> BendAxes { get; set; } = [];
        public List<Curve> BendRegions { get; set; } = [];
        public Core.Unroller.UnrollerResult? UnrollResult { get; set; }
        public string? Error { get; set; }
    }
}
