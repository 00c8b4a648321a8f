/*
 * Wraps NonManifoldToSheetConverter in a hidden, task-capable Grasshopper component that builds a
 * Sheet from a non-manifold Brep with a given thickness and bend radius. SolveInstance reads the
 * Brep, thickness, bend radius and flip flag, all required before any work starts. It expands the
 * optional hem widths, reads the optional bend relief options and bundles both into
 * NmPreprocessorOptions. In the pre-solve pass these inputs feed a background Compute task; in the
 * later pass the queued result is taken, or, if GetSolveResults gives none, the same input code
 * runs again and Compute runs inline. Compute turns any exception into Error text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion;
using GalneVio.Core.Creation.NonManifoldConversion.BendRelief;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Properties;
using Brep = Rhino.Geometry.Brep;
using Sheet = GalneVio.Core.Domain.Sheet;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

/// <summary>
///     Grasshopper component for converting a non-manifold Brep into a sheet  object.
///     This component takes non-manifold sheet  geometry and converts it into a structured sheet  object
///     that can be used for further sheet  operations.
/// </summary>
public class OBSOLETE_NonManifoldToSheet_UntilV0_5 : GH_TaskCapableComponent<OBSOLETE_NonManifoldToSheet_UntilV0_5.SolveResults>
{
    #region Math

    public OBSOLETE_NonManifoldToSheet_UntilV0_5()
        : base("Non-Manifold to Sheet", "NM2Sheet",
            "Converts a non-manifold Brep into a sheet  object with specified thickness and bend properties",
            "GalneVio", "Creation")
    {
    }

    public override Guid ComponentGuid => new("CD1721AD-8F34-4EC6-AC64-D7420113019B");
    protected override Bitmap Icon => Resources.NMTS;
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    ///     Registers all the input parameters for this component.
    /// </summary>
    /// <param name="pManager">The parameter manager to register input parameters with.</param>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B",
            "Input Brep geometry to convert into a sheet  topology graph. " +
            "Must be a valid sheet  geometry with constant thickness, well-defined flanges and bends. " +
            "Non-sheet  Breps will generate errors.",
            GH_ParamAccess.item);

        // Thickness and bend radius both default to 1.0; thickness is used twice, to derive the
        // adjusted hem widths and in the converter itself.
        pManager.AddNumberParameter("Thickness", "ST",
            "Sheet thickness to be used for the conversion. " +
            "This value is used to determine the sheet  properties and is essential for accurate topology graph generation.",
            GH_ParamAccess.item, 1.0);

        pManager.AddNumberParameter("Bend Radius", "BR",
            "Bend radius to be used for the conversion. " +
            "This value is used to determine the bend properties and is essential for accurate topology graph generation.",
            GH_ParamAccess.item, 1.0);

        pManager.AddBooleanParameter("Flip Normals", "FN",
            "When true, the normals of the input Brep will be flipped before conversion. " +
            "This is useful for ensuring that the sheet  properties are correctly applied.",
            GH_ParamAccess.item, false);

        // List access with no default: when the input is left unconnected, the hem width list
        // passed on stays empty.
        pManager.AddNumberParameter("Hem Detection Widths", "HDW",
            "List of width values used to identify hem features in the sheet  model. " +
            "A hem is detected when the distance between two parallel edges matches one of these specified widths. " +
            "These values represent the width of surfaces that should be recognized as hem surfaces. " +
            "For each width value provided, an additional adjusted width (width-2*thickness) will be automatically calculated and used if greater than zero.",
            GH_ParamAccess.list);
        
        pManager.AddGenericParameter("Relief Options", "RO",
            "Options for creating bend relief slots. " +
            "This parameter allows you to specify the type of relief slot to be created during the conversion process.",
            GH_ParamAccess.item);
        
        // Indices 4 and 5 are the hem widths and relief options in registration order; reordering
        // the registrations above would make different inputs optional.
        pManager[4].Optional = true;
        pManager[5].Optional = true;
        
        
    }

    /// <summary>
    ///     Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object",
            GH_ParamAccess.item);
    }

    /// <summary>
    ///     Main solution method for the component.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Pre-solve pass: inputs are read here and only the conversion itself moves onto a
        // background task.
        if (InPreSolve)
        {
            var brep = null as Brep;
            var thickness = 1.0;
            var bendRadius = 1.0;
            var flipNormals = false;
            GH_ObjectWrapper wrapper = null;
            var hemDetectionWidths = new List<double>();

            // Missing any of these four inputs ends the iteration without queueing a task, so no
            // Sheet is produced for it.
            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref thickness)) return;
            if (!DA.GetData(2, ref bendRadius)) return;
            if (!DA.GetData(3, ref flipNormals)) return;

            // GetDataList returns false when no widths are supplied, which leaves the list empty.
            // Otherwise all given widths are kept, and each positive width minus two thicknesses
            // is appended after them, without removing duplicates. Example: widths 10 and 1.5 with
            // thickness 1 give [10, 1.5, 8], because 1.5 − 2 = −0.5 is dropped.
            if (DA.GetDataList(4, hemDetectionWidths))
            {
                var adjustedWidths = new List<double>();

                adjustedWidths.AddRange(hemDetectionWidths);

                foreach (var width in hemDetectionWidths)
                {
                    var adjustedWidth = width - 2 * thickness;

                    if (adjustedWidth > 0) adjustedWidths.Add(adjustedWidth);
                }

                hemDetectionWidths = adjustedWidths;
            }

            // The return value is ignored; with no relief input, wrapper stays null.
            DA.GetData(5, ref wrapper);

            // A null wrapper or any object that is not a BendReliefOptions falls back to a default
            // BendReliefOptions instead of raising an error.
            var reliefOptions = wrapper?.ScriptVariable() as BendReliefOptions ?? new BendReliefOptions();

            var processingOptions = new NmPreprocessorOptions
            {
                BendReliefOptions = reliefOptions,
                HemDetectionWidth = hemDetectionWidths
            };


            // The lambda captures this iteration's processingOptions and inputs, so each queued
            // task converts with its own settings.
            var task = Task.Run(() => Compute(brep, thickness, bendRadius, flipNormals, processingOptions), CancelToken);
            TaskList.Add(task);
            return;
        }

        // This fallback repeats the pre-solve input handling line for line; any change to input
        // reading or hem-width expansion must go into both blocks, or the serial and parallel
        // results will differ.
        if (!GetSolveResults(DA, out SolveResults result))
        {
            var brep = null as Brep;
            var thickness = 1.0;
            var bendRadius = 1.0;
            var flipNormals = false;
            GH_ObjectWrapper wrapper = null;
            var hemDetectionWidths = new List<double>();

            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref thickness)) return;
            if (!DA.GetData(2, ref bendRadius)) return;
            if (!DA.GetData(3, ref flipNormals)) return;

            if (DA.GetDataList(4, hemDetectionWidths))
            {
                var adjustedWidths = new List<double>();

                adjustedWidths.AddRange(hemDetectionWidths);

                foreach (var width in hemDetectionWidths)
                {
                    var adjustedWidth = width - 2 * thickness;

                    if (adjustedWidth > 0) adjustedWidths.Add(adjustedWidth);
                }

                hemDetectionWidths = adjustedWidths;
            }

            DA.GetData(5, ref wrapper);

            var reliefOptions = wrapper?.ScriptVariable() as BendReliefOptions ?? new BendReliefOptions();

            var processingOptions = new NmPreprocessorOptions
            {
                BendReliefOptions = reliefOptions,
                HemDetectionWidth = hemDetectionWidths
            };

            result = Compute(brep, thickness, bendRadius, flipNormals, processingOptions);
        }

        // Compute sets only Sheet or Error, so Warning is not filled by it; messages are added
        // before the output is set.
        if (result.Warning != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
        if (result.Error != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
        if (result.Sheet != null) DA.SetData(0, result.Sheet);
    }

    private SolveResults Compute(Brep brep, double thickness, double bendRadius, bool flipNormals,
        NmPreprocessorOptions processingOptions)
    {
        var sr = new SolveResults();
        try
        {
            // Only the Brep, thickness, bend radius, options and flip flag come from inputs; the
            // literals 0 and false are passed as they stand.
            var nm2SheetConverter = new NonManifoldToSheetConverter(
                brep,
                thickness,
                bendRadius,
                processingOptions,
                0,
                flipNormals,
                false
            );

            sr.Sheet = nm2SheetConverter.ConvertToSheet();
        }
        catch (Exception ex)
        {
            // Unlike the manifold component, a failure here is reported as an error; Sheet stays
            // null, so nothing is output.
            sr.Error = ex.Message ?? "";
        }

        return sr;
    }
    /// <summary>
    /// Carries one Compute outcome from the background task back to SolveInstance.
    /// </summary>
    public class SolveResults
    {
        public Sheet Sheet { get; set; }

        public string Warning { get; set; }
        public string Error { get; set; }
    }
    #endregion
}
