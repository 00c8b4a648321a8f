/*
 * Carries a nesting component from the version with GUID UpgradeFrom to the version that
 * GH_NesterUpgrader_Outputs reads. Inputs are rewired pair by pair, and every output is carried
 * across unchanged.
 */
using Grasshopper.Kernel;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.09 – 2026-08-14. Inputs 0–7 keep their index; inputs 8–11
    /// move up one slot. Outputs unchanged.
    /// </summary>
    public class GH_NesterUpgrader_To1_0 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Inputs 0 to 7 stay at their index and old 8 to 11 each shift up one, so a wire on
            // old 11 ends at new 12. No old port feeds new input 8.
            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo)
                         .MapInput(0, 0) // Boundary
                         .MapInput(1, 1) // ZReference
                         .MapInput(2, 2) // Layout
                         .MapInput(3, 3) // SpacingFactor
                         .MapInput(4, 4) // DilationScale
                         .MapInput(5, 5) // CurveAsRegion
                         .MapInput(6, 6) // AllowArcs
                         .MapInput(7, 7) // ArcMergeToleranceFactor
                         .MapInput(8, 9)
                         .MapInput(9, 10)
                         .MapInput(10, 11)
                         .MapInput(11, 12)
                         .MapAllOuputs(); // outputs unchanged

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 08, 14 );
        public Guid UpgradeFrom => new( "8B4F0E73-5A91-4C2E-B7D4-31F8A6590DE2" );
        public Guid UpgradeTo => new( "2F7C1A64-9D3E-4B85-A0C6-5E42B98D7F10" );
    }
}
