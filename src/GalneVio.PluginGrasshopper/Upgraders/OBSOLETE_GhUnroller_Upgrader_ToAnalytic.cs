/*
 * Carries the unroller component to the version that GH_UnrollerUpgrader_Orient reads, with inputs
 * 0 to 3 at their index and outputs mapped as a whole.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class OBSOLETE_GhUnroller_Upgrader_ToAnalytic : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);

            // Each of the four inputs keeps its index. An input 2 left unfed by
            // OBSOLETE_GhUnroller_Upgrader_To0_7 therefore stays unfed at index 2.
            helper.MapInput(0, 0) // V2Face
                .MapInput(1, 1) // WarpValuePositive
                .MapInput(2, 2) // WarpValueNegative
                .MapInput(3, 3); // Sheet

            helper.MapAllOuputs(); // Outputs remain the same

            return helper.Execute();
        }

        public Guid UpgradeFrom => new Guid("0119E026-2E8A-49B2-9899-F5486A3ADCBE");
        public Guid UpgradeTo => new Guid("4F8E2B1C-7A3D-4D9E-9C6F-2A1B3C4D5E6F");
        public DateTime Version { get; set; } = new DateTime(2026, 6, 15);
    }
}
