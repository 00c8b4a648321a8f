// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>The rectangle X x Y in the plane's coordinates.</summary>
    public partial struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }

        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;

        /// <summary>The closed outline: (X.T0,Y.T0), (X.T1,Y.T0), (X.T1,Y.T1), (X.T0,Y.T1), back to the first.</summary>
        public Polyline ToPolyline()
        {
            Point3d c0 = Plane.PointAt(X.T0, Y.T0);
            return new Polyline(new[] { c0, Plane.PointAt(X.T1, Y.T0), Plane.PointAt(X.T1, Y.T1), Plane.PointAt(X.T0, Y.T1), c0 });
        }
    }
}
