// Stand-in for Grasshopper (the host program): object attributes (position, bounds, mouse responses) on the canvas. Not the real SDK.
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    /// <summary>Attributes laid out around the pivot: a box 100 wide and 20 per parameter row high.</summary>
    public abstract partial class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool m_layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        private PointF m_pivot;
        public PointF Pivot { get => m_pivot; set { m_pivot = value; m_layoutExpired = true; } }
        public virtual RectangleF Bounds { get; set; }
        public bool Selected { get; set; }
        public virtual PointF InputGrip => new PointF(Bounds.Left, (Bounds.Top + Bounds.Bottom) / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, (Bounds.Top + Bounds.Bottom) / 2);

        public void ExpireLayout() => m_layoutExpired = true;
        public void PerformLayout()
        {
            if (!m_layoutExpired) return;
            m_layoutExpired = false;
            Layout();
        }
        protected virtual int Rows => 1;
        protected virtual void Layout() => Bounds = new RectangleF(Pivot.X - 50, Pivot.Y - 10 * Rows, 100, 20 * Rows);
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    public partial class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    /// <summary>A component parameter's attributes: a row on the component's left (input) or right (output) edge.</summary>
    public partial class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { Parent = parent; }
        protected override void Layout()
        {
            Parent.PerformLayout();
            var c = (IGH_Component)Parent.DocObject;
            bool input = c.Params.Input.Contains(Owner);
            int row = input ? c.Params.Input.IndexOf(Owner) : c.Params.Output.IndexOf(Owner);
            var b = Parent.Bounds;
            // Places each parameter box as a 20 by 20 square outside the component's bounds,
            // unlike Grasshopper, which lays the parameter boxes inside the component's bounds and
            // sizes them to fit their names.
            Bounds = new RectangleF(input ? b.Left - 20 : b.Right, b.Top + 20 * row, 20, 20);
        }
        public override PointF InputGrip { get { PerformLayout(); return base.InputGrip; } }
        public override PointF OutputGrip { get { PerformLayout(); return base.OutputGrip; } }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public partial class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component component) : base(component) { }
        protected override int Rows => new[] { 1, Owner.Params.Input.Count, Owner.Params.Output.Count }.Max();
        protected override void Layout() => base.Layout();
        /// <summary>
        /// Draws nothing in this stub, unlike Grasshopper, whose component attributes paint the
        /// component body, its parameters and their labels.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
    }
}
