/*
 * Rebuilds a sheet with a new thickness and bend radius in two stages. SheetToNM.Convert flattens
 * the input sheet into a non-manifold brep, and NonManifoldToSheetConverter turns that brep back
 * into a sheet using the new values. The surface radii of the original hem faces are passed as
 * HemDetectionWidth so the converter can pick the hems out again, and corner relief is switched
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Logging;
using GalneVio.Core.Utils;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using System.Drawing;
using GalneVio.Properties;

public class GH_SheetEditor : GH_Component
{
    public GH_SheetEditor()
      : base("Sheet Editor", "SE", "A component for editing sheets", "GalneVio", "Utilities") { }

    protected override System.Drawing.Bitmap Icon => GalneVio.Properties.Resources.EdditSheet;

    public override Guid ComponentGuid => new Guid("59F3564A-C432-4D42-9C82-818B0A06FB78");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new GalneVio.PluginGrasshopper.Components.Params.Param_Sheet(), "Sheet", "S", "The sheet to edit", GH_ParamAccess.item);
        pManager.AddNumberParameter("Thickness", "T", "The new thickness for the sheet", GH_ParamAccess.item, 1.0);
        pManager.AddNumberParameter("Bend Radius", "R", "The bend radius to apply to the sheet edges", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new GalneVio.PluginGrasshopper.Components.Params.Param_Sheet(), "Sheet", "ES", "The edited sheet", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Sheet sheetGoo = null;
        if (!DA.GetData(0, ref sheetGoo)) return;

        // ScriptVariable unwraps the goo; the as cast yields null for any other type, which the
        // check below reports.
        var sheet = sheetGoo?.ScriptVariable() as Sheet;

        // Added on every solve that receives data, before the input is validated.
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            "This component is in experimental stage. The resulting geometry may have issues and should be used with caution. Always verify the output before using it in production.");

        if (sheet == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid sheet input.");
            return;
        }

        double thickness = 1.0;
        // The return value is ignored: the local 1.0 stays only when retrieval fails, and an
        // unconnected input supplies its registered default.
        DA.GetData(1, ref thickness);

        // Likewise 0.1 applies only when GetData fails; otherwise the registered default 1.0 or
        // the connected value is used.
        double bendRadius = 0.1;
        DA.GetData(2, ref bendRadius);

        Brep nmBrep = SheetToNM.Convert(sheet);

        // Gathers SurfaceRadiusRad from every HemFace among the sheet's face values; a sheet with
        // no hems gives an empty list.
        List<double> HemRadii = sheet.Faces
            .Select(f => f.Value)
            .OfType<HemFace>()
            .Select(hm => hm.SurfaceRadiusRad)
            .ToList();

        var cornerReliefOptions = new CornerReliefOptions
        {
            CornerReliefShape = CornerReliefShape.None
        };

        var options = new NmPreprocessorOptions
        {
            CornerReliefOptions = cornerReliefOptions,
            HemDetectionWidth = HemRadii
        };

        var converter = new NonManifoldToSheetConverter(
            nmBrep,
            thickness,
            bendRadius,
            options
        );

        var resultSheet = converter.ConvertToSheet();
        DA.SetData(0, new GH_Sheet(resultSheet));
    }
}
