// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
}
