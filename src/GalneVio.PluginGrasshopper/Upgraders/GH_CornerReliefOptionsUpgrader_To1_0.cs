using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Upgrades Corner Relief Options before 1.0 → 1.0. Shape and Constant Width have no successor; the output keeps its index.
    /// </summary>
    public class GH_CornerReliefOptionsUpgrader_To1_0 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Only the output is carried over. None of the old inputs are mapped, so their wires
            // and values are dropped.
            return new GH_ComponentUpgradeHelper(component, UpgradeTo).MapOutput(0, 0).Execute();
        }

        public Guid UpgradeFrom => new Guid("57219D0A-1F15-4C65-95EB-C91A537893FD");
        /// <summary>
        /// Read from a fresh instance so the target always follows the current component's GUID.
        /// </summary>
        public Guid UpgradeTo => new GH_CornerReliefOptions().ComponentGuid;
        public DateTime Version { get; set; } = new DateTime(2026, 7, 27);
    }

    /// <summary>
    /// Upgrades Corner Relief Options of the 1.0 beta → 1.0. Inputs 0–5 keep their index; Automatic goes.
    /// </summary>
    public class GH_CornerReliefOptionsUpgrader_FromBeta : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);
            // Inputs past 5 are not mapped, so Automatic's wire and value are dropped.
            for (var i = 0; i <= 5; i++) helper.MapInput(i, i);

            return helper.MapOutput(0, 0).Execute();
        }

        public Guid UpgradeFrom => new Guid("3C4E2B7A-9D51-4F0E-8B6C-2A7D1E5F9C31");
        public Guid UpgradeTo => new GH_CornerReliefOptions().ComponentGuid;
        public DateTime Version { get; set; } = new DateTime(2026, 7, 27);
    }
}
