/*
 * Turns an UnrollerResult into a tree of plain property bags that serialize to JSON for snapshot
 * tests. Capture reads the flat and offset outcomes, the edge-line and outline curve lists and the
 * face map once, then hands each to a private helper that builds one branch of the tree. Branches
 * with nothing to measure come back null. SnapshotJson's options skip null values, so those keys
 * are left out of the JSON, and SnapshotComparer reports such a key as missing when only one run
 * produced it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;

namespace GalneVio.Core.Testing;

/// <summary>
/// Serializable summary of an <see cref="UnrollerResult"/> used by the
/// pinned-geometry tests. Captured fields are geometry-anchored (areas,
/// bounding boxes, volumes, lengths) rather than identity-anchored
/// (object refs, hash codes) so a re-run on the same input produces
/// the same JSON; remaining floating-point drift is absorbed by the
/// tolerances in <see cref="SnapshotCompareOptions"/>.
///
/// Every measured value is rounded to 6 decimal places at capture time.
/// </summary>
internal class UnrollSnapshot
{
    public double Thickness { get; set; }
    public double KFactor { get; set; }
    public int TotalFaces { get; set; }
    public int BendAxesCount { get; set; }
    public int BendRegionsCount { get; set; }
    public GeometryInfo? UnrolledGeometry { get; set; }
    public GeometryInfo? ThickenedGeometry { get; set; }
    public bool IsSelfIntersecting { get; set; }
    public bool IsThickened { get; set; }
    public List<UnrolledFaceInfo> FaceResults { get; set; }
    public List<BendAxisInfo> BendAxes { get; set; }
    public BendRegionsSummary? BendRegionsSummary { get; set; }

    /// <summary>
    /// Build a snapshot from the current state of an <see cref="UnrollerResult"/>:
    /// the flat outcome, the offset (thickened) outcome, the edge-line curves
    /// as bend axes, the outline curves as bend regions and the per-face results.
    /// Every measured value is rounded to 6 decimal places.
    /// </summary>
    public static UnrollSnapshot Capture(UnrollerResult result, double kFactor = 0.0)
    {
        if (result is null) throw new ArgumentNullException(nameof(result));

        // Both outcomes are fetched up front. The flat one feeds UnrolledGeometry and
        // IsSelfIntersecting (its HasPoints flag), and the offset one feeds ThickenedGeometry and
        // IsThickened (its IsSolid flag).
        var geometry = result.GetOffsetOutcome(false);
        var thickened = result.GetOffsetOutcome(true);
        // The counts are taken from these lists as returned, with null entries included. The
        // helpers below skip nulls, so BendAxesCount can exceed the number of BendAxes entries.
        var bendAxesList = result.EdgeLineCurves().Curves;
        var bendRegionsList = result.OutlineCurves().Curves;

        return new UnrollSnapshot
        {
            Thickness = Math.Round(result.SheetThickness(), 6),
            KFactor = Math.Round(kFactor, 6),
            TotalFaces = result.Faces.Count,
            BendAxesCount = bendAxesList.Count,
            BendRegionsCount = bendRegionsList.Count,
            UnrolledGeometry = CaptureGeometryInfo(geometry.Brep, "Flat"),
            ThickenedGeometry = CaptureGeometryInfo(thickened.Brep, "Thickened"),
            IsSelfIntersecting = geometry.HasPoints,
            IsThickened = thickened.IsSolid,
            FaceResults = CaptureFaceResults(result),
            BendAxes = CaptureBendAxes(bendAxesList),
            BendRegionsSummary = CaptureBendRegions(bendRegionsList),
        };
    }

    private static GeometryInfo? CaptureGeometryInfo(Brep? brep, string label)
    {
        // A missing brep yields null rather than an all-zero GeometryInfo, so an absent brep and a
        // zero-sized one produce different JSON.
        if (brep is null) return null;

        var bboxResult = brep.GetBoundingBox(true);
        // Naked edges include both outer and inner boundary curves. A closed solid has none, so
        // its BoundaryDimensions stays null.
        var boundaries = brep.DuplicateNakedEdgeCurves(true, true);
        var boundariesJoined = boundaries is not null ? Curve.JoinCurves(boundaries) : null;
        var isSolid = brep.IsSolid;

        // Volume is only computed for a solid brep and is 0 otherwise. Width, Height and Depth are
        // rounded from the unrounded extents, so they can differ from the rounded Max minus Min:
        // MinX 0.0000004 and MaxX 1.0000006 store MinX 0 and MaxX 1.000001 but Width 1.0.
        var info = new GeometryInfo
        {
            Label = label,
            FaceCount = brep.Faces.Count,
            EdgeCount = brep.Edges.Count,
            VertexCount = brep.Vertices.Count,
            Volume = isSolid ? Math.Round(brep.GetVolume(), 6) : 0,
            Area = Math.Round(brep.GetArea(), 6),
            BoundingBox = new BoundingBoxInfo
            {
                MinX = Math.Round(bboxResult.Min.X, 6),
                MinY = Math.Round(bboxResult.Min.Y, 6),
                MinZ = Math.Round(bboxResult.Min.Z, 6),
                MaxX = Math.Round(bboxResult.Max.X, 6),
                MaxY = Math.Round(bboxResult.Max.Y, 6),
                MaxZ = Math.Round(bboxResult.Max.Z, 6),
                Width = Math.Round(bboxResult.Max.X - bboxResult.Min.X, 6),
                Height = Math.Round(bboxResult.Max.Y - bboxResult.Min.Y, 6),
                Depth = Math.Round(bboxResult.Max.Z - bboxResult.Min.Z, 6),
            },
        };

        if (boundariesJoined is not null && boundariesJoined.Length > 0)
        {
            // Only the first joined loop is measured. When holes or separate pieces give several
            // loops, which one is first follows the order JoinCurves returns them in.
            var outline = boundariesJoined[0];
            var outlineBBox = outline.GetBoundingBox(true);
            info.BoundaryDimensions = new BoundaryDimensions
            {
                Width = Math.Round(outlineBBox.Max.X - outlineBBox.Min.X, 6),
                Height = Math.Round(outlineBBox.Max.Y - outlineBBox.Min.Y, 6),
                BoundaryLength = Math.Round(outline.GetLength(), 6),
            };
        }

        return info;
    }

    private static List<UnrolledFaceInfo> CaptureFaceResults(UnrollerResult result)
    {
        var faceResults = new List<UnrolledFaceInfo>();
        // Sorting by GetIndex fixes the list order whatever order the dictionary enumerates in.
        // SnapshotComparer compares arrays position by position, so a reordering would show up as
        // differences at every shifted index.
        foreach (var kvp in result.Faces.OrderBy(f => f.Key.GetIndex()))
        {
            var node = kvp.Key;
            var frame = kvp.Value;
            var faceResult = new UnrolledFaceInfo
            {
                FaceIndex = node.GetIndex(),
                FaceType = node.GetType().Name,
                DisplayId = node.GetLabel(),
                HasValidGeometry = frame.Brep is not null,
                HasBendAxis = frame.EdgeLine.IsValid,
                BendRegionCount = frame.Curves?.Count ?? 0,
            };
            // Area keeps its default 0 when the face has no brep, so HasValidGeometry is what
            // tells a missing face apart from a zero-area one.
            if (frame.Brep is not null)
            {
                faceResult.Area = Math.Round(frame.Brep.GetArea(), 6);
            }
            faceResults.Add(faceResult);
        }
        return faceResults;
    }

    private static List<BendAxisInfo> CaptureBendAxes(IReadOnlyList<Curve> axes)
    {
        var list = new List<BendAxisInfo>(axes.Count);
        for (var i = 0; i < axes.Count; i++)
        {
            var axis = axes[i];
            // Null curves are skipped, but Index keeps the position in the source list, so [a,
            // null, b] yields entries with Index 0 and 2.
            if (axis is null) continue;
            list.Add(new BendAxisInfo
            {
                Index = i,
                Length = Math.Round(axis.GetLength(), 6),
                StartPoint = CapturePoint(axis.PointAtStart),
                EndPoint = CapturePoint(axis.PointAtEnd),
            });
        }
        return list;
    }

    private static BendRegionsSummary? CaptureBendRegions(IReadOnlyList<Curve> regions)
    {
        // An empty list gives null, so the key is omitted rather than written as a summary with a
        // zero count.
        if (regions.Count == 0) return null;

        var totalLength = 0.0;
        // TotalCount counts null entries too, but only non-null curves add length. The sum is
        // rounded once at the end, not per curve.
        for (var i = 0; i < regions.Count; i++)
        {
            var region = regions[i];
            if (region is not null) totalLength += region.GetLength();
        }

        return new BendRegionsSummary
        {
            TotalCount = regions.Count,
            TotalLength = Math.Round(totalLength, 6),
        };
    }

    /// <summary>
    /// Each coordinate is rounded on its own, so a point at (1.0000004, 2, 0) is stored as (1, 2,
    /// 0).
    /// </summary>
    private static Point3dInfo CapturePoint(Point3d pt)
    {
        return new Point3dInfo
        {
            X = Math.Round(pt.X, 6),
            Y = Math.Round(pt.Y, 6),
            Z = Math.Round(pt.Z, 6),
        };
    }
}

/// <summary>
/// Label holds the fixed string Capture passes in, Flat or Thickened, which tells the two geometry
/// branches apart in the JSON.
/// </summary>
internal class GeometryInfo
{
    public string? Label { get; set; }
    public int FaceCount { get; set; }
    public int EdgeCount { get; set; }
    public int VertexCount { get; set; }
    public double Volume { get; set; }
    public double Area { get; set; }
    public BoundingBoxInfo? BoundingBox { get; set; }
    public BoundaryDimensions? BoundaryDimensions { get; set; }
}

internal class BoundingBoxInfo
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

/// <summary>
/// SnapshotComparer matches option sets by property name alone, so any rule listing Width or Height
/// applies here and in BoundingBoxInfo alike.
/// </summary>
internal class BoundaryDimensions
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double BoundaryLength { get; set; }
}

internal class UnrolledFaceInfo
{
    public int FaceIndex { get; set; }
    public string? FaceType { get; set; }
    public string? DisplayId { get; set; }
    public bool HasValidGeometry { get; set; }
    public bool HasBendAxis { get; set; }
    public int BendRegionCount { get; set; }
    public double Area { get; set; }
}

internal class BendAxisInfo
{
    public int Index { get; set; }
    public double Length { get; set; }
    public Point3dInfo? StartPoint { get; set; }
    public Point3dInfo? EndPoint { get; set; }
}

internal class Point3dInfo
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

internal class BendRegionsSummary
{
    public int TotalCount { get; set; }
    public double TotalLength { get; set; }
}
