/*
 * Flattens a sheet into a non-manifold brep by passing it and a side index to SheetToNM.Convert.
 * Everything after the experimental remark runs inside a try, so an exception from reading inputs
 * or converting ends up as an error message with the output empty.
 */
using System;
using Rhino.Geometry;
using Grasshopper.Kernel;
using GalneVio.Core.Domain;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.Logging;
using GalneVio.Core.Utils;
using GalneVio.Core;
using GalneVio.Properties;

public class GH_SheetToNManifold : GH_Component
{
    public GH_SheetToNManifold()
      : base("Sheet To NManifold", "STM", "Converts a sheet to an none-manifold, removing all bends", "GalneVio", "Utilities") { }

    protected override System.Drawing.Bitmap Icon => GalneVio.Properties.Resources.SheetToNMx;

    public override Guid ComponentGuid => new Guid("F890AEDF-7697-4FFD-9860-C66C5EB9B803");

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "The sheet to convert", GH_ParamAccess.item);
        // default for int is 0, so side 0 is used when nothing is connected.
        pManager.AddIntegerParameter("Side Index", "SI", "The side index to convert from (0 or 1)", GH_ParamAccess.item, default);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "The resulting none-manifold brep", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            "This component is in experimental stage. The resulting geometry may have issues and should be used with caution. Always verify the output before using it in production.");

        try
        {
            GH_Sheet sheetGoo = null;
            if (!DA.GetData(0, ref sheetGoo)) return;

            // A payload that is not a Sheet becomes null through the as cast and is rejected
            // below.
            var sheet = sheetGoo?.ScriptVariable() as Sheet;

            // Shown on every solve that receives data, before the sheet is checked.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                "Warning: When bends occur along uneven edges, the precision of the resulting none-manifold brep may decrease. Complex or irregular bends can lead to less accurate geometry.");

            if (sheet == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid sheet input.");
                return;
            }

            int sideIndex = 0;
            // The side index is not checked here; whatever integer arrives is passed straight to
            // SheetToNM.Convert.
            DA.GetData(1, ref sideIndex);

            var resultBrep = SheetToNM.Convert(sheet, sideIndex);
            DA.SetData(0, resultBrep);
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Exception: " + ex.Message);
        }
    }

}
