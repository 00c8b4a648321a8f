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
                while (a >= lo + 2 * Math.PI) a -= 2 * Math.PI;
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

        internal static readonly double[] GaussX = { -0.9739065285171717, -0.8650633666889845, -0.6794095682990244, -0.4333953941292472, -0.1488743389816312, 0.1488743389816312, 0.4333953941292472, 0.6794095682990244, 0.8650633666889845, 0.9739065285171717 };
        internal static readonly double[] GaussW = { 0.0666713443086881, 0.1494513491505806, 0.2190863625159820, 0.2692667193099963, 0.2955242247147529, 0.2955242247147529, 0.2692667193099963, 0.2190863625159820, 0.1494513491505806, 0.0666713443086881 };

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

namespace Rhino.Geometry
{
    internal partial struct Seg2
    {
        public Seg2 Sub(double t0, double t1)
        {
            if (IsArc) return Arc(Cx, Cy, R, A0 + (A1 - A0) * t0, A0 + (A1 - A0) * t1);
            At(t0, out double x0, out double y0); At(t1, out double x1, out double y1);
            return Line(x0, y0, x1, y1);
        }

        /// <summary>Unit direction of travel at t.</summary>
        public void Dir(double t, out double dx, out double dy)
        {
            Der(t, out dx, out dy);
            double l = Math.Sqrt(dx * dx + dy * dy);
            if (l > 0) { dx /= l; dy /= l; }
        }

        /// <summary>Parameters on this piece where it meets b within tol (both ends of an overlap), sorted.</summary>
        public List<double> Meets(Seg2 b, double tol)
        {
            var pts = new List<double[]>();
            Seg2 a = this;
            void Ends(Seg2 s) { s.At(0, out double x, out double y); pts.Add(new[] { x, y }); s.At(1, out x, out y); pts.Add(new[] { x, y }); }
            Ends(a); Ends(b);
            if (!a.IsArc && !b.IsArc)
            {
                double dx = a.X1 - a.X0, dy = a.Y1 - a.Y0, ex = b.X1 - b.X0, ey = b.Y1 - b.Y0, den = dx * ey - dy * ex;
                if (Math.Abs(den) > 1e-14 * (dx * dx + dy * dy + ex * ex + ey * ey))
                {
                    double s = ((b.X0 - a.X0) * ey - (b.Y0 - a.Y0) * ex) / den;
                    pts.Add(new[] { a.X0 + s * dx, a.Y0 + s * dy });
                }
            }
            else if (a.IsArc && b.IsArc) pts.AddRange(Circles(a, b));
            else { Seg2 l = a.IsArc ? b : a, c = a.IsArc ? a : b; pts.AddRange(LineCircle(l, c)); }
            var ts = new List<double>();
            foreach (var p in pts)
            {
                if (b.Closest(p[0], p[1], out _) > tol || a.Closest(p[0], p[1], out double t) > tol) continue;
                if (ts.All(u => Math.Abs(u - t) * a.Length > tol)) ts.Add(t);
            }
            ts.Sort();
            return ts;
        }

        static IEnumerable<double[]> LineCircle(Seg2 l, Seg2 c)
        {
            double dx = l.X1 - l.X0, dy = l.Y1 - l.Y0, len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0) yield break;
            dx /= len; dy /= len;
            double fx = l.X0 - c.Cx, fy = l.Y0 - c.Cy, b = fx * dx + fy * dy, q = fx * fx + fy * fy - c.R * c.R, disc = b * b - q;
            double h = disc > 0 ? Math.Sqrt(disc) : 0;
            yield return new[] { l.X0 + (-b - h) * dx, l.Y0 + (-b - h) * dy };
            if (h > 0) yield return new[] { l.X0 + (-b + h) * dx, l.Y0 + (-b + h) * dy };
        }

        static IEnumerable<double[]> Circles(Seg2 a, Seg2 b)
        {
            double dx = b.Cx - a.Cx, dy = b.Cy - a.Cy, d = Math.Sqrt(dx * dx + dy * dy);
            if (d == 0) yield break;
            double x = (d * d + a.R * a.R - b.R * b.R) / (2 * d), h2 = a.R * a.R - x * x, h = h2 > 0 ? Math.Sqrt(h2) : 0;
            double mx = a.Cx + x * dx / d, my = a.Cy + x * dy / d;
            yield return new[] { mx - h * dy / d, my + h * dx / d };
            if (h > 0) yield return new[] { mx + h * dy / d, my - h * dx / d };
        }
    }

    internal partial class Region2
    {
        /// <summary>The parts of s inside the region or on its boundary.</summary>
        public List<Seg2> Clip(Seg2 s, double tol)
        {
            var ts = new List<double> { 0, 1 };
            foreach (var loop in Loops) foreach (var b in loop) ts.AddRange(s.Meets(b, tol));
            ts = ts.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();
            var result = new List<Seg2>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if ((ts[i + 1] - ts[i]) * s.Length <= tol) continue;
                s.At((ts[i] + ts[i + 1]) / 2, out double x, out double y);
                if (Classify(x, y, tol) == PointFaceRelation.Exterior) continue;
                var piece = s.Sub(ts[i], ts[i + 1]);
                if (result.Count > 0 && !s.IsArc && Math.Abs(result[result.Count - 1].X1 - piece.X0) + Math.Abs(result[result.Count - 1].Y1 - piece.Y0) == 0)
                {
                    var last = result[result.Count - 1];
                    result[result.Count - 1] = Line(last.X0, last.Y0, piece.X1, piece.Y1);
                }
                else result.Add(piece);
            }
            return result;
        }

        static Seg2 Line(double x0, double y0, double x1, double y1) => Seg2.Line(x0, y0, x1, y1);

        /// <summary>A piece of a split region: its boundary cycles (outer first) of parts: tag -1 the old boundary, else the cutter's index; part numbers the graph's edges (both sides of a cut share it).</summary>
        public sealed class Piece { public List<List<(Seg2 s, int tag, int part)>> Cycles = new List<List<(Seg2, int, int)>>(); }

        /// <summary>
        /// Splits the region along the cutters (already clipped to it): the boundary and the cutters are cut where
        /// they meet, cutter ends left dangling are dropped, and the faces of the resulting planar graph that lie
        /// in the region are traced (holes go to the piece around them).
        /// </summary>
        public List<Piece> Split(List<Seg2> cutters, double tol)
        {
            var segs = Loops.SelectMany(l => l.Select(s => (s, tag: -1))).Concat(cutters.Select((s, i) => (s, tag: i))).ToList();
            // cut every piece where it meets the others
            var parts = new List<(Seg2 s, int tag)>();
            for (int i = 0; i < segs.Count; i++)
            {
                var ts = new List<double> { 0, 1 };
                for (int j = 0; j < segs.Count; j++) if (j != i) ts.AddRange(segs[i].s.Meets(segs[j].s, tol));
                ts = ts.Distinct().OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                    if ((ts[k + 1] - ts[k]) * segs[i].s.Length > tol) parts.Add((segs[i].s.Sub(ts[k], ts[k + 1]), segs[i].tag));
            }
            // vertices (ends snapped within tol) and half-edges
            var vx = new List<double[]>();
            int Vert(Seg2 s, double t)
            {
                s.At(t, out double x, out double y);
                for (int i = 0; i < vx.Count; i++) if (Math.Abs(vx[i][0] - x) <= tol && Math.Abs(vx[i][1] - y) <= tol) return i;
                vx.Add(new[] { x, y });
                return vx.Count - 1;
            }
            var from = new List<int>(); var to = new List<int>(); var geo = new List<(Seg2 s, int tag)>();
            foreach (var p in parts)
            {
                int a = Vert(p.s, 0), b = Vert(p.s, 1);
                if (a == b && !(p.s.IsArc && Math.Abs(p.s.A1 - p.s.A0) > Math.PI)) continue; // a whole circle is its own cycle
                from.Add(a); to.Add(b); geo.Add(p);               // half-edge 2k: forward
                from.Add(b); to.Add(a); geo.Add((p.s.Reversed(), p.tag)); // 2k+1: backward
            }
            var alive = Enumerable.Repeat(true, from.Count).ToArray();
            for (bool pruned = true; pruned;)
            {
                pruned = false;
                var degree = new int[vx.Count];
                for (int h = 0; h < from.Count; h += 2) if (alive[h]) { degree[from[h]]++; degree[to[h]]++; }
                for (int h = 0; h < from.Count; h += 2)
                    if (alive[h] && (degree[from[h]] < 2 || degree[to[h]] < 2) && geo[h].tag >= 0) { alive[h] = alive[h + 1] = false; pruned = true; }
            }
            double Angle(int h) { geo[h].s.Dir(0, out double dx, out double dy); return Math.Atan2(dy, dx); }
            var outgoing = Enumerable.Range(0, vx.Count).Select(v => Enumerable.Range(0, from.Count).Where(h => alive[h] && from[h] == v).OrderBy(Angle).ToList()).ToList();
            // trace with the face on the left: after arriving along h, leave by the edge just clockwise of h's twin
            var used = new bool[from.Count];
            var cycles = new List<List<int>>();
            for (int h0 = 0; h0 < from.Count; h0++)
            {
                if (!alive[h0] || used[h0]) continue;
                var cyc = new List<int>();
                int h = h0;
                while (!used[h])
                {
                    used[h] = true; cyc.Add(h);
                    var outs = outgoing[to[h]];
                    int k = outs.IndexOf(h ^ 1);
                    h = outs[(k - 1 + outs.Count) % outs.Count];
                }
                if (h == h0) cycles.Add(cyc);
            }
            var region = new Region2();
            var outer = new List<(List<int> c, Region2 r)>();
            var holes = new List<(List<int> c, Region2 r)>();
            foreach (var c in cycles)
            {
                var r = new Region2();
                r.Loops.Add(c.Select(h => geo[h].s).ToList());
                double area = LoopIntegral(r.Loops[0], (x, y) => x);
                if (area > 0)
                {
                    // a point just left of the middle of the cycle's longest edge
                    var s = c.Select(h => geo[h].s).OrderByDescending(q => q.Length).First();
                    s.At(0.5, out double x, out double y); s.Dir(0.5, out double dx, out double dy);
                    double eps = Math.Min(s.Length * 1e-3, Math.Max(10 * tol, 1e-7));
                    if (Classify(x - dy * eps, y + dx * eps, 0) == PointFaceRelation.Interior) outer.Add((c, r));
                }
                else holes.Add((c, r));
            }
            var pieces = outer.Select(o => { var p = new Piece(); p.Cycles.Add(o.c.Select(h => (geo[h].s, geo[h].tag, h >> 1)).ToList()); return p; }).ToList();
            foreach (var hole in holes)
            {
                var hs = geo[hole.c[0]].s;
                hs.At(0.5, out double x, out double y);
                int best = -1; double bestArea = double.MaxValue;
                for (int i = 0; i < outer.Count; i++)
                {
                    if (outer[i].r.Classify(x, y, tol) != PointFaceRelation.Interior) continue;
                    double a = outer[i].r.Area;
                    if (a < bestArea) { bestArea = a; best = i; }
                }
                if (best >= 0) pieces[best].Cycles.Add(hole.c.Select(h => (geo[h].s, geo[h].tag, h >> 1)).ToList());
            }
            return pieces;
        }
    }
}
