// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
}
