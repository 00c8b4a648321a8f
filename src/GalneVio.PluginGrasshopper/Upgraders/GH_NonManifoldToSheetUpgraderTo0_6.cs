/*
 * Maps a component's ports onto the version that GH_NonManifoldToSheet_To_0_8 takes as input,
 * leaving inputs 0 to 3 and output 0 in place.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class GH_NonManifoldToSheetUpgraderTo0_6 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Old inputs 4 and 5 shift up to 5 and 6, so a wire on old 5 ends at new 6. No old
            // port feeds new input 4.
            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo )
                         .MapInput( 0, 0 )
                         .MapInput( 1, 1 )
                         .MapInput( 2, 2 )
                         .MapInput( 3, 3 )
                         .MapInput( 4, 5 )
                         .MapInput( 5, 6 )
                         .MapOutput( 0, 0 );

            return helper.Execute();
        }

        public DateTime Version { get; set; }
        public Guid UpgradeFrom => new Guid( "CD1721AD-8F34-4EC6-AC64-D7420113019B" );
        public Guid UpgradeTo => new Guid( "F17CDA80-0168-4E3F-9AAA-26B6B76EB17D" );
    }
}
