// Stand-in for Grasshopper (the host program): parameters, their wires and data, and the built-in parameter types. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamKind { unknown, input, output, floating }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_ParamKind Kind { get; }
        Type Type { get; }
        string TypeName { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        /// <summary>Stand-in only: appends a value (converted to this parameter's goo) to its volatile data.</summary>
        bool AddVolatileData(GH_Path path, object data);
    }

    public abstract partial class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();

        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(GH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }
        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_ParamKind Kind
        {
            get
            {
                if (!(m_parent is IGH_Component c)) return GH_ParamKind.floating;
                return c.Params.Input.Contains(this) ? GH_ParamKind.input : c.Params.Output.Contains(this) ? GH_ParamKind.output : GH_ParamKind.unknown;
            }
        }
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).Name;

        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;
        public int SourceCount => m_sources.Count;

        public void AddSource(IGH_Param source) => AddSource(source, m_sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || source == this || m_sources.Contains(source)) return;
            m_sources.Insert(Math.Max(0, Math.Min(index, m_sources.Count)), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            ExpireSolution(false);
        }
        public void RemoveSource(IGH_Param source)
        {
            if (!m_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            ExpireSolution(false);
        }
        public void RemoveAllSources()
        {
            foreach (var s in m_sources.ToList()) RemoveSource(s);
        }

        public IGH_Structure VolatileData => m_data;

        protected virtual T InstantiateT() =>
            typeof(T).IsAbstract || typeof(T).IsInterface ? null : (T)Activator.CreateInstance(typeof(T));
        protected virtual T PreferredCast(object data) => null;

        /// <summary>Data as this parameter's goo: itself, PreferredCast, a new T cast from it (or from its value), its own CastTo, or (generic parameters) GH_Convert.ToGoo.</summary>
        internal bool TryConvertToT(object data, out T result)
        {
            result = null;
            if (data == null) return true;
            if (data is T t) { result = t; return true; }
            if ((result = PreferredCast(data)) != null) return true;
            var goo = data as IGH_Goo;
            var inst = InstantiateT();
            if (inst != null)
            {
                if (inst.CastFrom(data)) { result = inst; return true; }
                if (goo != null && goo.ScriptVariable() != null && (inst = InstantiateT()).CastFrom(goo.ScriptVariable())) { result = inst; return true; }
            }
            if (goo != null && goo.CastTo(out T c)) { result = c; return true; }
            if (InstantiateT() == null && GH_Convert.ToGoo(data) is T w) { result = w; return true; }
            return false;
        }

        /// <summary>
        /// Takes no item index, unlike Grasshopper's AddVolatileData(path, index, data); a
        /// converted value is always appended to the end of the branch.
        /// </summary>
        public bool AddVolatileData(GH_Path path, object data)
        {
            if (!TryConvertToT(data, out var goo))
            {
                var name = data is IGH_Goo g ? g.TypeName : data.GetType().Name;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {name} to {TypeName}");
                return false;
            }
            m_data.Append(goo, path);
            return true;
        }

        /// <summary>Takes the data of every source, branch by branch, converted to this parameter's type.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            ClearRuntimeMessages();
            foreach (var s in m_sources)
                foreach (var path in s.VolatileData.Paths)
                {
                    m_data.EnsurePath(path);
                    foreach (var item in s.VolatileData.get_Branch(path)) AddVolatileData(path, item);
                }
        }
        /// <summary>
        /// Only marks the parameter computed and leaves the collected data untouched, whereas in
        /// Grasshopper a parameter also applies its flatten or graft, reverse and simplify settings
        /// to its data during the solution.
        /// </summary>
        public override void ComputeData() => Phase = GH_SolutionPhase.Computed;
        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        public override void CreateAttributes() =>
            m_attributes = m_parent != null ? new GH_LinkedParamAttributes(this, m_parent.Attributes) : (IGH_Attributes)new GH_FloatingParamAttributes(this);

        protected BoundingBox Preview_ComputeClippingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var d in m_data.AllData(true).OfType<IGH_PreviewData>()) box.Union(d.ClippingBox);
            return box;
        }
        protected void Preview_DrawWires(IGH_PreviewArgs args)
        {
            var wa = new GH_PreviewWireArgs(args.Viewport, args.Display, args.WireColour, args.DefaultCurveThickness);
            foreach (var d in m_data.AllData(true).OfType<IGH_PreviewData>()) d.DrawViewportWires(wa);
        }
        protected void Preview_DrawMeshes(IGH_PreviewArgs args)
        {
            var ma = new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial, args.MeshingParameters);
            foreach (var d in m_data.AllData(true).OfType<IGH_PreviewData>()) d.DrawViewportMeshes(ma);
        }
    }

    /// <summary>A parameter that holds its own data, used when nothing is wired in.</summary>
    public abstract partial class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(GH_InstanceDescription tag, bool allowTreeAccess) : base(tag) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        /// <summary>Replaces the persistent data by the values, each converted to T, in branch {0}.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values)
            {
                if (!TryConvertToT(v, out var goo)) throw new InvalidCastException($"{v} cannot be stored in a {TypeName} parameter");
                PersistentData.Append(goo, new GH_Path(0));
            }
            ExpireSolution(false);
        }

        /// <summary>
        /// Both prompts return cancel without asking for anything, while in Grasshopper a
        /// persistent parameter lets the user pick or type its values in Rhino.
        /// </summary>
        protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;

        public override void CollectData()
        {
            if (SourceCount > 0) { base.CollectData(); return; }
            m_data.Clear();
            ClearRuntimeMessages();
            foreach (var path in PersistentData.Paths) m_data.AppendRange(PersistentData.get_Branch(path), path);
        }
    }

    /// <summary>A persistent parameter of geometry; it previews its data unless hidden.</summary>
    public abstract partial class GH_PersistentGeometryParam<T> : GH_PersistentParam<T>, IGH_PreviewObject where T : class, IGH_GeometricGoo
    {
        protected GH_PersistentGeometryParam(GH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentGeometryParam(GH_InstanceDescription tag, bool allowTreeAccess) : base(tag, allowTreeAccess) { }

        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();
        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
    }

    /// <summary>A component's inputs and outputs.</summary>
    public partial class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;
        internal GH_ComponentParamServer(GH_Component owner) { m_owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, Input.Count);
        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
        public bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, Output.Count);
        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

        private bool Register(List<IGH_Param> list, IGH_Param p, int index)
        {
            if (p == null || Input.Contains(p) || Output.Contains(p)) return false;
            if (p is GH_DocumentObject d) { d.m_parent = m_owner; d.Attributes = null; }
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), p);
            return true;
        }

    }
}

namespace Grasshopper.Kernel.Parameters
{
    public partial class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        /// <summary>
        /// These ids are not the ones Grasshopper gives its built-in parameters, so code or files
        /// that look a parameter up by the real id will not find these.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A01");
        /// <summary>The values are angles typed in degrees; the component reads this and converts.</summary>
        public bool UseDegrees { get; set; }
        public bool AngleParameter { get; set; }
        public override string TypeName => "Number";
    }

    public partial class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A02");
        public override string TypeName => "Integer";
        /// <summary>Named values offered in the parameter's menu.</summary>
        public List<KeyValuePair<string, int>> NamedValues { get; } = new List<KeyValuePair<string, int>>();
        public void AddNamedValue(string name, int value) => NamedValues.Add(new KeyValuePair<string, int>(name, value));
    }

    public partial class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A03");
        public override string TypeName => "Boolean";
    }

    public partial class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A04");
        public override string TypeName => "Text";
    }

    public partial class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "D", "Contains a collection of generic data", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A05");
        public override string TypeName => "Generic Data";
    }

    public partial class Param_Point : GH_PersistentParam<GH_Point>
    {
        /// <summary>
        /// Like the plane, line and rectangle parameters below, this one derives from
        /// GH_PersistentParam rather than GH_PersistentGeometryParam, so it has no preview members
        /// here, while Grasshopper's parameters of these kinds draw their geometry in the viewport.
        /// </summary>
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A06");
    }

    public partial class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A07");
    }

    public partial class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A08");
    }

    public partial class Param_Line : GH_PersistentParam<GH_Line>
    {
        public Param_Line() : base("Line", "Ln", "Contains a collection of line segments", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A09");
    }

    public partial class Param_Rectangle : GH_PersistentParam<GH_Rectangle>
    {
        public Param_Rectangle() : base("Rectangle", "Rec", "Contains a collection of rectangles", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A0A");
    }

    public partial class Param_Transform : GH_PersistentParam<GH_Transform>
    {
        public Param_Transform() : base("Transform", "X", "Contains a collection of transformations", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A0B");
    }

    public partial class Param_Curve : GH_PersistentGeometryParam<GH_Curve>
    {
        public Param_Curve() : base(new GH_InstanceDescription("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A0C");
    }

    public partial class Param_Brep : GH_PersistentGeometryParam<GH_Brep>
    {
        public Param_Brep() : base(new GH_InstanceDescription("Brep", "Brep", "Contains a collection of Breps", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("8B6A6D9E-4C1B-4E61-9E1F-3C0F6B2D7A0D");
    }
}
