// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }
}
