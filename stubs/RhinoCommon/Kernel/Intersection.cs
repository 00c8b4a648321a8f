// Stand-in for RhinoCommon (Rhino 3D SDK): intersections of lines and curves. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Closest points of the two infinite lines; false when they are parallel.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            Vector3d d1 = lineA.Direction, d2 = lineB.Direction, w = lineA.From - lineB.From;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * w, ee = d2 * w, den = aa * cc - bb * bb;
            a = b = 0;
            if (!(den > 1e-14 * aa * cc)) return false;
            a = (bb * ee - cc * dd) / den;
            b = (aa * ee - bb * dd) / den;
            return true;
        }

        /// <summary>
        /// Closest points of the lines (of the segments when finiteSegments); false for parallel lines, or when
        /// tolerance &gt; 0 and the points are farther apart than tolerance.
        /// </summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            if (!LineLine(lineA, lineB, out a, out b)) return false;
            if (finiteSegments) SegmentSegment(lineA, lineB, out a, out b);
            return !(tolerance > 0) || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }

        // Closest parameters (in [0,1]) of two segments.
        static void SegmentSegment(Line l1, Line l2, out double s, out double t)
        {
            Vector3d d1 = l1.Direction, d2 = l2.Direction, r = l1.From - l2.From;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, b = d1 * d2, den = a * e - b * b;
            s = den > 0 ? Clamp((b * f - c * e) / den) : 0;
            t = e > 0 ? (b * s + f) / e : 0;
            if (t < 0) { t = 0; s = a > 0 ? Clamp(-c / a) : 0; }
            else if (t > 1) { t = 1; s = a > 0 ? Clamp((b - c) / a) : 0; }
        }

        static double Clamp(double x) => Math.Max(0, Math.Min(1, x));

        /// <summary>
        /// Crossings and touches (within tolerance) of two curves, ordered along curveA: exact for lines and circular
        /// arcs, sampled and refined otherwise. Collinear lines report one overlap event at its start.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            // overlapTolerance is never read in this stub, so overlaps are judged by tolerance
            // alone; RhinoCommon uses overlapTolerance when it decides overlaps.
            double tol = tolerance > 0 ? tolerance : 1e-9;
            if (curveA == null || curveB == null) throw new ArgumentNullException(curveA == null ? nameof(curveA) : nameof(curveB));
            if (curveA.P.Length == 0 || curveB.P.Length == 0) return new CurveIntersections();
            var found = new List<IntersectionEvent>();
            var overlaps = new List<Interval>();
            foreach (var pa in curveA.P)
                foreach (var pb in curveB.P)
                    foreach (var (sa, sb, len) in PieceCross(pa.G, pb.G, tol))
                    {
                        if (len > 0) overlaps.Add(new Interval(pa.Param(sa), pa.Param(Math.Min(1, sa + len))));
                        Add(found, pa, sa, pb, sb, len == 0);
                    }
            // ends of one curve touching the other
            foreach (var pa in new[] { curveA.P.First(), curveA.P.Last() })
                foreach (double sa in new[] { 0.0, 1.0 })
                    foreach (var pb in curveB.P)
                    {
                        double sb = pb.G.Closest(pa.G.At(sa));
                        if (pb.G.At(sb).DistanceTo(pa.G.At(sa)) <= tol) Add(found, pa, sa, pb, sb, true);
                    }
            foreach (var pb in new[] { curveB.P.First(), curveB.P.Last() })
                foreach (double sb in new[] { 0.0, 1.0 })
                    foreach (var pa in curveA.P)
                    {
                        double sa = pa.G.Closest(pb.G.At(sb));
                        if (pa.G.At(sa).DistanceTo(pb.G.At(sb)) <= tol) Add(found, pa, sa, pb, sb, true);
                    }
            var result = new CurveIntersections();
            foreach (var e in found.OrderBy(e => e.ParameterA).ThenBy(e => e.IsPoint ? 1 : 0))
            {
                if (e.IsPoint && overlaps.Any(o => e.ParameterA >= o.Min - 1e-12 && e.ParameterA <= o.Max + 1e-12)) continue;
                if (result.Events.Any(x => x.PointA.DistanceTo(e.PointA) <= tol && x.IsPoint == e.IsPoint)) continue;
                result.Events.Add(e);
            }
            return result;

            void Add(List<IntersectionEvent> list, Piece pa, double sa, Piece pb, double sb, bool point) =>
                list.Add(new IntersectionEvent { ParameterA = pa.Param(sa), ParameterB = pb.Param(sb), PointA = pa.G.At(sa), PointB = pb.G.At(sb), IsPoint = point });
        }

        /// <summary>(sa, sb, overlap length in sa units or 0) where two pieces meet within tol.</summary>
        static IEnumerable<(double, double, double)> PieceCross(Seg a, Seg b, double tol)
        {
            if (a is LineSeg la && b is LineSeg lb)
            {
                var l1 = new Line(la.A, la.B);
                var l2 = new Line(lb.A, lb.B);
                if (!LineLine(l1, l2, out _, out _))
                {
                    if (l1.DistanceTo(lb.A, false) > tol) yield break;
                    double u0 = l1.ClosestParameter(lb.A), u1 = l1.ClosestParameter(lb.B);
                    double lo = Math.Max(0, Math.Min(u0, u1)), hi = Math.Min(1, Math.Max(u0, u1));
                    double slack = tol / Math.Max(l1.Length, 1e-300);
                    if (hi < lo - slack) yield break;
                    double sb0 = l2.ClosestParameter(l1.PointAt(lo));
                    yield return (lo, Clamp(sb0), (hi - lo) * l1.Length > tol ? hi - lo : 0);
                    yield break;
                }
                SegmentSegment(l1, l2, out double s, out double t);
                if (l1.PointAt(s).DistanceTo(l2.PointAt(t)) <= tol) yield return (s, t, 0);
                yield break;
            }
            if (IsExact(a) && IsExact(b) && !(a is ArcSeg x && b is ArcSeg y && !Coplanar(x, y, tol)))
            {
                foreach (Point3d p in FullCross(a, b, tol))
                {
                    double sa = a.Closest(p), sb = b.Closest(p);
                    if (a.At(sa).DistanceTo(p) <= tol && b.At(sb).DistanceTo(p) <= tol && a.At(sa).DistanceTo(b.At(sb)) <= tol) yield return (sa, sb, 0);
                }
                yield break;
            }
            const int n = 64;
            for (int i = 0; i <= n; i++)
            {
                double sa = (double)i / n, sb = b.Closest(a.At(sa));
                double gap = a.At(sa).DistanceTo(b.At(sb)), step = a.At(sa).DistanceTo(a.At(Math.Min(1, sa + 1.0 / n)));
                if (gap > 2 * step + tol) continue;
                for (int k = 0; k < 100; k++) { sa = a.Closest(b.At(sb)); sb = b.Closest(a.At(sa)); }
                if (a.At(sa).DistanceTo(b.At(sb)) <= tol) yield return (sa, sb, 0);
            }
        }

        static bool IsExact(Seg g) => g is LineSeg || (g is ArcSeg a && a.IsCircle);

        static bool Coplanar(ArcSeg x, ArcSeg y, double tol) =>
            Vector3d.CrossProduct(x.Axis, y.Axis).Length <= 1e-9 && Math.Abs((y.C - x.C) * x.Axis) <= tol;

        /// <summary>
        /// Points where the infinite line or full circle of one piece meets that of the other (a line and a circle,
        /// two coplanar circles); a touch within tol counts once.
        /// </summary>
        internal static List<Point3d> FullCross(Seg a, Seg b, double tol = 1e-9)
        {
            var r = new List<Point3d>();
            if (a is ArcSeg && b is LineSeg) { var t = a; a = b; b = t; }
            if (a is LineSeg l && b is ArcSeg c && c.IsCircle)
            {
                Vector3d n = c.Axis, d = l.B - l.A;
                double R = c.Radius, da = (l.A - c.C) * n, db = (l.B - c.C) * n;
                if (Math.Abs(da) > tol || Math.Abs(db) > tol)
                {
                    if (Math.Abs(d * n) < 1e-12 * d.Length) return r;
                    Point3d p = l.A + d * (-da / (d * n));
                    if (Math.Abs(p.DistanceTo(c.C) - R) <= tol) r.Add(p);
                    return r;
                }
                Point3d a0 = l.A - da * n, a1 = l.B - db * n; // the line in the circle's plane
                var line = new Line(a0, a1);
                double s = line.ClosestParameter(c.C);
                Point3d f = line.PointAt(s);
                double h = f.DistanceTo(c.C);
                if (h > R + tol) return r;
                if (Math.Abs(h - R) <= tol) { r.Add(f); return r; }
                Vector3d u = a1 - a0;
                u.Unitize();
                double k = Math.Sqrt(R * R - h * h);
                r.Add(f - u * k);
                r.Add(f + u * k);
                return r;
            }
            if (a is ArcSeg c1 && b is ArcSeg c2 && c1.IsCircle && c2.IsCircle)
            {
                double r1 = c1.Radius, r2 = c2.Radius;
                Vector3d v = c2.C - c1.C, n = c1.Axis;
                v -= (v * n) * n;
                double d = v.Length;
                if (d <= tol) return r;
                v.Unitize();
                if (d > r1 + r2 + tol || d < Math.Abs(r1 - r2) - tol) return r;
                if (Math.Abs(d - (r1 + r2)) <= tol || Math.Abs(d - Math.Abs(r1 - r2)) <= tol)
                {
                    r.Add(c1.C + v * (r1 >= r2 || d > Math.Abs(r1 - r2) + tol ? r1 : -r1));
                    return r;
                }
                double x = (d * d + r1 * r1 - r2 * r2) / (2 * d), y = Math.Sqrt(Math.Max(0, r1 * r1 - x * x));
                Vector3d w = Vector3d.CrossProduct(n, v);
                r.Add(c1.C + v * x + w * y);
                r.Add(c1.C + v * x - w * y);
            }
            return r;
        }
    }
}
