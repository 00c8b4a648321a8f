using System;
using Grasshopper.Kernel;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Hidden legacy variant of <see cref="GalneVio.PluginGrasshopper.Components.Nesting.GhNester"/>
    /// without the respect-grain and allow-flip inputs, kept under its own
    /// GUID so saved files that reference it still load.
    /// </summary>
    public class OBSOLETE_GhNester_UntilGrain : GalneVio.PluginGrasshopper.Components.Nesting.GhNester
    {
        /// <summary>
        /// The GUID must stay fixed so saved definitions still resolve to this variant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D4E82B1A-3C67-49F0-8A25-1E9B6F0C7D34");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Both inputs stay off so the input list keeps the layout those files were saved with.
        /// </summary>
        protected override bool HasRespectGrain => false;
        protected override bool HasAllowFlip => false;
    }
}
