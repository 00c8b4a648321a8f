// Stand-in for Grasshopper (the host program): components, their parameter managers and how a component solves. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        /// <summary>Registers the parameters at construction, as the host does.</summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) => PostConstructor();
        protected GH_Component() => PostConstructor();

        private void PostConstructor()
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; private set; }
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params.Input.Concat(Params.Output)) p.ClearData();
        }

        /// <summary>Each input takes its wired sources, else its persistent data; conversion errors show on the component.</summary>
        public override void CollectData()
        {
            ClearData();
            foreach (var p in Params.Input)
            {
                p.CollectData();
                foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                    foreach (var m in p.RuntimeMessages(level)) AddRuntimeMessage(level, $"{p.NickName}: {m}");
            }
            Phase = GH_SolutionPhase.Collected;
        }

        /// <summary>Warns about empty required inputs, else runs SolveInstance once per iteration; an exception becomes an error message.</summary>
        public override void ComputeData()
        {
            BeforeSolveInstance();
            var missing = Params.Input.Where(p => !p.Optional && p.VolatileData.IsEmpty).ToList();
            foreach (var p in missing) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            if (missing.Count == 0) SolveAllIterations();
            AfterSolveInstance();
            foreach (var p in Params.Output) p.Phase = GH_SolutionPhase.Computed;
            Phase = GH_SolutionPhase.Computed;
        }

        internal virtual void SolveAllIterations()
        {
            foreach (var da in Iterations()) SafeSolve(da);
        }

        internal void SafeSolve(IGH_DataAccess da)
        {
            try { SolveInstance(da); }
            catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message); }
        }

        /// <summary>
        /// Longest-list matching: tree inputs get their whole tree; the others step through branches together
        /// (a shorter one repeats its last branch); within a branch, item inputs step through items together
        /// (a shorter one repeats its last item) while list inputs get the whole branch. Once when no input drives.
        /// </summary>
        internal IEnumerable<GH_DataAccess> Iterations()
        {
            var inputs = Params.Input;
            var driving = Enumerable.Range(0, inputs.Count)
                .Where(i => inputs[i].Access != GH_ParamAccess.tree && !inputs[i].VolatileData.IsEmpty).ToList();
            int branches = driving.Count == 0 ? 1 : driving.Max(i => inputs[i].VolatileData.PathCount);
            int master = driving.Count == 0 ? -1 : driving.First(i => inputs[i].VolatileData.PathCount == branches);
            var itemInputs = driving.Where(i => inputs[i].Access == GH_ParamAccess.item).ToList();
            var da = new GH_DataAccess(this);
            for (int b = 0; b < branches; b++)
            {
                foreach (var i in driving)
                {
                    var paths = inputs[i].VolatileData.Paths;
                    da.m_branch[i] = inputs[i].VolatileData.get_Branch(paths[Math.Min(b, paths.Count - 1)]);
                }
                da.m_path = master < 0 ? new GH_Path(0) : inputs[master].VolatileData.Paths[b];
                da.m_growPath = itemInputs.Count > 0;
                int items = itemInputs.Count == 0 ? 1 : Math.Max(1, itemInputs.Max(i => da.m_branch[i].Count));
                for (int j = 0; j < items; j++)
                {
                    da.m_item = j;
                    yield return da;
                    da.m_iteration++;
                }
            }
        }

        // Preview and bake: the output data that can draw or bake itself.
        private IEnumerable<IGH_Goo> ShownOutputData() =>
            Params.Output.Where(p => !(p is IGH_PreviewObject po && po.Hidden)).SelectMany(p => p.VolatileData.AllData(true));

        public virtual bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => true;
        public virtual BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var d in ShownOutputData().OfType<IGH_PreviewData>()) box.Union(d.ClippingBox);
                return box;
            }
        }
        public virtual void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Always uses the plain wire colour, unlike Grasshopper, which previews a selected
            // component in the selected wire colour.
            var wa = new GH_PreviewWireArgs(args.Viewport, args.Display, args.WireColour, args.DefaultCurveThickness);
            foreach (var d in ShownOutputData().OfType<IGH_PreviewData>()) d.DrawViewportWires(wa);
        }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Always uses the plain shade material, unlike Grasshopper, which shades a selected
            // component's preview with the selected material.
            var ma = new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial, args.MeshingParameters);
            foreach (var d in ShownOutputData().OfType<IGH_PreviewData>()) d.DrawViewportMeshes(ma);
        }
        public virtual bool IsBakeCapable => ShownOutputData().OfType<IGH_BakeAwareData>().Any();
        public virtual void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);
        public virtual void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var d in ShownOutputData().OfType<IGH_BakeAwareData>())
                if (d.BakeGeometry(doc, att ?? doc.CreateDefaultAttributes(), out var id)) obj_ids.Add(id);
        }

        /// <summary>Adds parameters to a component (input or output side).</summary>
        public abstract partial class GH_ParamManager
        {
            private readonly GH_Component m_owner;
            private readonly bool m_input;
            internal GH_ParamManager(GH_Component owner, bool input) { m_owner = owner; m_input = input; }

            private List<IGH_Param> List => m_input ? m_owner.Params.Input : m_owner.Params.Output;
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            public int AddParameter(IGH_Param parameter)
            {
                if (m_input) m_owner.Params.RegisterInputParam(parameter); else m_owner.Params.RegisterOutputParam(parameter);
                return List.Count - 1;
            }
            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                return AddParameter(parameter);
            }
            protected int Add(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(p, name, nickname, description, access);
            protected static P With<P, T>(P p, object value) where P : GH_PersistentParam<T> where T : class, IGH_Goo
            {
                p.SetPersistentData(value);
                return p;
            }

            public void HideParameter(int index)
            {
                if (List[index] is IGH_PreviewObject po) po.Hidden = true;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Rectangle(), name, nickname, description, access);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Transform(), name, nickname, description, access);
            public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number { AngleParameter = true }, name, nickname, description, access);
        }

        /// <summary>Inputs, with optional default values kept as persistent data.</summary>
        public partial class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, true) { }
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(With<Param_Number, GH_Number>(new Param_Number(), @default), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(With<Param_Integer, GH_Integer>(new Param_Integer(), @default), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(With<Param_Boolean, GH_Boolean>(new Param_Boolean(), @default), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(With<Param_String, GH_String>(new Param_String(), @default), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(With<Param_Plane, GH_Plane>(new Param_Plane(), @default), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(With<Param_Point, GH_Point>(new Param_Point(), @default), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(With<Param_Vector, GH_Vector>(new Param_Vector(), @default), name, nickname, description, access);
            public int AddAngleParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(With<Param_Number, GH_Number>(new Param_Number { AngleParameter = true }, @default), name, nickname, description, access);
        }

        public partial class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
            public int AddBrepParameter(string name, string nickname, string description) => AddBrepParameter(name, nickname, description, GH_ParamAccess.item);
        }
    }
}
