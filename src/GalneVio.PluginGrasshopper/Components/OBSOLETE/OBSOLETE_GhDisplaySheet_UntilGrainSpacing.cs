/*
 * A hidden legacy variant of GhDisplaySheet that keeps its own component id and turns grain
 * spacing off by returning false for HasGrainSpacing.
 */
using System;
using GalneVio.PluginGrasshopper.Components.Analysis;
using Grasshopper.Kernel;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GhDisplaySheet_UntilGrainSpacing : GhDisplaySheet
    {
        public override Guid ComponentGuid => new Guid("F8EB9E83-B40B-4A81-B635-EA6579A8D065");

        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override bool HasGrainSpacing => false;
    }
}
