// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>A line; domain 0..length like RhinoCommon's.</summary>
    public partial class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { P = new[] { new Piece(new LineSeg(from, to), 0, from.DistanceTo(to), false) }; }
        internal LineCurve(Piece[] pieces) { P = pieces; }
    }
}
