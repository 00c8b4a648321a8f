// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// A curve is a chain of exact pieces (lines, arcs, cubic spans), each on its own part of the domain; evaluation,
    /// length, closest point and editing work on the pieces. Parameters map linearly onto each piece, so a line or
    /// polyline is parameterized like RhinoCommon's (0..length, 0..n) and an arc by its angle.
    /// </summary>
    public abstract partial class Curve : GeometryBase
    {
        Piece[] pieces = new Piece[0];

        /// <summary>The curve whose pieces this one shows: itself; BrepEdge and BrepTrim override it with their own curve.</summary>
        internal virtual Curve Proto => this;
        internal Piece[] P { get => Proto.pieces; set => Proto.pieces = value; }

        internal const double ClosedTolerance = 1e-9;

        /// <summary>A copy of this curve's kind (LineCurve, PolylineCurve, PolyCurve, NurbsCurve) holding the given pieces.</summary>
        internal Curve Make(Piece[] p)
        {
            Curve proto = Proto;
            bool lines = p.All(x => x.G is LineSeg);
            if ((proto is LineCurve && !(p.Length == 1 && lines)) || (proto is PolylineCurve && !lines))
                return new NurbsCurve(p);
            var c = (Curve)proto.MemberwiseClone();
            c.pieces = p;
            return c;
        }

        public Interval Domain
        {
            get { var p = P; return p.Length == 0 ? new Interval(0, 0) : new Interval(p[0].T0, p[p.Length - 1].T1); }
            set
            {
                Interval d = Domain;
                if (!(value.Max > value.Min)) return;
                double k = (value.Max - value.Min) / d.Length;
                P = P.Select(x => new Piece(x.G, value.Min + (x.T0 - d.Min) * k, value.Min + (x.T1 - d.Min) * k, x.Joint)).ToArray();
            }
        }

        /// <summary>The piece holding t (the one starting at t at a joint; the end pieces extend the curve) and t's local s.</summary>
        internal int Locate(double t, out double s)
        {
            var p = P;
            int i = 0;
            while (i < p.Length - 1 && t >= p[i].T1) i++;
            s = p[i].Local(t);
            if (t == p[i].T0) s = 0;
            else if (t == p[i].T1) s = 1;
            return i;
        }

        public Point3d PointAtStart { get { var p = P; return p.Length == 0 ? Point3d.Unset : p[0].G.Start; } }
        public Point3d PointAtEnd { get { var p = P; return p.Length == 0 ? Point3d.Unset : p[p.Length - 1].G.End; } }

        public Point3d PointAt(double t)
        {
            if (P.Length == 0) return Point3d.Unset;
            int i = Locate(t, out double s);
            return P[i].G.At(s);
        }

        public Vector3d TangentAt(double t)
        {
            if (P.Length == 0) return Vector3d.Unset;
            int i = Locate(t, out double s);
            Vector3d d = P[i].G.D1(s);
            if (!d.Unitize() && P[i].G is BezSeg) { d = P[i].G.D2(s) * (s < 0.5 ? 1 : -1); d.Unitize(); }
            return d;
        }

        public Vector3d TangentAtStart => TangentAt(Domain.Min);
        public Vector3d TangentAtEnd
        {
            get
            {
                var p = P;
                if (p.Length == 0) return Vector3d.Unset;
                Vector3d d = p[p.Length - 1].G.D1(1);
                d.Unitize();
                return d;
            }
        }

        /// <summary>First derivative with respect to the curve parameter.</summary>
        internal Vector3d DerivativeAt(double t)
        {
            int i = Locate(t, out double s);
            return P[i].G.D1(s) / (P[i].T1 - P[i].T0);
        }

        /// <summary>Curvature vector: points to the center of curvature, length 1/radius.</summary>
        public Vector3d CurvatureAt(double t)
        {
            int i = Locate(t, out double s);
            Vector3d d1 = P[i].G.D1(s), d2 = P[i].G.D2(s);
            double l2 = d1 * d1;
            if (l2 == 0) return Vector3d.Zero;
            return (d2 - ((d2 * d1) / l2) * d1) / l2;
        }

        public int SpanCount => P.Length;

        public virtual Curve DuplicateCurve() => Make(P);

        public bool Reverse()
        {
            var p = P;
            int n = p.Length;
            var r = new Piece[n];
            for (int k = 0; k < n; k++)
            {
                Piece o = p[n - 1 - k];
                r[k] = new Piece(o.G.Sub(1, 0), -o.T1, -o.T0, k > 0 && p[n - k].Joint);
            }
            P = r;
            return true;
        }

        public bool IsClosed
        {
            get
            {
                var p = P;
                if (p.Length == 0 || PointAtStart.DistanceTo(PointAtEnd) > ClosedTolerance) return false;
                return p.Length >= 3 || p.Any(x => !(x.G is LineSeg));
            }
        }

        public override bool IsValid
        {
            get
            {
                var p = P;
                return p.Length > 0 && p.All(x => x.T1 > x.T0 && x.G.Start.IsValid && x.G.End.IsValid) && GetLength() > 0;
            }
        }

        public override bool Transform(Transform xform)
        {
            P = P.Select(x => new Piece(x.G.Xform(xform), x.T0, x.T1, x.Joint)).ToArray();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (var x in P) x.G.AddToBox(ref box);
            return box;
        }

        public NurbsCurve ToNurbsCurve() => P.Length == 0 ? null : new NurbsCurve(P.Select(x => new Piece(x.G, x.T0, x.T1, false)).ToArray()).MarkKinks();

        public double GetLength() => P.Sum(x => x.G.Length);

        /// <summary>The parameter at arc length len from the start (clamped to the curve).</summary>
        internal double ParamAtLength(double len)
        {
            var p = P;
            for (int i = 0; i < p.Length; i++)
            {
                double l = p[i].G.Length;
                if (len <= l || i == p.Length - 1) return p[i].Param(Math.Max(0, Math.Min(1, p[i].G.AtLength(Math.Min(len, l)))));
                len -= l;
            }
            return Domain.Min;
        }

        public Point3d PointAtNormalizedLength(double length) => PointAt(ParamAtLength(Math.Max(0, Math.Min(1, length)) * GetLength()));

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.Min;
            double best = double.MaxValue;
            foreach (var x in P)
            {
                double s = x.G.Closest(testPoint), d = x.G.At(s).DistanceToSquared(testPoint);
                if (d < best) { best = d; t = x.Param(s); }
            }
            return P.Length > 0;
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>True when every point of the curve lies within tolerance of the segment between its ends.</summary>
        public bool IsLinear(double tolerance)
        {
            if (P.Length == 0 || IsClosed) return false;
            Point3d a = PointAtStart, b = PointAtEnd;
            if (a.DistanceTo(b) <= tolerance) return false;
            var line = new Line(a, b);
            foreach (var x in P)
            {
                IEnumerable<Point3d> pts = x.G is ArcSeg ? Enumerable.Range(0, 17).Select(k => x.G.At(k / 16.0)) : x.G.Defining();
                if (pts.Any(q => line.DistanceTo(q, true) > tolerance)) return false;
                if (x.G is ArcSeg arc && arc.IsCircle && arc.Radius * (1 - Math.Cos(Math.Min(Math.PI, Math.Abs(arc.Sweep)) / 2)) > 2 * tolerance) return false;
            }
            return true;
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            var p = P;
            if (p.Length == 0 || !p.All(x => x.G is LineSeg)) return false;
            polyline = new Polyline(new[] { p[0].G.Start }.Concat(p.Select(x => x.G.End)));
            return true;
        }

        /// <summary>Pieces: lines and arcs, given as LineCurve or NurbsCurve; a PolyCurve gives its segments, a NurbsCurve its parts between kinks.</summary>
        public Curve[] DuplicateSegments()
        {
            var p = P;
            var result = new List<Curve>();
            bool byKinks = Proto is NurbsCurve;
            int start = 0;
            for (int i = 1; i <= p.Length; i++)
            {
                bool cut = i == p.Length || (byKinks ? IsKink(p[i - 1].G, p[i].G) : (Proto is PolyCurve ? p[i].Joint : true));
                if (!cut) continue;
                Piece[] part = p.Skip(start).Take(i - start).Select((x, k) => new Piece(x.G, x.T0, x.T1, k > 0 && x.Joint)).ToArray();
                result.Add(byKinks || !(part.Length == 1 && part[0].G is LineSeg) ? (Curve)new NurbsCurve(part).MarkKinks() : new LineCurve(part));
                start = i;
            }
            return result.ToArray();
        }

        internal static bool IsKink(Seg a, Seg b)
        {
            Vector3d u = a.D1(1), v = b.D1(0);
            if (!u.Unitize() || !v.Unitize()) return true;
            return u * v < Math.Cos(1e-6) || a.End.DistanceTo(b.Start) > ClosedTolerance;
        }

        public bool IsShort(double tolerance) => GetLength() <= tolerance;

        public Curve Trim(double t0, double t1)
        {
            Interval d = Domain;
            if (t0 > t1) return IsClosed ? Wrap(t0, t1) : null;
            Piece[] c = Cut(Math.Max(t0, d.Min), Math.Min(t1, d.Max));
            return c == null ? null : Make(c);
        }

        /// <summary>A closed curve from t0 through its seam to t1.</summary>
        Curve Wrap(double t0, double t1)
        {
            Interval d = Domain;
            Piece[] a = Cut(t0, d.Max), b = Cut(d.Min, t1);
            if (a == null || b == null) return a != null ? Make(a) : b != null ? Make(b) : null;
            double shift = d.Max - d.Min;
            return Make(a.Concat(b.Select((x, k) => new Piece(x.G, x.T0 + shift, x.T1 + shift, k == 0 || x.Joint))).ToArray());
        }

        /// <summary>The pieces between t0 &lt; t1 (inside the domain), keeping their parameters; null when empty.</summary>
        internal Piece[] Cut(double t0, double t1)
        {
            var p = P;
            double span = Domain.Length;
            if (!(t1 - t0 > 1e-12 * span)) return null;
            var r = new List<Piece>();
            foreach (var x in p)
            {
                double a = Math.Max(x.T0, t0), b = Math.Min(x.T1, t1);
                if (b - a <= 1e-12 * span) continue;
                double s0 = a == x.T0 ? 0 : x.Local(a), s1 = b == x.T1 ? 1 : x.Local(b);
                r.Add(new Piece(s0 == 0 && s1 == 1 ? x.G : x.G.Sub(s0, s1), a, b, r.Count > 0 && x.Joint));
            }
            return r.Count == 0 ? null : r.ToArray();
        }

        /// <summary>Removes length from the given end(s); null if nothing would be left.</summary>
        public Curve Trim(CurveEnd side, double length)
        {
            double total = GetLength();
            double from = side != CurveEnd.End ? length : 0, to = side != CurveEnd.Start ? length : 0;
            if (from + to >= total) return null;
            return Trim(from > 0 ? ParamAtLength(from) : Domain.Min, to > 0 ? ParamAtLength(total - to) : Domain.Max);
        }

        /// <summary>Extends open curves along their end tangents (a line end grows, other ends get a line piece).</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (P.Length == 0 || IsClosed || length < 0) return null;
            var p = P.ToList();
            if (side != CurveEnd.End)
            {
                Piece f = p[0];
                Vector3d tan = f.G.D1(0);
                tan.Unitize();
                Point3d s = f.G.Start - tan * length;
                double dt = length * (f.T1 - f.T0) / Math.Max(f.G.Length, 1e-300);
                if (f.G is LineSeg l) p[0] = new Piece(new LineSeg(s, l.B), f.T0 - dt, f.T1, false);
                else { p[0] = new Piece(f.G, f.T0, f.T1, true); p.Insert(0, new Piece(new LineSeg(s, f.G.Start), f.T0 - dt, f.T0, false)); }
            }
            if (side != CurveEnd.Start)
            {
                Piece e = p[p.Count - 1];
                Vector3d tan = e.G.D1(1);
                tan.Unitize();
                Point3d end = e.G.End + tan * length;
                double dt = length * (e.T1 - e.T0) / Math.Max(e.G.Length, 1e-300);
                if (e.G is LineSeg l) p[p.Count - 1] = new Piece(new LineSeg(l.A, end), e.T0, e.T1 + dt, e.Joint);
                else p.Add(new Piece(new LineSeg(e.G.End, end), e.T1, e.T1 + dt, true));
            }
            return Make(p.ToArray());
        }

        /// <summary>
        /// Splits at the parameters inside the domain; a closed curve splits into as many parts as parameters, through
        /// its seam (a parameter at the domain's start or end is a split point there).
        /// </summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            Interval d = Domain;
            double eps = 1e-9 * d.Length;
            var ts = t.Where(x => x > d.Min + eps && x < d.Max - eps).OrderBy(x => x).ToList();
            var result = new List<Curve>();
            bool closed = IsClosed;
            if (closed && t.Any(x => Math.Abs(x - d.Min) <= eps || Math.Abs(x - d.Max) <= eps)) ts.Insert(0, d.Min);
            if (closed && ts.Count == 1) return new[] { ts[0] == d.Min ? DuplicateCurve() : Wrap(ts[0], ts[0]) };
            if (closed && ts.Count > 0)
            {
                for (int i = 0; i < ts.Count; i++)
                {
                    Curve c = Trim(ts[i], i + 1 < ts.Count ? ts[i + 1] : ts[0]);
                    if (c != null) result.Add(c);
                }
                return result.ToArray();
            }
            ts.Insert(0, d.Min);
            ts.Add(d.Max);
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                Curve c = Trim(ts[i], ts[i + 1]);
                if (c != null) result.Add(c);
            }
            return result.ToArray();
        }

        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            var p = P.ToList();
            if (p.Count == 0 || (p.Count < 3 && p.All(x => x.G is LineSeg))) return false;
            Point3d a = PointAtStart, b = PointAtEnd;
            if (tolerance > 0 && a.DistanceTo(b) > tolerance) return false;
            Piece e = p[p.Count - 1];
            if (e.G is LineSeg l) p[p.Count - 1] = new Piece(new LineSeg(l.A, a), e.T0, e.T1, e.Joint);
            else if (e.G is BezSeg z) p[p.Count - 1] = new Piece(new BezSeg(z.P0, z.P1, z.P2, a), e.T0, e.T1, e.Joint);
            else p.Add(new Piece(new LineSeg(b, a), e.T1, e.T1 + (e.T1 - e.T0) * 1e-6, true));
            P = p.ToArray();
            return true;
        }

        /// <summary>Parameters at every segmentLength of arc length from the start (the start itself when includeEnds); null if the curve is shorter.</summary>
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (!(segmentLength > 0) || segmentLength > total) return null;
            var r = new List<double>();
            if (includeEnds) r.Add(Domain.Min);
            int n = (int)Math.Floor(total / segmentLength + 1e-9);
            for (int k = 1; k <= n; k++)
            {
                double len = k * segmentLength;
                if (len >= total - 1e-9 * total && (!includeEnds || IsClosed)) break;
                r.Add(len >= total - 1e-9 * total ? Domain.Max : ParamAtLength(len));
            }
            return r.ToArray();
        }

        /// <summary>The closest pair of points between the two curves.</summary>
        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
            if (otherCurve == null || P.Length == 0 || otherCurve.P.Length == 0) return false;
            double best = double.MaxValue;
            foreach (var a in P)
                foreach (var b in otherCurve.P)
                {
                    ClosestOnPieces(a.G, b.G, out double sa, out double sb);
                    Point3d pa = a.G.At(sa), pb = b.G.At(sb);
                    double d = pa.DistanceTo(pb);
                    if (d < best) { best = d; pointOnThisCurve = pa; pointOnOtherCurve = pb; }
                }
            return true;
        }

        /// <summary>Closest parameters between two pieces: exact for two lines, else sampled and refined by alternating projection.</summary>
        internal static void ClosestOnPieces(Seg a, Seg b, out double sa, out double sb)
        {
            sa = sb = 0;
            double best = double.MaxValue;
            const int n = 24;
            for (int i = 0; i <= n; i++)
            {
                Point3d pa = a.At((double)i / n);
                double s = b.Closest(pa), d = b.At(s).DistanceToSquared(pa);
                if (d < best) { best = d; sa = (double)i / n; sb = s; }
            }
            for (int k = 0; k < 200; k++)
            {
                double na = a.Closest(b.At(sb)), nb = b.Closest(a.At(na));
                bool done = Math.Abs(na - sa) < 1e-15 && Math.Abs(nb - sb) < 1e-15;
                sa = na; sb = nb;
                if (done) break;
            }
        }
    }
}
