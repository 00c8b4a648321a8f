/*
 * Replaces a component at the version with GUID UpgradeFrom by the current GH_NonManifoldToSheet.
 * Inputs 0 to 7 and output 0 keep their index, and the gap left by a dropped input is closed.
 */
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Creation;
using System;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Settings v1.01 – 2026-09-30. Inputs 0–7 carry across unchanged; the
    /// old input 8 is dropped and input 9 moves to 8.
    /// </summary>
    public class GH_NonManifoldToSheet_To_1_0 : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component)) return null;

            // Old input 8 is left out of the list, so whatever was wired there does not carry
            // over. Old 9 takes its slot, so a wire on old 9 ends at new 8.
            var helper = new GH_ComponentUpgradeHelper( component, UpgradeTo )
                         .MapInput(0, 0)  // V2Boundary
                         .MapInput(1, 1)  // Offset
                         .MapInput(2, 2)  // FlangeLength
                         .MapInput(3, 3)  // MaximumFloatingFaces
                         .MapInput(4, 4)  // MaterialThickness
                         .MapInput(5, 5)  // SolidDefault
                         .MapInput(6, 6)  // Tol
                         .MapInput(7, 7)  // Lacing
                         .MapInput(9, 8)  // ApplyUnitConversion
                         .MapOutput(0, 0);

            return helper.Execute();
        }

        public DateTime Version => new( 2026, 9, 30 );
        public Guid UpgradeFrom => new( "3C9E1B24-7A56-4D8E-B3F1-5E7A9C2D4881" );

        /// <summary>
        /// The target GUID is read from a freshly built GH_NonManifoldToSheet on every access, so
        /// it follows that class. GH_NonManifoldToSheet_To_RootFace resolves to the same target.
        /// </summary>
        public Guid UpgradeTo => new GH_NonManifoldToSheet().ComponentGuid;
    }
}
