/*
 * Replaces an old component with the one identified by UpgradeTo, carrying the wires on inputs 0,
 * 1 and 2 and on output 0 across at the same index.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class GH_ManifoldToSheetUpgrader_To0_5 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            // Only a component can be mapped port by port, so for any other object the method
            // returns null instead of a replacement.
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo )
                           .MapInput( 0, 0 )
                           .MapInput( 1, 1 )
                           .MapInput( 2, 2 )
                           .MapOutput( 0, 0 );

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2025, 06, 01 );
        public Guid UpgradeFrom => new Guid( "ce1b508d-3445-46b8-8675-0e9a86c6d317" );
        public Guid UpgradeTo => new Guid( "1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D" );
    }
}
