using System;
using Grasshopper.Kernel;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Hidden legacy variant of <see cref="GalneVio.PluginGrasshopper.Components.Nesting.GhNester"/>
    /// without the allow-flip input, kept under its own GUID so saved files
    /// that reference it still load.
    /// </summary>
    public class OBSOLETE_GhNester_UntilFlip : GalneVio.PluginGrasshopper.Components.Nesting.GhNester
    {
        /// <summary>
        /// The GUID must stay fixed so saved definitions still resolve to this variant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// The input list must keep the layout those files were saved with.
        /// </summary>
        protected override bool HasAllowFlip => false;
    }
}
