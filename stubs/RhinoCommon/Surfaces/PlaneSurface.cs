// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>O + u X + v Y over two intervals (X and Y stay exact under any affine transform).</summary>
    public partial class PlaneSurface : Surface
    {
        internal Point3d O;
        internal Vector3d X, Y;
        internal Interval U, V;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) : this(plane.Origin, plane.XAxis, plane.YAxis, xExtents, yExtents) { }

        internal PlaneSurface(Point3d origin, Vector3d x, Vector3d y, Interval u, Interval v)
        {
            O = origin; X = x; Y = y;
            U = new Interval(u.Min, u.Max);
            V = new Interval(v.Min, v.Max);
        }

        public override Interval Domain(int direction) => direction == 0 ? U : V;
        public override Point3d PointAt(double u, double v) => O + u * X + v * Y;
        internal override void Derivatives(double u, double v, out Vector3d du, out Vector3d dv) { du = X; dv = Y; }
        internal override List<Point3d> DefiningPoints() => new List<Point3d> { PointAt(U.Min, V.Min), PointAt(U.Max, V.Min), PointAt(U.Min, V.Max), PointAt(U.Max, V.Max) };
        public override bool IsValid => Vector3d.CrossProduct(X, Y).Length > 0 && U.Length > 0 && V.Length > 0;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Vector3d w = testPoint - O;
            double a = X * X, b = X * Y, c = Y * Y, det = a * c - b * b, p = X * w, q = Y * w;
            u = Math.Max(U.Min, Math.Min(U.Max, (c * p - b * q) / det));
            v = Math.Max(V.Min, Math.Min(V.Max, (a * q - b * p) / det));
            return det > 0;
        }

        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = new Plane(O, X, Y);
            return true;
        }

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            Curve c = direction == 0
                ? new LineCurve(PointAt(U.Min, constantParameter), PointAt(U.Max, constantParameter))
                : new LineCurve(PointAt(constantParameter, V.Min), PointAt(constantParameter, V.Max));
            c.Domain = direction == 0 ? U : V;
            return c;
        }

        public override bool Transform(Transform xform)
        {
            Point3d o = xform * O;
            X = (xform * (O + X)) - o;
            Y = (xform * (O + Y)) - o;
            O = o;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in DefiningPoints()) box.Union(p);
            return box;
        }
    }
}
