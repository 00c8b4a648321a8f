// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>Arc of Radius about Plane.Origin from the plane's X axis counter-clockwise through Angle radians.</summary>
    public partial struct Arc
    {
        /// <summary>The arc from startPoint through pointOnInterior to endPoint (invalid when collinear).</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Plane = Plane.Unset; Radius = 0.0; Angle = 0.0;
            if (!Circle.TryCircumcenter(startPoint, pointOnInterior, endPoint, out Point3d center, out Vector3d normal)) return;
            Set(center, startPoint, normal, endPoint);
        }

        /// <summary>The arc that starts at pointA heading along tangentA and ends at pointB (invalid when B lies on the tangent line).</summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            Plane = Plane.Unset; Radius = 0.0; Angle = 0.0;
            Vector3d chord = pointB - pointA, t = tangentA;
            if (!t.Unitize()) return;
            Vector3d normal = Vector3d.CrossProduct(t, chord);
            if (!normal.Unitize()) return;
            Vector3d toCenter = Vector3d.CrossProduct(normal, t); // in-plane, perpendicular to the tangent, toward B's side
            double r = chord.SquareLength / (2.0 * (chord * toCenter));
            Set(pointA + r * toCenter, pointA, normal, pointB);
        }

        /// <summary>
        /// These members are internal here; RhinoCommon's Arc exposes Plane, Radius, Angle, Center,
        /// the end points and PointAt publicly.
        /// </summary>
        internal Plane Plane { get; set; }
        internal double Radius { get; set; }
        internal double Angle { get; set; }
        internal Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > 0.0 && Angle > 0.0 && Angle <= 2.0 * Math.PI;
        internal Point3d PointAt(double angle) => Plane.Origin + (Radius * Math.Cos(angle)) * Plane.XAxis + (Radius * Math.Sin(angle)) * Plane.YAxis;
        internal Point3d StartPoint => PointAt(0.0);
        internal Point3d EndPoint => PointAt(Angle);
        internal Point3d MidPoint => PointAt(0.5 * Angle);

        void Set(Point3d center, Point3d start, Vector3d normal, Point3d end)
        {
            Vector3d x = start - center;
            Plane = new Plane(center, x, Vector3d.CrossProduct(normal, x));
            Radius = x.Length;
            Vector3d e = end - center;
            double a = Math.Atan2(e * Plane.YAxis, e * Plane.XAxis);
            if (a <= 0) a += 2.0 * Math.PI;
            Angle = a;
        }

        /// <summary>The curve from the start point counter-clockwise (domain 0..Angle); null for an invalid arc.</summary>
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.CreateArc(Plane, Radius, Angle) : null;
    }
}
