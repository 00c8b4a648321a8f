/*
 * Pushes three user-supplied tolerances into the static Tolerances settings so later geometry code
 * reads them. SolveInstance first counts instances of this component in the document and stops
 * with an error if there is more than one. It then starts from the current Tolerances values,
 * overwrites them from the inputs and writes each back through its own update call.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using GalneVio.Properties;
using GalneVio.Core.Utils;
namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    public class SheepTollerance : GH_Component
    {
        public SheepTollerance() : base("SheepTollerance", "Nickname",
            "This component is intended for use in Rhino headless environments where special tolerances are required. " +
           "If no special tolerances are provided, it defaults to the base settings used for millimeter-based calculations.",
            "GalneVio", "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("D00FC8DA-3B05-40FD-AADC-4DCC0B57FC6D");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.Tollerance;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // 0.017453 is about one degree in radians, matching the degrees input's default of
            // 1.0. The two angle inputs are read and stored separately, so changing one does not
            // change the other.
            pManager.AddNumberParameter("Angle Tolerance Radians", "ATR", "Angle tolerance in radians for geometric calculations. Default is Rhino's model angle tolerance.", GH_ParamAccess.item,
                0.017453);
            pManager.AddNumberParameter("Angle Tolerance Degrees", "ATD", "Angle tolerance in degrees for geometric calculations. Default is Rhino's model angle tolerance.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Absolute Tolerance", "AT", "Absolute tolerance for geometric calculations. Default is Rhino's model absolute tolerance.", GH_ParamAccess.item, 0.001);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Status message indicating the result of the tolerance update operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {


            // OnPingDocument returns null when the component is not in a document; the duplicate
            // check is then skipped.
            var doc = OnPingDocument();
            if (doc != null)
            {
                int count = 0;
                // The count includes this instance, so a second copy triggers the error. Each copy
                // runs the same loop, so every copy reports it and none of them updates the
                // tolerances.
                foreach (var obj in doc.Objects)
                {
                    if (obj is SheepTollerance)
                    {
                        count++;
                        if (count > 1)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Only one instance of SheepTollerance is allowed in a Grasshopper document.");
                            return;
                        }
                    }
                }
            }


            // Seeded from the current values, though each input has a default, so GetData normally
            // replaces them.
            var angleToleranceRadians = Tolerances.AngleToleranceRadians;
            var angleToleranceDegrees = Tolerances.AngleToleranceDegrees;
            var absoluteTolerance = Tolerances.AbsoluteTolerance;

            if (!DA.GetData(0, ref angleToleranceRadians)) return;
            if (!DA.GetData(1, ref angleToleranceDegrees)) return;
            if (!DA.GetData(2, ref absoluteTolerance)) return;

            // Tolerances is updated through static members, so the new values are seen by any code
            // that reads Tolerances afterwards, not only by this component.
            Tolerances.UpdateAngleToleranceRadians(angleToleranceRadians);
            Tolerances.UpdateAngleToleranceDegrees(angleToleranceDegrees);
            Tolerances.UpdateAbsoluteTolerance(absoluteTolerance);

            
                DA.SetData(0, "Tolerances updated successfully.");
        }
    }
}
