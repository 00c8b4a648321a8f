/*
 * Splits the parts into batches, gives each batch the stock sheets that match its material and
 * gauge, and fills it with either the greedy fill or the genetic search, as the options choose.
 * One variant cache, one NFP cache, one placer and one table of remaining stock last for the whole
 * call, and the batches share them. The batches run in the order the batcher returns them. Stock
 * used by one batch is taken off the table before the next batch starts, so earlier batches get
 * first pick of limited sheets. Each sheet and each unplaced count from every batch ends up in one
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalneVio.Core.Nesting.Kernel;
using GalneVio.Core.Nesting.Model;

namespace GalneVio.Core.Nesting.Engine
{
    /// <summary>
    /// Facade over the kernel: batch → variants → placement → stock, with a strategy
    /// dispatcher choosing the fill per batch — the greedy order-seeded fill by default,
    /// the GA in deep mode.
    /// </summary>
    public class NestingEngine
    {
        /// <summary>
        /// Used to build both caches and the placer on every call to Nest, so all of them use the
        /// same geometry backend.
        /// </summary>
        private readonly INestKernel _kernel;

        public NestingEngine(INestKernel kernel = null)
        {
            _kernel = kernel ?? new Clipper2Kernel();
        }

        public NestingResult Nest(
            IReadOnlyList<NestPart> parts,
            IReadOnlyList<StockSheetDef> stock,
            NestOptions options,
            CancellationToken cancellation = default)
        {
            if (parts == null || parts.Count == 0)
                throw new ArgumentException("No parts to nest.", nameof(parts));
            if (stock == null || stock.Count == 0)
                throw new ArgumentException("No stock sheets defined.", nameof(stock));
            options = options ?? new NestOptions();

            var result = new NestingResult();
            var variantCache = new PartVariantCache(_kernel, options);
            var nfpCache = new NfpCache(_kernel);
            var placer = new GreedyNfpPlacer(_kernel, nfpCache);
            // Remaining stock is keyed by the sheet definition itself. NestBatch subtracts what
            // each fill used from this table, and a null quantity is never changed.
            var remaining = stock.ToDictionary(s => s, s => s.Quantity);

            var batches = Batcher.Group(parts, options.SeparatePartTypes);
            foreach (var kv in batches)
            {
                cancellation.ThrowIfCancellationRequested();
                List<NestPart> batchParts = kv.Value;
                // The first part's material and gauge are used for the whole batch when looking
                // for compatible stock.
                string material = batchParts[0].Material;
                double gauge = batchParts[0].Gauge;
                List<StockSheetDef> batchStock = Batcher.CompatibleStock(stock, material, gauge);
                if (batchStock.Count == 0)
                {
                    // Without compatible stock, every part in the batch is reported with its full
                    // Quantity and no fill is tried.
                    foreach (NestPart p in batchParts)
                        result.Unplaced.Add(new UnplacedPart(
                            p, p.Quantity, $"no stock for material/gauge [{kv.Key}]"));
                    continue;
                }

                // Uses the shared caches, the shared placer and the shared remaining table, so
                // this batch works with whatever stock earlier batches left.
                NestBatch(kv.Key, batchParts, batchStock, remaining, options, variantCache, placer, result, cancellation);
            }

            return result;
        }

        /// <summary>
        /// Strategy dispatch for one batch: the greedy order-seeded fill by default,
        /// or the islands GA against the placer as its fitness decoder in deep mode.
        /// </summary>
        private void NestBatch(
            string batchKey,
            List<NestPart> batchParts,
            List<StockSheetDef> compatibleStock,
            Dictionary<StockSheetDef, int?> remaining,
            NestOptions options,
            PartVariantCache variantCache,
            GreedyNfpPlacer placer,
            NestingResult result,
            CancellationToken cancellation)
        {
            // expand by quantity, largest unrotated net area first
            var instances = batchParts
                .SelectMany(p => Enumerable.Range(0, Math.Max(1, p.Quantity)).Select(i => (part: p, copyIndex: i)))
                .OrderByDescending(x => Math.Abs(VariantAreaOf(x.part, variantCache)))
                .ToList();

            // Sorting by a bool in descending order puts remnants first, and within each group
            // smaller sheets come before larger ones. The fill opens sheets in this order.
            var openOrder = compatibleStock
                .OrderByDescending(s => s.IsRemnant)
                .ThenBy(s => s.Area)
                .ToList();

            // every candidate variant per instance — the GA's per-instance rotation gene
            // ranges over exactly this set
            var variantsByPart = new Dictionary<NestPart, IReadOnlyList<PartVariant>>();
            BatchFiller.FillResult fill;
            foreach (NestPart p in batchParts)
                variantsByPart[p] = BuildVariants(p, options, variantCache);
            // Matches instances by index, and all copies of one part point to the same variant
            // list. Both branches below depend on that index match.
            var variantsPerInstance = instances.Select(x => variantsByPart[x.part]).ToList();

            if (options.Mode == NestMode.Deep)
            {
                // A new GA with its default settings is made for each batch, so no population
                // carries over from one batch to the next.
                fill = new NestGA().Optimize(
                    batchKey, instances, variantsPerInstance, openOrder, remaining, options, placer, cancellation);
            }
            else
            {
                // The greedy path places the instances in their sorted order (largest area first),
                // and each instance may use every variant.
                var requests = instances
                    .Select((x, i) => new BatchFiller.PlacementRequest(x.part, x.copyIndex, variantsPerInstance[i]))
                    .ToList();
                fill = BatchFiller.Fill(batchKey, requests, openOrder, remaining, options, placer, cancellation);
            }

            foreach (GreedyNfpPlacer.OpenSheet sheet in fill.OpenSheets)
                result.Sheets.Add(sheet.Layout);

            // Stock with a null count is skipped. Other stock is reduced by the number of sheets
            // this fill used.
            foreach (var kv in fill.ConsumedStock)
                if (remaining[kv.Key] != null) remaining[kv.Key] -= kv.Value;

            foreach (var kv in fill.UnplacedCounts)
            {
                IReadOnlyList<PartVariant> variants = variantsByPart[kv.Key];
                // fits some empty compatible sheet = the stock ran out; otherwise the part
                // is too large for every sheet
                string reason = compatibleStock.Any(s =>
                {
                    // Tries to place the part on a fresh, empty sheet with that sheet's margin. If
                    // some variant fits on any compatible sheet, the part was left out because the
                    // stock ran out, not because it is too big.
                    var empty = new GreedyNfpPlacer.OpenSheet(s, batchKey, options.ResolveMargin(s));
                    return placer.FindPlacement(empty, variants).HasValue;
                }) ? "stock exhausted" : "larger than any available sheet";
                result.Unplaced.Add(new UnplacedPart(kv.Key, kv.Value, reason));
            }
        }

        /// <summary>The rotation/flip variants a part may take under the options.</summary>
        private static List<PartVariant> BuildVariants(NestPart part, NestOptions options, PartVariantCache cache)
        {
            double[] rotations = options.ResolveRotations(part);
            // With four rotations and flip allowed this gives eight variants, in the order rot0,
            // rot0 flipped, rot1, and so on.
            var variants = new List<PartVariant>(rotations.Length * (part.AllowFlip ? 2 : 1));
            foreach (double rot in rotations)
            {
                variants.Add(cache.Get(part, rot, false));
                if (part.AllowFlip)
                    variants.Add(cache.Get(part, rot, true));
            }
            return variants;
        }

        private static double VariantAreaOf(NestPart part, PartVariantCache cache)
        {
            // Uses the unrotated, unflipped variant as the part's size. The caller takes the
            // absolute value, so the sign of the area does not change the sort order.
            return cache.Get(part, 0, false).NetAreaDoc;
        }
    }
}
