using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Upgrades GH_NonManifoldToSheet v0.8 -> v0.9.
    /// DefaultSolid became the SolidDefault list input; identical port nicks
    /// and order, so the wiring (and the boolean -> enum cast) carries over.
    /// </summary>
    public class GH_NonManifoldToSheet_To_0_9 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo );

            // The renamed SolidDefault port stays at index 5. Because the map is by index, the
            // existing wire reaches the new list input.
            helper.MapInput( 0, 0 ) // V2Solid
                .MapInput( 1, 1 ) // Offset
                .MapInput( 2, 2 ) // FlangeLength
                .MapInput( 3, 3 ) // MaximumFloatingFaces
                .MapInput( 4, 4 ) // MaterialThickness
                .MapInput( 5, 5 ) // SolidDefault
                .MapInput( 6, 6 ) // Tol
                .MapOutput( 0, 0 );

            return helper.Execute();
        }

        public DateTime Version => new( 2026, 2, 13 );
        /// <summary>
        /// Starts from the target of GH_NonManifoldToSheet_To_0_8.
        /// </summary>
        public Guid UpgradeFrom => new Guid( "2EFE23F8-E407-4370-976A-AF8C1A441229" );
        /// <summary>
        /// GH_NonManifoldToSheet_To_RootFace upgrades from this GUID.
        /// </summary>
        public Guid UpgradeTo => new Guid( "70AE26CC-B96A-4DF4-9952-C21C3A8EF64B" );
    }
}
