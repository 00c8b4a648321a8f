/*
 * Moves the unroller component from the version that GH_UnrollerUpgrader_Orient produces to a
 * newer one. All seven inputs keep their index, and one output is relocated.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.11 – 2026-08-21. The inputs arrive unchanged; outputs 0–2
    /// keep their index and output 3 moves to 5.
    /// </summary>
    public class GH_UnrollerUpgrader_ToFinish : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Inputs 0 to 6 map one to one. Old output 3 jumps to 5, so a wire reading old output
            // 3 now reads new output 5, and new outputs 3 and 4 get no old connection.
            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo )
                .MapInput( 0, 0 )
                .MapInput( 1, 1 )
                .MapInput( 2, 2 )
                .MapInput( 3, 3 )
                .MapInput( 4, 4 )
                .MapInput( 5, 5 )
                .MapInput( 6, 6 )
                .MapOutput( 0, 0 )
                .MapOutput( 1, 1 )
                .MapOutput( 2, 2 )
                .MapOutput( 3, 5 );

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 08, 21 );
        public Guid UpgradeFrom => new Guid( "7B3A5C9E-1D64-4E27-B8F0-3C5A9E6D204B" );
        public Guid UpgradeTo => new Guid( "3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA" );
    }
}
