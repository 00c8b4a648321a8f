// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry.Intersect
{
    /// <summary>A crossing (IsPoint) or an overlap starting at PointA / ParameterA.</summary>
    public partial class IntersectionEvent
    {
        public double ParameterA { get; internal set; }
        public bool IsPoint { get; internal set; }
        public Point3d PointA { get; internal set; }
        internal double ParameterB { get; set; }
        internal Point3d PointB { get; set; }
    }
}
