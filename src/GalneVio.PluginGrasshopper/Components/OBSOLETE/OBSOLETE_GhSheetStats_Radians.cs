/*
 * A hidden subclass of GhSheetStats keeps base solving, reports angles in radians, and rewords one
 * output description.
 */
using Grasshopper.Kernel;
using System;
using GalneVio.PluginGrasshopper.Components.Analysis;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Obsolete Sheet Statistics working in radians, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_GhSheetStats_Radians : GhSheetStats
    {
        public override Guid ComponentGuid => new("cfb69035-4a52-47ba-b8e6-15fc2789a123");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// This flag makes the base class report angles in radians.
        /// </summary>
        protected override bool AnglesInRadians => true;

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
            // This relies on output 9 being the per-bend angle in the base registration.
            pManager[9].Description = "Per-bend angle, in radians. Upgrade the component for degrees.";
        }
    }
}
