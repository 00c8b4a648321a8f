/*
 * Flattens an existing Sheet by rebuilding a solid from it and running BrepFlattener over up to
 * four combinations of root side and edge relief shape, returning the first one that succeeds. The
 * preferred root side comes from hem analysis on a cloned face graph; when no single side is
 * indicated, side 0 is tried first. Each attempt gets fresh options, and when no bend radius is
 * given, a hem-aware width lookup is attached to the flattener. The winning sheet is wrapped in a
 * FlattenResult with notes and bounds warnings, and with finish sides swapped for root side 1. If
 * every attempt fails, the collected messages are thrown together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.FaceNodes;
using Common;
using Nesting;
using App.Resources;

namespace Flattening
{
    /// <summary>
    /// Holds the flattened sheet, the root side used (0 or 1), and the notes and warnings gathered
    /// while producing it.
    /// </summary>
    internal sealed class FlattenResult
    {
        internal FlattenResult(Sheet sheet, int flipSide, List<string> notes, List<string> warnings)
        {
            Sheet = sheet;
            FlipSide = flipSide;
            Notes = notes;
            Warnings = warnings;
        }
        public Sheet Sheet { get; }
        public int FlipSide { get; }
        public IReadOnlyList<string> Notes { get; }
        public IReadOnlyList<string> Warnings { get; }
    }

    internal static class FlatPatternFactory
    {
        public static FlattenResult Create(Sheet solid, double? thickness = default, double? bendRadius = default)
        {
            if (solid == null)
            {
                throw new ArgumentNullException(nameof(solid));
            }

            // The !(x > 0) form also rejects NaN.
            if (thickness is double overrideThickness && !(overrideThickness > 0.0))
            {
                throw new ArgumentOutOfRangeException(nameof(thickness), string.Format("SolidConverterTestsBuilder requires a resolved thickness greater than 0. Received {0}.", thickness));
            }

            if (bendRadius is double overrideBendRadius && !(overrideBendRadius > 0.0))
            {
                throw new ArgumentOutOfRangeException(nameof(bendRadius), string.Format("SolidConverterTestsBuilder requires a resolved bend radius greater than 0. Received {0}.", bendRadius));
            }

            var resolvedThickness = thickness ?? solid.Thickness;
            // Falls back to the sheet's BendRadius when positive, else to the thickness; for
            // example, BendRadius 0 with thickness 1.5 gives 1.5. The value is passed as the
            // flattener's flange gap.
            var resolvedBendRadius = bendRadius ?? (solid.BendRadius > 0.0 ? solid.BendRadius : resolvedThickness);
            var preferredRootFaceIndex = GetUniqueHemPreferredRootFace(solid);
            // The preferred side is tried first, then 1 - side, which is the other side for 0 or
            // 1.
            var rootFaceCandidates = preferredRootFaceIndex.HasValue
                ? new[] { preferredRootFaceIndex.Value, 1 - preferredRootFaceIndex.Value }
                : new[] { 0, 1 };
            var shapes = new[] { EdgeReliefShape.None, EdgeReliefShape.Circular };
            var attempts = new List<string>();

            // For each root side, no edge relief is tried before circular relief; a thrown
            // exception only records a message and moves on to the next attempt.
            foreach (var candidateRootFaceIndex in rootFaceCandidates)
            {
                foreach (var shape in shapes)
                {
                    Sheet result;
                    try
                    {
                        var options = new NonManifoldOptions
                        {
                            HemDetectionWidths = BrepAssembler.GetHemWidths(solid, candidateRootFaceIndex),
                            EdgeReliefOptions = new EdgeReliefOptions
                            {
                                Shape = shape,
                            },
                        };
                        var converter = new BrepFlattener(
                            BrepAssembler.BuildBrep(solid, candidateRootFaceIndex),
                            resolvedThickness,
                            resolvedBendRadius,
                            options);
                        // Only without an explicit bend radius does the flattener get the per-bend
                        // width lookup.
                        if (!bendRadius.HasValue)
                        {
                            converter.BendLineMatcher = GetHemAwareRadiusLookup(solid, candidateRootFaceIndex);
                        }
                        result = converter.Build();
                    }
                    catch (Exception exception)
                    {
                        attempts.Add(string.Format(
                            "root {0}, shape {1}: {2}",
                            candidateRootFaceIndex,
                            GetShapeName(shape),
                            exception.Message));
                        continue;
                    }

                    return CreateBuildResult(solid, result, candidateRootFaceIndex, shape);
                }
            }

            // Attempt messages are appended after the fixed text, separated by spaces.
            throw new InvalidOperationException("SolidConverterTestsBuilder did not build a test result." + string.Join(" ", attempts));
        }

        private static FlattenResult CreateBuildResult(
            Sheet solid,
            Sheet result,
            int candidateRootFaceIndex,
            EdgeReliefShape shape)
        {
            var notes = new List<string>();
            var warnings = new List<string>();
            var metadata = solid.Metadata;

            // Root side 1 swaps the finish metadata of sides 0 and 1.
            if (candidateRootFaceIndex == 1)
            {
                metadata = metadata.WithFinishSide0(solid.Metadata.FinishSide1)
                    .WithFinishSide1(solid.Metadata.FinishSide0);
                notes.Add("flipped root so the unique hem stays the bend");
            }

            if (shape != EdgeReliefShape.None)
            {
                notes.Add("using fallback edge relief solver");
            }

            // A difference in either bounds component only adds a warning; the result is still
            // returned.
            if (result.Bounds.Item1 != solid.Bounds.Item1 || result.Bounds.Item2 != solid.Bounds.Item2)
            {
                warnings.Add(string.Concat(
                    string.Format(StringTable.GetCachedString474(), result.Bounds.Item1, result.Bounds.Item2),
                    string.Format(StringTable.GetCachedString475(), solid.Bounds.Item1, solid.Bounds.Item2),
                    StringTable.GetCachedString476()));
            }

            return new FlattenResult(result.CloneWithMetadata(metadata), candidateRootFaceIndex, notes, warnings);
        }

        /// <summary>
        /// For each hem in group 0 or 1 that has a bendable partner, the bend side is the hem's
        /// group when its radius exceeds the partner's, else the other group. One agreed side is
        /// returned; no hems or conflicting sides give null. For example, a group-0 hem with radius
        /// 2 against a partner with radius 1 gives side 0.
        /// </summary>
        private static int? GetUniqueHemPreferredRootFace(Sheet solid)
        {
            var root = solid.Clone().FaceGraph;
            var bendSides = new HashSet<int>();

            foreach (var hem in root.GetFaceNodes().Values.OfType<HemFace>().Where(hem => hem.GetGroupId() is 0 or 1))
            {
                if (root.FindBendPartner(hem) is BendableFace bendableNeighbor)
                {
                    var hemSideIsBend = hem.GetBendRadius() > bendableNeighbor.GetBendRadius();
                    bendSides.Add(hemSideIsBend ? hem.GetGroupId() : 1 - hem.GetGroupId());
                }
            }

            return bendSides.Count == 1 ? bendSides.Single() : (int?)null;
        }

        private static Func<Curve, double?> GetHemAwareRadiusLookup(Sheet solid, int candidateRootFaceIndex)
        {
            var root = solid.Clone().FaceGraph;
            var bends = new List<(Line Axis, double AxisOffset, double Width)>();
            // Only bend faces in the candidate root group contribute axes.
            foreach (var bend in root.GetFaceNodes().Values.OfType<BendFace>().Where(farFace => farFace.GetGroupId() == candidateRootFaceIndex))
            {
                var cylinder = bend.GetBendCylinder();
                // The variable radius holds half the absolute bend angle in radians; bends where
                // its cosine is below 0.05, or whose cylinder is invalid, are skipped.
                var radius = Math.Abs(bend.GetBendAngle()) / 2.0;
                if (!cylinder.IsValid || Math.Cos(radius) < 0.05)
                {
                    continue;
                }

                var bendWidth = bend.GetBendRadius();
                // Expected distance of the bend line from the axis; for example, width 2 and a
                // half-angle of 60 degrees give 2 / 0.5 = 4.
                var cylinderRadius = bendWidth / Math.Cos(radius);
                // The stored width is the smaller of this bend's and its bendable partner's radius
                // values.
                var adjacentBendableWidth = root.FindBendPartner(bend) is BendableFace adjacentBendable ? Math.Min(bendWidth, adjacentBendable.GetBendRadius()) : bendWidth;
                var axisLine = new Line(cylinder.Center, cylinder.Axis);
                bends.Add((axisLine, cylinderRadius, adjacentBendableWidth));
            }

            var angleTolerance = Math.Cos(UnitSettings.AngleTolerance());
            // A curve whose end points coincide gives null. Otherwise, among axes parallel to the
            // chord within the angle tolerance, the one whose distance from the curve midpoint
            // best matches the stored offset wins.
            return curve =>
            {
                var midpoint = curve.PointAtNormalizedLength(0.5);
                var direction = curve.PointAtEnd - curve.PointAtStart;
                if (!direction.Unitize())
                {
                    return default;
                }

                double? bestWidth = default;
                var bestOffsetError = double.MaxValue;

                foreach (var (axis, axisOffset, width) in bends)
                {
                    var axisDirection = axis.Direction;
                    axisDirection.Unitize();
                    // Taking the absolute dot product ignores the sign of either direction.
                    if (Math.Abs(axisDirection * direction) < angleTolerance)
                    {
                        continue;
                    }

                    // The false argument measures to the infinite line, not the finite segment.
                    var offsetError = Math.Abs(axis.DistanceTo(midpoint, false) - axisOffset);
                    if (offsetError >= bestOffsetError)
                    {
                        continue;
                    }

                    bestOffsetError = offsetError;
                    bestWidth = width;
                }

                // A match is accepted only when the error is at most the larger of 20 absolute
                // tolerances and 5% of the width; for example, width 2 and tolerance 0.001 give
                // max(0.02, 0.1) = 0.1.
                return bestWidth.HasValue && bestOffsetError <= Math.Max(20.0 * UnitSettings.AbsoluteTolerance(), 0.05 * bestWidth.Value)
                    ? bestWidth.Value
                    : default(double?);
            };
        }

        private static string GetShapeName(EdgeReliefShape shape) => shape == EdgeReliefShape.None ? StringTable.GetCachedString480() : StringTable.GetCachedString479();
    }
}
