// Stand-in for Grasshopper (the host program): viewport preview, bake, and the custom preview component. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        GH_Document Document { get; }
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        MeshingParameters MeshingParameters { get; }
        Color WireColour { get; }
        DisplayMaterial ShadeMaterial { get; }
        DisplayMaterial ShadeMaterial_Selected { get; }
        int DefaultCurveThickness { get; }
    }

    /// <summary>Preview arguments around a (recording) display pipeline.</summary>
    public partial class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(GH_Document document, DisplayPipeline display)
        {
            Document = document;
            Display = display;
            Viewport = display?.Viewport ?? new RhinoViewport();
        }
        public GH_Document Document { get; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        /// <summary>
        /// Always the Rhino default meshing here, whereas Grasshopper uses the preview mesh quality
        /// chosen in its settings.
        /// </summary>
        public MeshingParameters MeshingParameters => MeshingParameters.Default;
        /// <summary>
        /// Fixed here, as are both shade materials below; in Grasshopper these preview colours
        /// follow the user's preview settings.
        /// </summary>
        public Color WireColour => Color.FromArgb(150, 0, 0);
        public DisplayMaterial ShadeMaterial { get; } = new DisplayMaterial(Color.FromArgb(150, 0, 0));
        public DisplayMaterial ShadeMaterial_Selected { get; } = new DisplayMaterial(Color.FromArgb(0, 150, 0));
        public int DefaultCurveThickness => 2;
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids);
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public partial class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness)
        {
            Viewport = viewport; Pipeline = pipeline; Color = color; Thickness = thickness;
        }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public partial class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshing)
        {
            Viewport = viewport; Pipeline = pipeline; Material = material; MeshingParameters = meshing;
        }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
        public MeshingParameters MeshingParameters { get; }
    }

    /// <summary>Render-mode arguments; there is no renderer, so the geometry pushed is only kept.</summary>
    public partial class GH_RenderArgs
    {
        public List<IGH_PreviewData> Geometry { get; } = new List<IGH_PreviewData>();
    }

    /// <summary>Bakes data into a Rhino document.</summary>
    public partial class GH_BakeUtility
    {
        public GH_BakeUtility(GH_Document doc) { Document = doc; }
        public GH_Document Document { get; }
        public List<Guid> BakedIds { get; } = new List<Guid>();

        public void BakeObjects(Kernel.Data.IGH_Structure data, ObjectAttributes att, RhinoDoc doc)
        {
            foreach (var goo in data.AllData(true))
                if (goo is IGH_BakeAwareData b && b.BakeGeometry(doc, att ?? doc.CreateDefaultAttributes(), out var id)) BakedIds.Add(id);
        }
    }
}

namespace Grasshopper.Kernel.Components
{
    public partial class GH_CustomPreviewItem
    {
        public IGH_PreviewData Geometry;
        public DisplayMaterial Shader;
        public Color Colour;
        public GH_Material Material;

        public void PushToRenderPipeline(GH_RenderArgs args) => args.Geometry.Add(Geometry);

        /// <summary>Bakes the geometry when it can bake itself; Guid.Empty otherwise.</summary>
        public Guid PushToRhinoDocument(RhinoDoc doc, ObjectAttributes att) =>
            Geometry is IGH_BakeAwareData b && b.BakeGeometry(doc, att, out var id) ? id : Guid.Empty;
    }

    /// <summary>The Custom Preview component (geometry and a material); subclasses replace its parameters and solution.</summary>
    public partial class GH_CustomPreviewComponent : GH_Component
    {
        public GH_CustomPreviewComponent() : base("Custom Preview", "Preview", "Allows for customized geometry previews", "Display", "Preview") { }
        public override Guid ComponentGuid => new Guid("537B0419-BBC2-4FF4-BF08-AFE526367B2C");
        /// <summary>
        /// Only Geometry is registered here; Grasshopper's Custom Preview also has a Material
        /// input.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "G", "Geometry to preview", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        /// <summary>
        /// Empty here, so no preview items are made; Grasshopper's component turns each geometry
        /// and material pair into items to draw and bake.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) { }
        public virtual void AppendRenderGeometry(GH_RenderArgs args) { }
    }
}
