// Stand-in for RhinoCommon (Rhino 3D SDK): the exact geometry behind the stand-in's curves. Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>
    /// One smooth piece of a curve: s in [0,1] maps onto a line, an arc of a conic (a circle, or an ellipse after a
    /// non-uniform transform) or a cubic Bezier span. Values of s outside [0,1] extend the piece by its own formula.
    /// </summary>
    internal abstract class Seg
    {
        internal abstract Point3d At(double s);
        internal abstract Vector3d D1(double s);
        internal abstract Vector3d D2(double s);
        /// <summary>The part from s0 to s1 (reversed when s0 &gt; s1).</summary>
        internal abstract Seg Sub(double s0, double s1);
        internal abstract Seg Xform(Transform x);
        internal abstract void AddToBox(ref BoundingBox box);
        /// <summary>Points of the piece whose plane holds the whole piece.</summary>
        internal abstract Point3d[] Defining();
        internal Point3d Start => At(0);
        internal Point3d End => At(1);
        internal double Length => LengthTo(1);

        // Composite 8-point Gauss-Legendre on [0, s]; lines and circles override it with the closed form.
        static readonly double[] GX = { 0.0198550717512319, 0.1016667612931866, 0.2372337950418355, 0.4082826787521751, 0.5917173212478249, 0.7627662049581645, 0.8983332387068134, 0.9801449282487681 };
        static readonly double[] GW = { 0.0506142681451881, 0.1111905172266872, 0.1568533229389436, 0.1813418916891810, 0.1813418916891810, 0.1568533229389436, 0.1111905172266872, 0.0506142681451881 };
        internal virtual double LengthTo(double s)
        {
            double sum = 0, h = s / 32;
            for (int k = 0; k < 32; k++)
                for (int g = 0; g < 8; g++) sum += GW[g] * h * D1((k + GX[g]) * h).Length;
            return sum;
        }

        /// <summary>The s at arc length len from the start (Newton on LengthTo).</summary>
        internal virtual double AtLength(double len)
        {
            double total = Length, s = total > 0 ? len / total : 0;
            for (int i = 0; i < 30; i++)
            {
                double speed = D1(s).Length;
                if (speed <= 0) break;
                double ds = (LengthTo(s) - len) / speed;
                s -= ds;
                if (Math.Abs(ds) < 1e-15) break;
            }
            return s;
        }

        /// <summary>The s in [0,1] of the point of the piece closest to p (samples, then Newton).</summary>
        internal virtual double Closest(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i <= 64; i++)
            {
                double d = At(i / 64.0).DistanceToSquared(p);
                if (d < bestD) { bestD = d; best = i / 64.0; }
            }
            return Refine(p, best);
        }

        protected double Refine(Point3d p, double s)
        {
            for (int i = 0; i < 40; i++)
            {
                Vector3d d1 = D1(s), w = At(s) - p;
                double f = d1 * w, df = D2(s) * w + d1 * d1;
                if (df <= 0) break;
                double next = Math.Max(0, Math.Min(1, s - f / df));
                if (Math.Abs(next - s) < 1e-15) { s = next; break; }
                s = next;
            }
            return s;
        }

        protected static Point3d Lerp(Point3d a, Point3d b, double t) => t == 0 ? a : t == 1 ? b : a + t * (b - a);
    }

    internal sealed class LineSeg : Seg
    {
        internal readonly Point3d A, B;
        internal LineSeg(Point3d a, Point3d b) { A = a; B = b; }
        internal override Point3d At(double s) => Lerp(A, B, s);
        internal override Vector3d D1(double s) => B - A;
        internal override Vector3d D2(double s) => Vector3d.Zero;
        internal override Seg Sub(double s0, double s1) => new LineSeg(At(s0), At(s1));
        internal override Seg Xform(Transform x) => new LineSeg(x * A, x * B);
        internal override void AddToBox(ref BoundingBox box) { box.Union(A); box.Union(B); }
        internal override Point3d[] Defining() => new[] { A, B };
        internal override double LengthTo(double s) => s * A.DistanceTo(B);
        internal override double AtLength(double len) { double l = A.DistanceTo(B); return l > 0 ? len / l : 0; }
        internal override double Closest(Point3d p)
        {
            Vector3d d = B - A;
            double dd = d * d;
            return dd > 0 ? Math.Max(0, Math.Min(1, ((p - A) * d) / dd)) : 0;
        }
    }

    /// <summary>C + cos(a) X + sin(a) Y for a from A0 to A1 (A1 &lt; A0 runs backwards); a circle when X and Y are perpendicular and of equal length.</summary>
    internal sealed class ArcSeg : Seg
    {
        internal readonly Point3d C;
        internal readonly Vector3d X, Y;
        internal readonly double A0, A1;
        internal ArcSeg(Point3d c, Vector3d x, Vector3d y, double a0, double a1) { C = c; X = x; Y = y; A0 = a0; A1 = a1; }

        internal double Angle(double s) => A0 + s * (A1 - A0);
        internal double Sweep => A1 - A0;
        internal double Radius => X.Length;
        internal bool IsCircle => Math.Abs(X.Length - Y.Length) <= 1e-9 * X.Length && Math.Abs(X * Y) <= 1e-9 * X.Length * Y.Length;
        /// <summary>Unit axis: the arc turns counter-clockwise about it.</summary>
        internal Vector3d Axis { get { Vector3d n = Vector3d.CrossProduct(X, Y); n.Unitize(); if (Sweep < 0) n = -n; return n; } }

        internal override Point3d At(double s)
        {
            double a = Angle(s);
            return C + Math.Cos(a) * X + Math.Sin(a) * Y;
        }
        internal override Vector3d D1(double s) { double a = Angle(s); return Sweep * (-Math.Sin(a) * X + Math.Cos(a) * Y); }
        internal override Vector3d D2(double s) { double a = Angle(s); return -(Sweep * Sweep) * (Math.Cos(a) * X + Math.Sin(a) * Y); }
        internal override Seg Sub(double s0, double s1) => new ArcSeg(C, X, Y, Angle(s0), Angle(s1));
        internal override Seg Xform(Transform x)
        {
            Point3d c = x * C;
            return new ArcSeg(c, (x * (C + X)) - c, (x * (C + Y)) - c, A0, A1);
        }
        internal override Point3d[] Defining() => new[] { C, At(0), At(0.25), At(0.5), At(1) }; // the quarter point: a full circle spans its plane

        internal override void AddToBox(ref BoundingBox box)
        {
            box.Union(Start); box.Union(End);
            double lo = Math.Min(A0, A1), hi = Math.Max(A0, A1);
            double[] xs = { X.X, X.Y, X.Z }, ys = { Y.X, Y.Y, Y.Z };
            for (int k = 0; k < 3; k++)
            {
                // d/da (x cos a + y sin a) = 0 at atan2(y, x) + m pi
                double a = Math.Atan2(ys[k], xs[k]);
                a += Math.Ceiling((lo - a) / Math.PI) * Math.PI;
                for (; a <= hi; a += Math.PI) box.Union(C + Math.Cos(a) * X + Math.Sin(a) * Y);
            }
        }

        internal override double LengthTo(double s) => IsCircle ? Math.Abs(Sweep) * Radius * s : base.LengthTo(s);
        internal override double AtLength(double len) => IsCircle ? len / (Math.Abs(Sweep) * Radius) : base.AtLength(len);

        internal override double Closest(Point3d p)
        {
            if (!IsCircle) return base.Closest(p);
            Vector3d v = p - C;
            double x = v * X, y = v * Y;
            if (x == 0 && y == 0) return 0;
            double s = AngleParam(Math.Atan2(y, x));
            if (s >= 0) return s;
            return At(0).DistanceToSquared(p) <= At(1).DistanceToSquared(p) ? 0 : 1;
        }

        /// <summary>The s in [0,1] at which the arc passes the angle a (any turn), or -1 if it does not.</summary>
        internal double AngleParam(double a)
        {
            double sweep = Math.Abs(Sweep), d = (a - A0) * Math.Sign(Sweep);
            d -= Math.Floor(d / (2 * Math.PI)) * 2 * Math.PI;
            if (d <= sweep + 1e-12) return Math.Min(1, d / sweep);
            if (2 * Math.PI - d <= 1e-12) return 0;
            return -1;
        }
    }

    /// <summary>Cubic Bezier span P0..P3.</summary>
    internal sealed class BezSeg : Seg
    {
        internal readonly Point3d P0, P1, P2, P3;
        internal BezSeg(Point3d p0, Point3d p1, Point3d p2, Point3d p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }

        // The blossom of the cubic: b(s,s,s) is the point at s, b(s0,s0,s1)... the control points of a part.
        Point3d Blossom(double a, double b, double c)
        {
            Point3d q0 = Lerp(P0, P1, a), q1 = Lerp(P1, P2, a), q2 = Lerp(P2, P3, a);
            Point3d r0 = Lerp(q0, q1, b), r1 = Lerp(q1, q2, b);
            return Lerp(r0, r1, c);
        }
        internal override Point3d At(double s) => Blossom(s, s, s);
        internal override Vector3d D1(double s)
        {
            double u = 1 - s;
            return 3 * (u * u * (P1 - P0) + 2 * u * s * (P2 - P1) + s * s * (P3 - P2));
        }
        internal override Vector3d D2(double s) => 6 * ((1 - s) * ((P2 - P1) - (P1 - P0)) + s * ((P3 - P2) - (P2 - P1)));
        internal override Seg Sub(double s0, double s1) => new BezSeg(Blossom(s0, s0, s0), Blossom(s0, s0, s1), Blossom(s0, s1, s1), Blossom(s1, s1, s1));
        internal override Seg Xform(Transform x) => new BezSeg(x * P0, x * P1, x * P2, x * P3);
        internal override Point3d[] Defining() => new[] { P0, P1, P2, P3 };

        internal override void AddToBox(ref BoundingBox box)
        {
            box.Union(P0); box.Union(P3);
            for (int k = 0; k < 3; k++)
            {
                // derivative along axis k: a s^2 + b s + c
                double p0 = Co(P0, k), p1 = Co(P1, k), p2 = Co(P2, k), p3 = Co(P3, k);
                double a = -p0 + 3 * p1 - 3 * p2 + p3, b = 2 * (p0 - 2 * p1 + p2), c = p1 - p0;
                foreach (double s in Roots(a, b, c))
                    if (s > 0 && s < 1) box.Union(At(s));
            }
        }

        static double Co(Point3d p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;

        static IEnumerable<double> Roots(double a, double b, double c)
        {
            if (Math.Abs(a) < 1e-14 * (Math.Abs(b) + Math.Abs(c) + 1e-300))
            {
                if (b != 0) yield return -c / b;
                yield break;
            }
            double disc = b * b - 4 * a * c;
            if (disc < 0) yield break;
            double q = Math.Sqrt(disc);
            yield return (-b + q) / (2 * a);
            yield return (-b - q) / (2 * a);
        }
    }

    /// <summary>A piece placed on the curve's parameter range [T0, T1]; Joint marks a segment break before it.</summary>
    internal struct Piece
    {
        internal Seg G;
        internal double T0, T1;
        internal bool Joint;
        internal Piece(Seg g, double t0, double t1, bool joint) { G = g; T0 = t0; T1 = t1; Joint = joint; }
        internal double Param(double s) => T0 + s * (T1 - T0);
        internal double Local(double t) => (t - T0) / (T1 - T0);
    }
}
