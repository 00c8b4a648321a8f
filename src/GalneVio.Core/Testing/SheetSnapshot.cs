using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.FaceNodes;
using Nesting;

namespace GalneVio.Core.Testing
{
    /// <summary>
    /// Captures a complete snapshot of sheet properties for testing and comparison.
    /// </summary>
    internal class SheetSnapshot
    {
        /// <summary>
        /// Material thickness of the sheet.
        /// </summary>
        public double Thickness { get; set; }

        /// <summary>
        /// Inner bend radius used for bending calculations.
        /// </summary>
        public double BendRadius { get; set; }

        /// <summary>
        /// Zero-based index of the root face (datum reference face).
        /// </summary>
        public int RootFaceIndex { get; set; }

        /// <summary>
        /// Whether the sheet is flat with no bends.
        /// </summary>
        public bool IsFlatPart { get; set; }

        /// <summary>
        /// Total number of flange faces in the sheet.
        /// </summary>
        public int NumberOfFlanges { get; set; }

        /// <summary>
        /// Total number of bend operations.
        /// </summary>
        public int NumberOfBends { get; set; }

        /// <summary>
        /// Total number of hem bends.
        /// </summary>
        public int NumberOfHems { get; set; }

        /// <summary>
        /// Number of holes not connected to any edge of the sheet.
        /// </summary>
        public int NumberOfIsolatedHoles { get; set; }

        /// <summary>
        /// Number of holes connected to at least one edge.
        /// </summary>
        public int NumberOfNonIsolatedHoles { get; set; }

        /// <summary>
        /// Number of countersunk holes in the sheet.
        /// </summary>
        public int NumberOfCounterSinkHoles { get; set; }

        /// <summary>
        /// Total number of holes in the sheet.
        /// </summary>
        public int TotalHoles { get; set; }

        /// <summary>
        /// Number of faces in the Brep geometry.
        /// </summary>
        public int BrepFaceCount { get; set; }

        /// <summary>
        /// Number of edges in the Brep geometry.
        /// </summary>
        public int BrepEdgeCount { get; set; }

        /// <summary>
        /// Number of vertices in the Brep geometry.
        /// </summary>
        public int BrepVertexCount { get; set; }

        /// <summary>
        /// Bounding box of the sheet geometry.
        /// </summary>
        public SheetBoundingBoxSnapshot BoundingBox { get; set; }

        /// <summary>
        /// Number of nodes in the face graph attribute.
        /// </summary>
        public int GraphFaceCount { get; set; }

        /// <summary>
        /// Number of edges in the face graph attribute.
        /// </summary>
        public int GraphEdgeCount { get; set; }

        /// <summary>
        /// Detailed per-face attributes.
        /// </summary>
        public List<SheetFaceSnapshot> Faces { get; set; }
        /// <summary>
        /// One entry per bend group, in label order; see CaptureBendFeatures.
        /// </summary>
        public List<BendFeatureSnapshot> BendFeatures { get; set; }

        /// <summary>
        /// Captures a complete snapshot from an existing sheet.
        /// </summary>
        /// <param name="sheet">The source Sheet to capture.</param>
        /// <returns>A new snapshot containing all sheet properties.</returns>
        public static SheetSnapshot Capture(Sheet sheet)
        {
            if (sheet == null)
                throw new ArgumentNullException(nameof(sheet));

            // Built once and shared, so face entries and bend features use the same group numbers.
            var bendGroupIndices = BuildBendGroupIndices(sheet);

            // Lengths and the box are rounded to 6 decimals, so differences below that do not
            // change a snapshot. Bend and hem counts come from the two items of sheet.Bounds.
            return new SheetSnapshot
            {
                Thickness = Math.Round(sheet.Thickness, 6),
                BendRadius = Math.Round(sheet.BendRadius, 6),
                RootFaceIndex = sheet.RootFaceIndex,
                IsFlatPart = sheet.IsFlatPart,
                NumberOfFlanges = sheet.NumberOfFlanges,
                NumberOfBends = sheet.Bounds.Item1,
                NumberOfHems = sheet.Bounds.Item2,
                NumberOfIsolatedHoles = sheet.NumberOfIsolatedHoles,
                NumberOfNonIsolatedHoles = sheet.NumberOfNonIsolatedHoles,
                NumberOfCounterSinkHoles = sheet.NumberOfCounterSinkHoles,
                TotalHoles = sheet.NumberOfHoles,
                BrepFaceCount = sheet.Brep.Faces.Count,
                BrepEdgeCount = sheet.Brep.Edges.Count,
                BrepVertexCount = sheet.Brep.Vertices.Count,
                BoundingBox = CaptureBoundingBox(sheet.GetBoundingBox()),
                GraphFaceCount = sheet.FaceGraph.GetFaceNodes().Count,
                GraphEdgeCount = sheet.FaceGraph.GetEdges().Count,
                Faces = CaptureFaces(sheet, bendGroupIndices),
                BendFeatures = CaptureBendFeatures(sheet, bendGroupIndices)
            };
        }

        /// <summary>
        /// Numbers bend groups in deterministic first-visit order using DisplayId.
        /// Opposite hem edges intentionally share one group number.
        /// </summary>
        private static Dictionary<Guid, int> BuildBendGroupIndices(Sheet sheet)
        {
            var indices = new Dictionary<Guid, int>();
            // Ordinal ordering by label makes numbering independent of dictionary order and
            // culture.
            foreach (var bend in sheet.GetFaceNodes().Values
                .OfType<BendableFace>()
                .OrderBy(b => b.GetLabel(), StringComparer.Ordinal))
            {
                if (!indices.ContainsKey(bend.GetBendGroupId()))
                {
                    // indices.Count before the insert yields 0, 1, 2 and so on in first-seen
                    // order. A face whose group is already present keeps that group's number.
                    indices[bend.GetBendGroupId()] = indices.Count;
                }
            }

            return indices;
        }

        /// <summary>
        /// Volume is taken from the unrounded box, then rounded on its own.
        /// </summary>
        private static SheetBoundingBoxSnapshot CaptureBoundingBox(Rhino.Geometry.BoundingBox bb)
        {
            return new SheetBoundingBoxSnapshot
            {
                MinX = Math.Round(bb.Min.X, 6),
                MinY = Math.Round(bb.Min.Y, 6),
                MinZ = Math.Round(bb.Min.Z, 6),
                MaxX = Math.Round(bb.Max.X, 6),
                MaxY = Math.Round(bb.Max.Y, 6),
                MaxZ = Math.Round(bb.Max.Z, 6),
                Volume = Math.Round(bb.Volume, 6)
            };
        }

        private static List<SheetFaceSnapshot> CaptureFaces(
            Sheet sheet,
            IReadOnlyDictionary<Guid, int> bendGroupIndices)
        {
            var faces = new List<SheetFaceSnapshot>();

            // Faces are listed by index, so the order does not depend on the dictionary.
            foreach (var face in sheet.GetFaceNodes().Values.OrderBy(f => f.GetIndex()))
            {
                // FlangeFace is tested first, so a face of both types gets only FlangeData. Other
                // face types leave both fields null.
                var faceSnapshot = new SheetFaceSnapshot
                {
                    FaceIndex = face.GetIndex(),
                    FaceType = face.GetType().Name,
                    DisplayId = face.GetLabel(),
                    SideIndex = face.GetGroupId(),
                    IsRootFace = face.IsRootFace()
                };

                // Type-specific properties using pattern matching
                if (face is FlangeFace flange)
                {
                    faceSnapshot.FlangeData = new FlangeData
                    {
                        SideIndex = flange.GetGroupId()
                    };
                }
                else if (face is BendableFace bendable)
                {
                    faceSnapshot.BendableData = new BendableData
                    {
                        BendDirection = bendable.GetBendDirection().ToString(),
                        BendingAngleDegrees = Math.Round(bendable.GetBendAngle() * 180.0 / Math.PI, 2),
                        BendingAngleRadians = Math.Round(bendable.GetBendAngle(), 6),
                        LocalBendRadius = Math.Round(bendable.GetLocalBendRadius(), 6),
                        BendGroupIndex = bendGroupIndices[bendable.GetBendGroupId()],
                        IsHem = bendable is HemFace
                    };
                }

                faces.Add(faceSnapshot);
            }

            return faces;
        }

        /// <summary>
        /// Captures one entry per bend group in the layout, in DisplayId
        /// order. Opposite hem edges share a group and are reported once.
        /// </summary>
        private static List<BendFeatureSnapshot> CaptureBendFeatures(
            Sheet sheet,
            IReadOnlyDictionary<Guid, int> bendGroupIndices)
        {
            var features = new List<BendFeatureSnapshot>();
            var seen = new HashSet<Guid>();

            foreach (var bend in sheet.GetFaceNodes().Values
                .OfType<BendableFace>()
                .OrderBy(b => b.GetLabel(), StringComparer.Ordinal))
            {
                // HashSet.Add returns false on a repeat. The first face of each group in label
                // order supplies that group's label, angle and radius.
                if (!seen.Add(bend.GetBendGroupId()))
                {
                    continue;
                }

                features.Add(new BendFeatureSnapshot
                {
                    DisplayId = bend.GetLabel(),
                    Type = bend is HemFace ? "Hem" : "Bend",
                    AngleDegrees = Math.Round(bend.GetBendAngle() * 180.0 / Math.PI, 2),
                    AngleRadians = Math.Round(bend.GetBendAngle(), 6),
                    Direction = bend.GetBendDirection().ToString(),
                    Radius = Math.Round(bend.GetLocalBendRadius(), 6),
                    BendGroupIndex = bendGroupIndices[bend.GetBendGroupId()]
                });
            }

            return features;
        }
    }

    /// <summary>
    /// Snapshot of bounding box dimensions.
    /// </summary>
    internal class SheetBoundingBoxSnapshot
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public double Volume { get; set; }
    }

    /// <summary>
    /// Snapshot of face attributes.
    /// </summary>
    internal class SheetFaceSnapshot
    {
        public int FaceIndex { get; set; }
        public string FaceType { get; set; }
        public string DisplayId { get; set; }
        public int SideIndex { get; set; }
        public bool IsRootFace { get; set; }

        // FlangeFace-specific
        public FlangeData FlangeData { get; set; }

        // BendableFace-specific
        public BendableData BendableData { get; set; }
    }

    /// <summary>
    /// FlangeFace-specific properties.
    /// </summary>
    internal class FlangeData
    {
        /// <summary>
        /// Same value as the face's SideIndex, stored again for flanges.
        /// </summary>
        public int SideIndex { get; set; }
    }

    /// <summary>
    /// BendableFace-specific properties.
    /// </summary>
    internal class BendableData
    {
        /// <summary>
        /// Written from the enum's ToString, so renaming a member changes captured snapshots.
        /// </summary>
        public string BendDirection { get; set; }
        public double BendingAngleDegrees { get; set; }
        public double BendingAngleRadians { get; set; }
        public double LocalBendRadius { get; set; }

        /// <summary>
        /// Integer index assigned to this bend's shared BendGroupId.
        /// Opposite hem edges have the same value.
        /// </summary>
        public int BendGroupIndex { get; set; }

        /// <summary>
        /// Whether this is a hem (folded edge).
        /// </summary>
        public bool IsHem { get; set; }
    }

    /// <summary>
    /// One entry per distinct bend group in the layout. "Bend" means a
    /// regular bend, "Hem" means a hem face.
    /// </summary>
    internal class BendFeatureSnapshot
    {
        public string DisplayId { get; set; }
        /// <summary>
        /// Either "Hem" or "Bend".
        /// </summary>
        public string Type { get; set; }
        public double AngleDegrees { get; set; }
        public double AngleRadians { get; set; }
        public string Direction { get; set; }
        public double Radius { get; set; }

        /// <summary>
        /// Integer index assigned to this bend's shared BendGroupId.
        /// Opposite hem edges have the same value.
        /// </summary>
        public int BendGroupIndex { get; set; }
    }
}
