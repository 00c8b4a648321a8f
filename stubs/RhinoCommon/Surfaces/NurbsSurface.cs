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

        /// <summary>A cylinder when A and B are one circular arc each and B is A moved along the arc's axis.</summary>
        public override bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance)
        {
            cylinder = new Cylinder();
            if (!(Translation(out Vector3d d) && A.P.Length == 1 && A.P[0].G is ArcSeg)) return false;
            Surface s = CreateExtrusion(A, d);
            return s is CylinderSurface && s.TryGetFiniteCylinder(out cylinder, tolerance);
        }

        // True when B is A moved by d (compared at the pieces' defining points).
        bool Translation(out Vector3d d)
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
            Curve c;
            if (Translation(out Vector3d d)) { c = A.DuplicateCurve(); c.Translate(v * d); }
            else if (A.P.Length == 1 && B.P.Length == 1 && A.P[0].G is LineSeg && B.P[0].G is LineSeg) c = new LineCurve(PointAt(A.Domain.Min, v), PointAt(A.Domain.Max, v));
            else if (v == 1) c = B.DuplicateCurve();
            else throw new NotSupportedException("IsoCurve across a ruled surface between curves that are not lines or moved copies");
            c.Domain = A.Domain;
            return c;
        }

        public override bool Transform(Transform xform) => A.Transform(xform) && B.Transform(xform);

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = A.GetBoundingBox(accurate);
            box.Union(B.GetBoundingBox(accurate));
            return box;
        }
    }
}
