// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>A text label at a point (the stand-in's Unroller makes none).</summary>
    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point.X, Point.Y, Point.Z, Point.X, Point.Y, Point.Z);
    }
}
