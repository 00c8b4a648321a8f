// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>A circle of Radius in BasePlane, swept along the plane's Z axis from Height1 to Height2.</summary>
    public partial struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BasePlane = baseCircle.Plane;
            Radius = baseCircle.Radius;
            Height1 = 0.0;
            Height2 = height;
        }

        public Plane BasePlane { get; set; }
        public double Radius { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }

        public Vector3d Axis => BasePlane.ZAxis;
        public Point3d Center => BasePlane.Origin;
        public bool IsValid => BasePlane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0.0;
    }
}
