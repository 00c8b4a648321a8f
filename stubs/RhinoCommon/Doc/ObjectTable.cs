// Stand-in for RhinoCommon (Rhino 3D SDK): document objects, their table (adds, lookups, a selection the caller sets), object references and attributes. Not the real SDK.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, AnyObject = -1 }

    public partial class ObjectAttributes
    {
        public string Name { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public partial class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = Guid.NewGuid();
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }
        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    /// <summary>A reference to a document object or to one face of a Brep object.</summary>
    public partial class ObjRef
    {
        private readonly RhinoDoc m_doc;
        public ObjRef(RhinoDoc doc, Guid id) : this(doc, id, -1) { }
        /// <summary>Stand-in only: a reference to face faceIndex of a Brep object (a sub-object pick).</summary>
        public ObjRef(RhinoDoc doc, Guid id, int faceIndex) { m_doc = doc; ObjectId = id; FaceIndex = faceIndex; }

        public Guid ObjectId { get; }
        public int FaceIndex { get; }
        public RhinoObject Object() => m_doc.Objects.FindId(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Brep Brep() => Geometry() as Brep;

        /// <summary>The picked face; a whole single-face Brep counts as its face.</summary>
        public BrepFace Face()
        {
            var b = Brep();
            if (b == null) return null;
            if (FaceIndex >= 0) return FaceIndex < b.Faces.Count ? b.Faces[FaceIndex] : null;
            return b.Faces.Count == 1 ? b.Faces[0] : null;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc m_doc;
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();
        private readonly List<ObjRef> m_selected = new List<ObjRef>();

        internal ObjectTable(RhinoDoc doc) { m_doc = doc; }

        public int Count => m_objects.Count;

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var o = new RhinoObject(m_doc, geometry, attributes);
            m_objects.Add(o);
            return o.Id;
        }
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

        public RhinoObject FindId(Guid id) => m_objects.FirstOrDefault(o => o.Id == id);
        public bool Delete(Guid objectId, bool quiet)
        {
            m_selected.RemoveAll(r => r.ObjectId == objectId);
            return m_objects.RemoveAll(o => o.Id == objectId) > 0;
        }

        /// <summary>Selects an object or, with a face index, one face of it (what the user would pick).</summary>
        public bool Select(ObjRef objref)
        {
            if (FindId(objref.ObjectId) == null) return false;
            m_selected.Add(objref);
            return true;
        }
        public bool Select(Guid objectId) => Select(new ObjRef(m_doc, objectId));
        public int UnselectAll()
        {
            int n = m_selected.Count;
            m_selected.Clear();
            return n;
        }
        public IList<ObjRef> SelectedObjRefs => m_selected.AsReadOnly();

        public IEnumerator<RhinoObject> GetEnumerator() => m_objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>No views are shown; a redraw is only counted.</summary>
    public partial class ViewTable
    {
        public void Redraw() { }
    }
}
