/*
 * Rebuilds a Sheet by passing it, with an optional new thickness and bend radius, to
 * FlatPatternFactory.Create, then outputs the resulting sheet. An empty thickness or radius
 * reaches the factory as null. Notes and warnings from the result are relayed as remarks and
 * warnings. Any exception becomes an error, and the output is left empty.
 */
using Common;
using Flattening;
using Grasshopper.Kernel;
using Nesting;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Drawing;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    // Rebuilds a sheet with new thickness and bend radius. One skin is turned
    // back into a surface and built up again, so that skin keeps its place.
    public class GH_SheetEditor : GH_Component
    {
        public GH_SheetEditor() : base(
            "Rebuild Sheet",
            "RBS",
            "Experimental. Rebuilds a sheet with a new thickness and bend radius. One skin is turned back into a surface and built up again, so that skin keeps its place. It is side 0, or the hems' outer skin when they all fold the same way. Hems keep their size, the sheet's own reliefs are kept, and its properties carry over. Always check the result.",
            "GalneVio",
            "Modifiers")
        { }

        protected override Bitmap Icon => Icons.Icon04();

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override Guid ComponentGuid => new Guid("59F3564A-C432-4D42-9C82-818B0A06FB78");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Sheet(),
                "Sheet", "S", "The sheet to rebuild.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "New material thickness, in document units. Must be above zero. Leave it empty to keep the sheet's thickness.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bend Radius", "BR", "New inner radius for every bend, in document units. Must be above zero. Leave it empty to keep each bend's own radius.", GH_ParamAccess.item);

            // The loop starts at 1, so only the Sheet is required and thickness and radius can be
            // left empty.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Sheet(),
                "Sheet", "S", "The rebuilt sheet with the new thickness and radius.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Sheet gh_sheet = null;
            if (!DA.GetData(0, ref gh_sheet))
            {
                return;
            }
            // A wired item that does not unwrap to a Sheet is reported as an error instead of
            // being skipped silently.
            if (gh_sheet?.ScriptVariable() is not Sheet sheet)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid sheet input.");
                return;
            }
            // This remark is posted on every run that has a valid sheet, before any rebuild is
            // tried.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Experimental. Check the rebuilt geometry before relying on it.");

            double thicknessInput = 0;
            // Whether GetData succeeds decides between the value and null, so a given 0 is passed
            // on as 0, not treated as empty.
            double? thickness = DA.GetData(1, ref thicknessInput) ? thicknessInput : null;
            double radiusInput = 0;
            double? bendRadius = DA.GetData(2, ref radiusInput) ? radiusInput : null;

            try
            {
                // Notes and warnings are relayed only after Create returns. If it throws, the
                // catch below posts an error and no sheet is output.
                FlattenResult edited = FlatPatternFactory.Create(sheet, thickness, bendRadius);
                foreach (string message in edited.Notes)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
                foreach (string message in edited.Warnings)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);

                DA.SetData(0, new GH_Sheet(edited.Sheet));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not rebuild the sheet: {ex.Message}");
            }
        }
    }
}
