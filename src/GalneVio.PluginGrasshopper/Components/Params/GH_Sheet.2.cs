/*
 * Wraps a SheetMetalData value as Grasshopper geometric goo, so sheets can travel along wires and
 * be previewed, baked, cast and saved. Preview uses three lazily built caches: the mesh, the edge
 * curves and the clipping box. ClearCaches disposes and resets them, and Transform, Morph and Read
 * call it on the goo they produce. Write stores the Brep, root face index, counts and metadata.
 * Read rebuilds the sheet from only the Brep, root face index and metadata, so the other written
 * values are never read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.Params;

public class GH_Sheet : GH_GeometricGoo<SheetMetalData>, IGH_PreviewData, IGH_BakeAwareData
{
    /// <summary>
    /// Bakes only the Brep, without the sheet metadata. obj_guid is set to Empty first so the early
    /// return still has an out value, and success means AddBrep returned a non-empty id.
    /// </summary>
    public bool BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, out Guid obj_guid)
    {
        obj_guid = Guid.Empty;
        if (Value?.Geometry == null)
            return false;
        obj_guid = doc.Objects.AddBrep(Value.Geometry, att);
        return obj_guid != Guid.Empty;
    }

    /// <summary>
    /// Render mesh cache, built by EnsureMesh on the first shaded draw or mesh cast; null means not
    /// built yet.
    /// </summary>
    private Mesh? m_mesh;
    private Curve[]? m_wires;
    /// <summary>
    /// Unset marks the box as not yet computed; the first read of ClippingBox fills it.
    /// </summary>
    private BoundingBox m_clippingBox = BoundingBox.Unset;

    /// <summary>
    /// Leaves Value null (null! only silences the nullable warning), so IsValid stays false until
    /// CastFrom or Read sets a sheet.
    /// </summary>
    public GH_Sheet() => Value = null!;
    public GH_Sheet(SheetMetalData sheet) => Value = sheet;
    /// <summary>
    /// Takes other.Value.Duplicate() instead of the same instance; a null other or null value
    /// leaves Value at its default. Caches are not copied and start empty.
    /// </summary>
    public GH_Sheet(GH_Sheet other)
    {
        if (other?.Value != null)
            Value = other.Value.Duplicate();
    }

    public override bool IsValid => Value != null && Value.Geometry != null;
    public override string IsValidWhyNot => Value == null ? "No internal Sheet instance"
                                          : Value.Geometry == null ? "Sheet has no Brep geometry" : "";
    public override string TypeName => "Sheet";
    public override string TypeDescription => "Sheet metal part with geometry";
    /// <summary>
    /// Both Duplicate and DuplicateGeometry go through the copy constructor.
    /// </summary>
    public override IGH_Goo Duplicate() => new GH_Sheet(this);
    public override IGH_GeometricGoo DuplicateGeometry() => new GH_Sheet(this);

    public override BoundingBox GetBoundingBox(Transform xform)
    {
        if (Value?.Geometry == null)
            return BoundingBox.Empty;

        // The world-space box is transformed afterwards, so under a rotation it bounds the moved
        // corners and can be larger than the tight box of the rotated Brep.
        BoundingBox bbox = Value.Geometry.GetBoundingBox(false);
        if (xform != Rhino.Geometry.Transform.Identity && !xform.IsIdentity)
            bbox.Transform(xform);
        return bbox;
    }

    /// <summary>
    /// Returns a new goo around the result of Value.Transform and leaves this one unchanged; a null
    /// result gives null.
    /// </summary>
    public override IGH_GeometricGoo? Transform(Transform xform)
    {
        if (Value?.Geometry == null)
            return null;

        var xformedSheet = Value.Transform(xform);
        if (xformedSheet == null)
            return null;

        var duplicate = new GH_Sheet(xformedSheet);
        duplicate.ClearCaches();
        return duplicate;
    }

    /// <summary>
    /// Morphs a Brep copy taken from a duplicated sheet, then rebuilds the sheet with
    /// SheetMetalData.From using the old root face index and reattaches the metadata.
    /// </summary>
    public override IGH_GeometricGoo? Morph(SpaceMorph xmorph)
    {
        if (Value?.Geometry == null)
            return null;

        var source = Value.Duplicate();
        var morphedGeometry = source.Geometry.DuplicateBrep();
        xmorph.Morph(morphedGeometry);
        try
        {
            var morphedSheet = SheetMetalData.From(morphedGeometry, source.RootFaceIndex)
                                .WithMetadata(source.Meta);
            var duplicate = new GH_Sheet(morphedSheet);
            duplicate.ClearCaches();
            return duplicate;
        }
        catch
        {
            // If morph produces invalid geometry, return null
            return null;
        }
    }

    /// <summary>
    /// Example: thickness 1.5 with 3 bends and 1 hem gives "Sheet (t=1.50, b=4)"; zero thickness
    /// and no bends give plain "Sheet".
    /// </summary>
    public override string ToString()
    {
        if (Value == null)
            return "Null Sheet";

        var details = new List<string>();
        if (Value.Thickness > 0)
            details.Add($"t={Value.Thickness:F2}");
        int bends = Value.BendCount.Bends + Value.BendCount.Hems;
        if (bends > 0)
            details.Add($"b={bends}");
        return details.Count > 0 ? $"Sheet ({string.Join(", ", details)})" : "Sheet";
    }

    /// <summary>
    /// Scripts receive the SheetMetalData itself, not a copy.
    /// </summary>
    public override object ScriptVariable() => Value!;

    /// <summary>
    /// A GH_Sheet source shares its Value rather than duplicating it; any other type, a plain Brep
    /// included, is refused.
    /// </summary>
    public override bool CastFrom(object? source)
    {
        if (source == null) return false;
        if (source is SheetMetalData s) { Value = s; return true; }
        if (source is GH_Sheet g) { Value = g.Value; return true; }
        return false;
    }

    /// <summary>
    /// Targets are tried in order: the sheet, its Brep (the stored instance), a GH_Brep around it,
    /// then a mesh. The mesh cast builds and caches a mesh with default parameters, so a later
    /// shaded preview reuses it instead of meshing with the viewport's parameters.
    /// </summary>
    public override bool CastTo<T>(ref T target)
    {
        if (Value == null) return false;

        if (typeof(T) == typeof(SheetMetalData))
        {
            target = (T)(object)Value;
            return true;
        }
        if (typeof(T) == typeof(Brep) && Value.Geometry != null)
        {
            target = (T)(object)Value.Geometry;
            return true;
        }
        if (typeof(T) == typeof(GH_Brep) && Value.Geometry != null)
        {
            target = (T)(object)new GH_Brep(Value.Geometry);
            return true;
        }
        if (typeof(T) == typeof(GH_Mesh))
        {
            EnsureMesh(MeshingParameters.Default);
            if (m_mesh != null)
            {
                target = (T)(object)new GH_Mesh(m_mesh);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null Value writes nothing and returns false. A sheet without a Brep still writes its other
    /// fields, but Read then fails for lack of the "Brep" item. Null Meta is written as
    /// SheetMetadata.Default.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (Value == null)
            return false;

        if (Value.Geometry != null)
        {
            byte[] breps = GH_Convert.CommonObjectToByteArray(Value.Geometry);
            writer.SetByteArray("Brep", breps);
        }
        writer.SetInt32("RootFaceIndex", Value.RootFaceIndex);
        writer.SetDouble("Thickness", Value.Thickness);
        writer.SetDouble("BendRadius", Value.BendRadius);
        writer.SetInt32("NumberOfFlanges", Value.NumberOfFlanges);
        writer.SetInt32("BendCount_Bends", Value.BendCount.Bends);
        writer.SetInt32("BendCount_Hems", Value.BendCount.Hems);
        writer.SetInt32("NumberOfIsolatedHoles", Value.NumberOfIsolatedHoles);
        writer.SetInt32("NumberOfNonIsolatedHoles", Value.NumberOfNonIsolatedHoles);
        writer.SetInt32("NumberOfCounterSinkHoles", Value.NumberOfCounterSinkHoles);
        writer.SetBoolean("IsFlatPart", Value.IsFlatPart);

        var meta = Value.Meta ?? SheetMetadata.Default;
        writer.SetString("Meta_Material", meta.Material);
        writer.SetInt32("Meta_Quantity", meta.Quantity);
        writer.SetString("Meta_Name", meta.Name);
        writer.SetString("Meta_PartNumber", meta.PartNumber);
        writer.SetString("Meta_FinishSide0", meta.FinishSide0);
        writer.SetString("Meta_FinishSide1", meta.FinishSide1);

        return true;
    }

    /// <summary>
    /// RootFaceIndex falls back to −1 when absent. Any exception, including one from
    /// SheetMetalData.From, makes the read return false.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        try
        {
            Brep? brep = null;
            if (reader.ItemExists("Brep"))
            {
                var breps = reader.GetByteArray("Brep");
                brep = GH_Convert.ByteArrayToCommonObject<Brep>(breps);
            }
            if (brep is null)
                return false;

            int rootFaceIndex = reader.ItemExists("RootFaceIndex") ? reader.GetInt32("RootFaceIndex") : -1;
            Value = SheetMetalData.From(brep, rootFaceIndex);

            Value = Value.WithMetadata(ReadMetadata(reader));
            ClearCaches();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts from Default and applies each key that is present, so a file missing a key keeps that
    /// field's default.
    /// </summary>
    private static SheetMetadata ReadMetadata(GH_IO.Serialization.GH_IReader reader)
    {
        SheetMetadata meta = SheetMetadata.Default;

        if (reader.ItemExists("Meta_Material"))
            meta = meta.WithMaterial(reader.GetString("Meta_Material"));
        if (reader.ItemExists("Meta_Quantity"))
            meta = meta.WithQuantity(reader.GetInt32("Meta_Quantity"));
        if (reader.ItemExists("Meta_Name"))
            meta = meta.WithName(reader.GetString("Meta_Name"));
        if (reader.ItemExists("Meta_PartNumber"))
            meta = meta.WithPartNumber(reader.GetString("Meta_PartNumber"));
        if (reader.ItemExists("Meta_FinishSide0"))
            meta = meta.WithFinishSide0(reader.GetString("Meta_FinishSide0"));
        if (reader.ItemExists("Meta_FinishSide1"))
            meta = meta.WithFinishSide1(reader.GetString("Meta_FinishSide1"));

        return meta;
    }

    /// <summary>
    /// Computed once and cached; without geometry it stays Unset and is recomputed on each read.
    /// </summary>
    public BoundingBox ClippingBox
    {
        get
        {
            if (!m_clippingBox.IsValid && Value?.Geometry != null)
            {
                m_clippingBox = Value.Geometry.GetBoundingBox(false);
            }
            return m_clippingBox;
        }
    }

    /// <summary>
    /// Edge curves are duplicated on the first draw and reused until ClearCaches.
    /// </summary>
    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
        if (Value?.Geometry == null)
            return;

        if (m_wires == null)
        {
            m_wires = Value.Geometry.DuplicateEdgeCurves();
        }

        if (m_wires != null)
        {
            foreach (var curve in m_wires)
            {
                args.Pipeline.DrawCurve(curve, args.Color, args.Thickness);
            }
        }
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
        if (!args.Pipeline.SupportsShading || Value?.Geometry == null)
            return;

        EnsureMesh(args.MeshingParameters);
        if (m_mesh != null)
            args.Pipeline.DrawMeshShaded(m_mesh, args.Material);
    }

    /// <summary>
    /// Does nothing when a mesh is cached. If meshing yields nothing, an empty Mesh is cached, so
    /// meshing is not retried before ClearCaches and nothing is drawn. Several meshes are appended
    /// into one.
    /// </summary>
    private void EnsureMesh(MeshingParameters? parameters)
    {
        if (m_mesh != null)
            return;
        if (Value?.Geometry == null)
            return;
        if (parameters == null)
            parameters = MeshingParameters.Default;

        var meshes = Mesh.CreateFromBrep(Value.Geometry, parameters);
        if (meshes == null || meshes.Length == 0)
        {
            m_mesh = new Mesh();
            return;
        }

        if (meshes.Length == 1)
        {
            m_mesh = meshes[0];
            return;
        }

        m_mesh = new Mesh();
        foreach (Mesh m in meshes)
        {
            m_mesh.Append(m);
        }
    }

    /// <summary>
    /// Disposes and drops all three caches, so the next draw or cast rebuilds them from the current
    /// Value.
    /// </summary>
    public void ClearCaches()
    {
        m_mesh?.Dispose();
        m_mesh = null;

        if (m_wires != null)
        {
            foreach (var wire in m_wires)
            {
                wire?.Dispose();
            }
            m_wires = null;
        }

        m_clippingBox = BoundingBox.Unset;
    }

    /// <summary>
    /// Uses the identity transform, so GetBoundingBox skips the transform step.
    /// </summary>
    public override BoundingBox Boundingbox => GetBoundingBox(Rhino.Geometry.Transform.Identity);
}
