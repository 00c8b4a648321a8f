// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public partial class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location.X, Location.Y, Location.Z, Location.X, Location.Y, Location.Z);
    }
}
