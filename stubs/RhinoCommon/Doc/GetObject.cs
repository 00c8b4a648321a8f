// Stand-in for RhinoCommon (Rhino 3D SDK): GetObject, the interactive pick; it answers from the active document's current selection. Not the real SDK.
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { Nothing, Cancel, Object }
}

namespace Rhino.Input.Custom
{
    public partial class GetObject
    {
        private List<ObjRef> m_picked = new List<ObjRef>();

        public GetObject() { }
        public string CommandPrompt { get; private set; }
        public bool DeselectAllBeforePostSelect { get; set; }
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; }
        public void SetCommandPrompt(string prompt) => CommandPrompt = prompt;
        public void EnableClearObjectsOnEntry(bool enable) { }
        public bool EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => true;
        public void EnableUnselectObjectsOnExit(bool enable) { }

        /// <summary>Object when the active document's selection holds something the filter accepts (a surface filter takes Brep faces), else Cancel.</summary>
        public GetResult Get()
        {
            m_picked = RhinoDoc.ActiveDoc.Objects.SelectedObjRefs.Where(Accepts).ToList();
            return m_picked.Count > 0 ? GetResult.Object : GetResult.Cancel;
        }

        private bool Accepts(ObjRef r)
        {
            var g = r.Geometry();
            if (GeometryFilter == ObjectType.AnyObject) return g != null;
            if (GeometryFilter.HasFlag(ObjectType.Surface) && r.Face() != null) return true;
            if (GeometryFilter.HasFlag(ObjectType.Brep) && g is Brep) return true;
            if (GeometryFilter.HasFlag(ObjectType.Curve) && g is Curve) return true;
            if (GeometryFilter.HasFlag(ObjectType.Mesh) && g is Mesh) return true;
            return false;
        }

        public int ObjectCount => m_picked.Count;
        public ObjRef Object(int index) => m_picked[index];
    }
}
