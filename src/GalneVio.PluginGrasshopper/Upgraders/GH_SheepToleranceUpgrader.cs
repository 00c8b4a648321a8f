/*
 * Swaps the OBSOLETE_GH_SheepTolerance_UntilV1_0 component for GH_SheepTolerance. After mapping
 * the wires, it hands the new component to AngleInput.StoredToDegrees and returns the result of
 * that call.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GalneVio.PluginGrasshopper.Components.OBSOLETE;
using GalneVio.PluginGrasshopper.Components.Utilities;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    public class GH_SheepToleranceUpgrader : IGH_UpgradeObject
    {
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component component))
                return null;

            // The target's MinAngle is an AngleInput (stored radians).
            var replacement = new GH_ComponentUpgradeHelper(component, UpgradeTo)
                .MapInput(0, 0)
                .MapInput(2, 1)
                .MapOutput(0, 0)
                .Execute();

            // This call works on the built replacement with port index 0, so it has to come after
            // Execute. Its return value, not replacement itself, is what the upgrade yields.
            return AngleInput.StoredToDegrees(replacement, 0);
        }

        public Guid UpgradeFrom => new OBSOLETE_GH_SheepTolerance_UntilV1_0().ComponentGuid;
        public Guid UpgradeTo => new GH_SheepTolerance().ComponentGuid;
        public DateTime Version { get; set; } = new DateTime(2026, 8, 10);
    }
}
