/*
 * Moves the sheet-properties component from the version that GH_SheetPropertiesUpgrader_ToGrain
 * produces to the newer one. Inputs and outputs are mapped in matching pairs because both lists
 * change the same way.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Utilities;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class GH_SheetPropertiesUpgrader_ToFlip : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo );
            // Each iteration maps input i and output i together, which covers indices 0 to 6 on
            // both sides.
            for (var i = 0; i <= 6; i++) helper.MapInput( i, i ).MapOutput( i, i );
            // Input and output 7 have been removed; ports 8 and 9 move down one slot.
            helper.MapInput(8, 7).MapOutput(8, 7); // BridgeOrientationMode / BridgeJoinability
            // After this line old input and output 9 sit at new index 8. No pair targets a new
            // index 9.
            helper.MapInput(9, 8).MapOutput(9, 8); // OrientationMode / CornerContact

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 10, 5 );
        public Guid UpgradeFrom => new Guid( "896DE655-FE36-41CC-BADB-D5DFDD3534C5" );
        public Guid UpgradeTo => new Guid( "625D3143-1764-41EE-A712-E49A1E9B87EF" );
    }
}
