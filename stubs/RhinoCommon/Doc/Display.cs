// Stand-in for RhinoCommon (Rhino 3D SDK): the display pipeline, which records every draw call so a preview can be read back. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple, ControlPoint, RoundControlPoint, RoundSimple, X }

    public partial class RhinoViewport
    {
        /// <summary>
        /// The name starts as a fixed default here, not the name of a real view as in RhinoCommon.
        /// </summary>
        public string Name { get; set; } = "Perspective";
    }

    public partial class DisplayMaterial
    {
        public DisplayMaterial() : this(Color.White) { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; }
    }

    public partial class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignment VerticalAlignment { get; set; }
        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, where it releases the text's
        /// native object.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>A recording pipeline: each draw call is kept in Calls (kind, geometry, colour, material, text).</summary>
    public partial class DisplayPipeline
    {
        public sealed partial class DrawCall
        {
            public string Kind;       // the method: "Curve", "BrepShaded", "MeshShaded", "Point", "Dot", "Lines", "2dText", "3dText"
            public object Geometry;   // Curve, Brep, Mesh, Point3d, Line[], Text3d ...
            public Color Color;
            public DisplayMaterial Material;
            public string Text;
            public int Size;          // thickness, radius or text height
            public override string ToString() => $"{Kind} {Geometry} {Color} {Text}";
        }

        public DisplayPipeline() { }
        public RhinoViewport Viewport { get; } = new RhinoViewport();
        public bool SupportsShading { get; set; } = true;
        public List<DrawCall> Calls { get; } = new List<DrawCall>();
        public IEnumerable<DrawCall> CallsOf(string kind) => Calls.Where(c => c.Kind == kind);

        private void Record(string kind, object geometry, Color color, DisplayMaterial material = null, string text = null, int size = 0) =>
            Calls.Add(new DrawCall { Kind = kind, Geometry = geometry, Color = material?.Diffuse ?? color, Material = material, Text = text, Size = size });

        public void DrawCurve(Curve curve, Color color, int thickness) => Record("Curve", curve, color, size: thickness);
        public void DrawCurve(Curve curve, Color color) => DrawCurve(curve, color, 1);
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Record("BrepShaded", brep, Color.Empty, material);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Record("MeshShaded", mesh, Color.Empty, material);
        public void DrawPoint(Point3d point) => DrawPoint(point, PointStyle.Simple, 3, Color.Black);
        public void DrawPoint(Point3d point, Color color) => DrawPoint(point, PointStyle.Simple, 3, color);
        /// <summary>
        /// The style argument is ignored in this stub, unlike RhinoCommon, which draws the point in
        /// that style; only colour and radius are recorded.
        /// </summary>
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record("Point", point, color, size: radius);
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) => Record("Dot", worldPosition, dotColor, text: text);
        public void DrawLines(IEnumerable<Line> lines, Color color) => Record("Lines", lines.ToArray(), color);
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) => Record("2dText", worldPosition, color, text: text, size: height);
        public void Draw3dText(Text3d text, Color color) => Record("3dText", text, color, text: text.Text, size: (int)Math.Round(text.Height));
    }
}

namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment { Left, Center, Right }
    public enum TextVerticalAlignment { Top, Middle, Bottom }
}
