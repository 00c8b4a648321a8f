/*
 * Turns a Sheet into an indented JSON snapshot for regression comparisons. SolveInstance unwraps
 * the input Sheet and passes it to CaptureSheetSnapshot. That method gathers scalar properties,
 * counts and the bounding box, plus a per-face list from CaptureFaces and a per-bend-group list
 * from CaptureBendFeatures, into private DTO classes. System.Text.Json then writes the DTOs out as
 * text. Doubles are rounded and lists are sorted, so two runs on the same part give identical
 * text.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GalneVio.Core.Domain;
using GalneVio.Plugin_Grasshopper.Components.Params;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.TopologyGraphs;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    /// <summary>
    /// Debug component that serializes important sheet properties to JSON for regression testing.
    /// Outputs a JSON string capturing key geometry and feature information.
    /// </summary>
    public class GH_SheetToJson : GH_Component
    {
        public GH_SheetToJson() : base("Sheet to JSON", "S→JSON", "Captures important Sheet data as JSON string for regression testing", "GalneVio", "Testing") { }

        public override Guid ComponentGuid => new Guid("A8F7E123-4D5C-4A1B-9876-1234567890AB");
        protected override Bitmap Icon => Properties.Resources.SheetInfo;
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to serialize", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("JSON", "J", "JSON representation of sheet data", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Sheet ghSheet = null;
            // GetData returns false when the input holds no item, and the component then exits
            // with no output and no message.
            if (!DA.GetData(0, ref ghSheet)) { return; }

            // The as-cast gives null for anything that is not a Sheet, and that case is reported
            // as an error.
            var sheet = ghSheet?.ScriptVariable() as Sheet;
            if (sheet == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null Sheet object.");
                return;
            }

            // Any exception while reading the sheet's properties or while serializing becomes an
            // error message, and the output stays unset.
            try
            {
                var data = CaptureSheetSnapshot(sheet);

                // WhenWritingNull drops the FlangeData and BendableData blocks left null on faces
                // of other types, so each face carries only its own block.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                
                string json = JsonSerializer.Serialize(data, options);
                DA.SetData(0, json);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error serializing sheet: {ex.Message}");
            }
        }

        /// <summary>
        /// Doubles are rounded to 6 places with Math.Round, whose default is banker's rounding, so
        /// drift below 1e-6 does not change the JSON. Counts are copied as they are.
        /// </summary>
        private SheetSnapshot CaptureSheetSnapshot(Sheet sheet)
        {
            // BendCount is a pair whose first item is stored as bends and whose second is stored
            // as hems. TotalHoles comes from NumberOfHoles and is not summed from the three hole
            // counts.
            return new SheetSnapshot
            {
                // Core properties
                Id = sheet.Id.ToString(),
                Thickness = Math.Round(sheet.Thickness, 6),
                BendRadius = Math.Round(sheet.BendRadius, 6),
                RootFaceIndex = sheet.RootFaceIndex,
                IsFlatPart = sheet.IsFlatPart,
                
                // Topology statistics
                NumberOfFlanges = sheet.NumberOfFlanges,
                NumberOfBends = sheet.BendCount.Item1,
                NumberOfHems = sheet.BendCount.Item2,
                
                NumberOfIsolatedHoles = sheet.NumberOfIsolatedHoles,
                NumberOfNonIsolatedHoles = sheet.NumberOfNonIsolatedHoles,
                NumberOfCounterSinkHoles = sheet.NumberOfCounterSinkHoles,
                TotalHoles = sheet.NumberOfHoles,
                
                // Geometry topology
                BrepFaceCount = sheet.Brep.Faces.Count,
                BrepEdgeCount = sheet.Brep.Edges.Count,
                BrepVertexCount = sheet.Brep.Vertices.Count,
                
                // Bounding box
                BoundingBox = CaptureBoundingBox(sheet.GetBoundingBox()),
                
                // Topology graph structure
                GraphFaceCount = sheet.TopologyGraph.Faces.Count,
                GraphEdgeCount = sheet.TopologyGraph.Edges.Count,
                
                // Faces information
                Faces = CaptureFaces(sheet),
                
                // Bend features
                BendFeatures = CaptureBendFeatures(sheet)
            };
        }

        /// <summary>
        /// Copies the corners and volume, each rounded to 6 places; for example, a box from (0,0,0)
        /// to (100,50,2) gives a Volume of 10000.
        /// </summary>
        private BoundingBoxSnapshot CaptureBoundingBox(BoundingBox bb)
        {
            return new BoundingBoxSnapshot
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

        /// <summary>
        /// Sorting by FaceIndex fixes the list order regardless of how the sheet's face dictionary
        /// enumerates.
        /// </summary>
        private List<FaceSnapshot> CaptureFaces(Sheet sheet)
        {
            var faces = new List<FaceSnapshot>();

            // Iterate through faces in order
            foreach (var face in sheet.Faces.Values.OrderBy(f => f.FaceIndex))
            {
                // FaceType is the runtime class name, so a subclass shows its own name rather than
                // a base face type.
                var faceSnap = new FaceSnapshot
                {
                    FaceIndex = face.FaceIndex,
                    FaceType = face.GetType().Name,
                    DisplayId = face.DisplayId,
                    SideIndex = face.SideIndex,
                    IsRootFace = face.IsRootFace
                };

                // Type-specific data
                if (face is FlangeFace flange)
                {
                    // At most one of FlangeData and BendableData is set per face, because the type
                    // checks form an if/else chain; faces of neither type get neither block.
                    faceSnap.FlangeData = new FlangeData
                    {
                        SideIndex = flange.SideIndex
                    };
                }
                else if (face is BendableFace bendable)
                {
                    // Degrees are derived from radians and rounded to 2 places; for example,
                    // 1.570796 rad gives 90.0 and 0.5 rad gives 28.65. IsHem is true when the
                    // runtime type is HemFace or derives from it.
                    faceSnap.BendableData = new BendableData
                    {
                        BendDirection = bendable.BendDirection.ToString(),
                        BendingAngleDegrees = Math.Round(bendable.BendingAngleRad * 180.0 / Math.PI, 2),
                        BendingAngleRadians = Math.Round(bendable.BendingAngleRad, 6),
                        LocalBendRadius = Math.Round(bendable.LocalBendRadius, 6),
                        BendGroupId = bendable.BendGroupId.ToString(),
                        IsHem = bendable is HemFace
                    };
                }

                faces.Add(faceSnap);
            }

            return faces;
        }

        /// <summary>
        /// Emits one entry per BendGroupId, taken from the first face of that group in DisplayId
        /// order. For example, faces "B1" and "B2" sharing one group yield a single entry carrying
        /// B1's angle and radius. DisplayId is compared as a string, so "B10" sorts before "B2".
        /// </summary>
        private List<BendFeatureSnapshot> CaptureBendFeatures(Sheet sheet)
        {
            var bends = new List<BendFeatureSnapshot>();
            var processedGroups = new HashSet<Guid>();

            // Collect unique bend groups
            foreach (var bendFace in sheet.Faces.Values.OfType<BendableFace>().OrderBy(b => b.DisplayId))
            {
                if (!processedGroups.Contains(bendFace.BendGroupId))
                {
                    // Recording the group here makes every later face with the same BendGroupId
                    // skip the Contains check and add nothing.
                    processedGroups.Add(bendFace.BendGroupId);

                    bends.Add(new BendFeatureSnapshot
                    {
                        DisplayId = bendFace.DisplayId,
                        Type = bendFace is HemFace ? "Hem" : "Bend",
                        AngleDegrees = Math.Round(bendFace.BendingAngleRad * 180.0 / Math.PI, 2),
                        AngleRadians = Math.Round(bendFace.BendingAngleRad, 6),
                        Direction = bendFace.BendDirection.ToString(),
                        Radius = Math.Round(bendFace.LocalBendRadius, 6),
                        BendGroupId = bendFace.BendGroupId.ToString()
                    });
                }
            }

            return bends;
        }

        // Data structure classes
        private class SheetSnapshot
        {
            /// <summary>
            /// No naming policy is set, so property names become JSON keys exactly as written, and
            /// renaming one changes the baseline output.
            /// </summary>
            public string Id { get; set; }
            public double Thickness { get; set; }
            public double BendRadius { get; set; }
            public int RootFaceIndex { get; set; }
            public bool IsFlatPart { get; set; }
            public int NumberOfFlanges { get; set; }
            public int NumberOfBends { get; set; }
            public int NumberOfHems { get; set; }
            public int NumberOfIsolatedHoles { get; set; }
            public int NumberOfNonIsolatedHoles { get; set; }
            public int NumberOfCounterSinkHoles { get; set; }
            public int TotalHoles { get; set; }
            public int BrepFaceCount { get; set; }
            public int BrepEdgeCount { get; set; }
            public int BrepVertexCount { get; set; }
            public BoundingBoxSnapshot BoundingBox { get; set; }
            public int GraphFaceCount { get; set; }
            public int GraphEdgeCount { get; set; }
            public List<FaceSnapshot> Faces { get; set; }
            public List<BendFeatureSnapshot> BendFeatures { get; set; }
        }

        private class BoundingBoxSnapshot
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MinZ { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            public double MaxZ { get; set; }
            public double Volume { get; set; }
        }

        private class FaceSnapshot
        {
            public int FaceIndex { get; set; }
            public string FaceType { get; set; }
            public string DisplayId { get; set; }
            /// <summary>
            /// For flange faces this value is repeated inside FlangeData.
            /// </summary>
            public int SideIndex { get; set; }
            public bool IsRootFace { get; set; }
            public FlangeData FlangeData { get; set; }
            public BendableData BendableData { get; set; }
        }

        private class FlangeData
        {
            public int SideIndex { get; set; }
        }

        private class BendableData
        {
            public string BendDirection { get; set; }
            public double BendingAngleDegrees { get; set; }
            public double BendingAngleRadians { get; set; }
            public double LocalBendRadius { get; set; }
            public string BendGroupId { get; set; }
            public bool IsHem { get; set; }
        }

        private class BendFeatureSnapshot
        {
            public string DisplayId { get; set; }
            public string Type { get; set; }
            public double AngleDegrees { get; set; }
            public double AngleRadians { get; set; }
            public string Direction { get; set; }
            public double Radius { get; set; }
            public string BendGroupId { get; set; }
        }
    }
}
