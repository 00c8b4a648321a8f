/*
 * Adds a tapered flange to one edge of a Brep and outputs the resulting Brep. Every input is read
 * in order; a missing value ends the solve with no output. The angle is converted to radians when
 * the Angle input is set to degrees. The edge is looked up by index with
 * NmFeatureBuilder.GetEdgeByIndex and passed to CreateTaperedFlangeFeature. An exception from
 * either call becomes a runtime error, and the output stays empty.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.Creation.NM_BuildHelpers;

public class GH_NmFlange : GH_Component
{
    public GH_NmFlange()
        : base("None-Manifold Flange", "NMF", "Creates a flange feature on a non-manifold sheet object",
            "GalneVio",
            "Creation")
    {
    }

    public override Guid ComponentGuid => new Guid("081159D2-3BFE-47BA-A6D1-199CEC1D6793");

    protected override Bitmap? Icon => Resources.NmFlange;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Input Brep geometry to apply the flange feature",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Edge Index", "EI", "Index of the edge to apply the flange feature",
            GH_ParamAccess.item);
        pManager.AddNumberParameter("Flange Height", "FH", "Height of the flange feature",
            GH_ParamAccess.item);
        // The default π/2 is in radians, which is a right angle.
        pManager.AddAngleParameter("Angle", "A", "Angle of the flange feature in degrees", GH_ParamAccess.item,
            Math.PI / 2);
        pManager.AddBooleanParameter("Flip", "F", "If true, flip the direction of the flange feature",
            GH_ParamAccess.item, false);
        pManager.AddNumberParameter("From Start", "FS",
            "Distance from the start of the edge to begin the flange feature", GH_ParamAccess.item, 0.0);
        pManager.AddNumberParameter("From End", "FE", "Distance from the end of the edge to end the flange feature",
            GH_ParamAccess.item, 0.0);
        // According to the descriptions, each end's ratio scales the flange height from full (0)
        // down to zero (1), independently at start and end.
        pManager.AddNumberParameter("Start Taper Ratio", "STR",
            "Taper ratio at start (0 = full height, 1 = zero height)", GH_ParamAccess.item, 0.0);
        pManager.AddNumberParameter("End Taper Ratio", "ETR",
            "Taper ratio at end (0 = full height, 1 = zero height)", GH_ParamAccess.item, 0.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Flange", "F", "Resulting none-manifold flange", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        int edgeIndex = -1;
        double flangeHeight = 0.0;
        double angle = Math.PI / 2;
        double fromStart = 0.0;
        double fromEnd = 0.0;
        bool flip = false;
        double topEdgeStartTaperRatio = 0;
        double topEdgeEndTaperRatio = 0;

        if (!DA.GetData(0, ref brep))
            return;
        if (!DA.GetData(1, ref edgeIndex))
            return;
        if (!DA.GetData(2, ref flangeHeight))
            return;
        if (!DA.GetData(3, ref angle))
            return;
        if (!DA.GetData(4, ref flip))
            return;
        if (!DA.GetData(5, ref fromStart))
            return;
        if (!DA.GetData(6, ref fromEnd))
            return;
        if (!DA.GetData(7, ref topEdgeStartTaperRatio))
            return;
        if (!DA.GetData(8, ref topEdgeEndTaperRatio))
            return;

        // When the user switches the Angle input to degrees, the value arrives in degrees, so it
        // is converted before reaching the builder. For example, 45 becomes about 0.785.
        if ((Params.Input[3] as Param_Number).UseDegrees)
            angle = RhinoMath.ToRadians(angle);

        try
        {
            // GetEdgeByIndex runs inside the try, so an exception from an invalid index is
            // reported through the catch below. Note that flip comes before fromStart and fromEnd
            // in this builder call.
            var flange = NmFeatureBuilder.CreateTaperedFlangeFeature(
                NmFeatureBuilder.GetEdgeByIndex(brep, edgeIndex),
                flangeHeight,
                angle,
                fromStart,
                fromEnd,
                flip,
                topEdgeStartTaperRatio,
                topEdgeEndTaperRatio);
            DA.SetData(0, flange);
        }
        catch (Exception e)
        {
            // Only the exception message is shown, and no flange is output.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
        }
    }
}
