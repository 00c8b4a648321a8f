// Stand-in for RhinoCommon (Rhino 3D SDK): the cylinder surface behind Brep faces of extruded arcs. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// C + cos(u) X + sin(u) Y + v Z, u an angle in U (increasing), v in V. A right circular cylinder when X and Y
    /// are perpendicular, of equal length (the radius) and perpendicular to Z; the normal points away from the
    /// axis when (X, Y, Z) is right-handed. Stays exact under affine transforms.
    /// </summary>
    internal sealed partial class CylinderSurface : Surface
    {
        internal Point3d C;
        internal Vector3d X, Y, Z;
        internal Interval U, V;

        internal CylinderSurface(Point3d c, Vector3d x, Vector3d y, Vector3d z, Interval u, Interval v) { C = c; X = x; Y = y; Z = z; U = u; V = v; }

        /// <summary>The cylinder of radius about basePlane's Z axis, angles measured from its X axis, heights along Z.</summary>
        internal CylinderSurface(Plane basePlane, double radius, Interval angles, Interval heights)
            : this(basePlane.Origin, basePlane.XAxis * radius, basePlane.YAxis * radius, basePlane.ZAxis, angles, heights) { }

        bool IsRound => X.Length > 0 && Math.Abs(X.Length - Y.Length) <= 1e-9 * X.Length && Math.Abs(X * Y) <= 1e-9 * X.Length * Y.Length
            && Math.Abs(X * Z) <= 1e-9 * X.Length * Z.Length && Math.Abs(Y * Z) <= 1e-9 * Y.Length * Z.Length;

        public override Interval Domain(int direction) => direction == 0 ? U : V;
        public override Point3d PointAt(double u, double v) => C + Math.Cos(u) * X + Math.Sin(u) * Y + v * Z;
        internal override void Derivatives(double u, double v, out Vector3d du, out Vector3d dv) { du = -Math.Sin(u) * X + Math.Cos(u) * Y; dv = Z; }
        public override bool IsClosed(int direction) => direction == 0 && U.Length >= 2 * Math.PI - 1e-9;
        public override bool IsValid => IsRound && U.Length > 0 && V.Length > 0 && Z.Length > 0;
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Plane.Unset; return false; }

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            if (!IsRound) return base.ClosestPoint(testPoint, out u, out v);
            Vector3d w = testPoint - C;
            v = Math.Max(V.Min, Math.Min(V.Max, (w * Z) / (Z * Z)));
            var rim = new ArcSeg(C, X, Y, U.Min, U.Max);
            u = U.Min + rim.Closest(testPoint - v * Z) * U.Length;
            return true;
        }

        public override bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance)
        {
            cylinder = new Cylinder();
            if (!IsRound) return false;
            Vector3d z = Z / Z.Length, x = X / X.Length;
            if (Vector3d.CrossProduct(X, Y) * Z < 0) z = -z;
            double k = Vector3d.CrossProduct(X, Y) * Z < 0 ? -Z.Length : Z.Length;
            cylinder = new Cylinder(new Circle(new Plane(C, x, Vector3d.CrossProduct(z, x)), X.Length), 0)
            {
                Height1 = Math.Min(V.Min * k, V.Max * k),
                Height2 = Math.Max(V.Min * k, V.Max * k),
            };
            return true;
        }

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            if (direction == 1)
            {
                Curve line = new LineCurve(PointAt(constantParameter, V.Min), PointAt(constantParameter, V.Max));
                line.Domain = V;
                return line;
            }
            return new NurbsCurve(new[] { new Piece(new ArcSeg(C + constantParameter * Z, X, Y, U.Min, U.Max), U.Min, U.Max, false) });
        }

        public override bool Transform(Transform xform)
        {
            Point3d c = xform * C;
            X = (xform * (C + X)) - c;
            Y = (xform * (C + Y)) - c;
            Z = (xform * (C + Z)) - c;
            C = c;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            new ArcSeg(C + V.Min * Z, X, Y, U.Min, U.Max).AddToBox(ref box);
            new ArcSeg(C + V.Max * Z, X, Y, U.Min, U.Max).AddToBox(ref box);
            return box;
        }
    }
}
