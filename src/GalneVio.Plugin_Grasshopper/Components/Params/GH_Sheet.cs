/*
 * Wraps a sheet-metal domain object so Grasshopper can pass it between components, preview it,
 * bake it, cast it and save it in definitions. Geometry work goes through the sheet's Brep, and a
 * null Value or null Brep makes most members return false, null or an empty result. The shaded
 * mesh, edge wires and clipping box are built lazily on first use and cached per instance.
 * ClearCaches disposes and resets all three, so it has to run whenever the held geometry changes.
 * Saving writes the Brep and root face index, and loading rebuilds the sheet from those two values
 * through SheetFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using Rhino.DocObjects;

namespace GalneVio.Plugin_Grasshopper.Components.Params;

public class GH_Sheet : GH_GeometricGoo<Core.Domain.Sheet>, IGH_PreviewData, IGH_BakeAwareData
{
    /// <summary>
    /// Combined render mesh built by EnsureMesh and reused for every later preview or mesh cast
    /// until ClearCaches.
    /// </summary>
    private Mesh? m_mesh = null;
    /// <summary>
    /// Edge curves duplicated from the Brep on the first wire draw; they are owned here and
    /// disposed in ClearCaches.
    /// </summary>
    private Curve[]? m_wires = null;

    /// <summary>
    /// Adds only the Brep to the Rhino document and returns false when there is no Brep or the add
    /// gives back an empty Guid.
    /// </summary>
    public bool BakeGeometry(Rhino.RhinoDoc doc, ObjectAttributes? att, out Guid obj_guid)
    {
        obj_guid = Guid.Empty;
        if (Value?.Brep == null) return false;
        obj_guid = doc.Objects.AddBrep(Value.Brep, att);
        return obj_guid != Guid.Empty;
    }


    // Fields
    private BoundingBox m_clippingBox = BoundingBox.Unset;

    // Constructors
    public GH_Sheet()
    {
        Value = null;
    }

    public GH_Sheet(Core.Domain.Sheet sheet)
    {
        Value = sheet;
    }

    /// <summary>
    /// Clones the other sheet's Value, and a null source leaves Value unset; the cached preview
    /// data is never copied, so the new instance rebuilds it when needed.
    /// </summary>
    public GH_Sheet(GH_Sheet other)
    {
        if (other?.Value != null)
        {
            Value = other.Value.Clone();
        }
    }

    // IGH_Goo Implementation
    public override bool IsValid => Value != null && Value.Brep != null;

    public override string IsValidWhyNot
    {
        get
        {
            if (Value == null) return "No internal Sheet instance";
            if (Value.Brep == null) return "Sheet has no Brep geometry";
            return string.Empty;
        }
    }

    public override string TypeName => "Sheet";
    public override string TypeDescription => "Sheet metal part with geometry";

    public override IGH_Goo Duplicate()
    {
        return new GH_Sheet(this);
    }

    public override IGH_GeometricGoo DuplicateGeometry()
    {
        return new GH_Sheet(this);
    }

    /// <summary>
    /// Returns an empty box when there is no Brep, and applies the transform only when it is not
    /// identity, so the identity path costs nothing extra.
    /// </summary>
    public override BoundingBox GetBoundingBox(Transform xform)
    {
        if (Value?.Brep == null)
            return BoundingBox.Empty;

        var bbox = Value.Brep.GetBoundingBox(false);
        if (xform != Rhino.Geometry.Transform.Identity && !xform.IsIdentity)
        {
            bbox.Transform(xform);
        }
        return bbox;
    }

    public override IGH_GeometricGoo? Transform(Transform xform)
    {
        if (Value?.Brep == null)
            return null;

        // The domain object transforms its own geometry and returns a new sheet, and a null result
        // is passed on as null.
        var transformedSheet = Value.TransformGeometry(xform);
        if (transformedSheet == null)
            return null;

        var result = new GH_Sheet(transformedSheet);
        result.ClearCaches();
        return result;
    }

    public override IGH_GeometricGoo? Morph(SpaceMorph xmorph)
    {
        if (Value?.Brep == null)
            return null;

        // The morph works on a duplicate of the cloned Brep, so this instance's geometry stays as
        // it is.
        var sheet = Value.Clone();
        var morphedBrep = sheet.Brep.DuplicateBrep();
        xmorph.Morph(morphedBrep);

        // Create new Sheet from morphed brep
        try
        {
            // Rebuilds a full sheet from the deformed Brep using the old root face index; if the
            // factory throws on a Brep it cannot interpret, the morph yields null instead of an
            // exception.
            var morphedSheet = SheetFactory.CreateSheet(morphedBrep, sheet.RootFaceIndex, false);
            var result = new GH_Sheet(morphedSheet);
            result.ClearCaches();
            return result;
        }
        catch
        {
            // If morphing fails to create valid sheet, return null
            return null;
        }
    }

    public override string ToString()
    {
        if (Value == null)
            return "Null Sheet";

        var parts = new List<string>();

        if (Value.Thickness > 0)
            parts.Add($"t={Value.Thickness:F2}");

        // The bend entry appears only when the first count is positive and shows the sum of both
        // counts; for example, 3 bends and 1 hem show b=4, while 0 bends hides the entry even if
        // there are hems.
        if (Value.BendCount.Item1 > 0)
            parts.Add($"b={Value.BendCount.Item1 + Value.BendCount.Item2} ");

        return parts.Count > 0 ? $"Sheet ({string.Join(", ", parts)})" : "Sheet";
    }

    public override object ScriptVariable()
    {
        return Value;
    }

    public override bool CastFrom(object source)
    {
        if (source == null) return false;

        if (source is Core.Domain.Sheet sheet)
        {
            Value = sheet;
            return true;
        }

        if (source is GH_Sheet ghSheet)
        {
            Value = ghSheet.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Supported targets are the domain Sheet, a raw Brep and a GH_Brep wrapper, which shares the
    /// same Brep, plus a GH_Mesh built from the cached render mesh.
    /// </summary>
    public override bool CastTo<T>(ref T target)
    {
        if (Value == null) return false;

        if (typeof(T) == typeof(Core.Domain.Sheet))
        {
            target = (T)(object)Value;
            return true;
        }

        if (typeof(T) == typeof(Brep) && Value.Brep != null)
        {
            target = (T)(object)Value.Brep;
            return true;
        }

        if (typeof(T) == typeof(GH_Brep) && Value.Brep != null)
        {
            target = (T)(object)new GH_Brep(Value.Brep);
            return true;
        }

        if (typeof(T) == typeof(GH_Mesh))
        {
            // Uses default meshing, and because EnsureMesh keeps the first mesh it builds, later
            // shaded previews reuse this mesh rather than meshing again with their own parameters.
            EnsureMesh(MeshingParameters.Default);
            if (m_mesh != null)
            {
                target = (T)(object)new GH_Mesh(m_mesh);
                return true;
            }
        }

        return false;
    }

    // Serialization
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Returns false without writing anything when there is no sheet.
        if (Value == null) return false;

        if (Value.Brep != null)
        {
            // Write brep geometry directly using OpenNURBS
            byte[] brepBytes = Grasshopper.Kernel.GH_Convert.CommonObjectToByteArray(Value.Brep);
            writer.SetByteArray("Brep", brepBytes);
        }

        // Serialize basic properties that constructor needs
        writer.SetInt32("RootFaceIndex", Value.RootFaceIndex);

        // Serialize core properties for reconstruction
        writer.SetDouble("Thickness", Value.Thickness);
        writer.SetDouble("BendRadius", Value.BendRadius);
        writer.SetInt32("NumberOfFlanges", Value.NumberOfFlanges);
        writer.SetInt32("BendCount_Bends", Value.BendCount.Item1);
        writer.SetInt32("BendCount_Hems", Value.BendCount.Item2);
        writer.SetInt32("NumberOfIsolatedHoles", Value.NumberOfIsolatedHoles);
        writer.SetInt32("NumberOfNonIsolatedHoles", Value.NumberOfNonIsolatedHoles);
        writer.SetInt32("NumberOfCounterSinkHoles", Value.NumberOfCounterSinkHoles);
        writer.SetBoolean("IsFlatPart", Value.IsFlatPart);

        return true;
    }

    /// <summary>
    /// Only the Brep and RootFaceIndex entries are read back, and -1 is used when the index is
    /// absent; the other written values play no part here. A missing or unreadable Brep, or any
    /// exception, returns false.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        try
        {
            // Read brep geometry
            Brep? brep = null;
            if (reader.ItemExists("Brep"))
            {
                byte[] brepBytes = reader.GetByteArray("Brep");
                brep = Grasshopper.Kernel.GH_Convert.ByteArrayToCommonObject<Brep>(brepBytes);
            }

            if (brep == null) return false;

            // Read root face index and create sheet
            var rootFaceIndex = reader.ItemExists("RootFaceIndex") ? reader.GetInt32("RootFaceIndex") : -1;
            Value = SheetFactory.CreateSheet(brep, rootFaceIndex, false);

            // Drops any mesh, wires or box from earlier geometry so the preview matches the newly
            // read sheet.
            ClearCaches();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }


    // IGH_PreviewData Members
    public BoundingBox ClippingBox
    {
        get
        {
            // The box is computed once and cached, and it stays Unset when there is no Brep.
            if (!m_clippingBox.IsValid)
            {
                if (Value?.Brep != null)
                {
                    m_clippingBox = Value.Brep.GetBoundingBox(false);
                }
            }
            return m_clippingBox;
        }
    }

    // Preview Methods
    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
        if (Value?.Brep == null) return;

        // Draw brep edges as wires
        if (m_wires == null)
        {
            m_wires = Value.Brep.DuplicateEdgeCurves();
        }

        if (m_wires != null)
        {
            foreach (var wire in m_wires)
            {
                args.Pipeline.DrawCurve(wire, args.Color, args.Thickness);
            }
        }
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
        // Returns early in non-shaded display modes, so no mesh is built just for a wireframe
        // view.
        if (!args.Pipeline.SupportsShading || Value?.Brep == null) return;

        // Create and cache mesh
        EnsureMesh(args.MeshingParameters);
        if (m_mesh != null)
        {
            args.Pipeline.DrawMeshShaded(m_mesh, args.Material);
        }
    }

    /// <summary>
    /// Does nothing once a mesh is cached. A failed meshing caches an empty Mesh, so it is not
    /// retried on every redraw, and several per-face meshes are appended into one.
    /// </summary>
    private void EnsureMesh(MeshingParameters? parameters)
    {
        if (m_mesh != null) return;
        if (Value?.Brep == null) return;

        // Use default parameters if none provided
        if (parameters == null)
            parameters = MeshingParameters.Default;

        var meshes = Mesh.CreateFromBrep(Value.Brep, parameters);
        if (meshes == null || meshes.Length == 0)
        {
            // Create empty mesh as fallback
            m_mesh = new Mesh();
            return;
        }

        // Use first mesh or combine all meshes
        if (meshes.Length == 1)
        {
            m_mesh = meshes[0];
        }
        else
        {
            m_mesh = new Mesh();
            foreach (var mesh in meshes)
            {
                m_mesh.Append(mesh);
            }
        }
    }

    /// <summary>
    /// Disposes the cached mesh and wire curves and resets the box to Unset, so the next preview or
    /// cast rebuilds all three from the current Brep.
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
    /// Uses the identity transform, so this is the untransformed box of the Brep.
    /// </summary>
    public override BoundingBox Boundingbox => GetBoundingBox(Rhino.Geometry.Transform.Identity);


}
