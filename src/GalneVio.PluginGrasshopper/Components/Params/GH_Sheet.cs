/*
 * Wraps a sheet metal part so Grasshopper can carry it as geometric data, preview it, bake it,
 * cast it and save it. The wrapped Value is the one source of truth, and the mesh, grain mesh,
 * edge wires and clipping box are lazily built caches derived from its brep. ClearCaches must run
 * whenever Value is replaced, or previews keep showing the old shape. Saving writes the brep, root
 * face index, identity and metadata. Reading rebuilds the sheet from the brep through
 * SolidSheetFactory, then reapplies metadata, id, units and input side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using Grasshopper;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Runtime;
using GalneVio.Contracts.Domain;
using SheetMetadata = GalneVio.Core.Domain.SheetMetadata;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Params
{
    public partial class GH_Sheet : GH_GeometricGoo<Sheet>, IGH_PreviewData, IGH_BakeAwareData
    {
        /// <summary>
        /// Shaded preview mesh, built once by EnsureMesh; it stays an empty Mesh, not null, when
        /// meshing yields nothing.
        /// </summary>
        private Mesh m_mesh;
        /// <summary>
        /// Textured mesh from Value.MeshWithGrain; it stays null when building fails, so the next
        /// request retries.
        /// </summary>
        private Mesh m_grainMesh;
        /// <summary>
        /// Brep edge curves for the wire preview, duplicated on first draw and disposed by
        /// ClearCaches.
        /// </summary>
        private Curve[] m_wires;
        /// <summary>
        /// Unset means "not computed yet"; ClippingBox fills it on demand.
        /// </summary>
        private BoundingBox m_clippingBox;

        #region IGH_BakeAwareData
        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            // Guid.Empty is the failure signal, both when nothing can be baked and when AddBrep
            // itself returns it.
            obj_guid = Guid.Empty;

            if (!(Value?.Brep != null)) return false;

            obj_guid = doc.Objects.AddBrep(Value.Brep, att);

            return obj_guid != Guid.Empty;
        }
        #endregion
        public GH_Sheet()
        {
            m_clippingBox = BoundingBox.Unset;
            Value = null;
        }

        public GH_Sheet(Sheet sheet)
        {
            m_clippingBox = BoundingBox.Unset;
            Value = sheet;
        }

        /// <summary>
        /// Clones the other sheet so the copy owns its own Value; caches are not copied and rebuild
        /// on first use. A null other, or one with no Value, leaves this Value unset.
        /// </summary>
        public GH_Sheet(GH_Sheet other)
        {
            m_clippingBox = BoundingBox.Unset;

            if (other != null && other.Value != null)
            {
                Value = other.Value.Clone();
            }
        }

        public override bool IsValid => Value != null && Value.Brep != null;

        public override string IsValidWhyNot
        {
            get
            {
                if (Value == null) return "The sheet is empty.";
                if (Value.Brep == null) return "The sheet has no geometry.";
                return string.Empty;
            }
        }

        public override string TypeName => "Sheet";
        public override string TypeDescription => "A sheet metal part: geometry plus its classified faces, bends, and thickness.";

        public override IGH_Goo Duplicate() => new GH_Sheet(this);

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Sheet(this);

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // An empty sheet reports BoundingBox.Empty, not Unset.
            if (Value?.Brep == null) return BoundingBox.Empty;

            var bbox = Value.Brep.GetBoundingBox(false);
            // Both identity checks let the box skip the transform; a non-identity xform moves the
            // axis-aligned box rather than the geometry.
            if (xform != Rhino.Geometry.Transform.Identity && !xform.IsIdentity)
            {
                bbox.Transform(xform);
            }

            return bbox;
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (Value?.Brep == null) return null;

            // Transformed produces a new sheet, so this instance and its caches stay untouched; a
            // null result propagates as null.
            var transformed = Value.Transformed(xform);
            if (transformed == null) return null;

            var result = new GH_Sheet(transformed);
            result.ClearCaches();
            return result;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            if (Value?.Brep == null) return null;

            // Morphing works on a duplicate brep of a clone, so the original sheet's geometry is
            // never bent.
            var synthetic = Value.Clone();
            var morphed = synthetic.Brep.DuplicateBrep();
            xmorph.Morph(morphed);

            try
            {
                // A morphed brep has no valid classification, so the sheet is rebuilt from it
                // around the same root face, and the clone's metadata is put back. Any failure
                // while rebuilding yields null instead of throwing into Grasshopper.
                var rebuilt = SolidSheetFactory.BuildSheet(morphed, synthetic.RootFaceIndex, false);
                var result = new GH_Sheet(rebuilt.CloneWithMetadata(synthetic.Metadata));
                result.ClearCaches();
                return result;
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            if (Value == null) return "Empty sheet";

            var parts = new List<string>();

            if (Value.Thickness > 0)
                parts.Add($"thickness {Value.Thickness:F2}");

            // Both items of Bounds count toward the shown total. For example, thickness 1.5 with
            // Bounds (2, 1) gives "Sheet (thickness 1.50, 3 bends)".
            int bends = Value.Bounds.Item1 + Value.Bounds.Item2;
            if (bends > 0)
                parts.Add(bends == 1 ? "1 bend" : $"{bends} bends");

            return parts.Count > 0 ? $"Sheet ({string.Join(", ", parts)})" : "Sheet";
        }

        public override object ScriptVariable() => Value;

        public override bool CastFrom(object source)
        {
            if (source == null) return false;

            if (source is Sheet sheet)
            {
                Value = sheet;
                return true;
            }

            if (source is GH_Sheet other)
            {
                // Unlike the copy constructor, this assigns other.Value without calling Clone.
                Value = other.Value;
                return true;
            }

            return false;
        }

        public override bool CastTo<T>(ref T target)
        {
            if (Value == null) return false;

            if (typeof(T) == typeof(Sheet))
            {
                target = (T)(object)Value;
                return true;
            }

            if (typeof(T) == typeof(ISheet))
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
                // The grain-textured mesh is preferred and the plain mesh is the fallback. Because
                // PlainMesh can return an empty Mesh, this cast can succeed with no faces.
                var geometry = GrainMesh() ?? PlainMesh();
                if (geometry != null)
                {
                    target = (T)(object)new GH_Mesh(geometry);
                    return true;
                }
            }

            return false;
        }

        #region GH_IO

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Nothing is written for an empty sheet, and false tells the caller the write did not
            // happen.
            if (Value == null) return false;

            if (Value.Brep != null)
            {
                var brepBytes = GH_Convert.CommonObjectToByteArray(Value.Brep);
                writer.SetByteArray("Brep", brepBytes);
            }

            writer.SetInt32("FormatVersion", 1);
            writer.SetGuid("Id", Value.Id);
            // Units goes through byte and Read reverses it as (UnitSystem)(byte), so both sides
            // must keep the same narrowing.
            writer.SetInt32("Units", (byte)Value.Units);
            // Optional values are written only when present; Read tests each key with ItemExists
            // before reading it.
            if (Value.InputSideIndex.HasValue)
                writer.SetInt32("InputSideIndex", Value.InputSideIndex.Value);

            writer.SetInt32("RootFaceIndex", Value.RootFaceIndex);
            writer.SetDouble("Thickness", Value.Thickness);
            writer.SetDouble("BendRadius", Value.BendRadius);
            writer.SetInt32("NumberOfFlanges", Value.NumberOfFlanges);
            // The counts written from here down are not read back by Read, which rebuilds the
            // sheet from the brep instead.
            writer.SetInt32("BendCount_Bends", Value.Bounds.Item1);
            writer.SetInt32("BendCount_Hems", Value.Bounds.Item2);
            writer.SetInt32("NumberOfIsolatedHoles", Value.NumberOfIsolatedHoles);
            writer.SetInt32("NumberOfNonIsolatedHoles", Value.NumberOfNonIsolatedHoles);
            writer.SetInt32("NumberOfCounterSinkHoles", Value.NumberOfCounterSinkHoles);
            writer.SetBoolean("IsFlatPart", Value.IsFlatPart);

            var metadata = Value.Metadata ?? SheetMetadata.Empty;
            writer.SetString("Meta_Material", metadata.Material);
            writer.SetInt32("Meta_Quantity", metadata.Quantity);
            writer.SetString("Meta_Name", metadata.Name);
            writer.SetString("Meta_PartNumber", metadata.PartNumber);
            writer.SetString("Meta_FinishSide0", metadata.FinishSide0);
            writer.SetString("Meta_FinishSide1", metadata.FinishSide1);
            if (metadata.SpacingOverride.HasValue)
                writer.SetDouble("Meta_SpacingOverride", metadata.SpacingOverride.Value);
            if (metadata.GrainDirection.HasValue)
            {
                var grainDirection = metadata.GrainDirection.Value;
                // The three grain components are always written together, which is why
                // ReadMetadata checks only Meta_GrainX.
                writer.SetDouble("Meta_GrainX", grainDirection.X);
                writer.SetDouble("Meta_GrainY", grainDirection.Y);
                writer.SetDouble("Meta_GrainZ", grainDirection.Z);
            }

            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                Brep brep = null;
                if (reader.ItemExists("Brep"))
                {
                    var brepBytes = reader.GetByteArray("Brep");
                    brep = GH_Convert.ByteArrayToCommonObject<Brep>(brepBytes);
                }

                // Without a brep nothing can be rebuilt, so the read fails.
                if (brep == null) return false;

                // A missing root face index is passed to the factory as -1.
                int rootFaceIndex = reader.ItemExists("RootFaceIndex") ? reader.GetInt32("RootFaceIndex") : -1;
                // The factory result replaces Value, and metadata is layered on afterwards with
                // CloneWithMetadata, so the sheet keeps its saved name, material and so on.
                Value = SolidSheetFactory.BuildSheet(brep, rootFaceIndex, false);
                Value = Value.CloneWithMetadata(ReadMetadata(reader));

                // Units and input side are applied only when an Id was saved. Without one, the
                // factory's id and units are kept, and a saved Units key is ignored.
                if (reader.ItemExists("Id"))
                {
                    var units = reader.ItemExists("Units")
                        ? (UnitSystem)(byte)reader.GetInt32("Units")
                        : Value.Units;
                    int? inputSideIndex = reader.ItemExists("InputSideIndex")
                        ? (int?)reader.GetInt32("InputSideIndex")
                        : null;

                    Value = Value.WithUnits(
                        reader.GetGuid("Id"),
                        units,
                        inputSideIndex);
                }

                // Caches are dropped because they may describe the previous Value.
                ClearCaches();
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as a corrupt byte array or a type mismatch on a key, makes
                // the read report failure rather than throw.
                return false;
            }
        }

        private static SheetMetadata ReadMetadata(GH_IO.Serialization.GH_IReader reader)
        {
            // Starting from Empty means every key that was not saved keeps Empty's default for
            // that field.
            var metadata = SheetMetadata.Empty;

            if (reader.ItemExists("Meta_Material"))
                metadata = metadata.WithMaterial(reader.GetString("Meta_Material"));
            if (reader.ItemExists("Meta_Quantity"))
                metadata = metadata.WithQuantity(reader.GetInt32("Meta_Quantity"));
            if (reader.ItemExists("Meta_Name"))
                metadata = metadata.WithName(reader.GetString("Meta_Name"));
            if (reader.ItemExists("Meta_PartNumber"))
                metadata = metadata.WithPartNumber(reader.GetString("Meta_PartNumber"));
            if (reader.ItemExists("Meta_FinishSide0"))
                metadata = metadata.WithFinishSide0(reader.GetString("Meta_FinishSide0"));
            if (reader.ItemExists("Meta_FinishSide1"))
                metadata = metadata.WithFinishSide1(reader.GetString("Meta_FinishSide1"));
            if (reader.ItemExists("Meta_SpacingOverride"))
                metadata = metadata.WithSpacingOverride(reader.GetDouble("Meta_SpacingOverride"));
            if (reader.ItemExists("Meta_GrainX"))
                metadata = metadata.WithGrainDirection(new Vector3d(
                    reader.GetDouble("Meta_GrainX"),
                    reader.GetDouble("Meta_GrainY"),
                    reader.GetDouble("Meta_GrainZ")));

            return metadata;
        }

        #endregion

        #region Preview Data Members

        public BoundingBox ClippingBox
        {
            get
            {
                // While there is no brep the box stays Unset and is recomputed on each access.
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

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (Value?.Brep == null) return;

            if (m_wires == null)
            {
                m_wires = Value.Brep.DuplicateEdgeCurves();
            }

            if (m_wires != null)
            {
                foreach (var crv in m_wires)
                {
                    args.Pipeline.DrawCurve(crv, args.Color, args.Thickness);
                }
            }
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            // Viewports that cannot shade skip meshing entirely, so no mesh is built just for wire
            // display.
            if (!args.Pipeline.SupportsShading || Value?.Brep == null) return;

            EnsureMesh(args.MeshingParameters);

            if (m_mesh != null)
            {
                args.Pipeline.DrawMeshShaded(m_mesh, args.Material);
            }
        }

        private void EnsureMesh(MeshingParameters parameters)
        {
            // The first meshing parameters win; later calls with different parameters reuse the
            // cached mesh until ClearCaches runs.
            if (m_mesh != null) return;
            if (Value?.Brep == null) return;

            var mp = parameters ?? MeshingParameters.Default;

            var meshes = Mesh.CreateFromBrep(Value.Brep, mp);
            if (meshes == null || meshes.Length == 0)
            {
                // Caching an empty mesh instead of null stops a failing brep from being remeshed
                // on every redraw.
                m_mesh = new Mesh();
                return;
            }

            if (meshes.Length == 1)
            {
                m_mesh = meshes[0];
                return;
            }

            // Meshing produces one mesh per brep face, and several are appended into a single mesh
            // so that drawing and casting handle one object.
            m_mesh = new Mesh();
            foreach (var partial in meshes)
            {
                m_mesh.Append(partial);
            }
        }

        private Mesh PlainMesh()
        {
            // Default parameters are used here, but if a preview already meshed the brep, that
            // cached mesh is returned instead.
            EnsureMesh(MeshingParameters.Default);

            return m_mesh;
        }

        private Mesh GrainMesh()
        {
            // A null Value returns the still-null cache without trying to build it.
            if (m_grainMesh != null || Value == null) return m_grainMesh;

            try
            {
                var textured = Value.MeshWithGrain(null);
                // MeshWithGrain returns separate meshes that are joined into one; an exception
                // leaves the cache null, and the caller falls back to PlainMesh.
                m_grainMesh = textured.Joined();
            }
            catch (Exception)
            {
            }

            return m_grainMesh;
        }

        /// <summary>
        /// Disposes the cached native geometry before dropping it. After this call every preview
        /// and mesh cast rebuilds from the current Value.
        /// </summary>
        public void ClearCaches()
        {
            m_mesh?.Dispose();
            m_mesh = null;
            m_grainMesh?.Dispose();
            m_grainMesh = null;

            if (m_wires != null)
            {
                foreach (var w in m_wires)
                {
                    w?.Dispose();
                }
                m_wires = null;
            }

            m_clippingBox = BoundingBox.Unset;
        }

        #endregion

        /// <summary>
        /// With the identity transform, GetBoundingBox returns the brep's own box without the
        /// transform step.
        /// </summary>
        public override BoundingBox Boundingbox => GetBoundingBox(Rhino.Geometry.Transform.Identity);
    }
}
