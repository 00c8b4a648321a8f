/*
 * Upgrades a relief-options component to GH_EdgeReliefOptions, keeping inputs 0 to 4 at their
 * index and all outputs in order.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class OBSOLETE_GhReliefSlotOpts_Upgrader_To0_8 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);

            // Mapping goes purely by index, so whatever fed old input 4 feeds new input 4 even
            // though the note marks that port as renamed.
            helper.MapInput(0, 0) // FarFaceOnly
                .MapInput(1, 1) // Side
                .MapInput(2, 2) // ReliefType
                .MapInput(3, 3) // ReliefDepth
                .MapInput(4, 4); // ReliefWidth (was ReliefRadius)

            helper.MapAllOuputs(); // Outputs (EdgeReliefOptions, ToStringED) remain the same order

            return helper.Execute();
        }

        public Guid UpgradeFrom => new Guid("094E4C68-1FA2-48D1-9536-66DBC57CA51F");
        /// <summary>
        /// Resolved from a new GH_EdgeReliefOptions each time it is read, so it always matches that
        /// class's ComponentGuid.
        /// </summary>
        public Guid UpgradeTo => new GH_EdgeReliefOptions().ComponentGuid;
        public DateTime Version { get; set; } = new DateTime(2025, 10, 15);
    }
}
