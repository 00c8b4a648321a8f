/*
 * Grasshopper component that compares two JSON sheet snapshots field by field and reports each
 * mismatch as a line of text. SolveInstance reads both strings and a tolerance, parses them, and
 * passes the root elements to CompareSheetSnapshots. That method checks a fixed set of top-level
 * fields, then the Faces and BendFeatures arrays. Every helper appends to one shared differences
 * list, and the match flag, summary and count outputs all come from that list. Fields absent from
 * the reference are skipped, and fields absent only from the comparison are reported as missing.
 * Numeric fields are compared within the tolerance, and other fields are compared as text.
 */
using System.Drawing;
using System.Text.Json;
using Grasshopper.Kernel;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities;

/// <summary>
///     Utility component for comparing two Sheet JSON snapshots during regression testing.
///     Useful for verifying refactoring doesn't change behavior.
/// </summary>
public class GH_CompareSheetJson : GH_Component
{
    public GH_CompareSheetJson() : base(
        "Compare Sheet JSON",
        "CmpSheet",
        "Compares two Sheet JSON snapshots and reports differences for regression testing",
        "GalneVio",
        "Testing")
    {
    }

    /// <summary>
    /// Grasshopper uses this fixed Guid to identify the component in saved definitions, so it must
    /// not change.
    /// </summary>
    public override Guid ComponentGuid => new Guid("C1D2E345-6F7A-4C3D-B098-34567890CDEF");
    protected override Bitmap Icon => null;
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Reference JSON", "Ref", "Reference (baseline) Sheet JSON",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Comparison JSON", "Cmp", "Comparison (current) Sheet JSON",
            GH_ParamAccess.item);
        // The default makes this input optional. Two numbers count as equal when their absolute
        // difference is at most this value.
        pManager.AddNumberParameter("Tolerance", "Tol", "Numerical comparison tolerance",
            GH_ParamAccess.item, 1e-06);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBooleanParameter("Match", "M", "True if JSONs match within tolerance",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Differences", "D", "List of differences found",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Summary", "S", "Summary of comparison",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Difference Count", "N", "Number of differences found",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string referenceJson = null;
        string comparisonJson = null;
        // Matches the input default, so the value stays the same if reading the input fails.
        double tolerance = 1e-06;

        // If either text input has no data, the component stops without setting any output.
        if (!DA.GetData(0, ref referenceJson)) return;
        if (!DA.GetData(1, ref comparisonJson)) return;
        // The return value is ignored, so a failed read keeps the 1e-06 fallback.
        DA.GetData(2, ref tolerance);

        if (string.IsNullOrWhiteSpace(referenceJson) || string.IsNullOrWhiteSpace(comparisonJson))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "JSON strings cannot be empty");
            return;
        }

        try
        {
            // Malformed text throws a JsonException, which is caught below.
            var refDoc = JsonDocument.Parse(referenceJson);
            var cmpDoc = JsonDocument.Parse(comparisonJson);

            var differences = new List<string>();
            CompareSheetSnapshots(refDoc.RootElement, cmpDoc.RootElement, tolerance, differences);

            // Match is true only when no helper added a difference.
            var matches = differences.Count == 0;
            var summary = matches
                ? "✓ Sheets match perfectly!"
                : $"✗ Found {differences.Count} difference(s)";

            if (matches)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, summary);
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, summary);

            DA.SetData(0, matches);
            DA.SetDataList(1, differences);
            DA.SetData(2, summary);
            DA.SetData(3, differences.Count);
        }
        catch (JsonException ex)
        {
            // This catch comes before the general one so that parse failures get their own
            // message.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid JSON: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Catches other failures raised during traversal. Examples are a face without
            // FaceIndex (GetProperty throws), a non-array Faces value (EnumerateArray throws), or
            // a non-numeric value in a numeric field.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Comparison error: " + ex.Message);
        }
    }

    private void CompareSheetSnapshots(
        JsonElement refEl,
        JsonElement cmpEl,
        double tolerance,
        List<string> differences)
    {
        // Compare scalar properties
        CompareNumber(refEl, cmpEl, "Thickness", tolerance, differences, "");
        CompareNumber(refEl, cmpEl, "BendRadius", tolerance, differences, "");
        // Compared as text: a count written as 3 in one snapshot and 3.0 in the other is reported
        // as different.
        CompareValue(refEl, cmpEl, "RootFaceIndex", differences, "");
        CompareValue(refEl, cmpEl, "IsFlatPart", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfFlanges", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfBends", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfHems", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfIsolatedHoles", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfNonIsolatedHoles", differences, "");
        CompareValue(refEl, cmpEl, "NumberOfCounterSinkHoles", differences, "");
        CompareValue(refEl, cmpEl, "TotalHoles", differences, "");
        CompareValue(refEl, cmpEl, "BrepFaceCount", differences, "");
        CompareValue(refEl, cmpEl, "BrepEdgeCount", differences, "");
        CompareValue(refEl, cmpEl, "BrepVertexCount", differences, "");
        CompareValue(refEl, cmpEl, "GraphFaceCount", differences, "");
        CompareValue(refEl, cmpEl, "GraphEdgeCount", differences, "");

        // Compare Faces
        if (refEl.TryGetProperty("Faces", out var refFaces) &&
            cmpEl.TryGetProperty("Faces", out var cmpFaces))
        {
            // Arrays are compared only when both snapshots contain them. A missing array on either
            // side is not reported, unlike a missing scalar.
            CompareFaces(refFaces, cmpFaces, tolerance, differences);
        }

        // Compare BendFeatures
        if (refEl.TryGetProperty("BendFeatures", out var refBends) &&
            cmpEl.TryGetProperty("BendFeatures", out var cmpBends))
        {
            CompareBendFeatures(refBends, cmpBends, tolerance, differences);
        }
    }

    /// <summary>
    /// Checks the six corner coordinates and Volume within the tolerance, reporting them under a
    /// "BoundingBox." prefix.
    /// </summary>
    private void CompareBoundingBox(
        JsonElement refBB,
        JsonElement cmpBB,
        double tolerance,
        List<string> differences)
    {
        CompareNumber(refBB, cmpBB, "MinX", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "MinY", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "MinZ", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "MaxX", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "MaxY", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "MaxZ", tolerance, differences, "BoundingBox.");
        CompareNumber(refBB, cmpBB, "Volume", tolerance, differences, "BoundingBox.");
    }

    private void CompareFaces(
        JsonElement refFaces,
        JsonElement cmpFaces,
        double tolerance,
        List<string> differences)
    {
        // Faces are matched by position, so the same faces in a different order show up as field
        // differences.
        var refList = refFaces.EnumerateArray().ToList();
        var cmpList = cmpFaces.EnumerateArray().ToList();

        if (refList.Count != cmpList.Count)
        {
            // A count mismatch adds a single entry and skips the per-face checks entirely.
            differences.Add($"Face count mismatch: Reference={refList.Count}, Comparison={cmpList.Count}");
            return;
        }

        for (int i = 0; i < refList.Count; i++)
        {
            var refFace = refList[i];
            var cmpFace = cmpList[i];
            // The label comes from the reference face's FaceIndex. If that index is missing or not
            // an integer, an exception aborts the whole comparison.
            var faceIndex = refFace.GetProperty("FaceIndex").GetInt32();
            var prefix = $"Face[{faceIndex}].";

            CompareValue(refFace, cmpFace, "FaceType", differences, prefix);
            CompareValue(refFace, cmpFace, "DisplayId", differences, prefix);
            CompareValue(refFace, cmpFace, "SideIndex", differences, prefix);
            CompareValue(refFace, cmpFace, "IsRootFace", differences, prefix);

            // Compare bendable data if present
            if (refFace.TryGetProperty("BendableData", out var refBendData) &&
                cmpFace.TryGetProperty("BendableData", out var cmpBendData))
            {
                // Bend data is compared only when both faces carry it. A face that has it on one
                // side only is not reported.
                CompareValue(refBendData, cmpBendData, "BendDirection", differences, prefix + "BendableData.");
                CompareNumber(refBendData, cmpBendData, "BendingAngleDegrees", tolerance, differences, prefix + "BendableData.");
                CompareNumber(refBendData, cmpBendData, "BendingAngleRadians", tolerance, differences, prefix + "BendableData.");
                CompareNumber(refBendData, cmpBendData, "LocalBendRadius", tolerance, differences, prefix + "BendableData.");
                CompareValue(refBendData, cmpBendData, "IsHem", differences, prefix + "BendableData.");
            }
        }
    }

    private void CompareBendFeatures(
        JsonElement refBends,
        JsonElement cmpBends,
        double tolerance,
        List<string> differences)
    {
        var refList = refBends.EnumerateArray().ToList();
        var cmpList = cmpBends.EnumerateArray().ToList();

        if (refList.Count != cmpList.Count)
        {
            // As with faces, a count mismatch yields one entry, and the items are then matched by
            // position.
            differences.Add($"Bend feature count mismatch: Reference={refList.Count}, Comparison={cmpList.Count}");
            return;
        }

        for (int i = 0; i < refList.Count; i++)
        {
            var refBend = refList[i];
            var cmpBend = cmpList[i];
            // GetString returns null for a JSON null, which gives the prefix "Bend[].". Any other
            // non-string value throws.
            var displayId = refBend.GetProperty("DisplayId").GetString();
            var prefix = $"Bend[{displayId}].";

            CompareValue(refBend, cmpBend, "Type", differences, prefix);
            CompareNumber(refBend, cmpBend, "AngleDegrees", tolerance, differences, prefix);
            CompareNumber(refBend, cmpBend, "AngleRadians", tolerance, differences, prefix);
            CompareValue(refBend, cmpBend, "Direction", differences, prefix);
            CompareNumber(refBend, cmpBend, "Radius", tolerance, differences, prefix);
        }
    }

    private void CompareValue(
        JsonElement refEl,
        JsonElement cmpEl,
        string propertyName,
        List<string> differences,
        string prefix = "")
    {
        // A field absent from the reference is ignored, so extra fields in the comparison are
        // never reported.
        if (!refEl.TryGetProperty(propertyName, out var refVal))
            return;

        if (!cmpEl.TryGetProperty(propertyName, out var cmpVal))
        {
            differences.Add(prefix + propertyName + ": Missing in comparison");
            return;
        }

        // For strings ToString gives the plain value. For numbers, objects and arrays it gives the
        // raw JSON text, so formatting differences such as 1 and 1.0 count as mismatches.
        var refStr = refVal.ToString();
        var cmpStr = cmpVal.ToString();

        if (refStr != cmpStr)
        {
            differences.Add($"{prefix}{propertyName}: Reference={refStr}, Comparison={cmpStr}");
        }
    }

    private void CompareNumber(
        JsonElement refEl,
        JsonElement cmpEl,
        string propertyName,
        double tolerance,
        List<string> differences,
        string prefix = "")
    {
        if (!refEl.TryGetProperty(propertyName, out var refVal))
            return;

        if (!cmpEl.TryGetProperty(propertyName, out var cmpVal))
        {
            differences.Add(prefix + propertyName + ": Missing in comparison");
            return;
        }

        // TryGetDouble throws when a value is not a JSON number, and that exception ends the run
        // in the general catch. Example: 1.0000005 against 1.000001 gives a diff of 5e-7, which is
        // not above 1e-6, so nothing is added.
        if (refVal.TryGetDouble(out var refNum) && cmpVal.TryGetDouble(out var cmpNum))
        {
            var diff = Math.Abs(refNum - cmpNum);
            if (diff > tolerance)
            {
                // Values are printed to six decimals, so with a tolerance below 5e-7 a reported
                // Diff can read 0.000000.
                differences.Add($"{prefix}{propertyName}: Reference={refNum:F6}, Comparison={cmpNum:F6}, Diff={diff:F6}");
            }
        }
    }
}
