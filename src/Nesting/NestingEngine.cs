/*
 * Lays out copies of parts on sheet stock, one material group at a time. Nest checks its input and
 * builds one ShapeBuilder, PathCache and PlacementFinder that every group shares. It also keeps a
 * per-sheet remaining-quantity map, and each group's placements draw that map down before the next
 * group runs. NestSingleMaterialGroup expands quantities into copies and builds rotation and
 * mirror candidates for each part. It then hands the queue to NestingOptimizer or FirstFitNester
 * according to the mode, and records the sheets, the stock used and any unplaced parts with a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Resources;
using Rhino;
using Rhino.Geometry;
using NestMode = GalneVio.Core.Nesting.Model.NestMode;

namespace Nesting;

internal sealed class NestingEngine
{
    private readonly IClipperOperations _clipper;

    public NestingEngine(IClipperOperations clipper = null)
    {
        _clipper = clipper ?? new global::Model.NfpCalculator();
    }

    public GalneVio.Core.Nesting.Model.NestingResult Nest(
        IReadOnlyList<NestItem> parts,
        IReadOnlyList<NestPart> sheets,
        NestSettings options,
        CancellationToken cancellationToken = default)
    {
        // Null and empty part or sheet lists are rejected, while null options are replaced by
        // defaults.
        if (parts == null || parts.Count == 0)
        {
            throw new ArgumentException(StringTable.NestingPartListRequired(), nameof(parts));
        }

        if (sheets == null || sheets.Count == 0)
        {
            throw new ArgumentException(StringTable.NestingSheetListRequired(), nameof(sheets));
        }

        options ??= new NestSettings();

        GalneVio.Core.Nesting.Model.NestingResult result = new GalneVio.Core.Nesting.Model.NestingResult();
        // These helpers exist only for this call, so their shape and no-fit caches are shared by
        // all material groups of this run.
        ShapeBuilder shapeBuilder = new ShapeBuilder(_clipper, options);
        PathCache pathCache = new PathCache(_clipper);
        PlacementFinder placementFinder = new PlacementFinder(_clipper, pathCache);
        // Each sheet's Quantity() sets its starting stock; a null entry stays null because later
        // deductions skip it.
        Dictionary<NestPart, int?> remainingQuantityBySheet = sheets.ToDictionary(
            keySelector: sheet => sheet,
            elementSelector: sheet => sheet.Quantity());

        foreach (KeyValuePair<string, List<NestItem>> nestable in PartGrouping.GroupByMaterial(parts, options.SeparateParts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<NestItem> materialGroup = nestable.Value;
            // Material and thickness come from the group's first part, so the whole group is
            // matched against one sheet filter.
            string material = materialGroup[0].Material;
            double thickness = materialGroup[0].Thickness;
            List<NestPart> usableSheets = PartGrouping.FilterByMaterialAndThickness(sheets, material, thickness);

            // With no matching sheet, every part in the group is reported unplaced with its full
            // Quantity and the material and thickness text, and the group is not nested.
            if (usableSheets.Count == 0)
            {
                foreach (NestItem skipped in materialGroup)
                {
                    result.UnplacedList().Add(new UnplacedPart(
                        skipped,
                        skipped.Quantity,
                        StringTable.NestingPartNoMaterial() + FormatMaterialDescriptor(material, thickness) + "."));
                }

                continue;
            }

            NestSingleMaterialGroup(
                nestable.Key,
                materialGroup,
                usableSheets,
                remainingQuantityBySheet,
                options,
                shapeBuilder,
                placementFinder,
                result,
                cancellationToken);
        }

        return result;
    }

    private static void NestSingleMaterialGroup(
        string groupKey,
        List<NestItem> materialParts,
        List<NestPart> usableSheets,
        Dictionary<NestPart, int?> remainingQuantityBySheet,
        NestSettings options,
        ShapeBuilder shapeBuilder,
        PlacementFinder placementFinder,
        GalneVio.Core.Nesting.Model.NestingResult result,
        CancellationToken cancellationToken)
    {
        // Each part becomes Math.Max(1, Quantity) queue entries, so quantities 2 and 0 give three
        // entries. Entries are sorted largest absolute net area first, measured on the 0 degree
        // unmirrored shape.
        List<(NestItem Part, int CopyIndex)> partCopies = materialParts
            .SelectMany(selector: part => Enumerable.Range(0, Math.Max(1, part.Quantity)).Select(copyIndex => (part, copyIndex)))
            .OrderByDescending(keySelector: queueItem => Math.Abs(GetNetArea(queueItem.part, shapeBuilder)))
            .ToList();

        // A descending sort on the boolean puts remnants first, because true orders after false;
        // within each set, smaller sheets come first.
        List<NestPart> usableSheetsOrdered = usableSheets
            .OrderByDescending(keySelector: sheet => sheet.IsRemnant())
            .ThenBy(keySelector: sheet => sheet.Area())
            .ToList();

        // Candidates are built once for each distinct part and shared by all of its copies;
        // queueCandidates matches partCopies index for index, which the OrderLine construction
        // relies on.
        Dictionary<NestItem, IReadOnlyList<RotatedShape>> candidatesByPart =
            new Dictionary<NestItem, IReadOnlyList<RotatedShape>>();
        foreach (NestItem part in materialParts)
        {
            candidatesByPart[part] = BuildCandidatesForPart(part, options, shapeBuilder);
        }

        List<IReadOnlyList<RotatedShape>> queueCandidates = partCopies
            .Select(selector: queueItem => candidatesByPart[queueItem.Part])
            .ToList();

        FirstFitNester.NestResult nestResult;
        // Deep mode uses NestingOptimizer; any other mode runs FirstFitNester on the same queue
        // and sheets.
        if (options.Mode == NestMode.Deep)
        {
            NestingOptimizer deepAlgorithm = new NestingOptimizer();
            nestResult = deepAlgorithm.Optimize(
                groupKey,
                partCopies,
                queueCandidates,
                usableSheetsOrdered,
                remainingQuantityBySheet,
                options,
                placementFinder,
                cancellationToken);
        }
        else
        {
            List<FirstFitNester.OrderLine> orderLines = partCopies
                .Select((queueItem, index) => new FirstFitNester.OrderLine(queueItem.Part, queueItem.CopyIndex, queueCandidates[index]))
                .ToList();

            nestResult = FirstFitNester.Nest(
                groupKey,
                orderLines,
                usableSheetsOrdered,
                remainingQuantityBySheet,
                options,
                placementFinder,
                cancellationToken);
        }

        foreach (PlacementFinder.PlacementAttempt layout in nestResult.Placements())
        {
            result.SheetList().Add(layout.Sheet());
        }

        // Stock is deducted after the whole group is placed, so the next group sees the reduced
        // counts.
        foreach (KeyValuePair<NestPart, int> deduction in nestResult.PlacedCounts())
        {
            int? remaining = remainingQuantityBySheet[deduction.Key];
            if (remaining.HasValue)
            {
                remainingQuantityBySheet[deduction.Key] = remaining.GetValueOrDefault() - deduction.Value;
            }
        }

        // Each usable sheet is probed with a fresh attempt. If any sheet accepts some candidate of
        // the part, the NoSheetFit text is used; otherwise the NoSheetFitNoFlip text is used.
        foreach (KeyValuePair<NestItem, int> unplaced in nestResult.UnplacedCounts())
        {
            IReadOnlyList<RotatedShape> partCandidates = candidatesByPart[unplaced.Key];
            string reason = usableSheets.Any(predicate: sheet => placementFinder.FindBestCandidate(
                    new PlacementFinder.PlacementAttempt(sheet, groupKey, options.GetSheetSpacing(sheet, unplaced.Key.Thickness)),
                    partCandidates).HasValue)
                ? StringTable.NestingPartNoSheetFit()
                : StringTable.NestingPartNoSheetFitNoFlip();

            result.UnplacedList().Add(new UnplacedPart(
                unplaced.Key,
                unplaced.Value,
                reason));
        }
    }

    private static List<RotatedShape> BuildCandidatesForPart(
        NestItem part,
        NestSettings options,
        ShapeBuilder shapeBuilder)
    {
        bool allowFlip = part.CanBeMirrored(options);
        double orientationOffset;

        // When grain is respected and a usable grain direction exists, only the grain-aligned
        // angle and its 180 degree turn are offered for each allowed mirror state, and the
        // rotation list in options is ignored.
        if (options.RespectGrain && TryGetLengthwiseOrientationOffset(part, shapeBuilder, out orientationOffset))
        {
            List<RotatedShape> orientationCandidates = new List<RotatedShape>();
            foreach (bool flipped in allowFlip
                         ? new[] { false, true }
                         : new[] { false })
            {
                // Unmirrored candidates use the negated offset and mirrored ones use the offset
                // itself. An offset of 30 gives 330 and 150 unmirrored, then 30 and 210 mirrored.
                double candidateRotation = NormalizeAngle(flipped ? orientationOffset : -orientationOffset);
                orientationCandidates.Add(shapeBuilder.GetPlacement(part, candidateRotation, flipped));
                orientationCandidates.Add(shapeBuilder.GetPlacement(part, NormalizeAngle(candidateRotation + 180.0), flipped));
            }

            return orientationCandidates;
        }

        // Otherwise each configured angle gives an unmirrored candidate, followed by a mirrored
        // one when mirroring is allowed.
        double[] allowedRotations = options.GetRotationAngles(part);

        List<RotatedShape> candidates = new List<RotatedShape>(allowedRotations.Length * (allowFlip ? 2 : 1));
        foreach (double rotation in allowedRotations)
        {
            candidates.Add(shapeBuilder.GetPlacement(part, rotation, false));
            if (allowFlip)
            {
                candidates.Add(shapeBuilder.GetPlacement(part, rotation, true));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Returns false when the grain is missing, invalid, or has zero X and Y. The offset is the
    /// grain's planar angle plus the part's normalizing rotation: grain (0, 1) with a rotation of
    /// 10 gives 100.
    /// </summary>
    private static bool TryGetLengthwiseOrientationOffset(NestItem part, ShapeBuilder shapeBuilder, out double offsetDegrees)
    {
        offsetDegrees = 0;
        Rhino.Geometry.Vector3d? direction = part.Grain;
        if (!direction.HasValue)
        {
            return false;
        }

        Rhino.Geometry.Vector3d stockDirection = direction.GetValueOrDefault();
        if (!stockDirection.IsValid || (stockDirection.X == 0 && stockDirection.Y == 0))
        {
            return false;
        }

        offsetDegrees = Rhino.RhinoMath.ToDegrees(Math.Atan2(stockDirection.Y, stockDirection.X)) + shapeBuilder.GetOrientation(part);
        return true;
    }

    private static string FormatMaterialDescriptor(string material, double thickness)
    {
        // A blank material prints the unknown text, and a thickness of zero or less prints the
        // no-thickness text.
        string materialText = string.IsNullOrWhiteSpace(material) ? StringTable.Unknown() : material.Trim();
        string thicknessText = thickness > 0 ? string.Format(StringTable.NestingPartThicknessFormat(), thickness) : StringTable.NestingPartNoThickness();
        return materialText + StringTable.NestingPartMaterialThicknessSeparator() + thicknessText;
    }

    private static double NormalizeAngle(double angle)
    {
        // The C# remainder keeps the sign of the dividend, so negative values are shifted up: -30
        // becomes 330 and 370 becomes 10.
        double normalized = angle % 360.0;
        return normalized < 0 ? normalized + 360.0 : normalized;
    }

    private static double GetNetArea(NestItem part, ShapeBuilder shapeBuilder)
    {
        // Requesting this shape also fills ShapeBuilder's caches for later candidate builds of the
        // same part.
        return shapeBuilder.GetPlacement(part, 0.0, false).NetArea();
    }
}
