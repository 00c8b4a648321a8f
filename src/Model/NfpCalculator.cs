/*
 * Computes no-fit polygons between two integer-scaled outlines with Clipper2, and wraps a few
 * Clipper boolean and offset calls behind IClipperOperations. ComputeNoFitPolygon orients both
 * inputs to positive area and reflects the orbiting outline through the origin. It then takes one
 * of two routes. When both outlines are convex, MinkowskiSum merges their edges after
 * RemoveDuplicatePoints and StartAtLowestPoint normalise them. Otherwise it unions Clipper's
 * Minkowski sum and drops the holes that IsFeasibleHole rejects. The class holds no state, so
 * calls are independent.
 */
using Clipper2Lib;
using Nesting;

namespace Model
{
    internal class NfpCalculator : IClipperOperations
    {
        public Paths64 ComputeNoFitPolygon(Path64 stationary, Path64 orbiting)
        {
            Path64 stationaryPath = PathConverter.EnsurePositiveOrientation(stationary);

            Path64 orbitingPath = PathConverter.EnsurePositiveOrientation(orbiting);

            // Reflecting through the origin turns the sum into stationary ⊕ (−orbiting): an offset
            // lies inside the result where the orbiting outline, moved by that offset, overlaps
            // the stationary one.
            Path64 negatedOrbiting = PathConverter.EnsurePositiveOrientation(PathConverter.NegatePath(orbitingPath));

            // The edge-merge route needs both paths convex and positively oriented, and the calls
            // above ensure the orientation; it yields a single outline with no holes.
            if (IsConvex(stationaryPath) && IsConvex(negatedOrbiting))
            {
                return new Paths64
                {
                    MinkowskiSum(stationaryPath, negatedOrbiting)
                };
            }

            // The closed Minkowski sum can produce overlapping pieces; the NonZero union merges
            // them, and the loop below treats any result with negative area as a hole.
            Paths64 sums = Clipper.Union(
                Clipper.MinkowskiSum(negatedOrbiting, stationaryPath, true), 
                FillRule.NonZero);

            // Stays null until the first hole is discarded, so when every hole is kept, sums is
            // returned without copying.
            Paths64 filtered = null;

            for (int i = 0; i < sums.Count; i++)
            {
                // A hole is kept only when the orbiting outline fits inside it without overlapping
                // the stationary one.
                if (!(Clipper.Area(sums[i]) >= 0.0) && !IsFeasibleHole(sums[i], stationaryPath, orbitingPath))
                {
                    if (filtered == null)
                    {
                        filtered = new Paths64(sums);
                    }

                    // filtered holds the same path instances as sums, so Remove deletes this exact
                    // hole while the loop keeps indexing the unchanged sums.
                    filtered.Remove(sums[i]);
                }
            }

            return filtered ?? sums;
        }

        /// <summary>
        /// Offsets the outline by delta integer units with mitred corners; orienting it first makes
        /// a positive delta grow the shape and a negative one shrink it.
        /// </summary>
        public Paths64 InflatePath(Path64 path, long delta)
        {
            return Clipper.InflatePaths(new Paths64
            {
                PathConverter.EnsurePositiveOrientation(path)

            }, delta, JoinType.Miter, EndType.Polygon);
        }

        public Paths64 SubtractPaths(Paths64 subject, Paths64 clip)
        {
            // NonZero fill treats overlapping clip paths as one solid area.
            return Clipper.Difference(subject, clip, FillRule.NonZero);
        }

        public Paths64 UnionPaths(Paths64 paths)
        {
            return Clipper.Union(paths, FillRule.NonZero);
        }

        /// <summary>
        /// Tests one sample offset inside a hole. The hole is reversed to positive orientation and
        /// shrunk by 10 integer units so the sample lies strictly inside, and its first vertex
        /// becomes the probe. The oriented orbiting outline is moved there and intersected with the
        /// stationary one. Any piece with non-zero area means an overlap and rejects the hole,
        /// while pieces of zero area from edges that only touch still pass.
        /// </summary>
        private static bool IsFeasibleHole(Path64 hole, Path64 stationary, Path64 orbiting)
        {
            Path64 reversedHole = new Path64(hole);
            reversedHole.Reverse();

            Paths64 shrunk = Clipper.InflatePaths(new Paths64
            {
                reversedHole
            }, -10.0, JoinType.Miter, EndType.Polygon);

            // A hole narrower than the inset vanishes and is rejected.
            if (shrunk.Count == 0 || shrunk[0].Count == 0)
            {
                return false;
            }

            Point64 probe = shrunk[0][0];
            Path64 movedOrbiting = PathConverter.TranslatePath(orbiting, probe.X, probe.Y);

            Paths64 sub = new Paths64();
            sub.Add(stationary);
            Paths64 clip = new Paths64();
            clip.Add(movedOrbiting);

            Paths64 overlap = Clipper.Intersect(sub, clip, FillRule.NonZero);
            foreach (Path64 piece in overlap)
            {
                if (Clipper.Area(piece) != 0.0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expects positive orientation: the turn of every three consecutive points, wrapping
        /// around, must have a non-negative cross product. Collinear points therefore pass, while a
        /// clockwise convex path fails. For the square (0,0),(1,0),(1,1),(0,1), the first turn
        /// gives 1·1 − 0·0 = 1.
        /// </summary>
        internal static bool IsConvex(Path64 path)
        {
            int count = path.Count;
            // Fewer than three points cannot enclose an area.
            if (count < 3)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                Point64 first = path[i];
                Point64 second = path[(i + 1) % count];
                Point64 third = path[(i + 2) % count];
                if ((second.X - first.X) * (third.Y - second.Y) - (second.Y - first.Y) * (third.X - second.X) < 0L)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Merges the edges of two convex, positively oriented paths in angle order, both starting
        /// at their lowest vertex, and emits the sum of the current vertices at each step. Neither
        /// path may be empty, because indices are taken modulo the counts. Two unit squares
        /// starting at (0,0) have parallel edges at every step, so both indices advance together
        /// and the result is (0,0),(2,0),(2,2),(0,2).
        /// </summary>
        internal static Path64 MinkowskiSum(Path64 first, Path64 second)
        {
            first = StartAtLowestPoint(RemoveDuplicatePoints(first));
            second = StartAtLowestPoint(RemoveDuplicatePoints(second));
            int firstCount = first.Count;
            int secondCount = second.Count;
            Path64 sum = new Path64(firstCount + secondCount);
            int firstIndex = 0;
            int secondIndex = 0;
            while (firstIndex < firstCount || secondIndex < secondCount)
            {
                sum.Add(new Point64(first[firstIndex % firstCount].X + second[secondIndex % secondCount].X, first[firstIndex % firstCount].Y + second[secondIndex % secondCount].Y));
                // Once one path has used all its edges, the other walks on alone while the
                // exhausted index wraps to vertex 0.
                if (secondIndex >= secondCount)
                {
                    firstIndex++;
                    continue;
                }

                if (firstIndex >= firstCount)
                {
                    secondIndex++;
                    continue;
                }

                long firstDx = first[(firstIndex + 1) % firstCount].X - first[firstIndex].X;
                long firstDy = first[(firstIndex + 1) % firstCount].Y - first[firstIndex].Y;
                long secondDx = second[(secondIndex + 1) % secondCount].X - second[secondIndex].X;
                long secondDy = second[(secondIndex + 1) % secondCount].Y - second[secondIndex].Y;
                // A positive cross product means the first path's edge has the smaller direction
                // angle and is taken next; zero means parallel edges, which are merged into one by
                // advancing both indices.
                long cross = firstDx * secondDy - firstDy * secondDx;
                if (cross > 0L)
                {
                    firstIndex++;
                }
                else if (cross < 0L)
                {
                    secondIndex++;
                }
                else
                {
                    firstIndex++;
                    secondIndex++;
                }
            }

            return sum;
        }

        /// <summary>
        /// Drops consecutive repeats and a closing point equal to the first, so each remaining edge
        /// has non-zero length.
        /// </summary>
        private static Path64 RemoveDuplicatePoints(Path64 path)
        {
            Path64 result = new Path64(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                if (result.Count == 0 || path[i] != result[result.Count - 1])
                {
                    result.Add(path[i]);
                }
            }

            if (result.Count > 1 && result[0] == result[result.Count - 1])
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        /// <summary>
        /// Rotates the vertex order so the point with the smallest Y, then the smallest X, comes
        /// first; returns the same instance when it already does.
        /// </summary>
        private static Path64 StartAtLowestPoint(Path64 path)
        {
            int lowestIndex = 0;
            for (int i = 1; i < path.Count; i++)
            {
                if (path[i].Y < path[lowestIndex].Y || (path[i].Y == path[lowestIndex].Y && path[i].X < path[lowestIndex].X))
                {
                    lowestIndex = i;
                }
            }

            if (lowestIndex == 0)
            {
                return path;
            }

            Path64 result = new Path64(path.Count);
            for (int j = 0; j < path.Count; j++)
            {
                result.Add(path[(lowestIndex + j) % path.Count]);
            }

            return result;
        }
    }
}
