// Stand-in for RhinoCommon (Rhino 3D SDK): joining, offsetting, filleting, interpolating and simplifying curves. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        const double DefaultJoinTolerance = 1e-7;

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0);

        /// <summary>
        /// Chains curves whose ends meet within joinTolerance (reversing them when needed), nearest end first.
        /// Ends are snapped together where a line piece meets. One curve stays as it is; all-line chains become
        /// PolylineCurves, others PolyCurves.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            double tol = joinTolerance > 0 ? joinTolerance : DefaultJoinTolerance;
            var items = inputCurves.Where(c => c != null && c.P.Length > 0).ToList();
            var used = new bool[items.Count];
            var result = new List<Curve>();
            for (int i = 0; i < items.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<Piece[]> { items[i].P };
                int count = 1;
                while (true)
                {
                    Point3d start = chain[0][0].G.Start, end = Last(chain).G.End;
                    if (count > 1 && start.DistanceTo(end) <= tol) break;
                    int best = -1; bool atEnd = true, flip = false; double bestD = tol;
                    for (int j = 0; j < items.Count; j++)
                    {
                        if (used[j]) continue;
                        Point3d a = items[j].PointAtStart, b = items[j].PointAtEnd;
                        Consider(end.DistanceTo(a), j, true, false);
                        Consider(end.DistanceTo(b), j, true, true);
                        Consider(start.DistanceTo(b), j, false, false);
                        Consider(start.DistanceTo(a), j, false, true);
                    }
                    if (best < 0) break;
                    used[best] = true;
                    count++;
                    Curve c = items[best].DuplicateCurve();
                    if (flip) c.Reverse();
                    if (atEnd) chain.Add(c.P); else chain.Insert(0, c.P);

                    void Consider(double d, int j, bool e, bool f)
                    {
                        if (d <= bestD && (best < 0 || d < bestD)) { bestD = d; best = j; atEnd = e; flip = f; }
                    }
                }
                result.Add(count == 1 ? items[i].DuplicateCurve() : Chain(chain, tol));
            }
            return result.ToArray();
        }

        static Piece Last(List<Piece[]> chain) { var l = chain[chain.Count - 1]; return l[l.Length - 1]; }

        /// <summary>Concatenates the parts (domains following on), snapping each junction and a closing gap within tol.</summary>
        static Curve Chain(List<Piece[]> parts, double tol)
        {
            var p = new List<Piece>();
            foreach (var part in parts)
            {
                double shift = p.Count == 0 ? 0 : p[p.Count - 1].T1 - part[0].T0;
                foreach (var x in part)
                    p.Add(new Piece(x.G, x.T0 + shift, x.T1 + shift, p.Count > 0 && (x.Joint || x.T0 == part[0].T0)));
            }
            for (int i = 1; i < p.Count; i++) Snap(p, i - 1, i);
            if (p.Count > 1 && p[0].G.Start.DistanceTo(p[p.Count - 1].G.End) <= tol) Snap(p, p.Count - 1, 0);
            Piece[] arr = p.ToArray();
            return arr.All(x => x.G is LineSeg) ? new PolylineCurve(arr) : (Curve)new PolyCurve { P = arr };
        }

        /// <summary>Makes piece b start exactly where piece a ends, moving a line (or cubic) end.</summary>
        static void Snap(List<Piece> p, int a, int b)
        {
            Point3d e = p[a].G.End, s = p[b].G.Start;
            if (e == s) return;
            Piece pa = p[a], pb = p[b];
            if (pb.G is LineSeg lb) pb.G = new LineSeg(e, lb.B);
            else if (pa.G is LineSeg la) pa.G = new LineSeg(la.A, s);
            else if (pb.G is BezSeg zb) pb.G = new BezSeg(e, zb.P1, zb.P2, zb.P3);
            else if (pa.G is BezSeg za) pa.G = new BezSeg(za.P0, za.P1, za.P2, s);
            p[a] = pa; p[b] = pb;
        }

        /// <summary>
        /// Offsets a planar curve of lines and arcs (arcs about the plane's normal): positive distances go to the
        /// right of the direction of travel seen from the plane's normal (outwards of a counter-clockwise loop).
        /// Corners (Sharp or None) are closed by extending or trimming the neighbours to their intersection; arcs
        /// that collapse are dropped.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var src = P;
            if (src.Length == 0) return null;
            Vector3d n = plane.Normal;
            n.Unitize();
            bool closed = IsClosed;
            var segs = new List<Seg>();
            var from = new List<Piece>();
            foreach (var x in src)
            {
                Seg o = OffsetPiece(x.G, n, distance);
                if (o == null) continue;
                segs.Add(o);
                from.Add(x);
            }
            if (segs.Count == 0) return null;
            for (int round = 0; round < 4 * src.Length + 4; round++)
            {
                bool removed = false;
                int last = closed ? segs.Count : segs.Count - 1;
                for (int i = 0; i < last && segs.Count > 1; i++)
                {
                    int j = (i + 1) % segs.Count;
                    if (segs[i].End.DistanceTo(segs[j].Start) <= 1e-9 * (1 + Math.Abs(distance))) continue;
                    Point3d corner = Meet(segs[i], segs[j], from[i].G.End);
                    segs[i] = MoveEnd(segs[i], corner, true);
                    segs[j] = MoveEnd(segs[j], corner, false);
                }
                for (int i = 0; i < segs.Count && segs.Count > 1; i++)
                    if (Flipped(segs[i], from[i].G)) { segs.RemoveAt(i); from.RemoveAt(i); removed = true; break; }
                if (!removed) break;
            }
            double t = src[0].T0;
            var result = new Piece[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                double w = from[i].T1 - from[i].T0;
                result[i] = new Piece(segs[i], t, t + w, i > 0 && from[i].Joint);
                t += w;
            }
            return new[] { Make(result) };
        }

        static Seg OffsetPiece(Seg g, Vector3d n, double d)
        {
            if (g is LineSeg l)
            {
                Vector3d side = Vector3d.CrossProduct(l.B - l.A, n);
                if (!side.Unitize()) return null;
                return new LineSeg(l.A + side * d, l.B + side * d);
            }
            if (g is ArcSeg a && a.IsCircle)
            {
                Vector3d axis = a.Axis;
                if (Vector3d.CrossProduct(axis, n).Length > 1e-9) throw new NotSupportedException("Curve.Offset of an arc that is not in the offset plane");
                double r = a.Radius, nr = r + (axis * n > 0 ? d : -d);
                if (nr <= 1e-9 * r) return null;
                return new ArcSeg(a.C, a.X * (nr / r), a.Y * (nr / r), a.A0, a.A1);
            }
            throw new NotSupportedException("Curve.Offset of a " + (g is ArcSeg ? "non-circular arc" : "free-form curve"));
        }

        /// <summary>Where the extended pieces a (ending) and b (starting) cross, nearest to the original corner; else the middle of the gap.</summary>
        static Point3d Meet(Seg a, Seg b, Point3d near)
        {
            var candidates = new List<Point3d>();
            if (a is LineSeg la && b is LineSeg lb)
            {
                if (Intersect.Intersection.LineLine(new Line(la.A, la.B), new Line(lb.A, lb.B), out double ta, out double tb))
                    candidates.Add(new Line(la.A, la.B).PointAt(ta));
            }
            else candidates.AddRange(Intersect.Intersection.FullCross(a, b));
            if (candidates.Count == 0) return a.End + 0.5 * (b.Start - a.End);
            return candidates.OrderBy(c => c.DistanceTo(near)).First();
        }

        /// <summary>The piece with its end (or start) moved to p along its own line or circle.</summary>
        static Seg MoveEnd(Seg g, Point3d p, bool end)
        {
            if (g is LineSeg l) return end ? new LineSeg(l.A, p) : new LineSeg(p, l.B);
            var a = (ArcSeg)g;
            Vector3d v = p - a.C;
            double ang = Math.Atan2(v * a.Y, v * a.X), old = end ? a.A1 : a.A0;
            ang += Math.Round((old - ang) / (2 * Math.PI)) * 2 * Math.PI;
            return end ? new ArcSeg(a.C, a.X, a.Y, a.A0, ang) : new ArcSeg(a.C, a.X, a.Y, ang, a.A1);
        }

        static bool Flipped(Seg now, Seg was)
        {
            if (now is LineSeg l && was is LineSeg w) return (l.B - l.A) * (w.B - w.A) <= 0;
            if (now is ArcSeg a && was is ArcSeg b) return a.Sweep * b.Sweep <= 0;
            return false;
        }

        /// <summary>
        /// A fillet arc of the given radius between two linear curves, in the corner that holds the base points
        /// (a base point at the crossing is replaced by the curve's far end); an invalid arc when none exists.
        /// </summary>
        public static Arc CreateFillet(Curve curve0, Curve curve1, double radius, double t0Base, double t1Base)
        {
            if (!(radius > 0)) return new Arc();
            if (!curve0.IsLinear(1e-9) || !curve1.IsLinear(1e-9)) throw new NotSupportedException("Curve.CreateFillet of curves that are not lines");
            var l0 = new Line(curve0.PointAtStart, curve0.PointAtEnd);
            var l1 = new Line(curve1.PointAtStart, curve1.PointAtEnd);
            if (!Intersect.Intersection.LineLine(l0, l1, out double a, out double b)) return new Arc();
            Point3d x = l0.PointAt(a);
            if (x.DistanceTo(l1.PointAt(b)) > 1e-6 * (1 + l0.Length + l1.Length)) return new Arc();
            Vector3d d0 = Side(curve0, t0Base, x), d1 = Side(curve1, t1Base, x);
            double angle = Vector3d.VectorAngle(d0, d1);
            if (!(angle > 1e-9 && angle < Math.PI - 1e-9)) return new Arc();
            double reach = radius / Math.Tan(angle / 2);
            Vector3d bis = d0 + d1;
            bis.Unitize();
            return new Arc(x + d0 * reach, x + bis * (radius / Math.Sin(angle / 2) - radius), x + d1 * reach);
        }

        static Vector3d Side(Curve c, double t, Point3d x)
        {
            Vector3d d = c.PointAt(t) - x;
            if (d.Length <= 1e-9 * (1 + c.GetLength()))
                d = (c.PointAtStart.DistanceTo(x) > c.PointAtEnd.DistanceTo(x) ? c.PointAtStart : c.PointAtEnd) - x;
            d.Unitize();
            return d;
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Chord);

        /// <summary>
        /// Degree 1: the polyline. Higher degrees: a C1 cubic through the points with chord-length parameters
        /// (Bessel tangents; straight where the points are collinear); ChordPeriodic closes it smoothly.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            var pts = new List<Point3d>();
            foreach (var p in points)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-12) pts.Add(p);
            bool periodic = knots == CurveKnotStyle.ChordPeriodic;
            if (periodic && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 2) return null;
            if (periodic) pts.Add(pts[0]);
            int n = pts.Count - 1;
            var h = Enumerable.Range(0, n).Select(i => pts[i].DistanceTo(pts[i + 1])).ToArray();
            var t = new double[n + 1];
            for (int i = 0; i < n; i++) t[i + 1] = t[i] + h[i];
            if (degree <= 1 || n == 1)
                return new NurbsCurve(Enumerable.Range(0, n).Select(i => new Piece(new LineSeg(pts[i], pts[i + 1]), t[i], t[i + 1], false)).ToArray()).MarkKinks();
            var m = new Vector3d[n + 1];
            for (int i = 1; i < n; i++) m[i] = Bessel(pts[i - 1], pts[i], pts[i + 1], h[i - 1], h[i]);
            if (periodic)
                m[0] = m[n] = Bessel(pts[n - 1], pts[0], pts[1], h[n - 1], h[0]);
            else
            {
                m[0] = 2 * ((pts[1] - pts[0]) / h[0]) - m[1];
                m[n] = 2 * ((pts[n] - pts[n - 1]) / h[n - 1]) - m[n - 1];
            }
            var p2 = new Piece[n];
            for (int i = 0; i < n; i++)
                p2[i] = new Piece(new BezSeg(pts[i], pts[i] + m[i] * (h[i] / 3), pts[i + 1] - m[i + 1] * (h[i] / 3), pts[i + 1]), t[i], t[i + 1], false);
            return new NurbsCurve(p2).MarkKinks();
        }

        // Derivative (per unit chord length) at b of the parabola through a, b, c.
        static Vector3d Bessel(Point3d a, Point3d b, Point3d c, double h0, double h1) =>
            (h1 / (h0 + h1)) * ((b - a) / h0) + (h0 / (h0 + h1)) * ((c - b) / h1);

        /// <summary>
        /// Merges neighbouring collinear lines and arcs of one circle (within the tolerances), also across the
        /// seam of a closed curve. Returns the simplified copy (lines become a PolylineCurve).
        /// </summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            var p = P.Select(x => x.G).ToList();
            if (p.Count == 0) return null;
            bool closed = IsClosed;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                Seg m = Merge(p[i], p[i + 1], distanceTolerance, angleToleranceRadians);
                if (m != null) { p[i] = m; p.RemoveAt(i + 1); i--; }
            }
            if (closed && p.Count > 2)
            {
                Seg m = Merge(p[p.Count - 1], p[0], distanceTolerance, angleToleranceRadians);
                if (m != null) { p[p.Count - 1] = m; p.RemoveAt(0); }
            }
            var pieces = p.Select((g, i) => new Piece(g, i, i + 1, i > 0)).ToArray();
            if (pieces.All(x => x.G is LineSeg)) return pieces.Length == 1 ? new LineCurve(pieces) : (Curve)new PolylineCurve(pieces);
            return pieces.Length == 1 ? new NurbsCurve(pieces) : (Curve)new PolyCurve { P = pieces };
        }

        static Seg Merge(Seg a, Seg b, double tol, double angleTol)
        {
            if (a is LineSeg la && b is LineSeg lb)
            {
                Vector3d u = la.B - la.A, v = lb.B - lb.A;
                if (Vector3d.VectorAngle(u, v) > angleTol) return null;
                var line = new Line(la.A, lb.B);
                return line.DistanceTo(la.B, true) <= tol ? new LineSeg(la.A, lb.B) : null;
            }
            if (a is ArcSeg aa && b is ArcSeg ab && aa.IsCircle && ab.IsCircle)
            {
                if (aa.C.DistanceTo(ab.C) > tol || Math.Abs(aa.Radius - ab.Radius) > tol || aa.Axis * ab.Axis < Math.Cos(angleTol)) return null;
                double sweep = Math.Abs(aa.Sweep) + Math.Abs(ab.Sweep);
                if (sweep > 2 * Math.PI + 1e-9) return null;
                return new ArcSeg(aa.C, aa.X, aa.Y, aa.A0, aa.A0 + Math.Sign(aa.Sweep) * sweep);
            }
            return null;
        }
    }
}
