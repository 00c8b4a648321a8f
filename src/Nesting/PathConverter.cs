/*
 * Converts between floating-point polylines and Clipper2's integer paths, and applies the
 * integer-space transforms the nesting code uses. Coordinates are multiplied by ScaleFactor and
 * rounded on the way in, and divided on the way back, so each integer unit is 1/10000 of a drawing
 * unit. The transforms build new paths, except that EnsurePositiveOrientation and RotatePath may
 * return the argument itself. FindMinimumBoxRotation picks an angle by which these paths can be
 * turned.
 */
using Clipper2Lib;
using App.Resources;
using Rhino.Geometry;
using System;

namespace Nesting
{
    internal static class PathConverter
    {
        /// <summary>
        /// This 10000 value allows working at <b>0.0001mm precision</b>,
        /// which is enough to represent a Polyline, but an integer conversion is useful for performance improvements in Clipper.
        /// The final Sheet Metal generated via a CNC machine has usually way lower precision than +/-0.1mm,
        /// so this value is <b>sufficient for real-world CNC applications</b>.
        /// </summary>
        public const double ScaleFactor = 10000d;

        public static long ToScaledLong(double value)
        {
            // Math.Round rounds midpoints to even; 12.34567 becomes 123456.7, then 123457.
            return (long)Math.Round(value * ScaleFactor);
        }

        public static double ScaleToDouble(long value)
        {
            return value / ScaleFactor;
        }

        public static Path64 ToPath(Polyline polyline)
        {
            if (polyline == null)
            {
                throw new ArgumentNullException(StringTable.CL());
            }

            int count = polyline.Count;
            // A closing vertex within 1e-9 of the first is dropped, because Clipper paths are
            // implicitly closed; comparing squared distance avoids a square root.
            if (count > 1 && polyline[0].DistanceToSquared(polyline[count - 1]) < 1E-18)
            {
                count--;
            }

            Path64 path = new Path64(count);
            for (int i = 0; i < count; i++)
            {
                // Z is ignored; only the XY projection is kept.
                path.Add(new Point64(ToScaledLong(polyline[i].X), ToScaledLong(polyline[i].Y)));
            }

            return path;
        }

        public static Polyline ToPolyline(Path64 path)
        {
            // Room for one extra point: the repeated first vertex that closes the polyline.
            Polyline result = new Polyline(path.Count + 1);
            foreach (Point64 point in path)
            {
                result.Add(ScaleToDouble(point.X), ScaleToDouble(point.Y), 0.0);
            }

            // An empty path gives an empty polyline rather than a lone closing point.
            if (path.Count > 0)
            {
                result.Add(ScaleToDouble(path[0].X), ScaleToDouble(path[0].Y), 0.0);
            }

            return result;
        }

        /// <summary>
        /// Returns a reversed copy of a negative-area path; a path with zero or positive area is
        /// returned as the same instance.
        /// </summary>
        public static Path64 EnsurePositiveOrientation(Path64 path)
        {
            if (Clipper.Area(path) < 0.0)
            {
                Path64 reversed = new Path64(path);
                reversed.Reverse();
                return reversed;
            }

            return path;
        }

        /// <summary>
        /// Rotates about the origin by angle radians, counter-clockwise for positive angles with Y
        /// up, rounding each coordinate to the nearest integer; an angle of zero returns the input
        /// instance.
        /// </summary>
        public static Path64 RotatePath(Path64 path, double angle)
        {
            if (angle == 0.0)
            {
                return path;
            }

            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Path64 rotated = new Path64(path.Count);
            foreach (Point64 point in path)
            {
                rotated.Add(new Point64((long)Math.Round((double)point.X * cos - (double)point.Y * sin), (long)Math.Round((double)point.X * sin + (double)point.Y * cos)));
            }

            return rotated;
        }

        /// <summary>
        /// Reflects across the Y axis, which flips the sign of the area, so a positively oriented
        /// input comes back with negative area.
        /// </summary>
        public static Path64 MirrorHorizontally(Path64 path)
        {
            Path64 mirrored = new Path64(path.Count);
            foreach (Point64 point in path)
            {
                mirrored.Add(new Point64(-point.X, point.Y));
            }

            return mirrored;
        }

        public static Path64 TranslatePath(Path64 path, long dx, long dy)
        {
            Path64 translated = new Path64(path.Count);
            foreach (Point64 point in path)
            {
                translated.Add(new Point64(point.X + dx, point.Y + dy));
            }

            return translated;
        }

        /// <summary>
        /// Point reflection through the origin, equal to a half-turn, so orientation is kept;
        /// NfpCalculator uses it to build the reflected orbiting outline.
        /// </summary>
        public static Path64 NegatePath(Path64 path)
        {
            Path64 negated = new Path64(path.Count);
            foreach (Point64 point in path)
            {
                negated.Add(new Point64(-point.X, -point.Y));
            }

            return negated;
        }

        /// <summary>
        /// Tries each polygon edge as the base of a bounding box: all points are rotated by minus
        /// the edge angle so that edge lies along X, and the box with the smallest area wins, the
        /// first one on ties. The chosen angle gets a quarter turn added when needed so the longer
        /// side runs along X. For example, an edge at π/2 giving a box 2 wide and 10 high yields
        /// −π/2 + π/2 = 0. The rotation matches RotatePath.
        /// </summary>
        public static double FindMinimumBoxRotation(Path64 outline)
        {
            Path64 path = outline;
            // With fewer than three points there is no area to minimise, so no rotation is
            // suggested.
            if (path == null || path.Count < 3)
            {
                return 0.0;
            }

            double bestArea = double.MaxValue;
            double bestAngle = 0.0;
            for (int i = 0; i < path.Count; i++)
            {
                Point64 current = path[i];
                Point64 next = path[(i + 1) % path.Count];
                long dx = next.X - current.X;
                long dy = next.Y - current.Y;
                // Coordinates are integers, so this only skips zero-length edges, which have no
                // direction.
                if (Math.Sqrt((double)dx * (double)dx + (double)dy * (double)dy) < 1E-09)
                {
                    continue;
                }

                double edgeAngle = Math.Atan2(dy, dx);
                double cos = Math.Cos(0.0 - edgeAngle);
                double sin = Math.Sin(0.0 - edgeAngle);
                double minX = double.MaxValue;
                double maxX = double.MinValue;
                double minY = double.MaxValue;
                double maxY = double.MinValue;
                foreach (Point64 point in path)
                {
                    double rotatedX = (double)point.X * cos - (double)point.Y * sin;
                    double rotatedY = (double)point.X * sin + (double)point.Y * cos;
                    if (rotatedX < minX)
                    {
                        minX = rotatedX;
                    }

                    if (rotatedX > maxX)
                    {
                        maxX = rotatedX;
                    }

                    if (rotatedY < minY)
                    {
                        minY = rotatedY;
                    }

                    if (rotatedY > maxY)
                    {
                        maxY = rotatedY;
                    }
                }

                double width = maxX - minX;
                double height = maxY - minY;
                double area = width * height;
                if (!(area >= bestArea))
                {
                    bestArea = area;
                    bestAngle = ((width >= height) ? (0.0 - edgeAngle) : (0.0 - edgeAngle + Math.PI / 2.0));
                }
            }

            // A box looks the same after a half turn, so the angle is folded into (−π/2, π/2].
            while (bestAngle <= -Math.PI / 2.0)
            {
                bestAngle += Math.PI;
            }

            while (bestAngle > Math.PI / 2.0)
            {
                bestAngle -= Math.PI;
            }

            return bestAngle;
        }
    }
}
