/*
 * A hidden subclass of GH_SheepTolerance sets AngleInRadians and registers its own two inputs: the
 * angle tolerance in radians first, then the absolute tolerance.
 */
using System;
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Utilities;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Obsolete Sheep Tolerance with its angle input in radians, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_GH_SheepTolerance_Radians : GH_SheepTolerance
    {
        public override Guid ComponentGuid => new("3C7E9A15-6B24-4E88-9D0F-5A1C82B7E436");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// This flag makes the base class take the angle input in radians.
        /// </summary>
        protected override bool AngleInRadians => true;

        /// <summary>
        /// This replaces the base registration, and the port order must stay angle first and
        /// distance second.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Angle Tolerance Radians",
                "ATR",
                "Angle tolerance in radians for geometric calculations. Upgrade the component for degrees.",
                GH_ParamAccess.item,
                0.017453);

            pManager.AddNumberParameter(
                "Absolute Tolerance",
                "AT",
                "Absolute distance tolerance for geometric calculations, in document units. Defaults to 0.001.",
                GH_ParamAccess.item,
                0.001);
        }
    }
}
