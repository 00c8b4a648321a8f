/*
 * Turns a Sheet arriving on the single input into snapshot JSON text. The wrapper is unwrapped to
 * its Sheet, SheetSnapshot.Capture reduces it to a snapshot, and SnapshotJson.Serialize writes
 * that snapshot out as text. An input that is not a Sheet, and any exception during capture or
 * serialization, both end as an error with the output left empty.
 */
using Grasshopper.Kernel;
using GalneVio.Core.Testing;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;
using Nesting;
using System;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Development tool: serializes a <see cref="GH_Sheet"/> to a snapshot JSON string for
    /// fixture manifests and manual diffs. Not intended for production workflows.
    /// </summary>
    public class GH_SheetToJson : GH_Component
    {
        public GH_SheetToJson()
            : base("Sheet to JSON", "S→JSON",
                "Captures important Sheet data as JSON string for regression testing",
                "GalneVio", "Testing")
        {
        }

        public override Guid ComponentGuid => new Guid("A8F7E123-4D5C-4A1B-9876-1234567890AB");
        protected override System.Drawing.Bitmap Icon => Icons.Icon09Alt();
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to serialize", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("JSON", "J", "JSON representation of sheet data", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Sheet? gh_sheet = null;
            // A missing input stops the solve silently; only an input that is present but unusable
            // raises an error.
            if (!DA.GetData(0, ref gh_sheet))
                return;

            // ScriptVariable unwraps the goo, and the as-cast yields null for anything that is not
            // a Sheet, which then joins the null case below.
            var sheet = gh_sheet?.ScriptVariable() as Sheet;
            if (sheet == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null Sheet object.");
                return;
            }

            try
            {
                // Capture and serialization run inside the try, so a failure in either is reported
                // rather than thrown.
                DA.SetData(0, SnapshotJson.Serialize(SheetSnapshot.Capture(sheet)));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error serializing sheet: {ex.Message}");
            }
        }
    }
}
