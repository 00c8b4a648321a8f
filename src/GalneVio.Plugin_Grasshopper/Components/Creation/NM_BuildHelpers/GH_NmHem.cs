/*
 * Adds a hem to one edge of a Brep from a height, the gap between the hem's flanges, start and end
 * distances along the edge, and a flip flag. All seven inputs are read in order, and a missing
 * value ends the solve with no output. The edge is fetched by index with
 * NmFeatureBuilder.GetEdgeByIndex and handed to CreateHemFeature. An exception from either call
 * becomes a runtime error instead of output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.Creation.NM_BuildHelpers;

public class GH_NmHem : GH_Component
{
    public GH_NmHem()
        : base("None-Manifold Hem", "NMH", "Creates a hem feature on a non-manifold sheet object", "GalneVio",
            "Creation")
    {
    }
    
    public override Guid ComponentGuid => new Guid("5138B75C-C638-4B4F-B029-157FAA1342CB");

    protected override Bitmap? Icon => Resources.NmHem;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Input Brep geometry to apply the hem feature",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Edge Index", "EI", "Index of the edge to apply the hem feature",
            GH_ParamAccess.item);
        // Hem Height and Hem Gap have no default, so leaving either unconnected makes GetData fail
        // and stops the solve.
        pManager.AddNumberParameter("Hem Height", "HH", "Height of the hem feature", GH_ParamAccess.item);
        pManager.AddNumberParameter("Hem Gap", "HG", "Distance between the flanges of the hem feature",
            GH_ParamAccess.item);
        pManager.AddNumberParameter("From Start", "FS", "Distance from the start of the edge to end the hem feature",
            GH_ParamAccess.item, 0.0);
        pManager.AddNumberParameter("From End", "FE", "Distance from the end of the edge to start the hem feature",
            GH_ParamAccess.item, 0.0);
        pManager.AddBooleanParameter("Flip", "F", "If true, flip the of the hem feature",
            GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Hem", "H", "Resulting none-manifold hem", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        int edgeIndex = -1;
        double hemHeight = 0;
        double hemGap = 0;
        double fromStart = 0.0;
        double fromEnd = 0.0;
        bool flip = false;

        if (!DA.GetData(0, ref brep))
            return;
        if (!DA.GetData(1, ref edgeIndex))
            return;
        if (!DA.GetData(2, ref hemHeight))
            return;
        if (!DA.GetData(3, ref hemGap))
            return;
        if (!DA.GetData(4, ref fromStart))
            return;
        if (!DA.GetData(5, ref fromEnd))
            return;
        if (!DA.GetData(6, ref flip))
            return;

        try
        {
            // The edge lookup runs inside the try, so an invalid index is reported as a runtime
            // error. Unlike the flange builder, flip is the last argument here.
            var hem = NmFeatureBuilder.CreateHemFeature(
                NmFeatureBuilder.GetEdgeByIndex(brep, edgeIndex),
                hemHeight,
                hemGap,
                fromStart,
                fromEnd,
                flip);
            DA.SetData(0, hem);
        }
        catch (Exception e)
        {
            // On failure, the message is the only feedback, and the Hem output stays empty.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
            return;
        }
    }
}
