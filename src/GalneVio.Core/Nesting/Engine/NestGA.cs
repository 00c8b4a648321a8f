using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;
using GalneVio.Core.Nesting.Model;

namespace GalneVio.Core.Nesting.Engine
{
    /// <summary>
    /// Islands GA: a population of genomes — a part ordering plus per-instance
    /// rotation gene — evolved against <see cref="GreedyNfpPlacer"/> as the fitness decoder, with
    /// elitism, order crossover, swap/reset mutation, per-island tournament selection,
    /// ring migration, and parallel fitness evaluation.
    ///
    /// Randomness flows from <see cref="NestOptions.DeepSeed"/> (or the tick count when unset)
    /// through per-island <see cref="Random"/> streams. The loop runs for at most
    /// <see cref="NestOptions.DeepMaxGenerations"/> generations and is cut short when the
    /// time budget cancels the linked token.
    /// </summary>
    public class NestGA
    {
        public int Islands { get; set; } = 4;
        public int PopulationPerIsland { get; set; } = 16;
        public int Elites { get; set; } = 2;
        public int TournamentSize { get; set; } = 3;
        public int MigrationInterval { get; set; } = 5;
        public double SwapMutationRate { get; set; } = 0.8;
        public double GeneMutationRate { get; set; } = 0.05;

        /// <summary>
        /// Genes is indexed by instance, not by position in Order, so reordering never separates an
        /// instance from its rotation gene. Evaluated lets EvaluateAll skip genomes that already
        /// carry a fitness.
        /// </summary>
        private sealed class Genome
        {
            public int[] Order;         // permutation of instance indices
            public int[] Genes;         // per instance: -1 auto, else index into that instance's pinned variants
            public Fitness Fitness;
            public bool Evaluated;

            public Genome Clone() => new Genome
            {
                Order = (int[])Order.Clone(),
                Genes = (int[])Genes.Clone(),
                Fitness = Fitness,
                Evaluated = Evaluated,
            };
        }

        /// <summary>Lexicographic fitness: unplaced, then sheets, then waste, then the last sheet's bounds.</summary>
        private readonly struct Fitness : IComparable<Fitness>
        {
            public Fitness(int unplaced, int sheets, double waste, double lastSheetBoundsArea)
            {
                Unplaced = unplaced;
                Sheets = sheets;
                Waste = waste;
                LastSheetBoundsArea = lastSheetBoundsArea;
            }

            public int Unplaced { get; }
            public int Sheets { get; }
            public double Waste { get; }
            public double LastSheetBoundsArea { get; }

            public int CompareTo(Fitness other)
            {
                // Lower is better on every key, so Sort, Tournament and BestOf all treat the
                // smallest as best.
                if (Unplaced != other.Unplaced) return Unplaced.CompareTo(other.Unplaced);
                if (Sheets != other.Sheets) return Sheets.CompareTo(other.Sheets);
                int c = Waste.CompareTo(other.Waste);
                return c != 0 ? c : LastSheetBoundsArea.CompareTo(other.LastSheetBoundsArea);
            }
        }

        /// <summary>
        /// Evolves the island population; returns the best decoded layout. The greedy-order
        /// genome is part of the first island's population, so the GA result is never worse
        /// than that baseline by its own fitness order.
        /// </summary>
        public BatchFiller.FillResult Optimize(
            string batchKey,
            IReadOnlyList<(NestPart part, int copyIndex)> instances,
            IReadOnlyList<IReadOnlyList<PartVariant>> variantsPerInstance,
            IReadOnlyList<StockSheetDef> openOrder,
            IReadOnlyDictionary<StockSheetDef, int?> remaining,
            NestOptions options,
            GreedyNfpPlacer placer,
            CancellationToken cancellation)
        {
            int n = instances.Count;
            // Each variant is wrapped as a one-element list, so gene g hands the placer exactly
            // that variant. Gene -1 passes the full list and lets the placer choose.
            var pinned = new IReadOnlyList<PartVariant>[n][];
            for (int i = 0; i < n; i++)
                pinned[i] = variantsPerInstance[i].Select(v => (IReadOnlyList<PartVariant>)new[] { v }).ToArray();

            // decode runs concurrently across island threads, so each island gets its own stream
            var master = new Random(options.DeepSeed ?? Environment.TickCount);

            BatchFiller.FillResult decode(Genome genome, CancellationToken token)
            {
                var requests = new BatchFiller.PlacementRequest[n];
                for (int k = 0; k < n; k++)
                {
                    int inst = genome.Order[k];
                    int g = genome.Genes[inst];
                    // The gene is read by instance index (inst), not by k. After a swap mutation
                    // an instance keeps its rotation.
                    IReadOnlyList<PartVariant> subset = g < 0 ? variantsPerInstance[inst] : pinned[inst][g];
                    requests[k] = new BatchFiller.PlacementRequest(instances[inst].part, instances[inst].copyIndex, subset);
                }
                return BatchFiller.Fill(batchKey, requests, openOrder, remaining, options, placer, token);
            }

            // baseline: instances in their given order, all genes auto — the
            // greedy-order fill seeds the search here
            var greedySeed = new Genome
            {
                Order = Identity(n),
                Genes = Repeat(-1, n),
            };

            // Seeds are drawn in island order before any evaluation, so one DeepSeed always yields
            // the same per-island streams.
            Random[] rngs = Enumerable.Range(0, Islands).Select(_ => new Random(master.Next())).ToArray();
            var islands = new List<Genome>[Islands];
            for (int i = 0; i < Islands; i++)
            {
                islands[i] = new List<Genome>(PopulationPerIsland);
                for (int j = 0; j < PopulationPerIsland; j++)
                    islands[i].Add(i == 0 && j == 0 ? greedySeed : RandomGenome(n, variantsPerInstance, rngs[i]));
            }

            // Clamping to at least 1 ms means a 0 or negative budget neither throws nor, at -1,
            // waits forever. Such a budget still ends the loop almost at once.
            using var timeBudget = new CancellationTokenSource(Math.Max(1, options.DeepTimeBudgetMs));
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeBudget.Token);
            // Stays null if the budget runs out during the first evaluation. The return then falls
            // back to greedySeed.
            Genome best = null;
            try
            {
                EvaluateAll(islands.SelectMany(p => p).ToList(), decode, combined.Token);
                best = BestOf(islands);

                for (int gen = 0; gen < options.DeepMaxGenerations; gen++)
                {
                    combined.Token.ThrowIfCancellationRequested();
                    var children = new List<Genome>();
                    for (int i = 0; i < Islands; i++)
                    {
                        Random rng = rngs[i];
                        List<Genome> parents = islands[i];
                        // Sorting is only for Take(Elites) below; Tournament draws uniformly and
                        // does not rely on the order.
                        parents.Sort((a, b) => a.Fitness.CompareTo(b.Fitness));
                        // Elites must not exceed PopulationPerIsland; a negative capacity throws
                        // here.
                        var next = new List<Genome>(PopulationPerIsland - Elites);
                        while (next.Count < PopulationPerIsland - Elites)
                        {
                            Genome p1 = Tournament(parents, rng);
                            Genome p2 = Tournament(parents, rng);
                            Genome child = Crossover(p1, p2, rng);
                            Mutate(child, variantsPerInstance, rng);
                            next.Add(child);
                        }
                        // Elites are the same Genome objects, still marked Evaluated, so the
                        // EvaluateAll below does not decode them again.
                        islands[i] = parents.Take(Elites).Concat(next).ToList();
                        // children only: elites were already evaluated
                        children.AddRange(next);
                    }
                    // Children of all islands are evaluated in one parallel pass rather than
                    // island by island.
                    EvaluateAll(children, decode, combined.Token);

                    // MigrationInterval must be non-zero, or the modulo throws. Migration runs
                    // after evaluation, so every fitness it compares is set.
                    if ((gen + 1) % MigrationInterval == 0)
                        Migrate(islands);

                    Genome genBest = BestOf(islands);
                    // Only a strict improvement replaces best and fires progress, so the initial
                    // best is never reported. The clone keeps best apart from the island lists.
                    if (genBest.Fitness.CompareTo(best.Fitness) < 0)
                    {
                        best = genBest.Clone();
                        options.DeepProgress?.Invoke(new NestProgress(
                            gen + 1, best.Fitness.Sheets, best.Fitness.Unplaced, best.Fitness.Waste));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // surface caller cancellation; when only the budget ended the walk, decode the
                // best layout found so far
                cancellation.ThrowIfCancellationRequested();
            }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Parallel.For wraps an OperationCanceledException thrown by decode inside an
                // AggregateException. Cancellation it detects itself surfaces unwrapped, which the
                // catch above handles.
                cancellation.ThrowIfCancellationRequested();
            }

            // Fitness keeps only scalars, so the winner is decoded once more to get its layout.
            // This uses the caller's token alone, because the budget token may already be
            // cancelled.
            return decode(best ?? greedySeed, cancellation);
        }

        private static int[] Identity(int n)
        {
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = i;
            return a;
        }

        private static int[] Repeat(int value, int n)
        {
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = value;
            return a;
        }

        /// <summary>Fisher-Yates permutation; each gene auto (-1) or a random index into that instance's variants.</summary>
        private static Genome RandomGenome(int n, IReadOnlyList<IReadOnlyList<PartVariant>> variantsPerInstance, Random rng)
        {
            var order = Identity(n);
            for (int i = n - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = order[i];
                order[i] = order[j];
                order[j] = t;
            }

            var genes = new int[n];
            for (int i = 0; i < n; i++)
                genes[i] = rng.Next(2) == 0 ? -1 : rng.Next(variantsPerInstance[i].Count);
            return new Genome { Order = order, Genes = genes };
        }

        private static void EvaluateAll(List<Genome> genomes, Func<Genome, CancellationToken, BatchFiller.FillResult> decode, CancellationToken token)
        {
            // Each body writes only to its own genome, so no locking is needed. decode, the placer
            // and the NfpCache are shared across threads.
            var pending = genomes.Where(g => !g.Evaluated).ToList();
            Parallel.For(0, pending.Count, new ParallelOptions { CancellationToken = token }, k =>
            {
                Genome g = pending[k];
                BatchFiller.FillResult fill = decode(g, token);
                g.Fitness = new Fitness(fill.TotalUnplaced, fill.OpenSheets.Count, fill.Waste, LastSheetBoundsArea(fill));
                g.Evaluated = true;
            });
        }

        /// <summary>Area of the bounding box over all parts on the last opened sheet — 0 when the fill opened none.</summary>
        private static double LastSheetBoundsArea(BatchFiller.FillResult fill)
        {
            // A fill with no sheet scores 0 on this key.
            if (fill.OpenSheets.Count == 0) return 0;
            GreedyNfpPlacer.OpenSheet last = fill.OpenSheets[fill.OpenSheets.Count - 1];
            long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
            foreach (var placed in last.Placed)
            {
                PartVariant v = placed.Item1;
                long tx = placed.Item2;
                long ty = placed.Item3;
                // top and bottom may be in either order
                long y0 = Math.Min(v.RawBounds.top, v.RawBounds.bottom) + ty;
                long y1 = Math.Max(v.RawBounds.top, v.RawBounds.bottom) + ty;
                minX = Math.Min(minX, v.RawBounds.left + tx);
                maxX = Math.Max(maxX, v.RawBounds.right + tx);
                minY = Math.Min(minY, y0);
                maxY = Math.Max(maxY, y1);
            }
            // The constant divisor rescales every genome alike, so the ordering is unaffected. For
            // example, a 2000 × 500 box gives 1e6 / 1e8 = 0.01.
            return (double)(maxX - minX) * (maxY - minY) / 1e8;
        }

        /// <summary>Best of <see cref="TournamentSize"/> uniform-random draws.</summary>
        private Genome Tournament(List<Genome> sortedIsland, Random rng)
        {
            // Draws are with replacement, so one genome can be drawn twice. With TournamentSize ≤
            // 1 this is a single random pick.
            Genome best = sortedIsland[rng.Next(sortedIsland.Count)];
            for (int i = 1; i < TournamentSize; i++)
            {
                Genome c = sortedIsland[rng.Next(sortedIsland.Count)];
                if (c.Fitness.CompareTo(best.Fitness) < 0) best = c;
            }
            return best;
        }

        /// <summary>Order crossover: a parent-1 slice, then the rest in parent-2 order; per-gene coin flip. Always a valid permutation.</summary>
        private static Genome Crossover(Genome p1, Genome p2, Random rng)
        {
            int n = p1.Order.Length;
            var order = new int[n];
            var used = new bool[n];
            // The slice [x, y] is inclusive and spans 1 to n positions. For example, with n=5,
            // p1=[0,1,2,3,4], p2=[4,3,2,1,0], x=1 and y=2, the slice keeps 1 and 2. Filling from
            // p2 starting after y gives [3,1,2,0,4].
            int x = rng.Next(n), y = rng.Next(n);
            if (x > y) { int t = x; x = y; y = t; }
            for (int i = x; i <= y; i++) { order[i] = p1.Order[i]; used[p1.Order[i]] = true; }
            // Writing wraps around from just after the slice, so the slice keeps its positions.
            int w = (y + 1) % n;
            for (int i = 0; i < n; i++)
            {
                int g = p2.Order[(y + 1 + i) % n];
                if (!used[g]) { order[w] = g; w = (w + 1) % n; }
            }

            var genes = new int[n];
            for (int i = 0; i < n; i++)
                genes[i] = rng.Next(2) == 0 ? p1.Genes[i] : p2.Genes[i];
            return new Genome { Order = order, Genes = genes };
        }

        private void Mutate(Genome genome, IReadOnlyList<IReadOnlyList<PartVariant>> variantsPerInstance, Random rng)
        {
            int n = genome.Order.Length;
            if (n > 1 && rng.NextDouble() < SwapMutationRate)
            {
                // a may equal b, which makes the swap a no-op.
                int a = rng.Next(n), b = rng.Next(n);
                int t = genome.Order[a];
                genome.Order[a] = genome.Order[b];
                genome.Order[b] = t;
            }
            for (int i = 0; i < n; i++)
                if (rng.NextDouble() < GeneMutationRate)
                    genome.Genes[i] = rng.Next(-1, variantsPerInstance[i].Count);
        }

        /// <summary>Ring migration: each island's best replaces the worst of the next island.</summary>
        private static void Migrate(List<Genome>[] islands)
        {
            if (islands.Length < 2) return;
            var bests = new Genome[islands.Length];
            for (int i = 0; i < islands.Length; i++)
                bests[i] = islands[i].OrderBy(g => g.Fitness).First().Clone();
            for (int i = 0; i < islands.Length; i++)
            {
                List<Genome> dest = islands[(i + 1) % islands.Length];
                int worst = 0;
                for (int j = 1; j < dest.Count; j++)
                    if (dest[j].Fitness.CompareTo(dest[worst].Fitness) > 0) worst = j;
                dest[worst] = bests[i];
            }
        }

        private static Genome BestOf(List<Genome>[] islands)
        {
            Genome best = null;
            foreach (List<Genome> island in islands)
                foreach (Genome g in island)
                    if (g.Evaluated && (best == null || g.Fitness.CompareTo(best.Fitness) < 0))
                        best = g;
            return best;
        }
    }
}
