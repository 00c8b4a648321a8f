/*
 * Moves the unroller component from the version that OBSOLETE_GhUnroller_Upgrader_ToAnalytic
 * produces to the one that GH_UnrollerUpgrader_ToFinish reads.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.10 – 2026-08-21. Inputs 0–3 keep their index, inputs 4 and
    /// 5 move to 5 and 6; the outputs are unchanged.
    /// </summary>
    public class GH_UnrollerUpgrader_Orient : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Because old inputs 4 and 5 land at 5 and 6, no old port feeds new input 4. Outputs
            // are passed through MapAllOuputs rather than index by index.
            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo )
                         .MapInput(0, 0)
                         .MapInput(1, 1)
                         .MapInput(2, 2)
                         .MapInput(3, 3)
                         .MapInput(4, 5)
                         .MapInput(5, 6)
                         .MapAllOuputs();

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 08, 21 );
        public Guid UpgradeFrom => new Guid( "4F8E2B1C-7A3D-4D9E-9C6F-2A1B3C4D5E6F" );
        public Guid UpgradeTo => new Guid( "7B3A5C9E-1D64-4E27-B8F0-3C5A9E6D204B" );
    }
}
