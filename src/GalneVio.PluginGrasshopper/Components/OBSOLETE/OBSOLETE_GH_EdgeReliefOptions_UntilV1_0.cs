/*
 * Declares the legacy input layout for edge relief options: a Shape integer and five sizes that
 * all default to 0. Everything else comes from GH_EdgeReliefOptions. This class only gives its own
 * component id, hides itself from the toolbar and returns true for ZeroMeansAutomatic, which
 * matches the parameter descriptions that treat 0 as automatic.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_EdgeReliefOptions_UntilV1_0 : GH_EdgeReliefOptions
    {
        public override Guid ComponentGuid => new Guid("E0344C08-4218-4BDA-976F-7EABB190DBC6");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override bool ZeroMeansAutomatic => true;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Shape", "S", "Relief shape. None disables reliefs entirely.", GH_ParamAccess.item, 0);
            // The Shape parameter was just added at index 0, so this cast reaches it. The named
            // values let a user choose None (-1) as well as the three shapes.
            var shapeParam = (Param_Integer)pManager[0];
            shapeParam.AddNamedValue("None", -1);
            shapeParam.AddNamedValue("Basic", 0);
            shapeParam.AddNamedValue("Filleted", 1);
            shapeParam.AddNamedValue("Circular", 2);

            // The order of these inputs is their index order, which the inherited solve logic
            // reads by position.
            pManager.AddNumberParameter("Slot Width", "W", "Width of the relief slot. 0 means automatic.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Setback", "SB", "Setback of the relief. 0 means automatic.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Inner Extension", "IE", "Extension of inner reliefs. 0 means automatic.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Circle Radius", "CR", "Radius of the relief circle. 0 means automatic.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Relief Depth", "RD", "Depth of the relief. 0 means automatic.", GH_ParamAccess.item, 0.0);
        }
    }
}
