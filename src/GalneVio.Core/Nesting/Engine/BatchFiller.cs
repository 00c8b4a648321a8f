/*
 * Places each request in sequence order, first-fit: it tries every already-open sheet in the order
 * opened, then opens a new sheet from the stock types in openOrder. A private copy of the
 * remaining stock counts is shared across all requests and goes down by one each time a sheet of a
 * limited type is opened. Requests that fit neither an open sheet nor a new one are counted per
 * part in UnplacedCounts. Cancellation is checked once before each request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalneVio.Core.Nesting.Kernel;
using GalneVio.Core.Nesting.Model;

namespace GalneVio.Core.Nesting.Engine
{
    public static class BatchFiller
    {
        /// <summary>
        /// One part instance to place, with the variants the placer may try; their order matters
        /// because the placer keeps the first variant on a tie.
        /// </summary>
        public readonly struct PlacementRequest
        {
            public PlacementRequest(NestPart part, int instanceIndex, IReadOnlyList<PartVariant> variants)
            {
                Part = part;
                InstanceIndex = instanceIndex;
                Variants = variants;
            }

            public NestPart Part { get; }
            public int InstanceIndex { get; }
            public IReadOnlyList<PartVariant> Variants { get; }
        }

        /// <summary>
        /// Totals are computed on each read; e.g. two sheets of area 100 with used areas 70 and 50
        /// give Waste 200 − 120 = 80.
        /// </summary>
        public sealed class FillResult
        {
            public List<GreedyNfpPlacer.OpenSheet> OpenSheets { get; } = new List<GreedyNfpPlacer.OpenSheet>();
            public Dictionary<NestPart, int> UnplacedCounts { get; } = new Dictionary<NestPart, int>();
            public Dictionary<StockSheetDef, int> ConsumedStock { get; } = new Dictionary<StockSheetDef, int>();
            public int TotalUnplaced => UnplacedCounts.Values.Sum();
            public double TotalSheetArea => OpenSheets.Sum(s => s.Stock.Area);
            public double TotalUsedArea => OpenSheets.Sum(s => s.Layout.UsedArea);
            public double Waste => TotalSheetArea - TotalUsedArea;
        }

        public static FillResult Fill(
            string batchKey,
            IReadOnlyList<PlacementRequest> sequence,
            IReadOnlyList<StockSheetDef> openOrder,
            IReadOnlyDictionary<StockSheetDef, int?> remaining,
            NestOptions options,
            GreedyNfpPlacer placer,
            CancellationToken cancellation)
        {
            var result = new FillResult();
            // Copied so the caller's dictionary is never changed; every stock in openOrder must be
            // a key here or the indexer below throws.
            var remainingMutable = remaining.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            foreach (PlacementRequest req in sequence)
            {
                cancellation.ThrowIfCancellationRequested();

                bool placed = false;

                // The earliest open sheet that accepts the part wins, even if a later sheet would
                // give a lower position.
                foreach (GreedyNfpPlacer.OpenSheet sheet in result.OpenSheets)
                {
                    GreedyNfpPlacer.Candidate? cand = placer.FindPlacement(sheet, req.Variants);
                    if (cand.HasValue)
                    {
                        placer.Commit(sheet, cand.Value, req.Part, req.InstanceIndex);
                        placed = true;
                        break;
                    }
                }

                if (!placed)
                {
                    foreach (StockSheetDef stock in openOrder)
                    {
                        int? left = remainingMutable[stock];
                        // Null means unlimited stock, so only a count of zero or less skips the
                        // stock type.
                        if (left.HasValue && left.Value <= 0) continue;

                        double margin = options.ResolveMargin(stock);
                        // The trial sheet is kept only if the part fits, so a failed try neither
                        // adds a sheet nor uses up stock.
                        var newSheet = new GreedyNfpPlacer.OpenSheet(stock, batchKey, margin);
                        GreedyNfpPlacer.Candidate? cand = placer.FindPlacement(newSheet, req.Variants);
                        if (cand.HasValue)
                        {
                            placer.Commit(newSheet, cand.Value, req.Part, req.InstanceIndex);
                            result.OpenSheets.Add(newSheet);
                            if (left.HasValue) remainingMutable[stock] = left.Value - 1;
                            int prevCount;
                            // TryGetValue leaves prevCount at 0 when the stock has not been
                            // counted yet, so the first sheet records 1.
                            result.ConsumedStock.TryGetValue(stock, out prevCount);
                            result.ConsumedStock[stock] = prevCount + 1;
                            placed = true;
                            break;
                        }
                    }
                }

                if (!placed)
                {
                    int prev;
                    result.UnplacedCounts.TryGetValue(req.Part, out prev);
                    result.UnplacedCounts[req.Part] = prev + 1;
                }
            }

            return result;
        }
    }
}
