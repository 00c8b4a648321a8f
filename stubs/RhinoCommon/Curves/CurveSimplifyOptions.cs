// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    [System.Flags]
    public enum CurveSimplifyOptions { RebuildLines = 2, Merge = 32 }
}
