using System;
using GalneVio.Core.Nesting.Model;

namespace Nesting
{
    /// <summary>The knobs of one nesting job.</summary>
    public class NestSettings
    {
        /// <summary>Default smallest hole area (mm²) counted in a part's area.</summary>
        public const double DefaultMinHoleArea = 100.0;

        /// <summary>Default chord tolerance (mm) for turning curves into polygons.</summary>
        public static double DefaultPolygonTolerance() => 0.1;

        /// <summary>Gap between parts; null = 1.2 x thickness, at least 2.</summary>
        public double? DefaultSpacing { get; set; }

        /// <summary>Border kept free along the sheet edge; null = the gap.</summary>
        public double? SheetMargin { get; set; }

        /// <summary>Rotations (degrees) tried for each part.</summary>
        public double[] RotationAngles { get; set; } = { 0.0, 45.0, 90.0, 135.0, 180.0, 225.0, 270.0, 315.0 };

        /// <summary>Chord tolerance for polygons.</summary>
        public double PolygonTolerance { get; set; } = DefaultPolygonTolerance();

        /// <summary>Smallest hole area counted in a part's area.</summary>
        public double MinHoleArea { get; set; } = DefaultMinHoleArea;

        public NestMode Mode { get; set; }

        /// <summary>Time budget of the deep mode, in milliseconds.</summary>
        public int TimeBudgetMs { get; set; } = 10000;

        /// <summary>Separate parts: each part type goes on sheets of its own.</summary>
        public bool SeparateParts { get; set; }

        /// <summary>Respect grain: parts with a grain lie with it along the sheet's X.</summary>
        public bool RespectGrain { get; set; }

        /// <summary>Allow flip: mirrored placements are tried too.</summary>
        public bool AllowMirroring { get; set; }

        /// <summary>Seed of the deep mode's random choices; null = time based.</summary>
        public int? Seed { get; set; }

        /// <summary>Most generations the deep mode runs.</summary>
        public int MaxGenerations { get; set; } = 1000;

        public Action<NestProgress> ProgressCallback { get; set; }

        /// <summary>The gap kept around <paramref name="part"/>.</summary>
        public double GetItemSpacing(NestItem part) => part.SpacingOverride ?? DefaultSpacing ?? AutoGap(part.Thickness);

        /// <summary>The border kept free on <paramref name="sheet"/> for parts of <paramref name="thickness"/>.</summary>
        public double GetSheetSpacing(NestPart sheet, double thickness) =>
            sheet.Margin() ?? SheetMargin ?? DefaultSpacing ?? AutoGap(thickness);

        /// <summary>The rotations tried for <paramref name="part"/>.</summary>
        public double[] GetRotationAngles(NestItem part) => RotationAngles;

        /// <summary>
        /// Last fallback of both chains. The gap goes part override, then job gap, then this. The
        /// border goes sheet margin, job margin, job gap, then this. Example: thickness 0 or 1
        /// gives 2, and 3 gives 3.6.
        /// </summary>
        private static double AutoGap(double thickness) => Math.Max(2.0, 1.2 * thickness);
    }
}
