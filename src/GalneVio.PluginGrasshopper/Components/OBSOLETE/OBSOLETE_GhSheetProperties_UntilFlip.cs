using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// <see cref="GalneVio.PluginGrasshopper.Components.Utilities.GhSheetProperties"/> with
    /// its Allow Flip input and output put back, still doing nothing.
    ///
    /// Allow Flip belongs on nesting; this class only keeps saved definitions that still
    /// carry an Allow Flip wire loadable so they can be upgraded.
    /// </summary>
    public class OBSOLETE_GhSheetProperties_UntilFlip : GalneVio.PluginGrasshopper.Components.Utilities.GhSheetProperties
    {
        /// <summary>
        /// This GUID differs from the base class's, so definitions saved with the Allow Flip wire
        /// load into this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("896DE655-FE36-41CC-BADB-D5DFDD3534C5");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override bool HasAllowFlip => true;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);

            // Inserted at index 7 after the base inputs exist, so saved wires reconnect to the
            // slots they had.
            Params.RegisterInputParam(
                AllowFlipParam("No longer does anything: set Allow Flip on Nest Parts instead."), 7);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
            Params.RegisterOutputParam(
                AllowFlipParam("Always false: set Allow Flip on Nest Parts instead."), 7);
        }

        private static Param_Boolean AllowFlipParam(string description)
        {
            var param = new Param_Boolean { Name = "Allow Flip" };
            param.NickName = "AF";
            param.Description = description;
            param.Access = GH_ParamAccess.item;
            // Optional lets the component solve when nothing is wired to Allow Flip.
            param.Optional = true;
            return param;
        }
    }
}
