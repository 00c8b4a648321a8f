// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Plane-region maths behind the Brep stand-in:
// a face is mapped to an isometric 2D chart (plane coordinates, or arc length and height on a cylinder) where its
// loops are chains of exact line and arc pieces; containment, areas and moments are computed there.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>One boundary piece in a face chart: a line (R == 0) or a circular arc (centre C, radius R, angles A0..A1).</summary>
    internal partial struct Seg2
    {
        public double X0, Y0, X1, Y1;   // line ends
        public double Cx, Cy, R, A0, A1; // arc
        public bool IsArc => R > 0;

        public static Seg2 Line(double x0, double y0, double x1, double y1) => new Seg2 { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        public static Seg2 Arc(double cx, double cy, double r, double a0, double a1) => new Seg2 { Cx = cx, Cy = cy, R = r, A0 = a0, A1 = a1 };

        public void At(double t, out double x, out double y)
        {
            if (!IsArc) { x = X0 + (X1 - X0) * t; y = Y0 + (Y1 - Y0) * t; return; }
            double a = A0 + (A1 - A0) * t; x = Cx + R * Math.Cos(a); y = Cy + R * Math.Sin(a);
        }

        public void Der(double t, out double dx, out double dy)
        {
            if (!IsArc) { dx = X1 - X0; dy = Y1 - Y0; return; }
            double a = A0 + (A1 - A0) * t, s = (A1 - A0) * R; dx = -s * Math.Sin(a); dy = s * Math.Cos(a);
        }

        public Seg2 Reversed() => IsArc ? Arc(Cx, Cy, R, A1, A0) : Line(X1, Y1, X0, Y0);

        public double Length => IsArc ? Math.Abs(A1 - A0) * R : Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));

        /// <summary>Number of pieces for polygonising or integrating (arcs in steps of at most maxAngle).</summary>
        public int Pieces(double maxAngle) => IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(A1 - A0) / maxAngle)) : 1;

        /// <summary>Parameter of the closest point and its distance.</summary>
        public double Closest(double px, double py, out double t)
        {
            if (!IsArc)
            {
                double dx = X1 - X0, dy = Y1 - Y0, l2 = dx * dx + dy * dy;
                t = l2 > 0 ? Math.Max(0, Math.Min(1, ((px - X0) * dx + (py - Y0) * dy) / l2)) : 0;
            }
            else
            {
                double a = Math.Atan2(py - Cy, px - Cx), lo = Math.Min(A0, A1), hi = Math.Max(A0, A1);
                while (a < lo) a += 2 * Math.PI;
                while (a > hi) a -= 2 * Math.PI;
                if (a >= lo) t = (a - A0) / (A1 - A0);
                else
                {
                    At(0, out double sx, out double sy); At(1, out double ex, out double ey);
                    t = (px - sx) * (px - sx) + (py - sy) * (py - sy) <= (px - ex) * (px - ex) + (py - ey) * (py - ey) ? 0 : 1;
                }
            }
            At(t, out double x, out double y);
            return Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
        }

        /// <summary>Crossings of the ray from (px,py) along (dx,dy) with this piece.</summary>
        public int Crossings(double px, double py, double dx, double dy)
        {
            if (!IsArc)
            {
                double ex = X1 - X0, ey = Y1 - Y0, den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-300) return 0;
                double s = ((X0 - px) * ey - (Y0 - py) * ex) / den, u = ((X0 - px) * dy - (Y0 - py) * dx) / den;
                return s > 0 && u >= 0 && u < 1 ? 1 : 0;
            }
            double fx = px - Cx, fy = py - Cy, b = fx * dx + fy * dy, c = fx * fx + fy * fy - R * R, disc = b * b - c;
            if (disc <= 0) return 0;
            int n = 0;
            double lo = Math.Min(A0, A1), hi = Math.Max(A0, A1);
            foreach (double s in new[] { -b - Math.Sqrt(disc), -b + Math.Sqrt(disc) })
            {
                if (s <= 0) continue;
                double a = Math.Atan2(fy + s * dy, fx + s * dx);
                while (a < lo) a += 2 * Math.PI;
                if (a < hi) n++;
            }
            return n;
        }
    }

    /// <summary>A face region in its chart: loops of pieces (any orientation; holes by nesting).</summary>
    internal partial class Region2
    {
        public readonly List<List<Seg2>> Loops = new List<List<Seg2>>();

        // Ray direction at an odd angle so that it practically never meets a vertex or a tangent.
        const double RayDx = 0.8191520442889918, RayDy = 0.5735764363510461 * 1.0000001;

        public PointFaceRelation Classify(double px, double py, double tolerance)
        {
            int crossings = 0;
            foreach (var loop in Loops)
                foreach (var s in loop)
                {
                    if (s.Closest(px, py, out _) <= tolerance) return PointFaceRelation.Boundary;
                    crossings += s.Crossings(px, py, RayDx, RayDy);
                }
            return crossings % 2 == 1 ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }

        /// <summary>Closest boundary point.</summary>
        public double ClosestBoundary(double px, double py, out double x, out double y)
        {
            double best = double.MaxValue; x = px; y = py;
            foreach (var loop in Loops)
                foreach (var s in loop)
                {
                    double d = s.Closest(px, py, out double t);
                    if (d < best) { best = d; s.At(t, out x, out y); }
                }
            return best;
        }

        static readonly double[] GaussX = { -0.9739065285171717, -0.8650633666889845, -0.6794095682990244, -0.4333953941292472, -0.1488743389816312, 0.1488743389816312, 0.4333953941292472, 0.6794095682990244, 0.8650633666889845, 0.9739065285171717 };
        static readonly double[] GaussW = { 0.0666713443086881, 0.1494513491505806, 0.2190863625159820, 0.2692667193099963, 0.2955242247147529, 0.2955242247147529, 0.2692667193099963, 0.2190863625159820, 0.1494513491505806, 0.0666713443086881 };

        /// <summary>Line integral of q(x,y) dy around every loop (Green: the area integral of dq/dx), signed by loop direction.</summary>
        public static double LoopIntegral(List<Seg2> loop, Func<double, double, double> q)
        {
            double sum = 0;
            foreach (var s in loop)
            {
                int n = s.Pieces(Math.PI / 12);
                for (int k = 0; k < n; k++)
                    for (int g = 0; g < GaussX.Length; g++)
                    {
                        double t = (k + 0.5 + 0.5 * GaussX[g]) / n;
                        s.At(t, out double x, out double y); s.Der(t, out _, out double dy);
                        sum += q(x, y) * dy * GaussW[g] * 0.5 / n;
                    }
            }
            return sum;
        }

        /// <summary>Area integral of dq/dx over the region: loops are taken with the sign that makes outer loops count positive and holes negative.</summary>
        public double Integral(Func<double, double, double> q)
        {
            double sum = 0;
            foreach (var loop in Loops)
            {
                double a = LoopIntegral(loop, (x, y) => x), v = LoopIntegral(loop, q);
                sum += (Depth(loop) % 2 == 0) == (a > 0) ? v : -v;
            }
            return sum;
        }

        public double Area => Integral((x, y) => x);

        /// <summary>How many other loops enclose this loop.</summary>
        int Depth(List<Seg2> loop)
        {
            loop[0].At(0.5, out double px, out double py);
            int depth = 0;
            foreach (var other in Loops)
            {
                if (other == loop) continue;
                int c = 0;
                foreach (var s in other) c += s.Crossings(px, py, RayDx, RayDy);
                if (c % 2 == 1) depth++;
            }
            return depth;
        }

        /// <summary>The loops as polygons, arcs in steps of at most maxAngle (and lines split to maxLength when given).</summary>
        public List<List<double[]>> Polygons(double maxAngle, double maxLength = double.MaxValue)
        {
            var result = new List<List<double[]>>();
            foreach (var loop in Loops)
            {
                var pts = new List<double[]>();
                foreach (var s in loop)
                {
                    int n = Math.Max(s.Pieces(maxAngle), (int)Math.Ceiling(s.Length / maxLength));
                    for (int k = 0; k < n; k++) { s.At((double)k / n, out double x, out double y); pts.Add(new[] { x, y }); }
                }
                result.Add(pts);
            }
            return result;
        }
    }
}
