using Clipper2Lib;

namespace GalneVio.Core.Nesting.Kernel
{
    /// <summary>
    /// Clipper2-backed <see cref="INestKernel"/>.
    /// </summary>
    public class Clipper2Kernel : INestKernel
    {
        /// <summary>
        /// No-Fit Polygon of <paramref name="moving"/>'s reference point
        /// about <paramref name="fixedPart"/>, via a Minkowski sum of the fixed
        /// part and the negated moving part. Convex inputs
        /// (<see cref="ClipperConvert.EnsurePositive"/> reorients as needed)
        /// take the vertex-sum fast path; everything else falls back to the
        /// full <c>MinkowskiSum(moving, fixed, true)</c> union.
        /// </summary>
        /// <remarks>
        /// Holes (negative-area rings) of the union are dropped unless
        /// <see cref="HoleIsGenuinePocket"/> recognises them as real pockets
        /// where the moving part fits.
        /// </remarks>
        public Paths64 NoFitPolygon(Path64 fixedPart, Path64 moving)
        {
            // Both inputs are reoriented first because IsConvex rejects clockwise rings, so a
            // convex part given clockwise would otherwise miss the fast path.
            Path64 fixedPath = ClipperConvert.EnsurePositive(fixedPart);
            Path64 movingPath = ClipperConvert.EnsurePositive(moving);
            // Reoriented again after negation so the convexity test and the convolution both see a
            // positively oriented ring.
            Path64 minusMoving = ClipperConvert.EnsurePositive(ClipperConvert.Negate(movingPath));

            if (IsConvex(fixedPath) && IsConvex(minusMoving))
            {
                return new Paths64 { ConvexMinkowskiSum(fixedPath, minusMoving) };
            }

            // The union merges the overlapping pieces of the sum into outer rings (positive area)
            // and hole rings (negative area).
            Paths64 raw = Clipper.Union(
                Clipper.MinkowskiSum(minusMoving, fixedPath, true),
                FillRule.NonZero);
            // Copied lazily: raw is returned untouched unless at least one hole is dropped.
            Paths64 result = null;
            for (int i = 0; i < raw.Count; i++)
            {
                // Outer rings and zero-area rings are always kept; only holes are tested.
                if (Clipper.Area(raw[i]) >= 0) continue;
                if (!HoleIsGenuinePocket(raw[i], fixedPath, movingPath))
                {
                    if (result == null)
                        result = new Paths64(raw);
                    // The copy holds the same ring instances as raw, and List.Remove matches by
                    // reference here, so exactly this ring is removed.
                    result.Remove(raw[i]);
                }
            }
            return result ?? raw;
        }

        /// <summary>
        /// Decides whether a NEGATIVE-area (hole) region returned by the
        /// Minkowski union is a genuine pocket rather than an artefact: the
        /// moving part is placed at a point strictly inside the hole, and the
        /// hole is genuine when that placement overlaps the fixed part by no
        /// area at all.
        /// </summary>
        private static bool HoleIsGenuinePocket(
            Path64 hole, Path64 fixedPart, Path64 moving)
        {
            // Entry point: reverse the clockwise hole ring and shrink it by
            // 10 grid units so its first vertex lands strictly inside the
            // pocket, never on its boundary.
            Path64 holeRing = new Path64(hole);
            holeRing.Reverse();
            // Miter limit 2.0 and arc tolerance 0. A hole narrower than about 20 grid units, 10
            // from each side, collapses to nothing.
            Paths64 inflated = Clipper.InflatePaths(
                new Paths64 { holeRing },
                -10.0,
                JoinType.Miter,
                EndType.Polygon,
                2.0,
                0.0);
            // A hole that vanishes when shrunk is too thin to hold the reference point and is
            // treated as an artefact.
            if (inflated.Count == 0 || inflated[0].Count == 0) return false;

            // The reference point of the moving part is placed at the first vertex of the shrunk
            // ring.
            Point64 entry = inflated[0][0];
            Path64 translated = ClipperConvert.Translate(moving, entry.X, entry.Y);

            Paths64 overlapSubject = new Paths64();
            overlapSubject.Add(fixedPart);
            Paths64 overlapClip = new Paths64();
            overlapClip.Add(translated);
            Paths64 overlap = Clipper.Intersect(
                overlapSubject,
                overlapClip,
                FillRule.NonZero);

            // Any region with non-zero area means real material overlap, so
            // the hole is not a usable pocket.
            foreach (Path64 overlapRegion in overlap)
            {
                if (Clipper.Area(overlapRegion) != 0.0) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the closed path is convex. Collinear (zero cross product)
        /// runs are accepted; a NEGATIVE cross product anywhere means the
        /// interior is concave.
        /// </summary>
        internal static bool IsConvex(Path64 path)
        {
            int n = path.Count;
            // Fewer than three points is never convex, which sends degenerate input to the general
            // union path.
            if (n < 3) return false;

            for (int i = 0; i < n; i++)
            {
                Point64 a = path[i];
                Point64 b = path[(i + 1) % n];
                Point64 c = path[(i + 2) % n];
                // Turn of edge a→b into edge b→c. Positive means a left turn, and zero means
                // collinear or a repeated point.
                long cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // A clockwise ring fails here even when convex, because every turn is negative.
                if (cross < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Minkowski sum of two convex, counter-clockwise paths: both paths
        /// start at their bottom-left vertex, and the walk emits vertex sums
        /// while advancing along whichever edge turns less (standard
        /// O(|a| + |b|) convolution).
        /// </summary>
        internal static Path64 ConvexMinkowskiSum(Path64 a, Path64 b)
        {
            // Repeated points would give zero-length edges. Starting both rings at their lowest,
            // then leftmost, vertex lines up their edge-angle sequences.
            a = StartAtBottomLeft(StripDuplicates(a));
            b = StartAtBottomLeft(StripDuplicates(b));

            int na = a.Count;
            int nb = b.Count;
            // At most na + nb points are emitted, one per step, and each step advances i, j or
            // both.
            Path64 result = new Path64(na + nb);

            int i = 0;
            int j = 0;
            while (i < na || j < nb)
            {
                // The modulo wraps i or j once that side has finished its lap.
                result.Add(new Point64(a[i % na].X + b[j % nb].X, a[i % na].Y + b[j % nb].Y));

                if (j >= nb)
                {
                    i++;
                }
                else if (i >= na)
                {
                    j++;
                }
                else
                {
                    long edgeAx = a[(i + 1) % na].X - a[i].X;
                    long edgeAy = a[(i + 1) % na].Y - a[i].Y;
                    long edgeBx = b[(j + 1) % nb].X - b[j].X;
                    long edgeBy = b[(j + 1) % nb].Y - b[j].Y;
                    long cross = edgeAx * edgeBy - edgeAy * edgeBx;

                    // A positive cross means a's edge has the smaller polar angle, so it is taken
                    // first. Parallel edges advance both sides and merge into one edge. Example:
                    // unit square + 2×2 square, both from (0,0), gives (0,0),(3,0),(3,3),(0,3),
                    // four points, not eight.
                    if (cross > 0) i++;
                    else if (cross < 0) j++;
                    else { i++; j++; }
                }
            }
            return result;
        }

        /// <summary>
        /// Drops consecutive repeats and a closing point equal to the first. For example
        /// (0,0),(0,0),(1,0),(1,1),(0,0) becomes (0,0),(1,0),(1,1).
        /// </summary>
        private static Path64 StripDuplicates(Path64 path)
        {
            Path64 result = new Path64(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                if (result.Count == 0 || path[i] != result[result.Count - 1])
                    result.Add(path[i]);
            }
            if (result.Count > 1 && result[0] == result[result.Count - 1])
                result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// Lowest Y wins, and ties go to the smaller X. When the lowest point is already first, the
        /// same instance is returned without copying.
        /// </summary>
        private static Path64 StartAtBottomLeft(Path64 path)
        {
            int lowest = 0;
            for (int i = 1; i < path.Count; i++)
            {
                if (path[i].Y < path[lowest].Y
                    || (path[i].Y == path[lowest].Y && path[i].X < path[lowest].X))
                    lowest = i;
            }
            if (lowest == 0) return path;

            Path64 rotated = new Path64(path.Count);
            for (int i = 0; i < path.Count; i++)
                rotated.Add(path[(lowest + i) % path.Count]);
            return rotated;
        }

        public Paths64 Offset(Path64 path, long delta)
        {
            // Reoriented so a positive delta grows the outline and a negative one shrinks it. The
            // long delta is passed as a double, with Clipper's default miter limit.
            return Clipper.InflatePaths(
                new Paths64 { ClipperConvert.EnsurePositive(path) },
                delta,
                JoinType.Miter,
                EndType.Polygon);
        }

        public Paths64 Difference(Paths64 subject, Paths64 clip)
        {
            return Clipper.Difference(subject, clip, FillRule.NonZero);
        }

        public Paths64 Union(Paths64 paths)
        {
            return Clipper.Union(paths, FillRule.NonZero);
        }
    }
}
