// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>Circle of Radius about Plane.Origin in Plane, starting on the plane's X axis, counter-clockwise about its Z.</summary>
    public partial struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        /// <summary>The circle through three points; X axis toward point1, turning toward point2 (invalid if they are collinear).</summary>
        public Circle(Point3d point1, Point3d point2, Point3d point3)
        {
            Radius = 0.0;
            Plane = Plane.Unset;
            if (TryCircumcenter(point1, point2, point3, out Point3d center, out Vector3d normal))
            {
                Plane = new Plane(center, point1 - center, Vector3d.CrossProduct(normal, point1 - center));
                Radius = center.DistanceTo(point1);
            }
        }

        public double Radius { get; set; }
        /// <summary>
        /// Plane, Center and PointAt are internal here; RhinoCommon's Circle exposes them publicly.
        /// </summary>
        internal Plane Plane { get; set; }
        internal Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0.0;
        internal Point3d PointAt(double angle) => Plane.Origin + (Radius * Math.Cos(angle)) * Plane.XAxis + (Radius * Math.Sin(angle)) * Plane.YAxis;

        /// <summary>The closed curve from the plane's X axis, counter-clockwise (domain 0..2pi); null for an invalid circle.</summary>
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateArc(Plane, Radius, 2.0 * Math.PI) : null;

        // Center of the circle through a, b, c and the normal (b-a) x (c-a); false when collinear.
        internal static bool TryCircumcenter(Point3d a, Point3d b, Point3d c, out Point3d center, out Vector3d normal)
        {
            Vector3d u = b - a, v = c - a;
            normal = Vector3d.CrossProduct(u, v);
            double n2 = normal.SquareLength;
            center = Point3d.Unset;
            if (!(n2 > 1e-24 * u.SquareLength * v.SquareLength) || n2 == 0) return false;
            Vector3d w = (u.SquareLength * Vector3d.CrossProduct(v, normal) + v.SquareLength * Vector3d.CrossProduct(normal, u)) / (2.0 * n2);
            center = a + w;
            normal.Unitize();
            return true;
        }
    }
}
