/*
 * Lets a Grasshopper definition push three tolerances into UnitSettings through its static
 * setters: an angle in radians, an angle in degrees and an absolute tolerance. It reports a status
 * string once all three are stored. The component is hidden and stays only so older definitions
 * still load, and every solve raises a warning that points to the upgrade. When it is removed, or
 * its document is loaded or locked, it calls UnitSettings.ClearOverrides, so values set here hold
 * only until one of those events.
 */
using Common;
using Grasshopper.Kernel;
using GalneVio.PluginGrasshopper.Components.Utilities;
using System;


namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
        public class OBSOLETE_GH_SheepTolerance_UntilV1_0 : GH_Component
    {
        public OBSOLETE_GH_SheepTolerance_UntilV1_0()
            : base(
                "Sheep Tolerance",
                "STol",
                "OBSOLETE — superseded by the current Sheep Tolerance component, which derives the degrees-based angle tolerance from radians instead of taking both separately.",
                "GalneVio",
                "Utilities")
        { }

        /// <summary>
        /// Saved definitions find this component by this GUID, so changing it would leave them
        /// unable to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D00FC8DA-3B05-40FD-AADC-4DCC0B57FC6D");
        protected override System.Drawing.Bitmap Icon => Icons.Icon11();

        /// <summary>
        /// Hidden keeps it off the toolbar while definitions that already contain it still open.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle Tolerance Radians", "ATR", "Angle tolerance in radians for geometric calculations.", GH_ParamAccess.item, 0.017453);
            pManager.AddNumberParameter("Angle Tolerance Degrees", "ATD", "Angle tolerance in degrees for geometric calculations.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Absolute Tolerance", "AT", "Absolute tolerance for geometric calculations.", GH_ParamAccess.item, 0.001);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Status message indicating the result of the tolerance update operation.", GH_ParamAccess.item);
        }


        public override void RemovedFromDocument(GH_Document document)
        {
            UnitSettings.ClearOverrides();
            // ClearOverrides runs before the base removal, while the component still belongs to
            // the document.
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            // Loaded and Lock both clear the overrides, so reopening or locking a document drops
            // earlier values until this component solves again.
            if (context == GH_DocumentContext.Loaded || context == GH_DocumentContext.Lock)
            {
                UnitSettings.ClearOverrides();
            }
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Raised before any input is read, so the warning shows even when the solve stops
            // early.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "This is the obsolete Sheep Tolerance. Use Solution > Upgrade Components to switch to the current one, which derives the degrees tolerance from radians.");

            // The locals start from the current settings; each input also has a default, so the
            // reads below normally succeed.
            double angleToleranceRad = UnitSettings.AngleTolerance();
            double angleToleranceDeg = UnitSettings.AngleToleranceDegrees();
            double tolerance = UnitSettings.AbsoluteTolerance();

            // A failed read ends the solve before the first setter runs, so the three values are
            // applied together or not at all, and no status is output.
            if (!DA.GetData(0, ref angleToleranceRad)) return;
            if (!DA.GetData(1, ref angleToleranceDeg)) return;
            if (!DA.GetData(2, ref tolerance)) return;


            // Radians and degrees are each stored exactly as given; neither is worked out from the
            // other here.
            UnitSettings.SetAngleTolerance(angleToleranceRad);
            UnitSettings.SetAngleToleranceDegrees(angleToleranceDeg);
            UnitSettings.SetAbsoluteToleranceOverride(tolerance);

            DA.SetData(0, "Tolerances updated successfully.");

        }
    }
}
