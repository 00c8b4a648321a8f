/*
 * A hidden subclass of GH_PolylineToSheet keeps base registration and solving, switches
 * AnglesInRadians on, and rewords one output description to match.
 */
using System;
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Obsolete Polyline To Sheet working in radians, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_GH_PolylineToSheet_Radians : GH_PolylineToSheet
    {
        public override Guid ComponentGuid => new("E9FDF3AA-B321-4B76-A945-4826513B24E5");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// This flag puts the bend angle output in radians for this legacy variant.
        /// </summary>
        protected override bool AnglesInRadians => true;

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
            // This relies on output 1 being the bend angle in the base registration.
            pManager[1].Description = "Bend angle at each polyline corner, in radians. Upgrade the component for degrees.";
        }
    }
}
