/*
 * Carries the sheet-properties component to the version that GH_SheetPropertiesUpgrader_ToFlip
 * reads, the same target that GH_SheetPropertiesUpgrader_ToNesting reaches.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Utilities;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.00 – 2026-10-01. Inputs and outputs 0–8 keep their index.
    /// </summary>
    public class GH_SheetPropertiesUpgrader_ToGrain : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);
            // The inclusive bound of 8 gives nine input pairs and nine output pairs, one of each
            // per index.
            for (var i = 0; i <= 8; i++) helper.MapInput(i, i).MapOutput(i, i);

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 10, 1 );
        public Guid UpgradeFrom => new Guid( "2E5C81B7-4A93-4D06-BF17-6C0A8E32D95F" );
        public Guid UpgradeTo => new Guid( "896DE655-FE36-41CC-BADB-D5DFDD3534C5" );
    }
}
