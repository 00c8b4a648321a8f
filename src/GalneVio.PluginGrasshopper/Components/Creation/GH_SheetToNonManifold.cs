/*
 * Turns a Sheet into a zero-thickness BREP through BrepAssembler.BuildBrep, using the chosen side
 * index. The experimental remark is posted first on every run, before any input is read. The whole
 * read-and-build sequence sits in one try block, so an exception from reading or from building
 * becomes an error message instead of escaping the solve.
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
    //Experimental
    public class GH_SheetToNonManifold : GH_Component
    {
        public GH_SheetToNonManifold() : base(
            "Sheet To Non-Manifold",
            "STNM",
            "Experimental. Turns a Sheet back into a surface BREP with no thickness: one side of the part, with each bend replaced by a sharp edge. Use it to edit a sheet as surfaces, or to feed it into Non-Manifold To Sheet again with other settings. Precision can drop on uneven bend edges, so check the output.",
            "GalneVio",
            "Modifiers")
        { }

        protected override Bitmap Icon => Icons.Icon10Alt();

        public override Guid ComponentGuid => new Guid("F890AEDF-7697-4FFD-9860-C66C5EB9B803");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Sheet(),
                "Sheet", "S", "The sheet to turn into a surface.",
                GH_ParamAccess.item);
            // Side Index defaults to 0. The value read is passed to BuildBrep as is.
            pManager.AddIntegerParameter("Side Index", "SI", "Which side of the sheet to keep as the surface: 0 (top) or 1 (bottom).", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "The surface BREP, with sharp edges where the bends were.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Experimental. Precision can degrade on uneven bend edges, so check the output.");
            try
            {
                GH_Sheet gh_sheet = null;
                if (!DA.GetData(0, ref gh_sheet))
                {
                    return;
                }
                // A wired item that does not unwrap to a Sheet stops the solve with an error and
                // no output.
                if (gh_sheet?.ScriptVariable() is not Sheet sheet)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid sheet input.");
                    return;
                }

                int index = 0;
                _ = DA.GetData(1, ref index);

                // The output is set only if BuildBrep returns without throwing.
                var result = BrepAssembler.BuildBrep(sheet, index);
                DA.SetData(0, result);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not convert the sheet: {ex.Message}");
            }
        }
    }
}
