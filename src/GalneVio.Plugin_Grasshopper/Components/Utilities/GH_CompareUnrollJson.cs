/*
 * Compares two JSON snapshots of an unroll result, a reference and a comparison, and reports where
 * they differ. SolveInstance parses both strings and hands the two root elements to
 * CompareUnrollSnapshots. That method walks a fixed set of property paths through helper methods
 * that all append to one shared differences list. At the end of the pass, an empty list is the
 * only thing that counts as a match. Scalar properties are driven by the reference: a property the
 * reference lacks is never checked, and one the comparison lacks is reported as missing.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    /// <summary>
    /// Grasshopper component for comparing two UnrollResult JSON snapshots.
    /// Useful for regression testing and quality assurance of unroll operations.
    /// </summary>
    public class GH_CompareUnrollJson : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the GH_CompareUnrollJson class.
        /// </summary>
        public GH_CompareUnrollJson()
            : base("Compare Unroll JSON", "CmpUnroll", 
                "Compares two UnrollResult JSON snapshots and reports differences for regression testing", 
                "GalneVio", "Testing")
        {
        }

        /// <inheritdoc />
        public override Guid ComponentGuid => new Guid("D2E3F456-7A8B-4D5E-C109-4567890DEFAB");

        /// <inheritdoc />
        protected override System.Drawing.Bitmap Icon => null;

        /// <inheritdoc />
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <inheritdoc />
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both JSON inputs are required items. Tolerance has a default of 1e-6, so leaving it
            // unconnected still gives a value.
            pManager.AddTextParameter("Reference JSON", "Ref", "Reference (baseline) UnrollResult JSON", GH_ParamAccess.item);
            pManager.AddTextParameter("Comparison JSON", "Cmp", "Comparison (current) UnrollResult JSON", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "Tol", "Numerical comparison tolerance", GH_ParamAccess.item, 1e-6);
        }

        /// <inheritdoc />
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The order of these outputs matches the indices 0 to 3 used by the SetData calls at
            // the end of SolveInstance.
            pManager.AddBooleanParameter("Match", "M", "True if JSONs match within tolerance", GH_ParamAccess.item);
            pManager.AddTextParameter("Differences", "D", "List of differences found", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Summary of comparison", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Difference Count", "N", "Number of differences found", GH_ParamAccess.item);
        }

        /// <inheritdoc />
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Tolerance is preset to the same 1e-6 as the input default, so it keeps a usable
            // value if input 2 returns nothing.
            string refJson = null;
            string cmpJson = null;
            double tolerance = 1e-6;

            // If either JSON input has no data, the method returns without setting any output or
            // message.
            if (!DA.GetData(0, ref refJson)) return;
            if (!DA.GetData(1, ref cmpJson)) return;
            DA.GetData(2, ref tolerance);

            // Validate inputs
            if (string.IsNullOrWhiteSpace(refJson) || string.IsNullOrWhiteSpace(cmpJson))
            {
                // Whitespace-only strings are rejected here, so JsonDocument.Parse never sees
                // them.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "JSON strings cannot be empty");
                return;
            }

            try
            {
                // Parse throws a JsonException on malformed text, which the first catch below
                // reports. In that case no output is set.
                var refDoc = JsonDocument.Parse(refJson);
                var cmpDoc = JsonDocument.Parse(cmpJson);
                var differences = new List<string>();

                // Compare root-level structure
                CompareUnrollSnapshots(refDoc.RootElement, cmpDoc.RootElement, tolerance, differences);

                // Match depends only on the collected list. Properties that exist only in the
                // comparison JSON are never visited, so they cannot break a match.
                bool match = differences.Count == 0;
                string summary = match
                    ? "✓ Unroll results match perfectly!"
                    : $"✗ Found {differences.Count} difference(s)";

                // A match is shown as a Remark and a mismatch as a Warning, so mismatches are
                // visible on the canvas without being errors.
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
            catch (JsonException ex)
            {
                // Only parsing and other JSON errors reach this branch. All outputs stay unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid JSON: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Catches failures during the walk, for example EnumerateArray on a value that is
                // not an array, or a missing FaceIndex or Index. These also leave every output
                // unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Comparison error: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares two UnrollResult snapshots at the root level
        /// </summary>
        private void CompareUnrollSnapshots(JsonElement refEl, JsonElement cmpEl, double tolerance, List<string> differences)
        {
            // Compare key properties
            CompareNumber(refEl, cmpEl, "Thickness", tolerance, differences);
            // Differences are appended in the order of these calls, so the output list always
            // starts with root scalars, then geometry, faces, bend axes and the bend-region
            // summary.
            CompareNumber(refEl, cmpEl, "KFactor", tolerance, differences);
            CompareValue(refEl, cmpEl, "TotalFaces", differences);
            CompareValue(refEl, cmpEl, "BendAxesCount", differences);
            CompareValue(refEl, cmpEl, "BendRegionsCount", differences);
            CompareValue(refEl, cmpEl, "IsSelfIntersecting", differences);
            CompareValue(refEl, cmpEl, "IsThickened", differences);

            // Compare nested objects
            if (refEl.TryGetProperty("UnrolledGeometry", out var refUnrolled) &&
                cmpEl.TryGetProperty("UnrolledGeometry", out var cmpUnrolled))
            {
                // Nested sections are compared only when both sides contain them. A section that
                // exists in the reference but is missing from the comparison adds no difference,
                // unlike a missing scalar.
                CompareGeometryInfo(refUnrolled, cmpUnrolled, tolerance, differences, "UnrolledGeometry.");
            }

            if (refEl.TryGetProperty("ThickenedGeometry", out var refThick) &&
                cmpEl.TryGetProperty("ThickenedGeometry", out var cmpThick))
            {
                CompareGeometryInfo(refThick, cmpThick, tolerance, differences, "ThickenedGeometry.");
            }

            // Compare face results
            if (refEl.TryGetProperty("FaceResults", out var refFaces) &&
                cmpEl.TryGetProperty("FaceResults", out var cmpFaces))
            {
                CompareFaceResults(refFaces, cmpFaces, tolerance, differences);
            }

            // Compare bend axes
            if (refEl.TryGetProperty("BendAxes", out var refBends) &&
                cmpEl.TryGetProperty("BendAxes", out var cmpBends))
            {
                CompareBendAxes(refBends, cmpBends, tolerance, differences);
            }

            // Compare bend regions summary
            if (refEl.TryGetProperty("BendRegionsSummary", out var refBendSummary) &&
                cmpEl.TryGetProperty("BendRegionsSummary", out var cmpBendSummary))
            {
                // The prefix makes entries read as, for example, "BendRegionsSummary.TotalCount:
                // Reference=4, Comparison=5".
                CompareValue(refBendSummary, cmpBendSummary, "TotalCount", differences, "BendRegionsSummary.");
                CompareNumber(refBendSummary, cmpBendSummary, "TotalLength", tolerance, differences, "BendRegionsSummary.");
            }
        }

        /// <summary>
        /// Compares geometry information (face/edge/vertex counts, volumes, etc.)
        /// </summary>
        private void CompareGeometryInfo(JsonElement refGeom, JsonElement cmpGeom, double tolerance, List<string> differences, string prefix)
        {
            // Each prefix passed in ends with a dot, so a reported name reads as
            // "UnrolledGeometry.FaceCount".
            CompareValue(refGeom, cmpGeom, "FaceCount", differences, prefix);
            CompareValue(refGeom, cmpGeom, "EdgeCount", differences, prefix);
            CompareValue(refGeom, cmpGeom, "VertexCount", differences, prefix);
            CompareNumber(refGeom, cmpGeom, "Volume", tolerance, differences, prefix);
            CompareNumber(refGeom, cmpGeom, "Area", tolerance, differences, prefix);

            // Compare bounding box
            if (refGeom.TryGetProperty("BoundingBox", out var refBbox) &&
                cmpGeom.TryGetProperty("BoundingBox", out var cmpBbox))
            {
                // Prefixes nest by concatenation, for example
                // "ThickenedGeometry.BoundingBox.MinX".
                CompareNumber(refBbox, cmpBbox, "MinX", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "MinY", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "MinZ", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "MaxX", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "MaxY", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "MaxZ", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "Width", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "Height", tolerance, differences, prefix + "BoundingBox.");
                CompareNumber(refBbox, cmpBbox, "Depth", tolerance, differences, prefix + "BoundingBox.");
            }

            // Compare boundary dimensions
            if (refGeom.TryGetProperty("BoundaryDimensions", out var refBoundary) &&
                cmpGeom.TryGetProperty("BoundaryDimensions", out var cmpBoundary))
            {
                // Width and Height here are separate from the bounding-box fields of the same
                // name; the prefix tells them apart in the report.
                CompareNumber(refBoundary, cmpBoundary, "Width", tolerance, differences, prefix + "BoundaryDimensions.");
                CompareNumber(refBoundary, cmpBoundary, "Height", tolerance, differences, prefix + "BoundaryDimensions.");
                CompareNumber(refBoundary, cmpBoundary, "BoundaryLength", tolerance, differences, prefix + "BoundaryDimensions.");
            }
        }

        /// <summary>
        /// Compares face results array
        /// </summary>
        private void CompareFaceResults(JsonElement refFaces, JsonElement cmpFaces, double tolerance, List<string> differences)
        {
            // EnumerateArray throws if FaceResults is not a JSON array. That exception ends the
            // whole comparison in the generic catch.
            var refArray = refFaces.EnumerateArray();
            var cmpArray = cmpFaces.EnumerateArray();

            var refList = new List<JsonElement>(refArray);
            var cmpList = new List<JsonElement>(cmpArray);

            // A count mismatch is reported once and face-by-face checks are skipped. With 10 and
            // 11 faces, this gives exactly one difference.
            if (refList.Count != cmpList.Count)
            {
                differences.Add($"FaceResults count mismatch: Reference={refList.Count}, Comparison={cmpList.Count}");
                return;
            }

            // Faces are paired by position, not by FaceIndex. If the same faces appear in a
            // different order, they are compared against the wrong partners.
            for (int i = 0; i < refList.Count; i++)
            {
                var refFace = refList[i];
                var cmpFace = cmpList[i];
                // The label uses the reference face's FaceIndex, which must be an integer here, or
                // GetProperty or GetInt32 throws.
                int faceIdx = refFace.GetProperty("FaceIndex").GetInt32();
                string facePrefix = $"FaceResults[{faceIdx}].";

                // These values are compared as text through CompareValue, so they must match
                // exactly with no tolerance.
                CompareValue(refFace, cmpFace, "FaceType", differences, facePrefix);
                CompareValue(refFace, cmpFace, "DisplayId", differences, facePrefix);
                CompareValue(refFace, cmpFace, "HasValidGeometry", differences, facePrefix);
                CompareValue(refFace, cmpFace, "HasBendAxis", differences, facePrefix);
                CompareValue(refFace, cmpFace, "BendRegionCount", differences, facePrefix);
                CompareNumber(refFace, cmpFace, "Area", tolerance, differences, facePrefix);
            }
        }

        /// <summary>
        /// Compares bend axis data
        /// </summary>
        private void CompareBendAxes(JsonElement refAxes, JsonElement cmpAxes, double tolerance, List<string> differences)
        {
            var refArray = refAxes.EnumerateArray();
            var cmpArray = cmpAxes.EnumerateArray();

            var refList = new List<JsonElement>(refArray);
            var cmpList = new List<JsonElement>(cmpArray);

            // As with faces, a length mismatch is reported once and no axis-level checks run.
            if (refList.Count != cmpList.Count)
            {
                differences.Add($"BendAxes count mismatch: Reference={refList.Count}, Comparison={cmpList.Count}");
                return;
            }

            for (int i = 0; i < refList.Count; i++)
            {
                var refAxis = refList[i];
                var cmpAxis = cmpList[i];
                // Axes are paired by position. The label uses the reference axis's Index, which
                // must be present and an integer.
                int axisIdx = refAxis.GetProperty("Index").GetInt32();
                string axisPrefix = $"BendAxis[{axisIdx}].";

                CompareNumber(refAxis, cmpAxis, "Length", tolerance, differences, axisPrefix);

                // Each endpoint is checked only when both axes have it. A missing endpoint on one
                // side is not reported.
                if (refAxis.TryGetProperty("StartPoint", out var refStart) &&
                    cmpAxis.TryGetProperty("StartPoint", out var cmpStart))
                {
                    ComparePoint3d(refStart, cmpStart, tolerance, differences, axisPrefix + "StartPoint.");
                }

                if (refAxis.TryGetProperty("EndPoint", out var refEnd) &&
                    cmpAxis.TryGetProperty("EndPoint", out var cmpEnd))
                {
                    ComparePoint3d(refEnd, cmpEnd, tolerance, differences, axisPrefix + "EndPoint.");
                }
            }
        }

        /// <summary>
        /// Compares 3D point coordinates
        /// </summary>
        private void ComparePoint3d(JsonElement refPt, JsonElement cmpPt, double tolerance, List<string> differences, string prefix)
        {
            // Each coordinate is checked against the same tolerance separately, so one point can
            // add up to three differences.
            CompareNumber(refPt, cmpPt, "X", tolerance, differences, prefix);
            CompareNumber(refPt, cmpPt, "Y", tolerance, differences, prefix);
            CompareNumber(refPt, cmpPt, "Z", tolerance, differences, prefix);
        }

        /// <summary>
        /// Compares a non-numeric property value
        /// </summary>
        private void CompareValue(JsonElement refEl, JsonElement cmpEl, string propertyName, List<string> differences, string prefix = "")
        {
            // A property absent from the reference is skipped silently, whatever the comparison
            // contains.
            if (!refEl.TryGetProperty(propertyName, out var refVal))
                return;

            if (!cmpEl.TryGetProperty(propertyName, out var cmpVal))
            {
                differences.Add(prefix + propertyName + ": Missing in comparison");
                return;
            }

            // JsonElement.ToString gives the raw text for numbers, so 3 and 3.0 count as
            // different. Booleans become "True" or "False", and strings become their contents.
            string refStr = refVal.ToString();
            string cmpStr = cmpVal.ToString();

            if (refStr != cmpStr)
            {
                differences.Add($"{prefix}{propertyName}: Reference={refStr}, Comparison={cmpStr}");
            }
        }

        /// <summary>
        /// Compares a numeric property with tolerance
        /// </summary>
        private void CompareNumber(JsonElement refEl, JsonElement cmpEl, string propertyName, double tolerance, List<string> differences, string prefix = "")
        {
            // Missing-property handling is the same as in CompareValue: absent in the reference
            // means skip, and absent in the comparison means report.
            if (!refEl.TryGetProperty(propertyName, out var refVal))
                return;

            if (!cmpEl.TryGetProperty(propertyName, out var cmpVal))
            {
                differences.Add(prefix + propertyName + ": Missing in comparison");
                return;
            }

            // TryGetDouble throws when a value is not a JSON number, for example null or a string.
            // That aborts the whole run through the generic catch.
            if (refVal.TryGetDouble(out double refNum) && cmpVal.TryGetDouble(out double cmpNum))
            {
                double diff = Math.Abs(refNum - cmpNum);
                // The test is strict. With tolerance 1e-6, 2.0 against 2.0000005 gives a diff of
                // 5e-7 and passes. A negative tolerance reports every present number, even equal
                // ones.
                if (diff > tolerance)
                {
                    // F6 rounds to six decimals, so with a tolerance below about 5e-7 a reported
                    // Diff can print as 0.000000.
                    differences.Add($"{prefix}{propertyName}: Reference={refNum:F6}, Comparison={cmpNum:F6}, Diff={diff:F6}");
                }
            }
        }
    }
}
