// Stand-in for Grasshopper (the host program): canvas attributes, the canvas and its mouse events (no window is shown). Not the real SDK.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay, First = Groups, Last = Overlay }
    public enum GH_Palette { Normal, Hidden, Locked, Warning, Error, White, Black, Grey, Blue, Pink, Brown, Transparent }

    /// <summary>The canvas a document sits on; receives mouse events and hands them to the object under the mouse.</summary>
    public partial class GH_Canvas
    {
        public GH_Canvas() { }
        public GH_Canvas(Kernel.GH_Document document) { Document = document; }
        public Kernel.GH_Document Document { get; set; }
        public Cursor Cursor { get; set; }

        /// <summary>The top-level object whose attributes' bounds hold the point, last drawn first.</summary>
        public Kernel.IGH_DocumentObject ObjectAt(PointF canvasPoint)
        {
            if (Document == null) return null;
            for (int i = Document.ObjectCount - 1; i >= 0; i--)
            {
                var o = Document.Objects[i];
                o.Attributes.PerformLayout();
                if (o.Attributes.Bounds.Contains(canvasPoint)) return o;
            }
            return null;
        }

        public GH_ObjectResponse MouseDown(MouseEventArgs e) => Dispatch(e, (a, ev) => a.RespondToMouseDown(this, ev));

        private GH_ObjectResponse Dispatch(MouseEventArgs e, Func<Kernel.IGH_Attributes, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            var ev = new GH_CanvasMouseEvent(this, e);
            var obj = ObjectAt(ev.CanvasLocation);
            return obj == null ? GH_ObjectResponse.Ignore : respond(obj.Attributes, ev);
        }
    }

    public static partial class GH_FontServer
    {
        private static Font s_small;
        public static Font Small => s_small ?? (s_small = new Font(FontFamily.GenericSansSerif, 6f));
    }

    public partial class GH_Capsule : IDisposable
    {
        private GH_Capsule(RectangleF box, GH_Palette palette) { Box = box; Palette = palette; }
        public RectangleF Box { get; }
        public GH_Palette Palette { get; }
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius, int highlight) => new GH_Capsule(box, palette);
        public void Render(Graphics G, Color colour)
        {
            using (var b = new SolidBrush(colour)) G.FillRectangle(b, Box);
        }
        public void Dispose() { }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>A mouse event on the canvas; the canvas is not zoomed or panned, so canvas and control coordinates agree.</summary>
    public partial class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Canvas canvas, MouseEventArgs e)
        {
            Canvas = canvas;
            Button = e.Button;
            Clicks = e.Clicks;
            ControlLocation = e.Location;
            CanvasLocation = new PointF(e.X, e.Y);
        }
        public GH_Canvas Canvas { get; }
        public MouseButtons Button { get; }
        public int Clicks { get; }
        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
    }
}
