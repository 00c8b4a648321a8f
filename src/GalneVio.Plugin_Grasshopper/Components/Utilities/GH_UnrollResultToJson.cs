/*
 * Turns an UnrollerResult into an indented JSON snapshot for regression comparisons. SolveInstance
 * unwraps a generic input and reads an optional K-factor. CaptureUnrollSnapshot then queries the
 * result for its flat and thickened geometry, face results, bend axes and bend regions, handing
 * each to a Capture helper that fills a private DTO. Doubles are rounded to fixed places and faces
 * are sorted, so runs on the same input give identical text. Parts that come back null are left
 * out of the JSON.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Unroller;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    /// <summary>
    /// Debug component that serializes important unroll result properties to JSON for regression testing.
    /// Outputs a JSON string capturing key geometry and bend information from an UnrollerResult.
    /// </summary>
    public class GH_UnrollResultToJson : GH_Component
    {
        public GH_UnrollResultToJson() : base("UnrollResult to JSON", "UR→JSON", "Captures important UnrollResult data as JSON string for regression testing", "GalneVio", "Testing") { }

        public override Guid ComponentGuid => new Guid("B9E8F234-5E6D-4B2C-A987-234567890BCD");
        protected override Bitmap Icon => Properties.Resources.Unroll;
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A generic parameter accepts any object, so the type is checked later in
            // SolveInstance.
            pManager.AddGenericParameter("Unroll Result", "UR", "UnrollResult to serialize", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-Factor", "K", "K-Factor used for unrolling (optional for documentation)", GH_ParamAccess.item);
            // The K-factor is optional. It is only recorded in the output and feeds no calculation
            // in this component.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("JSON", "J", "JSON representation of unroll result", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var resultWrapper = new GH_ObjectWrapper();
            if (!DA.GetData(0, ref resultWrapper)) return;

            // kFactor stays 0 when the optional input is empty, so a missing K-factor is written
            // as 0 rather than left out.
            double kFactor = 0;
            DA.GetData(1, ref kFactor);

            // Anything other than an UnrollerResult ends the solve with an error message.
            var result = resultWrapper.Value as UnrollerResult;
            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null UnrollerResult object.");
                return;
            }

            // Exceptions from any query or from serialization become an error message, and no
            // output is set.
            try
            {
                var data = CaptureUnrollSnapshot(result, kFactor);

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
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error serializing unroll result: {ex.Message}");
            }
        }

        /// <summary>
        /// Geometry is requested twice, flat (false) and thickened (true). IsSelfIntersecting is
        /// read from the flat call and IsThickened from the thickened one. BendAxesCount and
        /// BendRegionsCount count every list entry, including the nulls that CaptureBendAxes skips.
        /// </summary>
        private UnrollSnapshot CaptureUnrollSnapshot(UnrollerResult result, double kFactor)
        {
            var unrolledGeom = result.GetUnrolledGeometry(false);
            var thickenedGeom = result.GetUnrolledGeometry(true);

            return new UnrollSnapshot
            {
                // Core properties
                Thickness = Math.Round(result.GetThickness(), 6),
                KFactor = Math.Round(kFactor, 6),

                // Counts
                TotalFaces = result.FaceResults.Count,
                BendAxesCount = result.GetBendAxes().Axes.Count,
                BendRegionsCount = result.GetBendRegions().Regions.Count,

                // Geometry information
                UnrolledGeometry = CaptureGeometryInfo(unrolledGeom.Geometry, "Flat"),
                ThickenedGeometry = CaptureGeometryInfo(thickenedGeom.Geometry, "Thickened"),

                // Self-intersection check
                IsSelfIntersecting = unrolledGeom.IsSelfIntersecting,
                IsThickened = thickenedGeom.IsThickened,

                // Face results
                FaceResults = CaptureFaceResults(result),

                // Bend axes
                BendAxes = CaptureBendAxes(result),

                // Bend regions summary
                BendRegionsSummary = CaptureBendRegions(result)
            };
        }

        /// <summary>
        /// Returns null for a null Brep, and that null is then omitted from the JSON. Width, Height
        /// and Depth are the X, Y and Z extents of the bounding box; for example, corners (0,0,0)
        /// and (100,50,2) give 100, 50 and 2.
        /// </summary>
        private GeometryInfo CaptureGeometryInfo(Brep brep, string label)
        {
            if (brep == null)
                return null;

            var bb = brep.GetBoundingBox(true);
            
            // Generate boundary curves from edges
            var boundaryCurves = brep.DuplicateNakedEdgeCurves(true, true);
            // Outer and inner naked edges are joined into loops. If no edge curves come back,
            // JoinCurves is skipped and BoundaryDimensions stays null.
            var joinedCurves = boundaryCurves != null ? Curve.JoinCurves(boundaryCurves) : null;
            
            var info = new GeometryInfo
            {
                Label = label,
                FaceCount = brep.Faces.Count,
                EdgeCount = brep.Edges.Count,
                VertexCount = brep.Vertices.Count,
                Volume = Math.Round(brep.GetVolume(), 6),
                Area = Math.Round(brep.GetArea(), 6),
                BoundingBox = new BoundingBoxInfo
                {
                    MinX = Math.Round(bb.Min.X, 6),
                    MinY = Math.Round(bb.Min.Y, 6),
                    MinZ = Math.Round(bb.Min.Z, 6),
                    MaxX = Math.Round(bb.Max.X, 6),
                    MaxY = Math.Round(bb.Max.Y, 6),
                    MaxZ = Math.Round(bb.Max.Z, 6),
                    Width = Math.Round(bb.Max.X - bb.Min.X, 6),
                    Height = Math.Round(bb.Max.Y - bb.Min.Y, 6),
                    Depth = Math.Round(bb.Max.Z - bb.Min.Z, 6)
                }
            };
            
            // Add boundary curve information if available
            if (joinedCurves != null && joinedCurves.Length > 0)
            {
                // Only the first joined loop is measured, and any further loops, such as hole
                // outlines, are not reported. Its Width and Height come from its own bounding box
                // in X and Y, and BoundaryLength is its curve length.
                var boundaryCurve = joinedCurves[0];
                var curveBB = boundaryCurve.GetBoundingBox(true);
                info.BoundaryDimensions = new BoundaryDimensions
                {
                    Width = Math.Round(curveBB.Max.X - curveBB.Min.X, 6),
                    Height = Math.Round(curveBB.Max.Y - curveBB.Min.Y, 6),
                    BoundaryLength = Math.Round(boundaryCurve.GetLength(), 6)
                };
            }
            
            return info;
        }

        /// <summary>
        /// FaceResults is keyed by face node, and sorting by the key's FaceIndex fixes the output
        /// order.
        /// </summary>
        private List<UnrolledFaceInfo> CaptureFaceResults(UnrollerResult result)
        {
            var faces = new List<UnrolledFaceInfo>();

            // Iterate in order by FaceIndex
            foreach (var kvp in result.FaceResults.OrderBy(f => f.Key.FaceIndex))
            {
                var face = kvp.Key;
                var faceResult = kvp.Value;

                // BendRegionCount is 0 when the face has no region list, and HasBendAxis mirrors
                // the axis's IsValid flag.
                var faceInfo = new UnrolledFaceInfo
                {
                    FaceIndex = face.FaceIndex,
                    FaceType = face.GetType().Name,
                    DisplayId = face.DisplayId,
                    HasValidGeometry = faceResult.UnrolledFace != null,
                    HasBendAxis = faceResult.BendAxis.IsValid,
                    BendRegionCount = faceResult.BendRegions?.Count ?? 0
                };

                // Add brep area if available
                if (faceResult.UnrolledFace != null)
                {
                    // Area is set only when an unrolled face exists. Otherwise it stays 0, which
                    // is still written, since only nulls are omitted.
                    var area = faceResult.UnrolledFace.GetArea();
                    faceInfo.Area = Math.Round(area, 6);
                }

                faces.Add(faceInfo);
            }

            return faces;
        }

        /// <summary>
        /// Index keeps each axis's position in the full list, so skipped nulls leave gaps; for
        /// example, axes [a, null, c] give entries with Index 0 and 2.
        /// </summary>
        private List<BendAxisInfo> CaptureBendAxes(UnrollerResult result)
        {
            var axes = result.GetBendAxes().Axes;
            var bendAxes = new List<BendAxisInfo>();

            for (int i = 0; i < axes.Count; i++)
            {
                var axis = axes[i];
                if (axis == null)
                    continue;

                bendAxes.Add(new BendAxisInfo
                {
                    Index = i,
                    Length = Math.Round(axis.GetLength(), 6),
                    StartPoint = CapturePoint(axis.PointAtStart),
                    EndPoint = CapturePoint(axis.PointAtEnd)
                });
            }

            return bendAxes;
        }

        private BendRegionsSummary CaptureBendRegions(UnrollerResult result)
        {
            var regions = result.GetBendRegions().Regions;
            // With no regions the summary is null and drops out of the JSON.
            if (regions.Count == 0)
                return null;

            // Null regions add 0 length but still count toward TotalCount; for example, lengths
            // 10, null and 5 give a count of 3 and a length of 15.
            double totalLength = regions.Sum(r => r?.GetLength() ?? 0);

            return new BendRegionsSummary
            {
                TotalCount = regions.Count,
                TotalLength = Math.Round(totalLength, 6)
            };
        }

        /// <summary>
        /// Rounds each coordinate to 6 places, the same precision as the other lengths in the
        /// snapshot.
        /// </summary>
        private Point3dInfo CapturePoint(Point3d pt)
        {
            return new Point3dInfo
            {
                X = Math.Round(pt.X, 6),
                Y = Math.Round(pt.Y, 6),
                Z = Math.Round(pt.Z, 6)
            };
        }

        // Data structure classes
        private class UnrollSnapshot
        {
            /// <summary>
            /// No naming policy is set, so property names are written as JSON keys unchanged, and
            /// renaming a property changes the baseline output.
            /// </summary>
            public double Thickness { get; set; }
            public double KFactor { get; set; }
            public int TotalFaces { get; set; }
            public int BendAxesCount { get; set; }
            public int BendRegionsCount { get; set; }
            /// <summary>
            /// This is null when the result returned no Brep, and it is then omitted.
            /// </summary>
            public GeometryInfo UnrolledGeometry { get; set; }
            public GeometryInfo ThickenedGeometry { get; set; }
            public bool IsSelfIntersecting { get; set; }
            public bool IsThickened { get; set; }
            public List<UnrolledFaceInfo> FaceResults { get; set; }
            public List<BendAxisInfo> BendAxes { get; set; }
            public BendRegionsSummary BendRegionsSummary { get; set; }
        }

        private class GeometryInfo
        {
            public string Label { get; set; }
            public int FaceCount { get; set; }
            public int EdgeCount { get; set; }
            public int VertexCount { get; set; }
            public double Volume { get; set; }
            public double Area { get; set; }
            public BoundingBoxInfo BoundingBox { get; set; }
            public BoundaryDimensions BoundaryDimensions { get; set; }
        }

        private class BoundingBoxInfo
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MinZ { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            public double MaxZ { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double Depth { get; set; }
        }

        private class BoundaryDimensions
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public double BoundaryLength { get; set; }
        }

        private class UnrolledFaceInfo
        {
            public int FaceIndex { get; set; }
            public string FaceType { get; set; }
            public string DisplayId { get; set; }
            public bool HasValidGeometry { get; set; }
            public bool HasBendAxis { get; set; }
            public int BendRegionCount { get; set; }
            /// <summary>
            /// Stays 0 for faces without an unrolled Brep.
            /// </summary>
            public double Area { get; set; }
        }

        private class BendAxisInfo
        {
            /// <summary>
            /// This is the position in the unfiltered axes list, not in the output list.
            /// </summary>
            public int Index { get; set; }
            public double Length { get; set; }
            public Point3dInfo StartPoint { get; set; }
            public Point3dInfo EndPoint { get; set; }
        }

        private class Point3dInfo
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        private class BendRegionsSummary
        {
            public int TotalCount { get; set; }
            public double TotalLength { get; set; }
        }
    }
}
