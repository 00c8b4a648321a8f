/*
 * A hidden legacy subclass of GH_BendCorrectionTable re-registers the five inputs used before the
 * Flange input existed. It sets HasFlangeMeasure to false and leaves solving to the base class.
 */
using System;
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Unrolling;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Bend Correction Table without the Flange input, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_GH_BendCorrectionTable_UntilV1_0 : GH_BendCorrectionTable
    {
        /// <summary>
        /// Saved files find this component by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1EB2622-FC4C-4CFF-9D1C-B7FC92F5E082");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>
        /// This tells the base class that this port layout has no Flange input.
        /// </summary>
        protected override bool HasFlangeMeasure => false;

        /// <summary>
        /// This replaces the base registration. The port order and types must match the old layout
        /// so that saved wiring reconnects.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Thickness", "T", "Material thickness for each table row.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Inner Radius", "R", "Inner bend radius for each table row.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angle", "A", "Bend angle for each table row, in degrees.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Correction", "C", "Length correction for each table row, against flange lengths measured to the virtual sharp.", GH_ParamAccess.list);
            // An item input with a default of 0.5, unlike the four per-row list inputs above.
            pManager.AddNumberParameter("Fallback K", "FB", "K-factor for folds under 0.5° or over 179°.", GH_ParamAccess.item, 0.5);
        }
    }
}
