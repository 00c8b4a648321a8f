/*
 * Searches for a good placement order with an island-model genetic algorithm and returns the best
 * layout it finds. Each individual holds two arrays: a permutation of part instances, and a
 * per-instance choice between the default shape list or one single alternative shape. Optimize
 * seeds the islands, scores individuals in parallel through FirstFitNester.Nest, then breeds new
 * generations by tournament selection, order crossover and mutation, keeping elites and migrating
 * between islands. The run ends on the generation limit or the time budget, and the winner is
 * nested once more for the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;

namespace Nesting
{
    /// <summary>
    /// Генетический алгоритм с параметрами
    /// </summary>
    internal class NestingOptimizer
    {
        /// <summary>
        /// Number of independent subpopulations, each bred with its own Random; Migrate does
        /// nothing when there are fewer than two.
        /// </summary>
        public int IslandCount { get; set; } = 4;

        /// <summary>
        /// Individuals per island; each generation keeps ElitesCount of them and breeds
        /// PopulationSize - ElitesCount children.
        /// </summary>
        public int PopulationSize { get; set; } = 16;

        /// <summary>
        /// Lowest-fitness individuals carried unchanged into the next generation; they keep their
        /// cached fitness, so they are not re-evaluated.
        /// </summary>
        public int ElitesCount { get; set; } = 2;

        /// <summary>
        /// Number of random draws, with replacement, per tournament; a value of 1 or less returns a
        /// single random pick.
        /// </summary>
        public int TournamentSize { get; set; } = 3;

        /// <summary>
        /// Migration runs after every generation whose 1-based number is a multiple of this value,
        /// for example 5, 10, 15; it is used as a modulus, so it must be nonzero.
        /// </summary>
        public int MigrationInterval { get; set; } = 5;

        /// <summary>
        /// Read only by Mutate, as the chance that a child gets two order slots swapped.
        /// </summary>
        public double CrossoverRate { get; set; } = 0.8;

        /// <summary>
        /// Per-instance chance in Mutate that an alternative index is redrawn.
        /// </summary>
        public double MutationRate { get; set; } = 0.05;

        /// <summary>
        /// Подбирает порядок инстанций и их альтернативные компоновки генетическим алгоритмом
        /// и возвращает раскладку лучшей найденной особи.
        /// </summary>
        /// <param name="templateName">Образец компоновки</param>
        /// <param name="compoPerRing">Компоновки для каждой инстанции</param>
        /// <param name="dto">Общие параметры раскладки</param>
        /// <returns></returns>
        public FirstFitNester.NestResult Optimize(string templateName, IReadOnlyList<(NestItem Part, int CopyIndex)> instances, IReadOnlyList<IReadOnlyList<RotatedShape>> compoPerRing, IReadOnlyList<NestPart> shapeCompList, IReadOnlyDictionary<NestPart, int?> componentArticleOrder, NestSettings dto, PlacementFinder searchTask, CancellationToken ct)
        {
            var instanceCount = instances.Count;
            // For each instance, one single-shape list per alternative, so a non-negative
            // Rotations value selects exactly one shape instead of the whole default list.
            var compoPerRingArray = new IReadOnlyList<RotatedShape>[instanceCount][];
            for (int i = 0; i < instanceCount; i++)
                compoPerRingArray[i] = compoPerRing[i].Select(r => (IReadOnlyList<RotatedShape>)new RotatedShape[] { r }).ToArray();
            // Identity order with every alternative at -1 reproduces the input order with default
            // shapes; it is the fallback when nothing else is evaluated.
            var bestGeneral = new Individual { Order = IdentityPermutation(instanceCount), Rotations = Filled(-1, instanceCount) };

            // Builds order lines slot by slot; Rotations is indexed by instance, not by slot, so
            // an instance keeps its shape choice wherever crossover moves it.
            Func<Individual, CancellationToken, FirstFitNester.NestResult> evaluate = (individual, token) =>
            {
                var lines = new FirstFitNester.OrderLine[instanceCount];
                for (int slot = 0; slot < instanceCount; slot++)
                {
                    int instance = individual.Order[slot];
                    IReadOnlyList<RotatedShape> shapes = individual.Rotations[instance] < 0
                        ? compoPerRing[instance]
                        : compoPerRingArray[instance][individual.Rotations[instance]];
                    lines[slot] = new FirstFitNester.OrderLine(instances[instance].Part, instances[instance].CopyIndex, shapes);
                }
                return FirstFitNester.Nest(templateName, lines, shapeCompList, componentArticleOrder, dto, searchTask, token);
            };

            // A fixed Seed makes every island generator reproducible, because the master Random
            // hands out the island seeds in a fixed order.
            var defaultSeed = dto.Seed ?? Environment.TickCount;
            var masterRng = new Random(defaultSeed);
            Func<int, Random> createRng = (i) => new Random(masterRng.Next()); //i – индекс острова
            var rngs = Enumerable.Range(0, IslandCount).Select(createRng).ToArray();
            
            var population = new List<Individual>[IslandCount];
            for (int i = 0; i < IslandCount; i++)
            {
                // Island 0 slot 0 gets the unshuffled default individual; every other slot is
                // random.
                population[i] = new List<Individual>(PopulationSize);
                for (int j = 0; j < PopulationSize; j++) {
                    //Это хромосома «из того как лежит» - сохраняет порядок слоёв, содержимое и не вращает.
                    if (i == 0 && j == 0) 
                        population[i].Add(bestGeneral);
                    else
                        population[i].Add(CreateRandom(instanceCount, compoPerRing, rngs[i])); 
                }
            }

            // Math.Max keeps a zero or negative budget from creating a source that is cancelled at
            // once or is invalid.
            using var cts = new CancellationTokenSource(Math.Max(1, dto.TimeBudgetMs)); //ограничение по времени работы
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token); //таймер или отмена пользователем
            Individual best = null;
            try
            {
                // Every initial individual is scored before the first FindBest, which skips any
                // that are not evaluated.
                EvaluateAll(population.SelectMany(list => list).ToList(), evaluate, linked.Token);
                best = FindBest(population);
                for (int generation = 0; generation < dto.MaxGenerations; generation++)
                {
                    //Ранняя остановка алгоритма для высвобождения процессорного времени
                    linked.Token.ThrowIfCancellationRequested();
                    var offspring = new List<Individual>();
                    for (int pop = 0; pop < IslandCount; pop++)
                    {
                        var rnd = rngs[pop];
                        var chr = population[pop];
                        // Ascending sort puts the best first, since a lower Fitness compares as
                        // better; Take(ElitesCount) relies on this.
                        chr.Sort((x, y) => x.Fitness.CompareTo(y.Fitness));
                        var newChr = new List<Individual>(PopulationSize - ElitesCount);
                        while (newChr.Count < PopulationSize - ElitesCount)
                        {
                            Individual instMomA = TournamentSelect(chr, rnd);
                            Individual instMomB = TournamentSelect(chr, rnd);
                            Individual child = Crossover(instMomA, instMomB, rnd);
                            Mutate(child, compoPerRing, rnd);
                            newChr.Add(child);
                        }
                        // Children are new individuals with IsEvaluated false, so only they are
                        // scored in the following EvaluateAll.
                        population[pop] = chr.Take(ElitesCount).Concat(newChr).ToList(); //Заменяем в популяции весь набор кроме элитных особей.
                        offspring.AddRange(newChr);
                    }
                    // All islands' children are scored in one parallel batch, not island by
                    // island.
                    EvaluateAll(offspring, evaluate, linked.Token);

                    if ((generation + 1) % MigrationInterval == 0)
                        Migrate(population); //каждые несколько поколений – миграция между островами

                    var candidate = FindBest(population);
                    // Only a strict improvement replaces best and fires the progress callback; the
                    // clone's arrays are copies, independent of the island lists.
                    if (candidate.Fitness.CompareTo(best.Fitness) < 0)
                    {
                        best = candidate.Clone();
                        // Progress reports the placement count as Parts and the first Fitness
                        // value, the unplaced count, as Sheets.
                        dto.ProgressCallback?.Invoke(new GalneVio.Core.Nesting.Model.NestProgress(generation + 1, best.Fitness.Parts, best.Fitness.Sheets, best.Fitness.Waste));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrows only when the caller cancelled; a time-budget expiry falls through and
                // returns the best so far.
                ct.ThrowIfCancellationRequested();
            }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Parallel.For wraps cancellations thrown by the evaluation body in an
                // AggregateException, so this handles the same two cases.
                ct.ThrowIfCancellationRequested();
            }
            // The winner is nested again with the caller token alone, so the budget timer cannot
            // cut short this final run; best is null only if cancellation came before the first
            // FindBest.
            return evaluate(best ?? bestGeneral, ct);
        }

        /// Тождественная перестановка: [0...n-1]
        private static int[] IdentityPermutation(int n)
        {
            // For n = 4 the result is [0, 1, 2, 3].
            var arr = new int[n];
            for (int i = 0; i < n; i++) arr[i] = i;
            return arr;
        }

        /// <summary>
        /// Создание массива, заполненного одним значением
        /// </summary>
        /// <param name="value"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private static int[] Filled(int value, int count)
        {
            // EvaluateAll uses this to build an all -1 Rotations array, which means every instance
            // uses its default shape list.
            var arr = new int[count];
            for (int i = 0; i < count; i++)
                arr[i] = value;
            return arr;
        }

        /// <summary>
        /// Создание особи для начальной популяции
        /// </summary>
        /// <param name="instanceCount">Число инстанций</param>
        /// <param name="compoPerRing">Источник для других компоновок</param>
        /// <param name="rnd">Внешний источник случайности</param>        
        private static Individual CreateRandom(int instanceCount, IReadOnlyList<IReadOnlyList<RotatedShape>> compoPerRing, Random rnd)
        {
            // Случайная перестановка индексов [0, 1, …, N-1]
            int[] instancePerm = IdentityPermutation(instanceCount);
            // Fisher–Yates shuffle: each i swaps with a random j in [0, i], giving each
            // permutation equal probability.
            for (int i = instanceCount - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (instancePerm[i], instancePerm[j]) = (instancePerm[j], instancePerm[i]);
            }

            // Случайные индексы альтернатив (-1 = дефолт)
            int[] altIndices = new int[instanceCount];
            // Half the instances keep the default (-1); the rest get a uniform index into their
            // own alternative list.
            for (int i = 0; i < instanceCount; i++)
                altIndices[i] = rnd.Next(2) == 0 ? -1 : rnd.Next(compoPerRing[i].Count);

            return new Individual() { Order = instancePerm, Rotations = altIndices };
        }

        /// <summary>
        /// Параллельно вычисляет приспособленность ещё не оценённых особей
        /// </summary>
        private static void EvaluateAll(List<Individual> individuals, Func<Individual, CancellationToken, FirstFitNester.NestResult> evaluate, CancellationToken token)
        {
            // Elites and migrants already carry a valid fitness and are skipped.
            var pending = individuals.Where(individual => !individual.IsEvaluated).ToList();
            Parallel.For(0, pending.Count, new ParallelOptions { CancellationToken = token }, index =>
            {
                var individual = pending[index];
                var result = evaluate(individual, token);
                // Fitness fields in comparison order: unplaced count, number of placement entries,
                // waste, then the last-sheet bounding area.
                individual.Fitness = new Fitness(result.TotalUnplacedCount(), result.Placements().Count, result.Waste(), LastSheetArea(result));
                // The flag is set only after the fitness, so an individual interrupted by
                // cancellation stays unevaluated and FindBest ignores it.
                individual.IsEvaluated = true;
            });
        }

        /// <summary>
        /// Площадь габарита деталей на последнем листе
        /// </summary>
        private static double LastSheetArea(FirstFitNester.NestResult result)
        {
            // With no placements, the bounding area is 0.
            if (result.Placements().Count == 0)
                return 0d;

            var lastSheet = result.Placements()[result.Placements().Count - 1];
            long minX = long.MaxValue;
            long minY = long.MaxValue;
            long maxX = long.MinValue;
            long maxY = long.MinValue;
            foreach (var (shape, dx, dy) in lastSheet.PlacedShapes)
            {
                Rect64 bounds = shape.Bounds();
                // Min and Max of top and bottom keep the box correct whichever of them holds the
                // larger value.
                long low = Math.Min(bounds.top, bounds.bottom) + dy;
                long high = Math.Max(bounds.top, bounds.bottom) + dy;
                minX = Math.Min(minX, bounds.left + dx);
                maxX = Math.Max(maxX, bounds.right + dx);
                minY = Math.Min(minY, low);
                maxY = Math.Max(maxY, high);
            }
            // Bounding area scaled down by 1e8; a 2000 by 3000 box gives 6e6 / 1e8 = 0.06.
            return (double)(maxX - minX) * (double)(maxY - minY) / 1e+08;
        }

        /// <summary>
        /// Турнирный отбор
        /// </summary>
        private Individual TournamentSelect(List<Individual> pool, Random rnd)
        {
            var winner = pool[rnd.Next(pool.Count)];
            for (int round = 1; round < TournamentSize; round++)
            {
                var contender = pool[rnd.Next(pool.Count)];
                // Lower fitness wins; on a tie the earlier pick is kept.
                if (contender.Fitness.CompareTo(winner.Fitness) < 0)
                    winner = contender;
            }
            return winner;
        }

        /// <summary>
        /// Упорядоченное скрещивание перестановок и случайный выбор альтернатив от родителей
        /// </summary>
        private static Individual Crossover(Individual mother, Individual father, Random rnd)
        {
            int length = mother.Order.Length;
            var order = new int[length];
            var taken = new bool[length];
            // Two random cut points, ordered so start <= end; the segment may be a single gene or
            // the whole array.
            int start = rnd.Next(length);
            int end = rnd.Next(length);
            if (start > end)
                (start, end) = (end, start);

            // The mother's segment is copied in place and its instances are marked taken.
            for (int i = start; i <= end; i++)
            {
                order[i] = mother.Order[i];
                taken[mother.Order[i]] = true;
            }

            // The remaining slots are filled from the father's order, starting after end and
            // wrapping. Example: mother [3,1,4,0,2], father [0,1,2,3,4], start 1, end 2 keeps 1,4
            // at slots 1-2, then adds 3, 0, 2 at slots 3, 4, 0, giving [2,1,4,3,0].
            int position = (end + 1) % length;
            for (int i = 0; i < length; i++)
            {
                int gene = father.Order[(end + 1 + i) % length];
                if (!taken[gene])
                {
                    order[position] = gene;
                    position = (position + 1) % length;
                }
            }

            // Each instance's alternative is taken independently from either parent with equal
            // chance.
            var rotations = new int[length];
            for (int i = 0; i < length; i++)
                rotations[i] = rnd.Next(2) == 0 ? mother.Rotations[i] : father.Rotations[i];

            return new Individual { Order = order, Rotations = rotations };
        }

        /// <summary>
        /// Мутация: перестановка двух инстанций и смена альтернатив
        /// </summary>
        private void Mutate(Individual individual, IReadOnlyList<IReadOnlyList<RotatedShape>> compoPerRing, Random rnd)
        {
            int length = individual.Order.Length;
            if (length > 1 && rnd.NextDouble() < CrossoverRate)
            {
                int first = rnd.Next(length);
                // The two positions may be equal, in which case the swap changes nothing.
                int second = rnd.Next(length);
                (individual.Order[first], individual.Order[second]) = (individual.Order[second], individual.Order[first]);
            }

            for (int i = 0; i < length; i++)
            {
                if (rnd.NextDouble() < MutationRate)
                    individual.Rotations[i] = rnd.Next(-1, compoPerRing[i].Count);
            }
        }

        /// <summary>
        /// Лучшая особь каждого острова заменяет худшую на следующем острове
        /// </summary>
        private static void Migrate(List<Individual>[] islands)
        {
            if (islands.Length < 2)
                return;

            // All migrants are cloned before any replacement, so an arriving migrant cannot be
            // chosen again on the same pass.
            var migrants = new Individual[islands.Length];
            for (int i = 0; i < islands.Length; i++)
                migrants[i] = islands[i].OrderBy(individual => individual.Fitness).First().Clone();

            for (int i = 0; i < islands.Length; i++)
            {
                // Ring topology: island i sends its best individual to island i + 1, and the last
                // island sends to island 0.
                var target = islands[(i + 1) % islands.Length];
                int worst = 0;
                // The highest fitness is the worst; on a tie the first one is kept.
                for (int j = 1; j < target.Count; j++)
                {
                    if (target[j].Fitness.CompareTo(target[worst].Fitness) > 0)
                        worst = j;
                }
                target[worst] = migrants[i];
            }
        }

        /// <summary>
        /// Лучшая из оценённых особей всех островов
        /// </summary>
        private static Individual FindBest(List<Individual>[] islands)
        {
            Individual best = null;
            foreach (var island in islands)
            {
                foreach (var individual in island)
                {
                    // Unevaluated individuals are skipped; the result is null if none are
                    // evaluated.
                    if (individual.IsEvaluated && (best == null || individual.Fitness.CompareTo(best.Fitness) < 0))
                        best = individual;
                }
            }
            return best;
        }

        /// <summary>
        /// A genome of two int arrays with a cached score; IsEvaluated tells EvaluateAll whether
        /// the score can be reused.
        /// </summary>
        private sealed class Individual
        {
            /// <summary>
            /// True, если приспособленность была вычислена и она актуальна
            /// </summary>
            public bool IsEvaluated;

            /// <summary>
            /// Кэшированная приспособленность
            /// </summary>
            public Fitness Fitness;

            /// <summary>
            /// Альтернативные индексы (-1 = дефолт, 0..k = из compoPerRing[i])
            /// </summary>
            public int[] Rotations;

            /// <summary>
            /// Перестановка индексов (какую инстанцию ставим в какой слот)
            /// </summary>
            public int[] Order;

            /// <summary>
            /// Клонирует особь вместе с вычисленной приспособленностью
            /// </summary>
            /// <returns></returns>
            public Individual Clone()
            {
                // Arrays are copied so later changes to either individual do not affect the other;
                // the fitness value is copied with them.
                return new Individual
                {
                    Order = (int[])this.Order.Clone(),
                    Rotations = (int[])Rotations.Clone(),
                    Fitness = Fitness,
                    IsEvaluated = IsEvaluated
                };
            }
        }

        /// <summary>
        /// Lexicographic score where lower is better; Sheets holds the first constructor argument,
        /// which EvaluateAll fills with the unplaced count.
        /// </summary>
        private readonly struct Fitness : IComparable<Fitness>
        {
            // Сначала сравниваем N, потом число деталей, потом площадь и площадь габарита

            public Fitness(int n, int remCnt, double area, double wrapArea)
            {
                Sheets = n;
                Parts = remCnt;
                Waste = area;
                Area = wrapArea;
            }

            public int Sheets { get; }

            public int Parts { get; }

            public double Waste { get; }

            public double Area { get; }

            public int CompareTo(Fitness other)
            {
                if (Sheets != other.Sheets)
                    return Sheets.CompareTo(other.Sheets);
                if (Parts != other.Parts)
                    return Parts.CompareTo(other.Parts);
                // Doubles are compared exactly, so the area breaks ties only when the two waste
                // values are equal.
                var comp = Waste.CompareTo(other.Waste);
                if (comp == 0)
                    return Area.CompareTo(other.Area);
                return comp;
            }
        }
    }
}
