// Stand-in for Grasshopper (the host program): goo (the wrappers data travels in) and the built-in goo types. Not the real SDK.
using System;
using System.Drawing;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        BoundingBox GetBoundingBox(Transform xform);
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
        IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    public abstract partial class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T internal_data) { m_value = internal_data; }
        protected GH_Goo(GH_Goo<T> other) { m_value = other.m_value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public abstract bool IsValid { get; }
        public virtual string IsValidWhyNot => IsValid ? string.Empty : $"Invalid {TypeName}";
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();
        public virtual object ScriptVariable() => Value;
        public virtual bool CastFrom(object source) => false;

        /// <summary>Gives the value when it is a Q.</summary>
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            return false;
        }
        bool IGH_Goo.CastTo<Q>(out Q target)
        {
            target = default(Q);
            return CastTo(ref target);
        }

        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public abstract partial class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }

        public override bool IsValid => m_value != null;
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public abstract BoundingBox Boundingbox { get; }
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    /// <summary>Built-in value goo: converts through GH_Convert both ways.</summary>
    public abstract partial class GH_ValueGoo<T> : GH_Goo<T>
    {
        protected GH_ValueGoo() { }
        protected GH_ValueGoo(T v) : base(v) { }
        public override bool IsValid => m_value != null;
        public override string TypeDescription => "A " + TypeName.ToLowerInvariant();
        public override string ToString() => GH_Convert.ToText(m_value);
        public override bool CastFrom(object source)
        {
            if (!GH_Convert.TryConvert(source, typeof(T), out var v)) return false;
            m_value = (T)v;
            return true;
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (!GH_Convert.TryConvert(m_value, typeof(Q), out var v)) return false;
            target = (Q)v;
            return true;
        }
    }

    public partial class GH_Number : GH_ValueGoo<double>
    {
        public GH_Number() { }
        public GH_Number(double v) : base(v) { }
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetDouble("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetDouble("number"); return true; }
    }

    public partial class GH_Integer : GH_ValueGoo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int v) : base(v) { }
        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetInt32("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetInt32("number"); return true; }
    }

    public partial class GH_Boolean : GH_ValueGoo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool v) : base(v) { }
        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("boolean", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetBoolean("boolean"); return true; }
    }

    public partial class GH_String : GH_ValueGoo<string>
    {
        public GH_String() { }
        public GH_String(string v) : base(v) { }
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetString("string", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetString("string"); return true; }
    }

    public partial class GH_Point : GH_ValueGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d v) : base(v) { }
        public override string TypeName => "Point";
        /// <summary>
        /// GH_Point, GH_Vector, GH_Plane, GH_Line, GH_Rectangle and GH_Transform keep the base
        /// Write and Read here. Those store nothing and restore nothing, and just return true, so a
        /// saved value comes back as the default. The real Grasshopper types serialize their
        /// values.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
    }

    public partial class GH_Vector : GH_ValueGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d v) : base(v) { }
        public override string TypeName => "Vector";
        public override IGH_Goo Duplicate() => new GH_Vector(m_value);
    }

    public partial class GH_Plane : GH_ValueGoo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane p) : base(p) { }
        public override string TypeName => "Plane";
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
    }

    public partial class GH_Line : GH_ValueGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line l) : base(l) { }
        public override string TypeName => "Line";
        public override IGH_Goo Duplicate() => new GH_Line(m_value);
    }

    public partial class GH_Rectangle : GH_ValueGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d r) : base(r) { }
        public override string TypeName => "Rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
    }

    public partial class GH_Transform : GH_ValueGoo<Rhino.Geometry.Transform>
    {
        public GH_Transform() { }
        public GH_Transform(Rhino.Geometry.Transform v) : base(v) { }
        public override string TypeName => "Transform";
        public override IGH_Goo Duplicate() => new GH_Transform(m_value);
    }

    /// <summary>A colour; Value is the display material made from it.</summary>
    public partial class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material() { }
        public GH_Material(Color c) : base(new DisplayMaterial(c)) { }
        public GH_Material(DisplayMaterial m) : base(m) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Material";
        public override string TypeDescription => "A display material";
        public override IGH_Goo Duplicate() => new GH_Material(m_value);
        public override string ToString() => "Material";
        public override bool CastFrom(object source)
        {
            if (source is DisplayMaterial m) { m_value = m; return true; }
            if (source is Color c) { m_value = new DisplayMaterial(c); return true; }
            return false;
        }
    }

    /// <summary>Holds any object; wrapping other goo keeps the goo itself as the value.</summary>
    public partial class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object v) : base(v) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override string TypeDescription => "A wrapped object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
        public override string ToString() => m_value?.ToString() ?? "Null";
        public override bool CastFrom(object source)
        {
            m_value = source is GH_ObjectWrapper w ? w.m_value : source;
            return true;
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (m_value is Q q) { target = q; return true; }
            if (m_value is IGH_Goo g && g.CastTo(out Q gq)) { target = gq; return true; }
            return false;
        }
    }

    /// <summary>Built-in geometry goo: previews, bakes and converts its geometry.</summary>
    public abstract partial class GH_GeometryGoo<T> : GH_GeometricGoo<T>, IGH_PreviewData, IGH_BakeAwareData where T : GeometryBase
    {
        protected GH_GeometryGoo() { }
        protected GH_GeometryGoo(T v) : base(v) { }
        public override string TypeDescription => "A " + TypeName.ToLowerInvariant();
        public override string ToString() => m_value == null ? "Null " + TypeName : TypeName;
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override BoundingBox GetBoundingBox(Rhino.Geometry.Transform xform)
        {
            var b = Boundingbox;
            b.Transform(xform);
            return b;
        }
        public override IGH_GeometricGoo Transform(Rhino.Geometry.Transform xform)
        {
            var dup = (GH_GeometryGoo<T>)DuplicateGeometry();
            dup.m_value?.Transform(xform);
            return dup;
        }
        /// <summary>
        /// In this stub, Morph throws for every built-in geometry goo. The real GH_Brep and
        /// GH_Curve return a morphed duplicate of their geometry.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => throw new NotSupportedException("Grasshopper stand-in: morphing built-in geometry goo");
        public override bool CastFrom(object source)
        {
            if (!GH_Convert.TryConvert(source, typeof(T), out var v)) return false;
            m_value = (T)v;
            return true;
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (!GH_Convert.TryConvert(m_value, typeof(Q), out var v)) return false;
            target = (Q)v;
            return true;
        }
        public BoundingBox ClippingBox => Boundingbox;
        public abstract void DrawViewportWires(GH_PreviewWireArgs args);
        public virtual void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
        public abstract bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public partial class GH_Brep : GH_GeometryGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep brep) : base(brep) { }
        public override string TypeName => "Brep";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Brep(m_value?.DuplicateBrep());
        public override void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (m_value == null) return;
            foreach (var c in m_value.DuplicateEdgeCurves()) args.Pipeline.DrawCurve(c, args.Color, args.Thickness);
        }
        public override void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (m_value != null) args.Pipeline.DrawBrepShaded(m_value, args.Material);
        }
        public override bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = m_value == null ? Guid.Empty : doc.Objects.AddBrep(m_value, att);
            return obj_guid != Guid.Empty;
        }
        public override bool Write(GH_IWriter writer) { if (m_value != null) writer.SetByteArray("brep", GH_Convert.CommonObjectToByteArray(m_value)); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.ItemExists("brep") ? GH_Convert.ByteArrayToCommonObject<Brep>(reader.GetByteArray("brep")) : null; return true; }
    }

    public partial class GH_Curve : GH_GeometryGoo<Curve>
    {
        /// <summary>
        /// Unlike GH_Brep here, GH_Curve and GH_Mesh keep the base Write and Read, which write and
        /// read nothing. The real types store their geometry when a file is saved.
        /// </summary>
        public GH_Curve() { }
        public GH_Curve(Curve curve) : base(curve) { }
        public override string TypeName => "Curve";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(m_value?.DuplicateCurve());
        public override void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (m_value != null) args.Pipeline.DrawCurve(m_value, args.Color, args.Thickness);
        }
        public override bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = m_value == null ? Guid.Empty : doc.Objects.AddCurve(m_value, att);
            return obj_guid != Guid.Empty;
        }
    }

    public partial class GH_Mesh : GH_GeometryGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override string TypeName => "Mesh";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Mesh(m_value?.DuplicateMesh());
        public override void DrawViewportWires(GH_PreviewWireArgs args) { }
        public override void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (m_value != null) args.Pipeline.DrawMeshShaded(m_value, args.Material);
        }
        public override bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = m_value == null ? Guid.Empty : doc.Objects.AddMesh(m_value, att);
            return obj_guid != Guid.Empty;
        }
    }
}
