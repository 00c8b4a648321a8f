/*
 * Reads a Sheet from its single input, reports an error if the value is not a Sheet, and writes
 * the Sheet it obtained to its output.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Nesting;
using GalneVio.PluginGrasshopper.Components.Params;
using System;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    public class GH_FlipBendDirection: GH_Component
    {
        public GH_FlipBendDirection()
          : base("Flip Bend Direction", "FlipBendDir", "Flips the bend direction of the sheet. This does not flip face normals; it only changes how 'up' and 'down' are defined for bends.", "GalneVio", "Utilities" )
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override System.Drawing.Bitmap Icon => null;
        public override Guid ComponentGuid => new Guid("9491F805-797E-41B1-98AA-B6B1A01AA86F");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input and output both use Param_Sheet, so the result can be wired into other
            // components that take a sheet.
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Input sheet to flip bend direction", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "FS", "Sheet with flipped bend direction", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Sheet ghSheet = null;

            // Without input data, the component returns and leaves the output empty.
            if (!DA.GetData(0, ref ghSheet)) return;

            // The cast gives null for goo whose script value is not a Sheet, which the check below
            // reports.
            var sheet = (ghSheet.ScriptVariable() as Sheet);

            if(sheet == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input is not a valid Sheet.");
                return;
            }

            sheet.Clone();

            // The output is the Sheet variable read from the input above.
            DA.SetData(0, sheet);
        }
    }
}
