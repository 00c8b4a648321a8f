/*
 * Moves a nesting component from the version that GH_NesterUpgrader_To1_0 produces (its
 * UpgradeFrom equals that class's UpgradeTo) to the version that GH_NesterUpgrader_ToFlip takes as
 * input. The helper is given old-to-new index pairs, and Execute builds the replacement from them.
 * Old inputs 3 and 4 and old output 2 appear in no pair, and no old output feeds new outputs 2 or
 * 3.
 */
using Grasshopper.Kernel;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class GH_NesterUpgrader_Outputs : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (target is not IGH_Component component)
                return null;

            // Inputs 1 and 2 swap places, and from old 5 upward each input moves down two slots,
            // so old 12 lands at new 10. Outputs 0 and 1 stay put, while old 3 to 5 each move up
            // one.
            var helper = new GH_ComponentUpgradeHelper(component, UpgradeTo)
                         .MapInput(0, 0)  // Boundary
                         .MapInput(2, 1)  // ZReference
                         .MapInput(1, 2)  // Layout
                         .MapInput(5, 3)  // SpacingFactor
                         .MapInput(6, 4)  // DilationScale
                         .MapInput(7, 5)  // CurveAsRegion
                         .MapInput(8, 6)  // AllowArcs
                         .MapInput(9, 7)  // ArcMergeToleranceFactor
                         .MapInput(10, 8)  // LeadIn
                         .MapInput(11, 9)  // Grain
                         .MapInput(12, 10) // PartRotationMode
                         .MapOutput(0, 0)  // Sheets
                         .MapOutput(1, 1)  // Unplaced
                         .MapOutput(3, 4)  // Toolpaths
                         .MapOutput(4, 5)  // Final geometry
                         .MapOutput(5, 6); // Utilization

            return helper.Execute();
        }

        public DateTime Version { get; set; } = new DateTime( 2026, 08, 21 );
        public Guid UpgradeFrom => new( "2F7C1A64-9D3E-4B85-A0C6-5E42B98D7F10" );
        public Guid UpgradeTo => new( "9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58" );
    }
}
