/*
 * Converts a non-manifold Brep, with a sheet thickness and bend radius, into a Sheet using
 * Grasshopper's task-capable pattern. SolveInstance reads the five required inputs.
 * ProcessOptionalParameters then expands the hem widths and unwraps the relief options, and both
 * go into an NmPreprocessorOptions. In the pre-solve pass, Compute is queued on a Task. In the
 * next pass, GetSolveResults returns that task's result, or Compute runs synchronously when none
 * is available. SolveResults carries the sheet or the error text back, and SolveInstance turns it
 * into runtime messages and output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion;
using GalneVio.Plugin_Grasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneVio.Core.Creation.NonManifoldConversion.BendRelief;
using GalneVio.Core.Domain;

namespace GalneVio.Plugin_Grasshopper.Components.Creation;

public class GH_NonManifoldToSheet : GH_TaskCapableComponent<GH_NonManifoldToSheet.SolveResults>
{
    public GH_NonManifoldToSheet()
        : base("Non-Manifold to Sheet", "NM2Sheet",
            "Converts a non-manifold Brep into a sheet object with specified thickness and bend properties",
            "GalneVio", "Creation")
    {
    }


    public override Guid ComponentGuid => new("F17CDA80-0168-4E3F-9AAA-26B6B76EB17D");

    protected override System.Drawing.Bitmap Icon => Properties.Resources.NMTS;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B",
            "Input non-manifold Brep geometry to convert into a sheet. Can be any surface-based geometry without thickness, fillets, or bends. " +
            "The conversion will analyze the topology and generate a sheet representation.", GH_ParamAccess.item);

        pManager.AddNumberParameter("Thickness", "ST",
            "Sheet thickness to be used for the conversion. This value is used to determine the sheet properties and is essential for accurate topology graph generation.",
            GH_ParamAccess.item, 1);

        pManager.AddNumberParameter("Bend Radius", "BR",
            "Bend radius to be used for the conversion. This value is used to determine the bend properties and is essential for accurate topology graph generation.",
            GH_ParamAccess.item, 1);

        pManager.AddBooleanParameter("Flip Offset", "FO",
            "If true, reverses the offset direction when generating the sheet. It does not affect the bend direction",
            GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Flip Bend Direction", "FBD",
            "If true, reverses the bend direction when generating the sheet. It does not affect the offset direction",
            GH_ParamAccess.item, false);

        pManager.AddNumberParameter("Hem Detection Widths", "HDW",
            "List of width values used to identify hem features in the sheet model. A hem is detected when the distance between two parallel edges " +
            "matches one of these specified widths. These values represent the width of surfaces that should be recognized as hem surfaces. " +
            "For each width value provided, an additional adjusted width (width-2*thickness) will be automatically calculated and used if greater than zero.",
            GH_ParamAccess.list);

        pManager.AddGenericParameter("Relief Options", "RO",
            "Options for creating bend relief slots. This parameter allows you to specify the type of relief slot to be created during the conversion process.",
            GH_ParamAccess.item);

        // Hem widths and relief options may be left unconnected; ProcessOptionalParameters
        // substitutes an empty list and a default BendReliefOptions.
        pManager[5].Optional = true;
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        var thickness = 1.0;
        var bendRadius = 1.0;
        var flipOffset = false;
        var flipBendDirection = false;

        if (!DA.GetData(0, ref brep))
            return;
        if (!DA.GetData(1, ref thickness))
            return;
        if (!DA.GetData(2, ref bendRadius))
            return;
        if (!DA.GetData(3, ref flipOffset))
            return;
        if (!DA.GetData(4, ref flipBendDirection))
            return;

        var (hemDetectionWidths, reliefOptions) = ProcessOptionalParameters(DA, thickness);

        var processingOptions = new NmPreprocessorOptions
        {
            BendReliefOptions = reliefOptions,
            HemDetectionWidth = hemDetectionWidths
        };


        // The inputs are captured into the lambda so the background task does not touch DA. The
        // method returns without output, and the result is picked up in the following solve pass.
        if (InPreSolve)
        {
            var task = Task.Run(() => Compute(brep, thickness, bendRadius, flipOffset,
                flipBendDirection, processingOptions), CancelToken);
            TaskList.Add(task);
            return;
        }

        // When no queued result exists for this iteration, the same Compute call runs on the solve
        // thread, so both paths produce identical SolveResults.
        if (!GetSolveResults(DA, out SolveResults? result))
            result = Compute(brep, thickness, bendRadius, flipOffset,
                flipBendDirection, processingOptions);

        // Messages and output are applied here on the solve thread. Compute only fills
        // SolveResults.
        if (result.Warning != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
        if (result.Error != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
        if (result.Sheet != null)
            DA.SetData(0, result.Sheet);
    }

    private (List<double> HemDetectionWidths, BendReliefOptions ReliefOptions)
        ProcessOptionalParameters(IGH_DataAccess DA, double thickness)
    {
        var hemDetectionWidths = new List<double>();
        // If the list input has no data, hemDetectionWidths stays empty and no adjusted widths are
        // added.
        if (DA.GetDataList(5, hemDetectionWidths))
        {
            var adjustedDetectionWidths = new List<double>();
            // The original widths come first and the adjusted ones are appended after them. For
            // example, widths [10, 3] with thickness 2 give 10-4=6, which is kept, and 3-4=-1,
            // which is dropped, so the result is [10, 3, 6].
            adjustedDetectionWidths.AddRange(hemDetectionWidths);

            foreach (var width in hemDetectionWidths)
            {
                var w = width - 2.0 * thickness;
                if (w > 0)
                    adjustedDetectionWidths.Add(w);
            }

            hemDetectionWidths = adjustedDetectionWidths;
        }

        GH_ObjectWrapper? gHObjectWrapper = null;
        // The return value is discarded because the input is optional; when nothing is connected,
        // the wrapper stays null.
        _ = DA.GetData(6, ref gHObjectWrapper);
        // A null wrapper, or one holding anything other than BendReliefOptions, falls back to a
        // default-constructed BendReliefOptions.
        var reliefOptions = gHObjectWrapper?.ScriptVariable() as BendReliefOptions ?? new BendReliefOptions();

        return (hemDetectionWidths, reliefOptions);
    }

    private SolveResults Compute(
        Brep? brep,
        double thickness,
        double bendRadius,
        bool flipOffset,
        bool flipBendDirection,
        NmPreprocessorOptions processingOptions
    )
    {
        var result = new SolveResults();

        try
        {
            // The offset type is fixed at 0 here; from this component, only the flip flags change
            // the offset and bend direction.
            var converter = new NonManifoldToSheetConverter(brep!, thickness, bendRadius, processingOptions,
                offsetType: 0, flipOffset, flipBendDirection);

            result.Sheet = converter.ConvertToSheet();
        }
        catch (Exception e)
        {
            // On any exception, Sheet stays null, so SolveInstance reports the error and sets no
            // output.
            result.Error = e.Message ?? "";
        }

        return result;
    }

    /// <summary>
    /// Plain result carrier passed from a background task back to SolveInstance; nulls mean
    /// "nothing to report".
    /// </summary>
    public class SolveResults
    {
        public Sheet? Sheet { get; set; }
        public string? Warning { get; set; }
        public string? Error { get; set; }
    }
}
