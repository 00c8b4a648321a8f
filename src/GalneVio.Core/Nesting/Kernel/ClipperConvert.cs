using System;

using Clipper2Lib;
using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Kernel
{
    public static class ClipperConvert
    {
        // Document units * 10000 → integer Clipper units.
        public const double Scale = 10000.0;

        public static long ToInt(double value)
        {
            // Math.Round uses round-half-to-even by default, so a product of exactly 2.5 gives 2.
            return (long)Math.Round(value * Scale);
        }

        public static double ToDouble(long value)
        {
            return value / Scale;
        }

        public static Path64 ToPath(Polyline polyline)
        {
            if (polyline == null) throw new ArgumentNullException("polyline");

            int count = polyline.Count;
            // Clipper paths are closed implicitly, so a last point that matches the first is
            // dropped; the squared-distance test at 1e-18 only treats near-identical points as a
            // match.
            if (count > 1 && polyline[0].DistanceToSquared(polyline[count - 1]) < 1e-18)
                count--;

            var path = new Path64(count);
            for (int i = 0; i < count; i++)
            {
                path.Add(new Point64(ToInt(polyline[i].X), ToInt(polyline[i].Y)));
            }
            return path;
        }

        public static Polyline ToPolyline(Path64 path)
        {
            // One extra slot for the closing point; an empty path gives an empty polyline.
            var pl = new Polyline(path.Count + 1);
            foreach (Point64 pt in path)
            {
                pl.Add(ToDouble(pt.X), ToDouble(pt.Y), 0);
            }
            if (path.Count > 0)
            {
                pl.Add(ToDouble(path[0].X), ToDouble(path[0].Y), 0);
            }
            return pl;
        }

        /// <summary>
        /// Returns a copy of <paramref name="path"/> with counter-clockwise orientation (positive signed area).
        /// </summary>
        public static Path64 EnsurePositive(Path64 path)
        {
            // A path already positive, or of zero area, comes back as the same instance; only a
            // reversed path is a new copy.
            if (Clipper.Area(path) < 0)
            {
                var reversed = new Path64(path);
                reversed.Reverse();
                return reversed;
            }
            return path;
        }

        public static Path64 Rotate(Path64 path, double angleRad)
        {
            // The zero angle returns the input instance itself, not a copy. Other angles rotate
            // about the origin and round each coordinate, so repeated rotations can drift by a
            // unit.
            if (angleRad == 0.0) return path;  // skip when identity

            double c = Math.Cos(angleRad);
            double s = Math.Sin(angleRad);
            var rotated = new Path64(path.Count);
            foreach (Point64 pt in path)
            {
                rotated.Add(new Point64(
                    (long)Math.Round(pt.X * c - pt.Y * s),
                    (long)Math.Round(pt.X * s + pt.Y * c)));
            }
            return rotated;
        }

        public static Path64 MirrorX(Path64 path)
        {
            var mirrored = new Path64(path.Count);
            foreach (Point64 pt in path)
            {
                mirrored.Add(new Point64(-pt.X, pt.Y));
            }
            // Mirroring reverses orientation.
            return mirrored;
        }

        public static Path64 Translate(Path64 path, long dx, long dy)
        {
            var translated = new Path64(path.Count);
            foreach (Point64 pt in path)
            {
                translated.Add(new Point64(pt.X + dx, pt.Y + dy));
            }
            return translated;
        }

        /// <summary>
        /// A point reflection through the origin, equal to a 180° turn but exact because no
        /// rounding is involved.
        /// </summary>
        public static Path64 Negate(Path64 path)
        {
            var negated = new Path64(path.Count);
            foreach (Point64 pt in path)
            {
                negated.Add(new Point64(-pt.X, -pt.Y));
            }
            return negated;
        }

        /// <summary>
        /// Angle of the minimum-area bounding rectangle's primary (longer) direction.
        /// </summary>
        public static double MinAreaRectAngle(Path64 path)
        {
            // Fewer than three points cannot form an area, so the angle is 0.
            if (path == null || path.Count < 3)
                return 0.0;

            double minArea = double.MaxValue;
            double bestAngleRad = 0.0;

            // For each edge, every point is rotated so that edge lies along X and the axis-aligned
            // box is measured; this costs n² point rotations for n points.
            for (int i = 0; i < path.Count; i++)
            {
                Point64 pi = path[i];
                Point64 pj = path[(i + 1) % path.Count];
                long ex = pj.X - pi.X;
                long ey = pj.Y - pi.Y;
                double len = Math.Sqrt((double)ex * ex + (double)ey * ey);
                // Zero-length edges from repeated points give no direction and are skipped.
                if (len < 1e-9) continue;

                // Rotate points so candidate edge is axis-aligned
                double ang = Math.Atan2(ey, ex);
                double cos = Math.Cos(-ang);
                double sin = Math.Sin(-ang);

                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (Point64 p in path)
                {
                    double rx = p.X * cos - p.Y * sin;
                    double ry = p.X * sin + p.Y * cos;
                    if (rx < minX) minX = rx;
                    if (rx > maxX) maxX = rx;
                    if (ry < minY) minY = ry;
                    if (ry > maxY) maxY = ry;
                }
                double w = maxX - minX, h = maxY - minY;
                double area = w * h;
                // The strict comparison keeps the first edge found when two boxes have equal area.
                // If w < h, π/2 is added: an edge along Y (ang = π/2) with a box of w = 2, h = 10
                // reports 0.
                if (area < minArea)
                {
                    minArea = area;
                    // Report angle of the LONGER edge
                    bestAngleRad = (w >= h) ? -ang : -ang + Math.PI / 2.0;
                }
            }

            // Normalize to (-π/2, π/2] so angularly-equivalent rotations collapse together
            while (bestAngleRad > Math.PI / 2.0) bestAngleRad -= Math.PI;
            while (bestAngleRad <= -Math.PI / 2.0) bestAngleRad += Math.PI;
            // Result lies in (−π/2, π/2]; e.g. 3π/4 becomes −π/4.
            return bestAngleRad;
        }
    }
}
