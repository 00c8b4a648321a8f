/*
 * Turns an unroll result on a generic input into snapshot JSON text, passing the optional K-factor
 * along to UnrollSnapshot.Capture before SnapshotJson.Serialize writes the snapshot out. Because
 * the input is generic, it accepts any object and checks the type only after unwrapping, reporting
 * an error when the object is not an UnrollerResult. Exceptions from capture or serialization
 * become an error message with the output left empty.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Testing;
using Common;
using System;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Development tool: serializes an unroll result to a snapshot JSON string for fixture
    /// manifests and manual diffs. Not intended for production workflows.
    /// </summary>
    public class GH_UnrollResultToJson : GH_Component
    {
        public GH_UnrollResultToJson()
            : base("UnrollResult to JSON", "UR→JSON",
                "Captures important UnrollResult data as JSON string for regression testing",
                "GalneVio", "Testing")
        {
        }

        public override Guid ComponentGuid => new Guid("B9E8F234-5E6D-4B2C-A987-234567890BCD");
        protected override System.Drawing.Bitmap Icon => Icons.Icon11Alt();
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Unroll Result", "UR", "UnrollResult to serialize", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-Factor", "K", "K-Factor used for unrolling (optional for documentation)", GH_ParamAccess.item);
            // Only the K-factor may be left unconnected; the Unroll Result input stays required.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "JSON",
                "J",
                "JSON representation of unroll result",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The preset wrapper gives GetData a target to fill; a missing input ends the solve
            // with no output and no message.
            GH_ObjectWrapper? unrollResult = new GH_ObjectWrapper();
            if (!DA.GetData(0, ref unrollResult))
                return;

            // Stays 0.0 when the K-factor is unconnected, and that 0.0 is the value the snapshot
            // receives.
            double kFactor = 0.0;
            DA.GetData(1, ref kFactor);

            // The wrapper's Value holds the raw object; the as-cast gives null for any other type,
            // which is reported the same way as an empty value.
            var result = unrollResult!.Value as GalneVio.Core.Unroller.UnrollerResult;
            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null UnrollerResult object.");
                return;
            }

            try
            {
                // Capture and serialization both run inside the try, so a failure in either is
                // reported as an error rather than thrown.
                DA.SetData(0, SnapshotJson.Serialize(UnrollSnapshot.Capture(result, kFactor)));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error serializing unroll result: {ex.Message}");
            }
        }
    }
}
