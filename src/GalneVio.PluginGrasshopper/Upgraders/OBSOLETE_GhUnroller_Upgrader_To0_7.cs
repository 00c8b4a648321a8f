/*
 * Moves an early unroller component to the version that OBSOLETE_GhUnroller_Upgrader_ToAnalytic
 * reads, keeping inputs 0 and 1 and all outputs.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class OBSOLETE_GhUnroller_Upgrader_To0_7 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);

            // Old input 2 goes to new 3, so the Sheet wire ends at port 3 and new input 2 is left
            // unfed.
            helper.MapInput(0, 0) // V2Face
                .MapInput(1, 1) // WarpValuePositive
                .MapInput(2, 3); // Sheet

            helper.MapAllOuputs(); // Outputs remain the same

            return helper.Execute();
        }

        public Guid UpgradeFrom => new Guid("dbe01e61-39db-4e45-8340-a81629e4a432");
        public Guid UpgradeTo => new Guid("0119E026-2E8A-49B2-9899-F5486A3ADCBE");
        public DateTime Version { get; set; } = new DateTime(2025, 10, 15);
    }
}
