using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

namespace GalneVio.Core.Testing
{
    /// <summary>
    /// Fixture manifest file - everything needed to regenerate a standard fixture
    /// from its source geometry. Serialized as fixture.json next to the other
    /// artifacts in the fixture directory.
    /// </summary>
    internal class FixtureManifest
    {
        /// <summary>
        /// Null properties are left out of the written file. No naming policy is set, so JSON keys
        /// match the property names and are read case-sensitively.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// "Manifold" for closed/solid test pieces, "NonManifold" for open sheet metal parts.
        /// </summary>
        public string Workflow { get; set; } = "Manifold";

        /// <summary>
        /// The intended root (datum) face id. -1 = let the engine pick (manifold largest-fallback).
        /// Recorded rather than relied upon, for exact regeneration.
        /// </summary>
        public int RootFaceIndex { get; set; } = -1;

        /// <summary>
        /// These defaults apply whenever fixture.json omits the key.
        /// </summary>
        public double Thickness { get; set; } = 1.0;
        public double BendRadius { get; set; } = 1.0;
        public double KFactor { get; set; } = 0.45;

        /// <summary>
        /// Reversal toggles. Every fixture records the flips that produced
        /// its committed layout instead of relying on the defaults.
        /// </summary>
        public bool MergeCoplanarFaces { get; set; }
        public bool FlipOffset { get; set; }
        public bool FlipBendDirection { get; set; }

        /// <summary>
        /// The preprocessor settings that produced the committed layout:
        /// hem widths, relief overrides and explicit corner seams. These are
        /// part of the regeneration recipe exactly like the flips.
        /// </summary>
        public PreprocessorSettings Preprocessor { get; set; }

        /// <summary>
        /// Applies the recorded recipe to non-manifold output options.
        /// </summary>
        public NonManifoldOptions WithPlacement(NonManifoldOptions options)
        {
            // Any negative index, including the -1 "engine picks" value, is sent as face 0. The
            // options are modified in place and returned.
            options.RootFace = Math.Max(0, RootFaceIndex);
            options.FlipOffset = FlipOffset;
            options.FlipBendDirection = FlipBendDirection;
            return options;
        }

        /// <summary>
        /// When set, the fixture captures that exception instead of a
        /// successful layout (for pieces that cannot unfold).
        /// </summary>
        public string ExpectFailure { get; set; }

        /// <summary>Geometry-comparison tolerance.</summary>
        public double CompareTolerance { get; set; } = 1e-6;

        /// <summary>
        /// Absolute geometric tolerance.
        /// </summary>
        public double AbsoluteTolerance { get; set; } = 0.001;

        public double AngleToleranceDegrees { get; set; } = 1.0;

        public FixtureWorkflow GetWorkflow()
        {
            // Enum.TryParse also accepts numeric strings, so "1" parses as NonManifold.
            if (!Enum.TryParse(Workflow, ignoreCase: true, out FixtureWorkflow value))
            {
                throw new InvalidOperationException($"Unknown fixture workflow '{Workflow}'. Expected 'Manifold' or 'NonManifold'.");
            }

            return value;
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }

        public static FixtureManifest FromJson(string json)
        {
            // A JSON literal null deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<FixtureManifest>(json, JsonOptions)
                ?? throw new InvalidOperationException("Fixture manifest deserialized to null.");
        }
    }

    /// <summary>
    /// The preprocessor toggles of a fixture recipe. Every field is optional;
    /// fixtures that omit it reproduce the standard preprocessor behaviour.
    /// </summary>
    internal class PreprocessorSettings
    {
        /// <summary>Hem detection widths, copied to the options when set.</summary>
        public List<double> HemDetectionWidth { get; set; }

        /// <summary>
        /// Name of an EdgeReliefShape value, parsed case-insensitively.
        /// </summary>
        public string EdgeReliefShape { get; set; }

        public double? ReliefWidthOverride { get; set; }
        public double? CircleRadiusOverride { get; set; }
        public double? BendReliefSetback { get; set; }
        public double? ReliefDepthOverride { get; set; }
        public double? InnerReliefExtensionOverride { get; set; }
        public bool? CenterSlot { get; set; }

        /// <summary>
        /// Corner-fillet extension options. Unset toggles are off; explicit
        /// Overlaps/Seams below are passed on as given.
        /// </summary>
        public bool? CornerAutomatic { get; set; }
        public double? CornerMargin { get; set; }
        public double? CornerSeamGap { get; set; }
        public double? CornerRadius { get; set; }
        public bool? CornerAutoSeams { get; set; }

        /// <summary>Explicit corner overlap points, each [x, y, z].</summary>
        public List<double[]> CornerOverlaps { get; set; }

        /// <summary>Explicit corner seams, each [x0, y0, z0, x1, y1, z1].</summary>
        public List<double[]> CornerSeams { get; set; }

        /// <summary>
        /// Builds new options. Edge-relief fields are overwritten only when set, while the corner
        /// block is always assigned.
        /// </summary>
        public NonManifoldOptions ToOptions()
        {
            var options = new NonManifoldOptions();
            if (HemDetectionWidth != null)
            {
                // Copies the list so later edits to the options do not alter the manifest.
                options.HemDetectionWidths = new List<double>(HemDetectionWidth);
            }

            if (EdgeReliefShape != null)
            {
                options.EdgeReliefOptions.Shape = ParseEnum<EdgeReliefShape>(EdgeReliefShape, nameof(EdgeReliefShape));
            }

            if (ReliefWidthOverride.HasValue)
            {
                options.EdgeReliefOptions.Width = ReliefWidthOverride;
            }

            if (CircleRadiusOverride.HasValue)
            {
                options.EdgeReliefOptions.CircleRadius = CircleRadiusOverride;
            }

            if (BendReliefSetback.HasValue)
            {
                options.EdgeReliefOptions.Setback = BendReliefSetback;
            }

            if (ReliefDepthOverride.HasValue)
            {
                options.EdgeReliefOptions.Depth = ReliefDepthOverride;
            }

            if (InnerReliefExtensionOverride.HasValue)
            {
                options.EdgeReliefOptions.InnerExtension = InnerReliefExtensionOverride;
            }

            if (CenterSlot.HasValue)
            {
                options.EdgeReliefOptions.CenterSlot = CenterSlot.Value;
            }

            var corner = options.CornerReliefOptions;
            // Assigned unconditionally. Missing toggles become false, and missing numbers pass
            // through as null.
            corner.Automatic = CornerAutomatic ?? false;
            corner.Margin = CornerMargin;
            corner.SeamGap = CornerSeamGap;
            corner.CornerRadius = CornerRadius;
            corner.AutoSeams = CornerAutoSeams ?? false;
            if (CornerOverlaps != null)
            {
                // ToList runs the projection now, so a malformed entry throws during ToOptions.
                corner.Overlaps = CornerOverlaps.Select(c =>
                {
                    if (c == null || c.Length != 3)
                    {
                        throw new InvalidOperationException("A corner overlap point needs three numbers: x, y, z.");
                    }

                    return new Rhino.Geometry.Point3d(c[0], c[1], c[2]);
                }).ToList();
            }

            if (CornerSeams != null)
            {
                corner.Seams = CornerSeams.Select(c =>
                {
                    if (c == null || c.Length != 6)
                    {
                        throw new InvalidOperationException("A corner seam needs six numbers: x0, y0, z0, x1, y1, z1.");
                    }

                    return new Rhino.Geometry.Line(c[0], c[1], c[2], c[3], c[4], c[5]);
                }).ToList();
            }

            return options;
        }

        private static T ParseEnum<T>(string value, string field) where T : struct, Enum
        {
            // The message lists every accepted name of T. Numeric strings also parse.
            if (!Enum.TryParse(value, ignoreCase: true, out T parsed))
            {
                throw new InvalidOperationException(
                    $"Unknown {field} '{value}'. Expected one of: {string.Join(", ", Enum.GetNames(typeof(T)))}.");
            }

            return parsed;
        }
    }
}
