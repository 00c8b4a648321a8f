using System;
using System.Linq;
using System.Text.Json;

namespace GalneVio.Core.Testing;

/// <summary>
/// Hand-rolled recursive comparator for snapshot JSON. Walks two
/// <see cref="JsonDocument"/> roots in parallel and emits one
/// <see cref="SnapshotDifference"/> per mismatching value:
///   - Numbers are compared with a tolerance (<see cref="SnapshotCompareOptions.NumericTolerance"/>
///     by default; a relative tolerance for properties in
///     <see cref="SnapshotCompareOptions.RelativeProperties"/>).
///   - Booleans, strings, and nulls are compared by raw JSON text-equality.
///   - Objects are compared property-by-property as the *union* of both the
///     reference and the comparison, after stripping the names in
///     <see cref="SnapshotCompareOptions.IgnoredProperties"/> and (when
///     <see cref="SnapshotCompareOptions.IgnoreAbsolutePosition"/> is set) the
///     <see cref="SnapshotCompareOptions.PositionProperties"/> names. Walking the union means a property
///     present on only one side is reported as a
///     <see cref="SnapshotDifference"/> "Missing in …" rather than slipping
///     through.
///   - Arrays are compared element-by-element; a length mismatch is reported
///     as a single difference (no element is compared in that case).
///
/// Critical properties are matched by the property name alone (not the full
/// JSON path) against <see cref="SnapshotCompareOptions.CriticalProperties"/>.
/// </summary>
internal static class SnapshotComparer
{
    /// <summary>
    /// Parse both JSON strings and walk them in lock-step, returning every
    /// mismatch as a <see cref="SnapshotDifference"/>. Argument validation:
    /// ArgumentNullException on either JSON input.
    /// </summary>
    public static SnapshotComparison Compare(
        string referenceJson,
        string comparisonJson,
        SnapshotCompareOptions? options = null)
    {
        // A null argument means the default options, so everything below can rely on a non-null
        // options object.
        options ??= new SnapshotCompareOptions();

        // Both documents are disposed when Compare returns, which invalidates every JsonElement
        // taken from them. The walk must finish here, and each difference holds only strings,
        // never an element. Malformed JSON throws JsonException here instead of producing
        // differences.
        using var reference = JsonDocument.Parse(referenceJson);
        using var comparison = JsonDocument.Parse(comparisonJson);

        var result = new SnapshotComparison();
        // The root has an empty path, so top-level paths have no leading dot. It has no property
        // name, so a root value is never critical. Its parent is default (kind Undefined), for
        // which LargestSiblingSpan returns 0.
        CompareElement(
            reference.RootElement,
            comparison.RootElement,
            path: "",
            propertyName: null,
            parent: default,
            options,
            result);
        return result;
    }

    private static void CompareElement(
        JsonElement reference,
        JsonElement comparison,
        string path,
        string? propertyName,
        JsonElement parent,
        SnapshotCompareOptions options,
        SnapshotComparison result)
    {
        if (reference.ValueKind != comparison.ValueKind)
        {
            // System.Text.Json models JSON true/false as two distinct value kinds
            // (JsonValueKind.True vs False). A boolean flip is not reported as a
            // type mismatch; it falls through to the value-kind switch below,
            // which compares the raw booleans as text. Every other cross-kind
            // mismatch (e.g. number vs. string) is a type mismatch.
            if (!IsBool(reference) || !IsBool(comparison))
            {
                result.Differences.Add(new SnapshotDifference(
                    path,
                    $"Type mismatch: Reference={Describe(reference)}, Comparison={Describe(comparison)}",
                    IsCritical(propertyName, options)));
                return;
            }
        }

        // Past the check above, both kinds are equal or both are booleans, so switching on the
        // reference alone is enough.
        switch (reference.ValueKind)
        {
            case JsonValueKind.Object:
                CompareObjects(reference, comparison, path, options, result);
                return;
            case JsonValueKind.Array:
                CompareArrays(reference, comparison, path, options, result);
                return;
            case JsonValueKind.Number:
                CompareNumbers(reference, comparison, path, propertyName, parent, options, result);
                return;
            default:
                // String / True / False / Null — raw JSON text comparison.
                if (reference.GetRawText() != comparison.GetRawText())
                {
                    result.Differences.Add(new SnapshotDifference(
                        path,
                        $"Reference={reference.GetRawText()}, Comparison={comparison.GetRawText()}",
                        IsCritical(propertyName, options)));
                }
                return;
        }
    }

    private static void CompareObjects(
        JsonElement reference,
        JsonElement comparison,
        string path,
        SnapshotCompareOptions options,
        SnapshotComparison result)
    {
        // Walk both objects as the union of their property names: iterating
        // only the reference would silently accept a key the comparison
        // dropped. Names are de-duplicated ordinally; the order follows the
        // reference document, then the names found only in the comparison.
        var propertyNames = reference.EnumerateObject().Select(p => p.Name)
            .Concat(comparison.EnumerateObject().Select(p => p.Name))
            .Distinct(StringComparer.Ordinal);

        // Ignored and position names are skipped before the presence check, so a missing ignored
        // key is never reported either.
        foreach (var name in propertyNames)
        {
            if (options.IgnoredProperties.Contains(name)) continue;
            if (options.IgnoreAbsolutePosition && options.PositionProperties.Contains(name)) continue;

            // Paths read like "UnrolledGeometry.BoundingBox.MinX". Array indices are appended
            // without a dot, e.g. "FaceResults[2].Area".
            var childPath = string.IsNullOrEmpty(path) ? name : $"{path}.{name}";
            var hasReference = reference.TryGetProperty(name, out var referenceChild);
            var hasComparison = comparison.TryGetProperty(name, out var comparisonChild);

            // A key on only one side is reported as missing from the other side.
            if (!hasReference)
            {
                result.Differences.Add(new SnapshotDifference(
                    childPath,
                    "Missing in reference (present in comparison)",
                    IsCritical(name, options)));
            }
            else if (!hasComparison)
            {
                result.Differences.Add(new SnapshotDifference(
                    childPath,
                    "Missing in comparison (present in reference)",
                    IsCritical(name, options)));
            }
            else
            {
                // The reference object is passed as the parent, so the flat-axis sibling scale is
                // always read from reference values and never from the comparison.
                CompareElement(referenceChild, comparisonChild, childPath, name, reference, options, result);
            }
        }
    }

    private static void CompareArrays(
        JsonElement reference,
        JsonElement comparison,
        string path,
        SnapshotCompareOptions options,
        SnapshotComparison result)
    {
        var lhsItems = reference.EnumerateArray().ToList();
        var rhsItems = comparison.EnumerateArray().ToList();

        // A count mismatch is never critical, whatever property holds the array. It also hides
        // every element difference until the counts agree.
        if (lhsItems.Count != rhsItems.Count)
        {
            result.Differences.Add(new SnapshotDifference(
                path,
                $"Count mismatch: Reference={lhsItems.Count}, Comparison={rhsItems.Count}",
                isCritical: false));
            return;
        }

        for (var i = 0; i < lhsItems.Count; i++)
        {
            // Elements get no property name and no parent. Numbers directly inside an array are
            // therefore never critical and only ever get the absolute NumericTolerance.
            CompareElement(lhsItems[i], rhsItems[i], $"{path}[{i}]", propertyName: null, default, options, result);
        }
    }

    private static void CompareNumbers(
        JsonElement reference,
        JsonElement comparison,
        string path,
        string? propertyName,
        JsonElement parent,
        SnapshotCompareOptions options,
        SnapshotComparison result)
    {
        // TryGetDouble fails for a number outside the double range, e.g. 1e400. That case is
        // reported as its own difference instead of comparing infinities.
        if (!reference.TryGetDouble(out var referenceValue) || !comparison.TryGetDouble(out var comparisonValue))
        {
            result.Differences.Add(new SnapshotDifference(
                path,
                $"Non-numeric value(s): Reference={reference.GetRawText()}, Comparison={comparison.GetRawText()}",
                IsCritical(propertyName, options)));
            return;
        }

        var diff = Math.Abs(referenceValue - comparisonValue);
        var tolerance = options.NumericTolerance;

        // Relative tolerance for properties whose magnitude legitimately varies
        // by regime (e.g. face area ~1e1 vs ~4e6): use whichever of absolute
        // and relative is larger.
        if (propertyName is not null && options.RelativeProperties.Contains(propertyName))
        {
            // Example, assuming RelativeTolerance = 1e-4: 4000000 vs 4000300 gives a scale of
            // 4000300 and a tolerance of about 400, so a difference of 300 passes. Using the
            // larger magnitude makes the test symmetric in the two sides.
            var scale = Math.Max(Math.Abs(referenceValue), Math.Abs(comparisonValue));
            tolerance = Math.Max(tolerance, options.RelativeTolerance * scale);
        }

        // Span properties may differ slightly between runs of the same build,
        // so a relative span tolerance applies as well; whichever tolerance is
        // largest wins.
        var valueScale = Math.Max(Math.Abs(referenceValue), Math.Abs(comparisonValue));
        if (propertyName is not null && options.SpanProperties.Contains(propertyName))
        {
            tolerance = Math.Max(tolerance, options.SpanRelativeTolerance * valueScale);
        }

        // Flat axis: when either span value is within the absolute floor, a
        // relative tolerance on the value itself is meaningless, so a
        // FlatnessRelativeTolerance fraction of the largest span among the
        // sibling properties of the same parent is allowed instead.
        var isSpan = propertyName is not null && options.SpanProperties.Contains(propertyName);
        // A value is flat when the smaller magnitude is within NumericTolerance, e.g. 0 on one
        // side.
        if (isSpan &&
            Math.Min(Math.Abs(referenceValue), Math.Abs(comparisonValue)) <= options.NumericTolerance)
        {
            // For the root or an array element there is no object parent. The sibling scale is
            // then 0, and this step leaves the tolerance unchanged.
            var siblingScale = LargestSiblingSpan(parent, options);
            tolerance = Math.Max(tolerance, options.FlatnessRelativeTolerance * siblingScale);
        }

        // A difference exactly equal to the tolerance passes.
        if (diff > tolerance)
        {
            result.Differences.Add(new SnapshotDifference(
                path,
                $"Reference={referenceValue:F6}, Comparison={comparisonValue:F6}, Diff={diff:F6}, Tol={tolerance:G3}",
                IsCritical(propertyName, options)));
        }
    }

    /// <summary>
    /// The value being compared is itself one of the parent's span properties, so it counts toward
    /// this maximum. Names absent from the parent or holding a non-number are skipped; if none is
    /// found the result is 0.
    /// </summary>
    private static double LargestSiblingSpan(JsonElement parent, SnapshotCompareOptions options)
    {
        // The largest absolute value among the parent's numeric span
        // properties — the build's own dynamic range, used as the yardstick
        // for "flat" tolerance. Reading off the parent element keeps this
        // independent of the particular object that holds the spans.
        if (parent.ValueKind != JsonValueKind.Object) return 0;
        var best = 0.0;
        foreach (var sibling in options.SpanProperties)
        {
            if (!parent.TryGetProperty(sibling, out var v)) continue;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d)) continue;
            best = Math.Max(best, Math.Abs(d));
        }
        return best;
    }

    /// <summary>
    /// Matching is by bare name, so a listed name is critical at every depth where it appears.
    /// </summary>
    private static bool IsCritical(string? propertyName, SnapshotCompareOptions options)
        => propertyName is not null && options.CriticalProperties.Contains(propertyName);

    private static bool IsBool(JsonElement el)
        => el.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// Strings and numbers are shown as raw JSON text, so a string keeps its quotes and stays
    /// distinguishable from a number.
    /// </summary>
    private static string Describe(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => el.GetRawText(),
        JsonValueKind.Null => "null",
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "array",
        _ => el.GetRawText(),
    };
}
