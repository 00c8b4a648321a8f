using System;

namespace GalneVio.Core.Nesting.Model
{
    public class NestOptions
    {
        /// <summary>
        /// Eight orientations in 45° steps.
        /// </summary>
        public static readonly double[] DefaultRotationSet = { 0.0, 45.0, 90.0, 135.0, 180.0, 225.0, 270.0, 315.0 };

        /// <summary>
        /// Maximum chord deviation (mm) used when polygonizing curved outlines.
        /// </summary>
        public double PolygonTolerance { get; set; } = 0.1;

        /// <summary>
        /// Holes whose area is below this value (mm²) are dropped: mesh→surface
        /// imports leave sliver-sized counters that would otherwise be treated
        /// as holes.
        /// </summary>
        public double MinHoleArea { get; set; } = 100.0;

        /// <summary>
        /// Global spacing between parts (mm). Null = auto
        /// (see <see cref="AutoGap"/>).
        /// </summary>
        public double? GlobalSpacing { get; set; }

        /// <summary>
        /// Edge margin around every sheet's usable area (mm). Null = auto.
        /// </summary>
        public double? EdgeMargin { get; set; }

        /// <summary>
        /// Allowed rotation angles (degrees) for parts without their own
        /// <see cref="NestPart.AllowedRotationsDeg"/>.
        /// </summary>
        public double[] DefaultRotationsDeg { get; set; } = DefaultRotationSet;

        /// <summary>
        /// When true each distinct part type is nested separately.
        /// </summary>
        public bool SeparatePartTypes { get; set; }

        /// <summary>
        /// Nesting mode (<see cref="NestMode.Fast"/> or <see cref="NestMode.Deep"/>).
        /// </summary>
        public NestMode Mode { get; set; }

        /// <summary>
        /// Seed for Deep's candidate ranking and restarts.
        /// </summary>
        public int? DeepSeed { get; set; }

        /// <summary>
        /// Wall-clock budget for Deep's restart loop, in milliseconds.
        /// <see cref="NestMode.Deep"/> stops searching once this budget is
        /// exhausted and returns the best layout found so far.
        /// </summary>
        public int DeepTimeBudgetMs { get; set; } = 10000;

        /// <summary>
        /// Hard upper bound on Deep restart generations.
        /// </summary>
        public int DeepMaxGenerations { get; set; } = 1000;

        /// <summary>
        /// Raised after each completed Deep generation, so a driver can report
        /// progress.
        /// </summary>
        public Action<NestProgress> DeepProgress { get; set; }

        /// <summary>
        /// The automatically chosen gap for a part of the given gauge; the
        /// formula is public so drivers can log how "auto" resolved.
        /// </summary>
        public static double AutoGap(double gauge)
        {
            // Never below 2 mm. Gauge 1.0 gives 2.0, and gauge 3.0 gives 3.6.
            return Math.Max(2.0, 1.2 * gauge);
        }

        /// <summary>The effective spacing used around <paramref name="part"/>.</summary>
        public double ResolveSpacing(NestPart part)
        {
            // Precedence is per-part override, then global spacing, then the gauge-based auto gap.
            return part.SpacingOverride ?? GlobalSpacing ?? AutoGap(part.Gauge);
        }

        /// <summary>The effective sheet-edge margin used when checking whether a part is too large for a sheet.</summary>
        public double ResolveMargin(StockSheetDef stock)
        {
            // Precedence is per-sheet margin, then global edge margin, then global spacing, then
            // the auto gap from the sheet gauge. An unspecified gauge of 0 yields 2 mm.
            if (stock.EdgeMargin != null) return stock.EdgeMargin.Value;
            return EdgeMargin ?? GlobalSpacing ?? AutoGap(stock.Gauge);
        }

        /// <summary>The allowed rotation set for <paramref name="part"/>: its own, or the options default.</summary>
        public double[] ResolveRotations(NestPart part)
        {
            // An empty array is treated like null, so a part can never end up with no rotations.
            return (part.AllowedRotationsDeg == null || part.AllowedRotationsDeg.Length == 0)
                ? DefaultRotationsDeg
                : part.AllowedRotationsDeg;
        }
    }

    /// <summary>
    /// Progress snapshot reported after a Deep generation.
    /// </summary>
    public readonly struct NestProgress
    {
        public NestProgress(int generation, int bestSheets, int bestUnplaced, double bestWasteArea)
        {
            Generation = generation;
            BestSheets = bestSheets;
            BestUnplaced = bestUnplaced;
            BestWasteArea = bestWasteArea;
        }

        public int Generation { get; }

        public int BestSheets { get; }

        public int BestUnplaced { get; }

        public double BestWasteArea { get; }
    }
}
