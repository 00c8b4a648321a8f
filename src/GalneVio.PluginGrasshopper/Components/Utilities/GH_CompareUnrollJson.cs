/*
 * Compares two unroll-result snapshots in JSON by passing them to SnapshotComparer with the user's
 * tolerance, then maps its result onto the same four outputs used for sheet comparison. Match, the
 * difference list and its count all come from the comparer; the component only picks the message
 * level and formats the summary. Any critical difference raises the message from Warning to Error,
 * while plain differences stay a Warning.
 */
using System;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using GalneVio.Core.Testing;
using System.Text.Json;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Grasshopper component for comparing UnrollResult JSON snapshots.
    /// </summary>
    public class GH_CompareUnrollJson : GH_Component
    {
        public GH_CompareUnrollJson()
            : base(
                "Compare Unroll JSON",
                "CmpUnroll",
                "Compares two UnrollResult JSON snapshots and reports differences for regression testing",
                "GalneVio",
                "Testing"
            )
        {
        }

        public override Guid ComponentGuid => new Guid("D2E3F456-7A8B-4D5E-C109-4567890DEFAB");

        protected override System.Drawing.Bitmap Icon => null;

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Reference JSON", "Ref", "Reference (baseline) UnrollResult JSON", GH_ParamAccess.item);
            pManager.AddTextParameter("Comparison JSON", "Cmp", "Comparison (current) UnrollResult JSON", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "Tol", "Numerical comparison tolerance", GH_ParamAccess.item, 1e-6);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Match", "M", "True if JSONs match within tolerance", GH_ParamAccess.item);
            pManager.AddTextParameter("Differences", "D", "List of differences found", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Summary of comparison", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Difference Count", "N", "Number of differences found", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string referenceJson = null;
            string comparisonJson = null;
            // This value is kept if the tolerance input yields nothing, and it matches the
            // registered default.
            double tolerance = 1e-6;

            if (!DA.GetData(0, ref referenceJson)) return;
            if (!DA.GetData(1, ref comparisonJson)) return;
            DA.GetData(2, ref tolerance);

            // Blank input is stopped here, so the comparer is never called with empty text.
            if (string.IsNullOrWhiteSpace(referenceJson) || string.IsNullOrWhiteSpace(comparisonJson))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "JSON strings cannot be empty");
                return;
            }

            try
            {
                // Use Core.Testing.SnapshotComparer for proper snapshot comparison
                var comparison = SnapshotComparer.Compare(referenceJson, comparisonJson, new SnapshotCompareOptions { NumericTolerance = tolerance });
                
                // The count in the summary is the total of all differences, critical ones
                // included.
                string summary = comparison.Match
                    ? "✓ Unroll results match perfectly!"
                    : $"✗ Found {comparison.Differences.Count} difference(s)";

                if (comparison.Match)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, summary);
                }
                else if (comparison.CriticalDifferences.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{summary}, including {comparison.CriticalDifferences.Count} area change(s)");
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, summary);
                }

                DA.SetData(0, comparison.Match);
                // Each difference is turned into text by its own ToString, so the difference type
                // decides the wording of each line.
                DA.SetDataList(1, comparison.Differences.Select(d => d.ToString()).ToList());
                DA.SetData(2, summary);
                // This is the count of all differences, the same number that appears in the
                // summary.
                DA.SetData(3, comparison.Differences.Count);
            }
            catch (JsonException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Comparison error: {ex.Message}");
            }
        }
    }
}
