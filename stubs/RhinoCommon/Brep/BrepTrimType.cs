// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum BrepTrimType { Unknown = 0, Boundary = 1, Mated = 2, Seam = 3, Singular = 4 }
}
