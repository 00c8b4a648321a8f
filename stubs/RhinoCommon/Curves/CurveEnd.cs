// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum CurveEnd { Start = 1, End = 2, Both = 3 }
}
