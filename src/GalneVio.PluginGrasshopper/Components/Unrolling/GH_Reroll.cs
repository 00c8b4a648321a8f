/*
 * Builds a FlatPatternBuilder from an unroll result, maps flat project curves, cut curves and
 * points back onto the 3D sheet, and cuts the closed cut curves through the solid. The steps run
 * in order: unwrap the input, collect the three lists, build the mapper, map the project curves,
 * map every cut curve while sorting closed from open, map the points, then either cut or pass the
 * original Brep through. Each step catches only the exception types it names, and one failure ends
 * the solve with an error and no outputs.
 */
namespace GalneVio.PluginGrasshopper.Components.Unrolling;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using global::Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.Core.Unroller;

/// <summary>
/// Maps geometry drawn on the flat pattern back onto the 3D sheet. The inverse of
/// <see cref="GH_MapToFlat"/>: Unroll Mapper takes 3D geometry to the flat, this
/// takes flat geometry back to 3D.
///
/// Project curves are mapped back to 3D curves. Closed cut curves are mapped back
/// and cut through the original solid. An unclosed curve cannot cut a volume, so it
/// is output as a mapped curve with a warning instead. Points are mapped back the
/// same way.
/// </summary>
public class GH_Reroll : GH_Component
{
    public GH_Reroll()
        : base(
            "Reroll",
            "Reroll",
            "Maps flat-layout points and curves back onto the 3D sheet, and cuts closed flat "
                + "curves through the sheet solid. Inverse of the Unroll Mapper.",
            "GalneVio",
            "Unroller"
        ) { }

    /// <summary>
    /// Grasshopper identifies this component in saved files by this GUID, so it must stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new Guid("B7D31E5A-9C42-4F0B-8E6D-7A5C2F9B1D43");

    protected override Bitmap Icon => Icons.Icon13();

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Unroll Result",
            "UR",
            "Wire from the Unroller component's UR output.",
            GH_ParamAccess.item
        );
        pManager.AddCurveParameter(
            "Project Curves",
            "PC",
            "Flat curves to map back onto the 3D sheet without cutting, such as engraving "
                + "or marking lines.",
            GH_ParamAccess.list
        );
        pManager.AddCurveParameter(
            "Cut Curves",
            "CC",
            "Closed flat curves to map back and cut through the sheet solid. Open curves "
                + "here cannot cut.",
            GH_ParamAccess.list
        );
        pManager.AddPointParameter(
            "Points",
            "P",
            "Points on the flat pattern to map back onto the 3D sheet.",
            GH_ParamAccess.list
        );

        // All three geometry inputs are optional. With none wired, the solve outputs only the
        // unmodified solid.
        pManager[1].Optional = true;
        pManager[2].Optional = true;
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Solid is a list because the cut step adds every Brep in the Valid collection, which may
        // hold more than one.
        pManager.AddBrepParameter(
            "Solid",
            "S",
            "The 3D sheet solid with cutouts applied (the original solid when nothing "
                + "was cut).",
            GH_ParamAccess.list
        );
        pManager.AddCurveParameter(
            "Curves 3D",
            "C3",
            "Project and cut curves mapped onto the 3D sheet, on the side the flat was "
                + "unrolled from.",
            GH_ParamAccess.list
        );
        pManager.AddPointParameter(
            "Points 3D",
            "P3",
            "Points mapped onto the 3D sheet, on the side the flat was unrolled from.",
            GH_ParamAccess.list
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_ObjectWrapper resultGoo = new();
        if (!DA.GetData(0, ref resultGoo))
            return;
        if (resultGoo.ScriptVariable() is not UnrollerResult unrolled)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Unroll Result needs the UR output of the Unroller component."
            );
            return;
        }

        List<Curve?> projectInputs = [];
        List<Curve?> cutInputs = [];
        List<Point3d> pointInputs = [];
        DA.GetDataList(1, projectInputs);
        DA.GetDataList(2, cutInputs);
        DA.GetDataList(3, pointInputs);

        // The builder constructor can throw InvalidOperationException. Its message is shown as is,
        // and the solve stops before any input is mapped.
        FlatPatternBuilder mapper;
        try
        {
            mapper = new FlatPatternBuilder(unrolled);
        }
        catch (InvalidOperationException ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }

        List<Curve> modelCurves = [];
        List<Curve> closedCut = [];
        // Project curves go into modelCurves first and cut curves follow, so C3 lists project
        // curves, then cut curves, each in input order with nulls left out.
        foreach (var curve in projectInputs)
        {
            if (curve == null)
                continue;
            // Only MissingFaceException, ToleranceException and InvalidOperationException are
            // caught. Any other exception type escapes SolveInstance.
            try
            {
                modelCurves.Add(mapper.FlattenCurve(curve));
            }
            catch (Exception ex)
                when (ex is MissingFaceException
                    or ToleranceException
                    or InvalidOperationException
                )
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A project curve could not be mapped back: {ex.Message}"
                );
                return;
            }
        }

        // Cut curves go through the original solid: closed ones become cutouts,
        // open ones can not cut a volume and are only handed back as curves.
        int openCutCurves = 0;
        // Every non-null cut curve is mapped into modelCurves, closed or open. If any one fails,
        // all the curves are discarded with the rest of the solve.
        foreach (var curve in cutInputs)
        {
            if (curve == null)
                continue;
            try
            {
                modelCurves.Add(mapper.FlattenCurve(curve));
            }
            catch (Exception ex)
                when (ex is MissingFaceException
                    or ToleranceException
                    or InvalidOperationException
                )
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A cut curve could not be mapped back: {ex.Message}"
                );
                return;
            }
            // Closedness is tested on the flat input curve. closedCut keeps those flat curves, not
            // the mapped ones, and they are what gets passed to Flatten.
            if (curve.IsClosed)
                closedCut.Add(curve);
            else
                openCutCurves++;
        }

        List<Point3d> modelPoints = [];
        // Point3d is a struct, so no null check is needed. Points keep their input order in P3.
        foreach (var point in pointInputs)
        {
            try
            {
                modelPoints.Add(mapper.MapPoint(point));
            }
            catch (Exception ex)
                when (ex is MissingFaceException
                    or ToleranceException
                    or InvalidOperationException
                )
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"A point could not be mapped back: {ex.Message}"
                );
                return;
            }
        }

        List<Brep> resultSolids = [];
        // Only closed cut curves trigger the solid operation. Without them, the original Spec.Brep
        // is passed through unchanged.
        if (closedCut.Count > 0)
        {
            try
            {
                // Only the Valid part of the result is kept. If it is empty, Solid comes out empty
                // with no message.
                resultSolids.AddRange(mapper.Flatten(closedCut).Valid);
            }
            catch (Exception ex)
                when (ex is ArgumentException
                    or InvalidOperationException
                    or ToleranceException
                    or MissingFaceException
                )
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The cut failed: {ex.Message}");
                return;
            }
        }
        else
        {
            resultSolids.Add(unrolled.Spec.Brep);
        }

        // Open cut curves still appear in C3. The warning tells the user that they did not affect
        // the solid.
        if (openCutCurves > 0)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                $"{openCutCurves} open curve(s) on Cut Curves were mapped but cannot cut "
                    + "the solid. Only closed curves cut. Use Project Curves for open curves."
            );
        }

        // This is a remark only. Any mirroring handled by the builder is not visible here.
        if (unrolled.IsMirrored)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Remark,
                "The flat is from the back side (mirrored). Reroll accounts for this."
            );
        }

        DA.SetDataList(0, resultSolids);
        DA.SetDataList(1, modelCurves);
        DA.SetDataList(2, modelPoints);
    }
}
