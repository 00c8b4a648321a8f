// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    public partial struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        internal Point3d Center { get; set; }
        internal double Radius { get; set; }

        public Brep ToBrep() => throw new NotSupportedException("Sphere.ToBrep: spherical surfaces are not supported by the RhinoCommon stand-in.");
    }
}
