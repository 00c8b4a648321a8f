// Stand-in for Grasshopper (the host program): the document, its objects and wires, and the solution. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public partial class GH_Document
    {
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private bool m_solving, m_again;
        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();

        public delegate void GH_ScheduleDelegate(GH_Document doc);

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();
        public int ObjectCount => m_objects.Count;
        public GH_PreviewMode PreviewMode { get; set; } = GH_PreviewMode.Shaded;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, m_objects.Count);

        /// <summary>Adds a top-level object at index (clamped); update is accepted and ignored (nothing to redraw).</summary>
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            m_objects.Insert(Math.Max(0, Math.Min(index, m_objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            if (obj is IGH_ActiveObject a) a.Phase = GH_SolutionPhase.Blank;
            obj.AddedToDocument(this);
            return true;
        }

        /// <summary>Removes a top-level object and every wire into or out of it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || !m_objects.Remove(obj)) return false;
            foreach (var p in ParamsOf(obj))
            {
                p.RemoveAllSources();
                foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            }
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            return true;
        }

        /// <summary>Solves every expired object, upstream first. Called during a solution, it runs again once that one ends.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (var a in m_objects.OfType<IGH_ActiveObject>()) a.Phase = GH_SolutionPhase.Blank;
            if (m_solving) { m_again = true; return; }
            m_solving = true;
            try
            {
                do
                {
                    m_again = false;
                    foreach (var callback in m_scheduled.ToList()) { m_scheduled.Remove(callback); callback(this); }
                    var visiting = new HashSet<IGH_ActiveObject>();
                    foreach (var a in m_objects.OfType<IGH_ActiveObject>().ToList()) Solve(a, visiting);
                } while (m_again);
            }
            finally { m_solving = false; }
        }

        /// <summary>Runs the callback before the next pass of the solution (at once when none runs); the delay is ignored.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            m_scheduled.Add(callback);
            NewSolution(false);
        }

        private static void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> visiting)
        {
            if (obj.Phase == GH_SolutionPhase.Computed || obj.Phase == GH_SolutionPhase.Failed || !visiting.Add(obj)) return;
            foreach (var up in Upstream(obj)) Solve(up, visiting);
            if (obj.Locked) { obj.ClearData(); obj.Phase = GH_SolutionPhase.Computed; return; }
            try
            {
                obj.CollectData();
                obj.ComputeData();
            }
            catch (Exception e)
            {
                obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{e.GetType().Name}: {e.Message}");
                obj.Phase = GH_SolutionPhase.Failed;
            }
        }

        /// <summary>The top-level object that owns a parameter (the parameter itself when it floats).</summary>
        public static IGH_ActiveObject TopLevel(IGH_Param p) => (p as GH_DocumentObject)?.m_parent as IGH_ActiveObject ?? p;

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component c) return c.Params.Input.Concat(c.Params.Output);
            if (obj is IGH_Param p) return new[] { p };
            return Enumerable.Empty<IGH_Param>();
        }

        private static IEnumerable<IGH_ActiveObject> Upstream(IGH_ActiveObject obj)
        {
            var inputs = obj is IGH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            return inputs.SelectMany(i => i.Sources).Select(TopLevel).Distinct();
        }

        /// <summary>Marks the object and everything fed by it for the next solution.</summary>
        public static void ExpireDownstream(IGH_ActiveObject obj)
        {
            var todo = new Stack<IGH_ActiveObject>();
            var seen = new HashSet<IGH_ActiveObject>();
            todo.Push(obj);
            while (todo.Count > 0)
            {
                var o = todo.Pop();
                if (!seen.Add(o)) continue;
                o.Phase = GH_SolutionPhase.Blank;
                var outs = o is IGH_Component c ? c.Params.Output : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var r in outs.SelectMany(x => x.Recipients)) todo.Push(TopLevel(r));
            }
        }
    }
}
