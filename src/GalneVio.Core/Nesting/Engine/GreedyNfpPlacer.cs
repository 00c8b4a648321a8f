using System;
using System.Collections.Generic;

using Clipper2Lib;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Kernel;
using GalneVio.Core.Nesting.Model;

namespace GalneVio.Core.Nesting.Engine
{
    /// <summary>
    /// Bottom-Left-Fill placer driven by NFP (No-Fit Polygon) geometry.
    /// Maintains per-sheet state and finds the next placement for a part
    /// across multiple orientation variants.
    /// </summary>
    public class GreedyNfpPlacer
    {
        private readonly INestKernel _kernel;
        private readonly NfpCache _nfpCache;

        public GreedyNfpPlacer(INestKernel kernel, NfpCache nfpCache)
        {
            _kernel = kernel;
            _nfpCache = nfpCache;
        }

        /// <summary>
        /// Mutable state for one sheet during nesting.
        /// Positions are Clipper int64, scaled by <see cref="ClipperConvert.Scale"/>.
        /// </summary>
        public class OpenSheet
        {
            /// <summary>
            /// Usable bounds are inset by the margin on every side. For example, a width of 1000
            /// with a margin of 10 gives a usable x range of 10..990, in scaled units.
            /// </summary>
            public OpenSheet(StockSheetDef stock, string batchKey, double margin)
            {
                Stock = stock;
                Layout = new SheetLayout(stock, batchKey);
                UsableMinX = ClipperConvert.ToInt(margin);
                UsableMinY = ClipperConvert.ToInt(margin);
                UsableMaxX = ClipperConvert.ToInt(stock.Width - margin);
                UsableMaxY = ClipperConvert.ToInt(stock.Height - margin);
            }

            public StockSheetDef Stock { get; }
            public SheetLayout Layout { get; }
            /// <summary>
            /// Translations are kept in Clipper integer units and fed back into the NFP lookups.
            /// </summary>
            public List<(PartVariant variant, long tx, long ty)> Placed { get; }
                = new List<(PartVariant, long, long)>();
            public long UsableMinX { get; }
            public long UsableMinY { get; }
            public long UsableMaxX { get; }
            public long UsableMaxY { get; }
            /// <summary>
            /// This is false when the margin takes up half or more of a side. FindPlacement then
            /// returns null.
            /// </summary>
            public bool HasUsableArea => UsableMaxX > UsableMinX && UsableMaxY > UsableMinY;

            /// <summary>
            /// Variants known to be unable to fit within this sheet's usable area.
            /// Both the bounding-box pre-check and the no-free-region case imply the variant
            /// won't fit on this sheet any more, so subsequent passes can skip it cheaply.
            /// </summary>
            public HashSet<PartVariant> RejectedVariants { get; } = new HashSet<PartVariant>();
        }

        /// <summary>
        /// Candidate placement: variant + integer translation + BL-fill key.
        /// </summary>
        public readonly struct Candidate
        {
            public Candidate(PartVariant variant, long tx, long ty)
            {
                Variant = variant;
                Tx = tx;
                Ty = ty;
                Rect64 raw = variant.RawBounds;
                // Top and bottom may come in either order, so the smaller one is taken. GeomX and
                // GeomY give the lower-left corner of the bounds on the sheet.
                long lo = raw.top < raw.bottom ? raw.top : raw.bottom;
                GeomX = tx + raw.left;
                GeomY = ty + lo;
            }

            public PartVariant Variant { get; }
            public long Tx { get; }
            public long Ty { get; }
            public long GeomX { get; }
            public long GeomY { get; }

            public bool Beats(Candidate other)
            {
                // Lower Y wins first, then lower X. An exact tie returns false, so the current
                // best stays.
                if (GeomY != other.GeomY) return GeomY < other.GeomY;
                return GeomX < other.GeomX;
            }
        }

        /// <summary>
        /// Returns the BL-best candidate placement for the given variants on the open sheet,
        /// or <c>null</c> if no variant fits. Records variants that cannot fit in
        /// <see cref="OpenSheet.RejectedVariants"/>.
        /// </summary>
        public Candidate? FindPlacement(OpenSheet sheet, IReadOnlyList<PartVariant> variants)
        {
            if (!sheet.HasUsableArea) return null;

            Candidate? best = null;

            // Iterate in caller-provided order: when two variants reach the same geometric
            // position, the first-encountered one wins because Candidate.Beats is strict.
            foreach (PartVariant variant in variants)
            {
                if (sheet.RejectedVariants.Contains(variant)) continue;

                Rect64 raw = variant.RawBounds;
                long rawMinY = raw.top < raw.bottom ? raw.top : raw.bottom;
                long rawMaxY = raw.top < raw.bottom ? raw.bottom : raw.top;

                // This is the range of translations that keeps the raw bounds inside the usable
                // area. For example, a usable minimum of 10 with raw.left = -5 gives tMinX = 15.
                long tMinX = sheet.UsableMinX - raw.left;
                long tMaxX = sheet.UsableMaxX - raw.right;
                long tMinY = sheet.UsableMinY - rawMinY;
                long tMaxY = sheet.UsableMaxY - rawMaxY;

                // Pre-check: if no translation can fit the variant, skip
                if (tMaxX < tMinX || tMaxY < tMinY)
                {
                    sheet.RejectedVariants.Add(variant);
                    continue;
                }

                // An empty sheet has nothing to avoid, so the lowest-left translation is taken
                // directly.
                if (sheet.Placed.Count == 0)
                {
                    var cand = new Candidate(variant, tMinX, tMinY);
                    if (!best.HasValue || cand.Beats(best.Value)) best = cand;
                    continue;
                }

                // This rectangle holds the allowed translations, not part geometry.
                var bbox = new Path64 {
                    new Point64(tMinX, tMinY),
                    new Point64(tMaxX, tMinY),
                    new Point64(tMaxX, tMaxY),
                    new Point64(tMinX, tMaxY),
                };

                var blocked = new Paths64();
                foreach (var (placedVariant, px, py) in sheet.Placed)
                {
                    Paths64 nfp = _nfpCache.Get(placedVariant, variant);
                    foreach (Path64 p in nfp)
                    {
                        // Each cached NFP is moved to where its placed part sits, so the blocked
                        // region is in translation space.
                        blocked.Add(ClipperConvert.Translate(p, px, py));
                    }
                }

                Paths64 free;
                // A zero-width or zero-height rectangle has no area and would vanish as a closed
                // polygon, so the range is clipped as an open segment instead.
                if (tMaxX == tMinX || tMaxY == tMinY)
                {
                    // Zero-area translation range: clip it as an open segment instead.
                    var lineClipper = new Clipper64();
                    lineClipper.AddOpenSubject(new Paths64 { new Path64 { new Point64(tMinX, tMinY), new Point64(tMaxX, tMaxY) } });
                    lineClipper.AddClip(blocked);
                    free = new Paths64();
                    // Closed output is discarded, and the surviving open pieces go into free.
                    lineClipper.Execute(ClipType.Difference, FillRule.NonZero, new Paths64(), free);
                }
                else
                {
                    free = _kernel.Difference(new Paths64 { bbox }, blocked);
                }
                // An empty result means every translation is blocked.
                if (free.Count == 0)
                {
                    sheet.RejectedVariants.Add(variant);
                    continue;
                }

                bool anyPoint = false;
                // The lowest-Y-then-X point of a polygon is always at a vertex, so only vertices
                // are tried.
                foreach (Path64 freePath in free)
                {
                    foreach (Point64 v in freePath)
                    {
                        anyPoint = true;
                        var cand = new Candidate(variant, v.X, v.Y);
                        if (!best.HasValue || cand.Beats(best.Value)) best = cand;
                    }
                }

                if (!anyPoint) sheet.RejectedVariants.Add(variant);
            }

            return best;
        }

        public void Commit(OpenSheet sheet, Candidate candidate, NestPart part, int instanceIndex)
        {
            // Placed keeps integer translations for later NFP lookups, while the layout gets them
            // converted back to document units.
            sheet.Placed.Add((candidate.Variant, candidate.Tx, candidate.Ty));
            sheet.Layout.Placements.Add(new NestPlacement(
                part,
                instanceIndex,
                candidate.Variant.RotationDeg,
                candidate.Variant.Flipped,
                new Point2d(
                    ClipperConvert.ToDouble(candidate.Tx),
                    ClipperConvert.ToDouble(candidate.Ty)),
                candidate.Variant.CanonicalRotationDeg));
            sheet.Layout.UsedArea += candidate.Variant.NetAreaDoc;
        }
    }
}
