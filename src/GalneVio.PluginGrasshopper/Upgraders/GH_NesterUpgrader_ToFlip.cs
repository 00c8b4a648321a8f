/*
 * Takes a nesting component at the version that both GH_NesterUpgrader_Outputs and
 * GH_NesterUpgrader_ToGrain produce and replaces it with the newer one, keeping every mapped port
 * at the same index.
 */
using Grasshopper.Kernel;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v2.01 – 2026-10-05. The inputs arrive unchanged at their old
    /// 12 ports. Outputs unchanged (7 ports).
    /// </summary>
    public class GH_NesterUpgrader_ToFlip : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);
            // Both loop bounds are inclusive, so i runs from 0 to 11 for the 12 inputs and from 0
            // to 6 for the 7 outputs.
            for (var i = 0; i <= 11; i++) helper.MapInput(i, i);
            for (var i = 0; i <= 6; i++) helper.MapOutput(i, i);

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 10, 5 );
        public Guid UpgradeFrom => new( "9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58" );
        public Guid UpgradeTo => new( "B170E51C-9311-4FEA-9A00-81AA570B2F3B" );
    }
}
