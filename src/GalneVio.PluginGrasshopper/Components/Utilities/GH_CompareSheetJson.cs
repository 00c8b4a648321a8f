/*
 * Compares two sheet snapshots given as JSON text and reports each mismatch as one readable line.
 * SolveInstance parses both strings. CompareSheetSnapshots then walks a fixed list of top-level
 * fields and hands the Faces and BendFeatures arrays to their own comparers, and all of them
 * append to one shared differences list. CompareValue compares by JSON text, while CompareNumber
 * compares by absolute difference against the tolerance and falls back to CompareValue when either
 * side is not a number. The reference side drives the walk: fields it lacks are skipped, and
 * fields that only the comparison has are never looked at.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Grasshopper component for comparing Sheet JSON snapshots.
    /// </summary>
    public class GH_CompareSheetJson : GH_Component
    {
        public GH_CompareSheetJson()
            : base("Compare Sheet JSON", "CmpSheet",
                   "Compares two Sheet JSON snapshots and reports differences for regression testing",
                   "GalneVio", "Testing")
        {
        }

        public override Guid ComponentGuid => new Guid("C1D2E345-6F7A-4C3D-B098-34567890CDEF");

        protected override System.Drawing.Bitmap Icon => null;

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Reference JSON", "Ref", "Reference (baseline) Sheet JSON", GH_ParamAccess.item);
            pManager.AddTextParameter("Comparison JSON", "Cmp", "Comparison (current) Sheet JSON", GH_ParamAccess.item);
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
            // This starting value is kept if the tolerance input yields nothing, and it equals the
            // registered default of 1e-6.
            double tolerance = 1e-6;

            if (!DA.GetData(0, ref referenceJson)) return;
            if (!DA.GetData(1, ref comparisonJson)) return;
            // The return value is ignored, so a failed read simply keeps the value above.
            DA.GetData(2, ref tolerance);

            // Blank or whitespace-only text is rejected here, before parsing, with its own message
            // rather than a parse error.
            if (string.IsNullOrWhiteSpace(referenceJson) || string.IsNullOrWhiteSpace(comparisonJson))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "JSON strings cannot be empty");
                return;
            }

            try
            {
                var refDoc = System.Text.Json.JsonDocument.Parse(referenceJson);
                var cmpDoc = System.Text.Json.JsonDocument.Parse(comparisonJson);

                var differences = new List<string>();
                // Every comparer below fills differences in place, and its final count decides
                // Match, the Summary text and the N output.
                CompareSheetSnapshots(refDoc.RootElement, cmpDoc.RootElement, tolerance, differences);

                bool match = differences.Count == 0;
                string summary = match
                    ? "✓ Sheets match perfectly!"
                    : $"✗ Found {differences.Count} difference(s)";

                // A match raises only a Remark, while any difference raises a Warning, so
                // mismatches stand out on the canvas.
                if (match)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, summary);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, summary);
                }

                DA.SetData(0, match);
                DA.SetDataList(1, differences);
                DA.SetData(2, summary);
                DA.SetData(3, differences.Count);
            }
            catch (System.Text.Json.JsonException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Comparison error: {ex.Message}");
            }
        }

        private void CompareSheetSnapshots(
            System.Text.Json.JsonElement refEl,
            System.Text.Json.JsonElement cmpEl,
            double tolerance,
            List<string> differences)
        {
            CompareNumber(refEl, cmpEl, "Thickness", tolerance, differences);
            CompareNumber(refEl, cmpEl, "BendRadius", tolerance, differences);
            CompareValue(refEl, cmpEl, "RootFaceIndex", differences);
            CompareValue(refEl, cmpEl, "IsFlatPart", differences);

            CompareValue(refEl, cmpEl, "NumberOfFlanges", differences);
            CompareValue(refEl, cmpEl, "NumberOfBends", differences);
            CompareValue(refEl, cmpEl, "NumberOfHems", differences);
            CompareValue(refEl, cmpEl, "NumberOfIsolatedHoles", differences);
            CompareValue(refEl, cmpEl, "NumberOfNonIsolatedHoles", differences);
            CompareValue(refEl, cmpEl, "NumberOfCounterSinkHoles", differences);
            CompareValue(refEl, cmpEl, "TotalHoles", differences);

            CompareValue(refEl, cmpEl, "BrepFaceCount", differences);
            CompareValue(refEl, cmpEl, "BrepEdgeCount", differences);
            CompareValue(refEl, cmpEl, "BrepVertexCount", differences);
            CompareValue(refEl, cmpEl, "GraphFaceCount", differences);
            CompareValue(refEl, cmpEl, "GraphEdgeCount", differences);

            // The array comparison runs only when both snapshots have the property, so if only one
            // side has Faces, nothing is reported for it.
            if (refEl.TryGetProperty("Faces", out var refFaces) && cmpEl.TryGetProperty("Faces", out var cmpFaces))
            {
                CompareFaces(refFaces, cmpFaces, tolerance, differences);
            }

            if (refEl.TryGetProperty("BendFeatures", out var refBends) && cmpEl.TryGetProperty("BendFeatures", out var cmpBends))
            {
                CompareBendFeatures(refBends, cmpBends, tolerance, differences);
            }
        }

        private void CompareFaces(System.Text.Json.JsonElement refFaces, System.Text.Json.JsonElement cmpFaces, double tolerance, List<string> differences)
        {
            var refFacesList = new List<System.Text.Json.JsonElement>(refFaces.EnumerateArray());
            var cmpFacesList = new List<System.Text.Json.JsonElement>(cmpFaces.EnumerateArray());

            // A count mismatch is reported once and the per-face checks are skipped, so no
            // per-face lines appear when the counts differ.
            if (refFacesList.Count != cmpFacesList.Count)
            {
                differences.Add($"Face count mismatch: Reference={refFacesList.Count}, Comparison={cmpFacesList.Count}");
                return;
            }

            for (int i = 0; i < refFacesList.Count; i++)
            {
                var refFace = refFacesList[i];
                var cmpFace = cmpFacesList[i];

                // The label comes from the reference face's FaceIndex, which must exist and be an
                // integer; otherwise the exception reaches SolveInstance's general catch. For
                // example, FaceIndex 7 gives labels such as Face[7].FaceType.
                int faceIndex = refFace.GetProperty("FaceIndex").GetInt32();
                string prefix = $"Face[{faceIndex}].";
                CompareValue(refFace, cmpFace, "FaceType", differences, prefix);
                CompareValue(refFace, cmpFace, "DisplayId", differences, prefix);
                CompareValue(refFace, cmpFace, "SideIndex", differences, prefix);
                CompareValue(refFace, cmpFace, "IsRootFace", differences, prefix);

                // BendableData is compared only when both faces carry it, so a face that gains or
                // loses it produces no line.
                if (refFace.TryGetProperty("BendableData", out var refBend) && cmpFace.TryGetProperty("BendableData", out var cmpBend))
                {
                    CompareValue(refBend, cmpBend, "BendDirection", differences, prefix + "BendableData.");
                    CompareNumber(refBend, cmpBend, "BendingAngleDegrees", tolerance, differences, prefix + "BendableData.");
                    CompareNumber(refBend, cmpBend, "BendingAngleRadians", tolerance, differences, prefix + "BendableData.");
                    CompareNumber(refBend, cmpBend, "LocalBendRadius", tolerance, differences, prefix + "BendableData.");
                    CompareValue(refBend, cmpBend, "IsHem", differences, prefix + "BendableData.");
                }
            }
        }

        private void CompareBendFeatures(System.Text.Json.JsonElement refBends, System.Text.Json.JsonElement cmpBends, double tolerance, List<string> differences)
        {
            var refBendsList = new List<System.Text.Json.JsonElement>(refBends.EnumerateArray());
            var cmpBendsList = new List<System.Text.Json.JsonElement>(cmpBends.EnumerateArray());

            if (refBendsList.Count != cmpBendsList.Count)
            {
                differences.Add($"Bend feature count mismatch: Reference={refBendsList.Count}, Comparison={cmpBendsList.Count}");
                return;
            }

            for (int i = 0; i < refBendsList.Count; i++)
            {
                var refBend = refBendsList[i];
                var cmpBend = cmpBendsList[i];

                // The label uses the reference bend's DisplayId. A JSON null gives the label
                // Bend[]., and a non-string value throws and ends the comparison.
                string displayId = refBend.GetProperty("DisplayId").GetString();
                string prefix = $"Bend[{displayId}].";
                CompareValue(refBend, cmpBend, "Type", differences, prefix);
                CompareNumber(refBend, cmpBend, "AngleDegrees", tolerance, differences, prefix);
                CompareNumber(refBend, cmpBend, "AngleRadians", tolerance, differences, prefix);
                CompareValue(refBend, cmpBend, "Direction", differences, prefix);
                CompareNumber(refBend, cmpBend, "Radius", tolerance, differences, prefix);
            }
        }

        private void CompareValue(System.Text.Json.JsonElement refEl, System.Text.Json.JsonElement cmpEl, string propertyName, List<string> differences, string prefix = "")
        {
            // A property missing from the reference is silently skipped, so only the reference
            // decides which fields are checked.
            if (!refEl.TryGetProperty(propertyName, out var refValue)) return;
            if (!cmpEl.TryGetProperty(propertyName, out var cmpValue))
            {
                differences.Add($"{prefix}{propertyName}: Missing in comparison");
                return;
            }
            string refStr = refValue.ToString();
            string cmpStr = cmpValue.ToString();
            if (refStr != cmpStr)
            {
                differences.Add($"{prefix}{propertyName}: Reference={refStr}, Comparison={cmpStr}");
            }
        }

        private void CompareNumber(System.Text.Json.JsonElement refEl, System.Text.Json.JsonElement cmpEl, string propertyName, double tolerance, List<string> differences, string prefix = "")
        {
            if (!refEl.TryGetProperty(propertyName, out var refValue)) return;
            // The same missing-property rules as in CompareValue apply here.
            if (!cmpEl.TryGetProperty(propertyName, out var cmpValue))
            {
                differences.Add($"{prefix}{propertyName}: Missing in comparison");
                return;
            }
            // Both sides must be JSON numbers that convert to double. A null, a string or mixed
            // kinds fall through to the text comparison below.
            if (refValue.ValueKind == System.Text.Json.JsonValueKind.Number && cmpValue.ValueKind == System.Text.Json.JsonValueKind.Number
                && refValue.TryGetDouble(out double refNum) && cmpValue.TryGetDouble(out double cmpNum))
            {
                // With the default tolerance of 1e-6, 2.0 against 2.0000005 gives 5e-7 and is
                // accepted. 2.0 against 2.00001 gives 1e-5 and is reported as Reference=2.000000,
                // Comparison=2.000010, Diff=0.000010. A tolerance of 0 accepts only exact
                // equality.
                double diff = Math.Abs(refNum - cmpNum);
                if (diff > tolerance)
                {
                    // Because of the F6 format, a difference below 0.0000005 prints as 0.000000
                    // even when it exceeded a smaller tolerance.
                    differences.Add($"{prefix}{propertyName}: Reference={refNum:F6}, Comparison={cmpNum:F6}, Diff={diff:F6}");
                }
            }
            else
            {
                CompareValue(refEl, cmpEl, propertyName, differences, prefix);
            }
        }
    }
}
