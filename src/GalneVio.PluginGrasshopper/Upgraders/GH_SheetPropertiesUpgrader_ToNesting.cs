using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Utilities;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Upgrades SheetProperties 0.x to the current Nesting-category
    /// SheetProperties.
    ///
    /// Inputs 0–6 and outputs 0–6 map straight across; the ports added
    /// after them stay at their defaults.
    /// </summary>
    public class GH_SheetPropertiesUpgrader_ToNesting : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Both sides stop at index 6. GH_SheetPropertiesUpgrader_ToGrain reaches the same
            // target with nine ports per side, so ports 7 and 8 here receive no old wire.
            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo)
                         .MapInput(0, 0)   // Result
                         .MapInput(1, 1)   // ID
                         .MapInput(2, 2)   // Height
                         .MapInput(3, 3)   // Width
                         .MapInput(4, 4)   // Bridge
                         .MapInput(5, 5)   // Cut ZeroRadiusManagement
                         .MapInput(6, 6)   // Cut SpringbackApproach
                         .MapOutput(0, 0)  // Sheet
                         .MapOutput(1, 1)  // SheetID
                         .MapOutput(2, 2)  // Height
                         .MapOutput(3, 3)  // Width
                         .MapOutput(4, 4)  // BridgeMaxWidth
                         .MapOutput(5, 5)  // BridgePossible
                         .MapOutput(6, 6); // BendWarnings

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 9, 9 );
        public Guid UpgradeFrom => new Guid( "7B3D91E4-06AC-4F52-9D18-C4A7E5028B6F" );
        /// <summary>
        /// Shared with GH_SheetPropertiesUpgrader_ToGrain; GH_SheetPropertiesUpgrader_ToFlip
        /// upgrades from this GUID.
        /// </summary>
        public Guid UpgradeTo => new Guid( "896DE655-FE36-41CC-BADB-D5DFDD3534C5" );
    }
}
