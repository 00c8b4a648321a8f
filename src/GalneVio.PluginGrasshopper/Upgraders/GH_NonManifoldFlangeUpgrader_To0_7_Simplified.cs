/*
 * Rebuilds a flange component at the version given by UpgradeTo, carrying old inputs 0 to 6 and
 * output 0 across. The last three inputs are reordered on the way.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Upgrades NonManifoldFlange v0.6 → v0.7 (Simplified).
    /// </summary>
    public class GH_NonManifoldFlangeUpgrader_To0_7_Simplified : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // The pairs rotate the tail: old 6 goes to 4, old 4 to 5 and old 5 to 6. A wire that
            // fed KFactor on old port 6 therefore feeds new port 4. Each old index and each new
            // index is used once.
            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo );

            // old index → new index
            return helper.MapInput( 0, 0 ) // FarFace
                .MapInput( 1, 1 ) // FlangeOffset
                .MapInput( 2, 2 ) // EdgeTypeDefinition
                .MapInput( 3, 3 ) // EdgeOverride
                .MapInput( 6, 4 ) // KFactor       (moved)
                .MapInput( 4, 5 ) // SideMapping    (moved)
                .MapInput( 5, 6 ) // Side           (moved)
                .MapOutput( 0, 0 )
                .Execute();
        }

        public Guid UpgradeFrom => new Guid( "56E2D672-1682-44F9-BD01-1460CD63ED33" );
        public Guid UpgradeTo => new Guid( "081159D2-3BFE-47BA-A6D1-199CEC1D6793" );
        public DateTime Version { get; set; } = new DateTime( 2025, 10, 15 );
    }
}
