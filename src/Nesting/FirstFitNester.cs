/*
 * Places ordered part copies on stock sheets by first fit. Nest walks the order lines in the given
 * order. Each copy goes onto the first already opened sheet where the PlacementFinder finds a
 * position. Only otherwise does it open a new sheet, of the first stock type that has quantity
 * left and can take the copy. Results accumulate in a NestResult, which also derives stock, used
 * and waste areas from the opened sheets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Nesting
{
    internal static class FirstFitNester
    {
        /// <summary>
        /// One copy of a part, together with the shape variants the finder may choose between.
        /// </summary>
        public readonly struct OrderLine
        {
            private readonly NestItem _part;
            private readonly int _copyIndex;
            private readonly IReadOnlyList<RotatedShape> _shapes;

            public OrderLine(NestItem part, int copyIndex, IReadOnlyList<RotatedShape> shapes)
            {
                _part = part;
                _copyIndex = copyIndex;
                _shapes = shapes;
            }

            public NestItem Part() => _part;

            public int CopyIndex() => _copyIndex;

            public IReadOnlyList<RotatedShape> Shapes() => _shapes;
        }

        public static NestResult Nest(
            string runId,
            IReadOnlyList<OrderLine> parts,
            IReadOnlyList<NestPart> sheets,
            IReadOnlyDictionary<NestPart, int?> availableSheetQuantities,
            NestSettings settings,
            PlacementFinder placementFinder,
            CancellationToken cancellationToken)
        {
            NestResult nestResult = new NestResult();
            // A working copy of the quantities, so the caller's dictionary is not changed; null
            // means unlimited. Every sheet in sheets must be a key here, or the lookup below
            // throws.
            Dictionary<NestPart, int?> remainingSheets = availableSheetQuantities.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            foreach (OrderLine part in parts)
            {
                // Checked once per order line, so cancellation takes effect between copies, not
                // during a search.
                cancellationToken.ThrowIfCancellationRequested();
                bool placed = false;
                // Opened sheets are tried in the order they were opened, so earlier sheets fill
                // first.
                foreach (PlacementFinder.PlacementAttempt placedSheet in nestResult.Placements())
                {
                    PlacementFinder.PlacementCandidate? candidate = placementFinder.FindBestCandidate(placedSheet, part.Shapes());
                    if (candidate.HasValue)
                    {
                        placementFinder.CommitPlacement(placedSheet, candidate.Value, part.Part(), part.CopyIndex());
                        placed = true;
                        break;
                    }
                }

                if (placed)
                {
                    continue;
                }

                // A new sheet is opened only for a type with stock left; if the part does not fit
                // on it, the attempt is discarded and uses no quantity.
                foreach (NestPart sheet in sheets)
                {
                    int? remaining = remainingSheets[sheet];
                    if (!remaining.HasValue || remaining.Value > 0)
                    {
                        double spacing = settings.GetSheetSpacing(sheet, part.Part().Thickness);
                        PlacementFinder.PlacementAttempt attempt = new PlacementFinder.PlacementAttempt(sheet, runId, spacing);
                        PlacementFinder.PlacementCandidate? newCandidate = placementFinder.FindBestCandidate(attempt, part.Shapes());
                        if (newCandidate.HasValue)
                        {
                            placementFinder.CommitPlacement(attempt, newCandidate.Value, part.Part(), part.CopyIndex());
                            nestResult.Placements().Add(attempt);
                            if (remaining.HasValue)
                            {
                                remainingSheets[sheet] = remaining - 1;
                            }

                            // PlacedCounts counts opened sheets per stock type, not parts;
                            // TryGetValue yields 0 for a missing key, so the first sheet of a type
                            // stores 1.
                            nestResult.PlacedCounts().TryGetValue(sheet, out var placedCount);
                            nestResult.PlacedCounts()[sheet] = placedCount + 1;
                            placed = true;
                            break;
                        }
                    }
                }

                // A copy that fits neither an opened sheet nor a new one counts against its part,
                // so three copies that never fit give a count of 3.
                if (!placed)
                {
                    nestResult.UnplacedCounts().TryGetValue(part.Part(), out var unplacedCount);
                    nestResult.UnplacedCounts()[part.Part()] = unplacedCount + 1;
                }
            }

            return nestResult;
        }

        /// <summary>
        /// Collects the opened sheets in opening order, together with the counters; the collections
        /// are handed out directly and filled by Nest.
        /// </summary>
        public sealed class NestResult
        {
            private readonly List<PlacementFinder.PlacementAttempt> _placements = new List<PlacementFinder.PlacementAttempt>();

            private readonly Dictionary<NestItem, int> _unplacedCounts = new Dictionary<NestItem, int>();

            private readonly Dictionary<NestPart, int> _placedCounts = new Dictionary<NestPart, int>();

            public List<PlacementFinder.PlacementAttempt> Placements() => _placements;

            public Dictionary<NestItem, int> UnplacedCounts() => _unplacedCounts;

            public Dictionary<NestPart, int> PlacedCounts() => _placedCounts;

            public int TotalUnplacedCount() => UnplacedCounts().Values.Sum();

            /// <summary>
            /// The full rectangle area, width times height, of every opened sheet, ignoring any
            /// detailed outline.
            /// </summary>
            public double TotalStockArea() => _placements.Sum((PlacementFinder.PlacementAttempt s) => s.Stock().Area());

            /// <summary>
            /// UsedArea grows by each placed shape's net area in CommitPlacement.
            /// </summary>
            public double TotalUsedArea() => _placements.Sum((PlacementFinder.PlacementAttempt s) => s.Sheet().UsedArea);

            /// <summary>
            /// Stock area minus used area; for example, one 1000 by 500 sheet with 300000 used
            /// gives 200000.
            /// </summary>
            public double Waste() => TotalStockArea() - TotalUsedArea();
        }
    }
}
