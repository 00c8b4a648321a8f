/*
 * Moves a component from the version that GH_NonManifoldToSheetUpgraderTo0_6 produces to the one
 * that GH_NonManifoldToSheet_To_0_9 reads, with every mapped port keeping its index.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Upgrades GH_NonManifoldToSheet v0.7 -> v0.8.
    /// </summary>
    public class GH_NonManifoldToSheet_To_0_8 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo );

            // These are identity pairs for inputs 0 to 6 and for output 0. Any old port above
            // these indices has no counterpart in the list.
            helper.MapInput( 0, 0 ) // V2Solid
                .MapInput( 1, 1 ) // Offset
                .MapInput( 2, 2 ) // FlangeLength
                .MapInput( 3, 3 ) // MaximumFloatingFaces
                .MapInput( 4, 4 ) // MaterialThickness
                .MapInput( 5, 5 ) // DefaultSolid
                .MapInput( 6, 6 ) // Tol
                .MapOutput( 0, 0 );

            return helper.Execute();
        }

        /// <summary>
        /// Unlike the settable Version properties elsewhere, this one is read-only and builds its
        /// value on every read.
        /// </summary>
        public DateTime Version => new DateTime( 2026, 1, 26 );
        public Guid UpgradeFrom => new Guid( "F17CDA80-0168-4E3F-9AAA-26B6B76EB17D" );
        public Guid UpgradeTo => new Guid( "2EFE23F8-E407-4370-976A-AF8C1A441229" );
    }
}
