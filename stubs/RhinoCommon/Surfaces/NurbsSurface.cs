// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Not a true NURBS surface: the ruled surface (1 - v) A(u) + v B(u') between two curves, which is what the
    /// callers make (CreateRuledSurface); u runs over A's domain (u' the same fraction of B's), v over 0..1.
    /// </summary>
    public partial class NurbsSurface : Surface
    {
        internal Curve A, B;

        internal NurbsSurface(Curve a, Curve b) { A = a; B = b; }

        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB) =>
            curveA == null || curveB == null || curveA.P.Length == 0 || curveB.P.Length == 0 ? null : new NurbsSurface(curveA.DuplicateCurve(), curveB.DuplicateCurve());

        double OnB(double u) => B.Domain.ParameterAt(A.Domain.NormalizedParameterAt(u));

        public override Interval Domain(int direction) => direction == 0 ? A.Domain : new Interval(0, 1);
        public override Point3d PointAt(double u, double v) { Point3d a = A.PointAt(u); return a + v * (B.PointAt(OnB(u)) - a); }
        internal override void Derivatives(double u, double v, out Vector3d du, out Vector3d dv)
        {
            du = (1 - v) * A.DerivativeAt(u) + v * (B.Domain.Length / A.Domain.Length) * B.DerivativeAt(OnB(u));
            dv = B.PointAt(OnB(u)) - A.PointAt(u);
        }
        internal override List<Point3d> DefiningPoints() => A.P.Concat(B.P).SelectMany(x => x.G.Defining()).ToList();
        public override bool IsValid => A.IsValid && B.IsValid;
        public override bool IsClosed(int direction) => direction == 0 && A.IsClosed && B.IsClosed;

        /// <summary>Samples u only (along a ruling the nearest point is a projection), then Newton steps.</summary>
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = A.Domain.Min; v = 0;
            double best = double.MaxValue;
            foreach (var x in A.P)
                for (int i = 0; i <= 8; i++)
                {
                    double a = x.Param(i / 8.0);
                    Point3d p = A.PointAt(a);
                    Vector3d r = B.PointAt(OnB(a)) - p;
                    double b = r.IsZero ? 0 : Math.Max(0, Math.Min(1, (testPoint - p) * r / (r * r))), d = (p + b * r).DistanceToSquared(testPoint);
                    if (d < best) { best = d; u = a; v = b; }
                }
            Newton(testPoint, ref u, ref v);
            return true;
        }

        /// <summary>A cylinder when A and B are one circular arc each and B is A moved along the arc's axis.</summary>
        public override bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance)
        {
            cylinder = new Cylinder();
            if (!(Translation(out Vector3d d) && A.P.Length == 1 && A.P[0].G is ArcSeg)) return false;
            Surface s = CreateExtrusion(A, d);
            return s is CylinderSurface && s.TryGetFiniteCylinder(out cylinder, tolerance);
        }

        // True when B is A moved by d (compared at the pieces' defining points).
        internal bool Translation(out Vector3d d)
        {
            d = B.PointAtStart - A.PointAtStart;
            if (A.P.Length != B.P.Length) return false;
            var pa = A.P.SelectMany(x => x.G.Defining()).ToList();
            var pb = B.P.SelectMany(x => x.G.Defining()).ToList();
            double size = A.GetLength() + d.Length;
            for (int i = 0; i < pa.Count; i++)
                if ((pa[i] + d).DistanceTo(pb[i]) > 1e-9 * (1 + size)) return false;
            return true;
        }

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1)
            {
                Curve line = new LineCurve(A.PointAt(constantParameter), B.PointAt(OnB(constantParameter)));
                line.Domain = new Interval(0, 1);
                return line;
            }
            double v = constantParameter;
            if (v == 0) return A.DuplicateCurve();
            if (v == 1) { Curve b = B.DuplicateCurve(); b.Domain = A.Domain; return b; }
            // Pieces of one kind over the same share of the domain (arcs over the same angles) blend exactly.
            Interval da = A.Domain, db = B.Domain;
            var p = new Piece[A.P.Length];
            for (int i = 0; i < p.Length && A.P.Length == B.P.Length; i++)
            {
                Piece a = A.P[i], b = B.P[i];
                if (Math.Abs(da.NormalizedParameterAt(a.T1) - db.NormalizedParameterAt(b.T1)) > 1e-9) break;
                Seg g = a.G is LineSeg la && b.G is LineSeg lb ? new LineSeg(Blend(la.A, lb.A, v), Blend(la.B, lb.B, v))
                    : a.G is ArcSeg aa && b.G is ArcSeg ab && Math.Abs(aa.A0 - ab.A0) <= 1e-12 && Math.Abs(aa.A1 - ab.A1) <= 1e-12
                        ? new ArcSeg(Blend(aa.C, ab.C, v), (1 - v) * aa.X + v * ab.X, (1 - v) * aa.Y + v * ab.Y, aa.A0, aa.A1)
                    : a.G is BezSeg za && b.G is BezSeg zb ? new BezSeg(Blend(za.P0, zb.P0, v), Blend(za.P1, zb.P1, v), Blend(za.P2, zb.P2, v), Blend(za.P3, zb.P3, v))
                    : null;
                if (g == null) break;
                p[i] = new Piece(g, a.T0, a.T1, a.Joint);
                if (i == p.Length - 1) return new NurbsCurve(p);
            }
            throw new NotSupportedException("IsoCurve across a ruled surface between curves of different shapes");
        }

        static Point3d Blend(Point3d a, Point3d b, double v) => a + v * (b - a);

        public override bool Transform(Transform xform) => A.Transform(xform) && B.Transform(xform);

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = A.GetBoundingBox(accurate);
            box.Union(B.GetBoundingBox(accurate));
            return box;
        }
    }
}
