// Stand-in for Grasshopper (the host program): document objects, descriptions and runtime messages. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// The obscure flag of Grasshopper's GH_Exposure has no member here, so code that names it will
    /// not build against this stub.
    /// </summary>
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 2, Error = 3 }
    public enum GH_GetterResult { success, cancel, accept }
    public enum GH_DocumentContext { None, Open, Close, Loaded, Unloaded, Lock, Unlock }
    public enum GH_PreviewMode { Disabled, Wireframe, Shaded }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void OnDisplayExpired(bool redrawCanvas);
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public partial class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription() { InstanceGuid = Guid.NewGuid(); }
        public GH_InstanceDescription(string name, string abbr, string description, string category, string subcategory) : this()
        {
            Name = name; NickName = abbr; Description = description; Category = category; SubCategory = subcategory;
        }
        public GH_InstanceDescription(IGH_InstanceDescription other) : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; }
    }

    public abstract partial class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;   // set for top-level objects
        internal GH_DocumentObject m_parent; // the component that owns a parameter

        protected GH_DocumentObject() { }
        protected GH_DocumentObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        /// <summary>Created on first use, as the canvas does when an object is placed.</summary>
        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }
        public abstract void CreateAttributes();

        public GH_Document OnPingDocument() => m_document ?? m_parent?.OnPingDocument();

        /// <summary>Counts the requests to redraw the canvas (there is no canvas to redraw).</summary>
        public void OnDisplayExpired(bool redrawCanvas) { }

        public virtual void ExpireSolution(bool recompute)
        {
            var doc = OnPingDocument();
            var top = m_parent ?? this;
            if (top is IGH_ActiveObject active) GH_Document.ExpireDownstream(active);
            if (recompute) doc?.NewSolution(false);
        }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var sep = new ToolStripSeparator();
            menu.Items.Add(sep);
            return sep;
        }

        public override string ToString() => $"{Name} ({ComponentGuid})";
    }

    public abstract partial class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject() { }
        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; }

        /// <summary>Keeps each message once (tasks may report from several threads).</summary>
        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (m_messages)
            {
                var m = new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text);
                if (!m_messages.Contains(m)) m_messages.Add(m);
            }
        }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (m_messages) return m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (m_messages) return m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key); }
        }
        public void ClearRuntimeMessages() { lock (m_messages) m_messages.Clear(); }

        public virtual void ClearData()
        {
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Blank;
        }
        public abstract void CollectData();
        public abstract void ComputeData();
    }
}
