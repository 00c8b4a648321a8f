/*
 * Takes a component at the version that GH_NonManifoldToSheet_To_0_9 produces straight to the
 * current GH_NonManifoldToSheet, the same target as GH_NonManifoldToSheet_To_1_0, with inputs 0 to
 * 7 and output 0 kept at their index.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.00 – 2026-07-27. Ports straight across.
    /// </summary>
    public class GH_NonManifoldToSheet_To_RootFace : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo );

            // Input 7 is the highest index carried here. The current component also has an input
            // 8, since GH_NonManifoldToSheet_To_1_0 maps to it, and no wire reaches it by this
            // path.
            helper.MapInput( 0, 0 ) // V2Solid
                .MapInput( 1, 1 ) // Offset
                .MapInput( 2, 2 ) // FlangeLength
                .MapInput( 3, 3 ) // MaximumFloatingFaces
                .MapInput( 4, 4 ) // MaterialThickness
                .MapInput( 5, 5 ) // SolidDefault
                .MapInput( 6, 6 ) // Tol
                .MapInput( 7, 7 ) // Lacing
                .MapOutput( 0, 0 );

            return helper.Execute();
        }

        public DateTime Version => new( 2026, 7, 27 );
        public Guid UpgradeFrom => new Guid( "70AE26CC-B96A-4DF4-9952-C21C3A8EF64B" );

        /// <summary>
        /// Obtained through a new GH_NonManifoldToSheet each time, so the target tracks that
        /// class's ComponentGuid.
        /// </summary>
        public Guid UpgradeTo => new GH_NonManifoldToSheet().ComponentGuid;
    }
}
