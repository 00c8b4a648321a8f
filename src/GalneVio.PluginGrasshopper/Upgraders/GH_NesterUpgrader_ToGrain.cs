/*
 * Replaces a nesting component of another line with the version that GH_NesterUpgrader_Outputs
 * also produces, keeping inputs 0 to 10 and outputs 0 to 6 at their index.
 */
using Grasshopper.Kernel;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v2.00 – 2026-10-02. The 11 original inputs arrive unchanged
    /// at their old indices. Outputs unchanged (7 ports).
    /// </summary>
    public class GH_NesterUpgrader_ToGrain : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo);
            // The input loop stops at 10, inclusive. GH_NesterUpgrader_ToFlip maps input 11 of
            // this target version, but nothing from the old component reaches that port here.
            for (var i = 0; i <= 10; i++) helper.MapInput(i, i);
            for (var i = 0; i <= 6; i++) helper.MapOutput(i, i);

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 10, 2 );
        public Guid UpgradeFrom => new( "D4E82B1A-3C67-49F0-8A25-1E9B6F0C7D34" );
        public Guid UpgradeTo => new( "9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58" );
    }
}
