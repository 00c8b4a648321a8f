/*
 * Plans corner reliefs for a set of mesh-like corners by turning each corner's attached edges and
 * face loop into a CornerRelief. BuildReliefs computes one offset per edge, with a per-face
 * override for seam edges. It then derives one outline point per face and walks each face's
 * boundary into a closed polyline. Corners that fail the checks get text appended instead of
 * geometry. Once every relief exists, CheckBendEdgeLengths compares reliefs that share a bend edge
 * and strips geometry from those whose combined depths leave too little of the edge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Common;
using Relief;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using Rhino.Geometry;

namespace Flattening
{
    internal static class CornerReliefPlanner
    {
        /// <summary>
        /// Returns half the value, but never less than the floor that UnitSettings.ToUnitScaled
        /// gives; for example, 3 gives 1.5 unless that scaled floor is larger.
        /// </summary>
        public static double DefaultMargin(double value)
        {
            return System.Math.Max(value / 2.0, UnitSettings.ToUnitScaled(0.5));
        }

        /// <summary>
        /// Same rule as DefaultMargin, halving the value but keeping it at or above a separately
        /// scaled floor.
        /// </summary>
        public static double DefaultGap(double value)
        {
            return System.Math.Max(value / 2.0, UnitSettings.ToUnitScaled(0.4));
        }

        /// <summary>
        /// Builds the relief geometry for each supplied corner.
        /// </summary>
        /// <param name="corners">Corners with their attached edges and faces.</param>
        /// <param name="material">Tolerances used for the relief offsets.</param>
        /// <param name="isInsideFace">Classifies a point against the face with the given index.</param>
        /// <returns>One relief for each supplied corner.</returns>
        public static List<CornerRelief> BuildReliefs(
            IReadOnlyList<BrepCorner> corners,
            CornerTolerances material,
            System.Func<int, Point3d, PointFaceRelation> isInsideFace)
        {
            // Overlap and Margin must be strictly positive; zero or a negative value throws before
            // any corner is processed, while Gap is not checked here.
            if (material.Overlap <= 0.0)
            {
                throw new System.ArgumentOutOfRangeException(App.Resources.StringTable.GetCachedString537(), App.Resources.StringTable.GetCachedString538());
            }

            if (material.Margin <= 0.0)
            {
                throw new System.ArgumentOutOfRangeException(App.Resources.StringTable.GetCachedString537(), App.Resources.StringTable.GetCachedString539());
            }

            // ToList forces every relief to be built before CheckBendEdgeLengths runs, which needs
            // all reliefs at once to compare shared bend edges.
            List<CornerRelief> reliefs = corners.Select(
                delegate(BrepCorner item)
                {
                    List<CornerEdgeInfo> attachedEdges = item.Edges;
                    Point3d apexPoint = item.Position;
                    // Base offset per attached edge, in the same order as Edges: bend edges get
                    // setback plus overlap, seam edges get the margin-based width, and all other
                    // kinds get 0.
                    double[] array = attachedEdges.Select(
                        (CornerEdgeInfo attachedEdge) => ComputeEdgeOffset(attachedEdge, material)).ToArray();
                    // Only the first seam edge found becomes the axis; -1 means the corner has no
                    // seam, and then the axis is null and SeamOffset is 0.
                    int structureEdgeIndex = attachedEdges.FindIndex((CornerEdgeInfo attachedEdge) => attachedEdge.Kind == CornerEdgeKind.Seam);
                    // For a seam edge the offset depends on the face, so ComputeSeamOffset may
                    // replace the base value; note that face.FaceIndex is passed in the parameter
                    // named freeEdgeIndex.
                    Func<FaceRecord, int, double> offsetFor = (FaceRecord face, int edgeIndex) => attachedEdges[edgeIndex].Kind == CornerEdgeKind.Seam
                        ? ComputeSeamOffset(item, edgeIndex, face.FaceIndex, array[edgeIndex], material)
                        : array[edgeIndex];
                    CornerRelief r = new CornerRelief();
                    r.Apex = apexPoint;
                    r.Classification = item.Classification;
                    r.AngleDegrees = item.Angle * 180.0 / System.Math.PI;
                    r.IsClosed = item.IsClosed;
                    r.Axis = structureEdgeIndex < 0 ? (Line?)null : attachedEdges[structureEdgeIndex].Segment;
                    double num2;
                    if (structureEdgeIndex >= 0)
                    {
                        List<FaceRecord> faceCorners = item.FaceLoop;
                        double num = array[structureEdgeIndex];
                        Func<FaceRecord, bool> func = ((FaceRecord fc) => fc.StartEdge == structureEdgeIndex || fc.EndEdge == structureEdgeIndex);
                        Func<FaceRecord, double> selector = (FaceRecord fc) => offsetFor(fc, structureEdgeIndex);
                        // SeamOffset is the largest per-face offset among faces whose start or end
                        // edge is the seam, falling back to the seam's base offset when no face
                        // touches it.
                        num2 = faceCorners.Where(func).Select(selector).DefaultIfEmpty(num).Max();
                    }
                    else
                    {
                        num2 = 0.0;
                    }

                    r.SeamOffset = num2;
                    r.Summary = item.Description;
                    r.Details = item.Details;

                    bool flag = r.Summary == null;
                    if (flag)
                    {
                        // Geometry is built only when there is no summary and the classification's
                        // underlying value is 0, 1 or 2; the uint cast also rules out negative
                        // values.
                        flag = (uint)item.Classification <= 2u;
                    }

                    bool flag4 = flag;
                    // One outline point per face record, with negative seam offsets clamped to 0
                    // so the point never moves toward the other side of an edge.
                    List<Point3d> points = flag4
                        ? item.FaceLoop.Select((FaceRecord fc) => ComputeCornerPoint(fc, attachedEdges, System.Math.Max(0.0, offsetFor(fc, fc.StartEdge)), System.Math.Max(0.0, offsetFor(fc, fc.EndEdge)), apexPoint)).ToList()
                        : new List<Point3d>();
                    // For each bend edge, the farthest distance along its direction reached by any
                    // face point, starting at 0. Example: a point 3 units out along the edge and 1
                    // across gives 3. It stays 0 when no geometry is built.
                    double[] array2 = new double[attachedEdges.Count];
                    for (int i = 0; i < points.Count; i++)
                    {
                        int num3 = item.FaceLoop[i].StartEdge;
                        int num4 = item.FaceLoop[i].EndEdge;
                        foreach (int num5 in new int[2] { num3, num4 })
                        {
                            if (attachedEdges[num5].Kind == CornerEdgeKind.Bend)
                            {
                                array2[num5] = System.Math.Max(array2[num5], (points[i] - apexPoint) * attachedEdges[num5].Direction);
                            }
                        }
                    }

                    // Only bend edges are reported, so Edges is empty for a corner that has only
                    // seams or free edges.
                    for (int i = 0; i < attachedEdges.Count; i++)
                    {
                        if (attachedEdges[i].Kind == CornerEdgeKind.Bend)
                        {
                            r.Edges.Add(new ReliefEdge
                            {
                                EdgeIndex = attachedEdges[i].Index,
                                EdgeLength = attachedEdges[i].Length,
                                Segment = new Line(apexPoint, attachedEdges[i].Point),
                                AngleDegrees = attachedEdges[i].Angle * 180.0 / System.Math.PI,
                                Radius = attachedEdges[i].Radius,
                                Setback = BendSetback(attachedEdges[i]),
                                Depth = array[i],
                                Length = array2[i]
                            });
                        }
                    }

                    // Each face's path runs from the apex out along the start edge, to the outside
                    // point, and back in along the end edge. It is then checked against the face
                    // and turned into an outline.
                    for (int j = 0; j < points.Count; j++)
                    {
                        FaceRecord fc = item.FaceLoop[j];
                        Point3d outsidePoint = points[j];
                        Func<Point3d, bool> predicate = ((Point3d point) => isInsideFace(fc.FaceIndex, point) == PointFaceRelation.Exterior);
                        CornerVertex startAnnotation = CreateVertex(fc, fc.StartEdge, attachedEdges, offsetFor(fc, fc.StartEdge), array2);
                        CornerVertex endAnnotation = CreateVertex(fc, fc.EndEdge, attachedEdges, offsetFor(fc, fc.EndEdge), array2);
                        List<Point3d> path2 = new List<Point3d> { apexPoint };
                        AppendEdgePoints(path2, startAnnotation, outsidePoint, apexPoint, isStart: false);
                        path2.Add(outsidePoint);
                        AppendEdgePoints(path2, endAnnotation, outsidePoint, apexPoint, isStart: true);
                        // At most one exterior message per face: the first path point after the
                        // apex that isFaceInside calls Exterior triggers it, then the loop stops.
                        foreach (Point3d first in path2.Skip(1).Where(predicate))
                        {
                            r.AppendText(App.Resources.StringTable.GetCachedString540(), string.Format(App.Resources.StringTable.GetCachedString541(), CornerClassifier.FormatPoint(apexPoint), fc.FaceIndex, CornerClassifier.FormatPoint(first)));
                            break;
                        }

                        // A message is added for each seam edge of this face that has a negative
                        // Index and whose end point lies inside the face.
                        foreach (int num6 in new int[2] { fc.StartEdge, fc.EndEdge }.Where((int num) => attachedEdges[num].Kind == CornerEdgeKind.Seam && attachedEdges[num].Index < 0 && isInsideFace(fc.FaceIndex, attachedEdges[num].Point) == PointFaceRelation.Interior))
                        {
                            r.AppendText(App.Resources.StringTable.GetCachedString521(), string.Format(App.Resources.StringTable.GetCachedString542(), CornerClassifier.FormatPoint(apexPoint), CornerClassifier.FormatPoint(attachedEdges[num6].Point), fc.FaceIndex));
                        }

                        Polyline outline = BuildOutline(path2);
                        bool hasSeam = startAnnotation.Kind == CornerEdgeKind.Seam || endAnnotation.Kind == CornerEdgeKind.Seam;
                        // A face with a seam keeps a geometry record even when the outline
                        // collapses; in that case it gets an empty polyline.
                        if (outline != null || hasSeam)
                        {
                            r.Geometries.Add(new CornerGeometry
                            {
                                Ordinal = fc.FaceIndex,
                                Origin = apexPoint,
                                Anchor = outsidePoint,
                                StartVertex = startAnnotation,
                                EndVertex = endAnnotation,
                                Outline = outline ?? new Polyline()
                            });
                        }
                    }

                    int num7 = 0;
                    // Seam segments are also built only when geometry is enabled; for each seam,
                    // faces that repeat the same FaceIndex are counted once by keeping the first.
                    while (flag4 && num7 < attachedEdges.Count)
                    {
                        if (attachedEdges[num7].Kind == CornerEdgeKind.Seam)
                        {
                            List<FaceRecord> source = item.FaceLoop.Where((FaceRecord face) => face.StartEdge == num7 || face.EndEdge == num7).ToList();
                            foreach (var a in source.GroupBy((FaceRecord face) => face.FaceIndex).Select((System.Linq.IGrouping<int, FaceRecord> group) => group.First()))
                            {
                                double num8 = offsetFor(a, num7);
                                // Zero and negative widths, which ComputeSeamOffset can produce,
                                // add no segment.
                                if (num8 > 0.0)
                                {
                                    r.Segments.Add(new CornerSegment
                                    {
                                        Number = a.FaceIndex,
                                        Edge = attachedEdges[num7].Segment,
                                        Width = num8
                                    });
                                }
                            }
                        }

                        num7++;
                    }

                    // Any relief that ends up with a summary keeps its edge data but loses its
                    // outline geometry and seam segments.
                    if (r.Summary != null)
                    {
                        r.Geometries.Clear();
                        r.Segments.Clear();
                    }

                    return r;
                }).ToList();
            // Runs after every relief exists, because a bend edge can be shared by reliefs of
            // different corners.
            CheckBendEdgeLengths(reliefs, material.Overlap);
            return reliefs;
        }

        private static double ComputeEdgeOffset(CornerEdgeInfo edge, CornerTolerances tolerances)
        {
            switch (edge.Kind)
            {
                case CornerEdgeKind.Bend:
                    return BendSetback(edge) + tolerances.Overlap;
                case CornerEdgeKind.Seam:
                    {
                        // Half of the supplement of the edge angle. For example, an angle of pi/2
                        // gives pi/4; with a margin of 1 and no flip, the result is 0.5 /
                        // sin(pi/4), which is about 0.707.
                        double num = (System.Math.PI - edge.Angle) / 2.0;
                        double num2 = (edge.IsFlipped ? tolerances.Gap : 0.0);
                        return (tolerances.Margin / 2.0 + num2 * System.Math.Cos(num)) / System.Math.Sin(num);
                    }
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Replaces the base offset only for a seam whose Index is non-negative, that is referenced
        /// by exactly two face entries, and where exactly one of those two face indices is in
        /// SelectedIds; otherwise the base offset is returned unchanged.
        /// </summary>
        private static double ComputeSeamOffset(BrepCorner corner, int edgeIndex, int freeEdgeIndex, double structureOffset, CornerTolerances tolerances)
        {
            CornerEdgeInfo e = corner.Edges[edgeIndex];
            List<int> list = corner.FaceLoop.Where((FaceRecord fc) => fc.StartEdge == edgeIndex || fc.EndEdge == edgeIndex).Select(
                (FaceRecord fc) => fc.FaceIndex).ToList();
            if (e.Index < 0 || list.Count != 2 || list.Count(tolerances.SelectedIds.Contains) != 1)
            {
                return structureOffset;
            }

            double num = tolerances.Gap;
            double num2 = System.Math.PI - e.Angle;
            // On the selected face, a flipped seam gets 0 and an unflipped one gets a negative
            // offset. For example, at an angle of pi/2 the offset is -Gap, because tan(pi/4) is 1.
            if (tolerances.SelectedIds.Contains(freeEdgeIndex))
            {
                return e.IsFlipped ? 0.0 : (-num / System.Math.Tan(num2 / 2.0));
            }

            // The gap term depends on which side the seam bends toward: at an angle of pi/2 the
            // cosine is 0, so a flipped seam adds Gap and an unflipped one adds nothing, and the
            // result is Margin plus that term.
            double num3 = (e.IsFlipped ? (num + num * System.Math.Max(System.Math.Cos(num2), 0.0)) : (num * System.Math.Max(-System.Math.Cos(num2), 0.0)));
            return (tolerances.Margin + num3) / System.Math.Sin(num2);
        }

        private static double BendSetback(CornerEdgeInfo edge)
        {
            // Tangent setback of a bend: for example, a radius of 2 at pi/2 gives 2 * tan(pi/4) =
            // 2.
            return edge.Radius * System.Math.Tan(edge.Angle / 2.0);
        }

        /// <summary>
        /// Extent is read from the per-edge bend extents, so it is 0 for non-bend edges; Setback is
        /// only non-zero for bends.
        /// </summary>
        private static CornerVertex CreateVertex(FaceRecord path, int index, List<CornerEdgeInfo> edges, double start, double[] freeOffsets)
        {
            CornerEdgeInfo e = edges[index];
            return new CornerVertex
            {
                Kind = e.Kind,
                Direction = e.Direction,
                EdgeIndex = e.Index,
                CrossDirection = path.ComputeCrossDirection(index, e.Direction),
                Offset = start,
                Setback = ((e.Kind == CornerEdgeKind.Bend) ? BendSetback(e) : 0.0),
                Extent = freeOffsets[index],
                Position = e.Point
            };
        }

        /// <summary>
        /// Finds the point that sits startOffset away from the start edge and freeOffset away from
        /// the end edge, which is where the two offset lines cross.
        /// </summary>
        private static Point3d ComputeCornerPoint(FaceRecord path, List<CornerEdgeInfo> edges, double startOffset, double freeOffset, Point3d apexPoint)
        {
            CornerEdgeInfo e = edges[path.StartEdge];
            CornerEdgeInfo e2 = edges[path.EndEdge];
            Vector3d vector3d = path.ComputeCrossDirection(path.StartEdge, e.Direction);
            Vector3d vector3d2 = path.ComputeCrossDirection(path.EndEdge, e2.Direction);
            // When the face spans nearly a straight angle the offset lines barely cross, so the
            // point is placed beside the start edge, or beside the end edge when the start edge is
            // free.
            if (path.AngleSpan >= System.Math.PI - UnitSettings.AngleTolerance())
            {
                if (e.Kind != CornerEdgeKind.Free)
                {
                    return apexPoint + startOffset * vector3d;
                }

                return apexPoint + freeOffset * vector3d2;
            }

            // Distance along the start edge to the crossing. Example: at a span of pi/2 with start
            // offset 1 and end offset 2, num is 2, so the point is 2 along the start edge and 1
            // across it.
            double num = (freeOffset + startOffset * System.Math.Cos(path.AngleSpan)) / System.Math.Sin(path.AngleSpan);
            Point3d point3d = apexPoint + num * e.Direction + startOffset * vector3d;
            // A free end edge contributes no constraint, so a crossing behind the apex falls back
            // to the plain start-side offset.
            if (e2.Kind == CornerEdgeKind.Free && num < 0.0)
            {
                return apexPoint + startOffset * vector3d;
            }

            // In the same way, for a free start edge, a crossing that lies behind the end edge
            // falls back to the end-side offset.
            if (e.Kind == CornerEdgeKind.Free && (point3d - apexPoint) * e2.Direction < 0.0)
            {
                return apexPoint + freeOffset * vector3d2;
            }

            return point3d;
        }

        private static void AppendEdgePoints(List<Point3d> points, CornerVertex annotation, Point3d outsidePoint, Point3d apexPoint, bool isStart)
        {
            switch (annotation.Kind)
            {
                case CornerEdgeKind.Bend:
                    {
                        // For a bend edge, the path goes out to the bend's extent on the edge,
                        // then across by the offset. The order of the two points is reversed on
                        // the end side so that the path keeps running around the face.
                        Point3d point3d = apexPoint + annotation.Extent * annotation.Direction;
                        Point3d point3d2 = point3d + annotation.Offset * annotation.CrossDirection;
                        points.AddRange(isStart ? new Point3d[2] { point3d2, point3d } : new Point3d[2] { point3d, point3d2 });
                        break;
                    }
                case CornerEdgeKind.Seam:
                    // For a seam, the outside point is projected onto the seam's direction; free
                    // edges add no points at all.
                    points.Add(apexPoint + (outsidePoint - apexPoint) * annotation.Direction * annotation.Direction);
                    break;
            }
        }

        private static Polyline BuildOutline(List<Point3d> ptList)
        {
            double relativeTolerance = UnitSettings.AbsoluteTolerance();
            Polyline polyline = new Polyline();
            // Skips any point within tolerance of the previous kept point, so repeated path points
            // collapse into one.
            foreach (Point3d item in ptList.Where(
                (Point3d point) => polyline.Count == 0 || polyline.Last.DistanceTo(point) > relativeTolerance))
            {
                polyline.Add(item);
            }

            // Drops trailing points that coincide with the first point, because the closing point
            // is appended explicitly below.
            while (polyline.Count > 1 && polyline.Last.DistanceTo(polyline.First) <= relativeTolerance)
            {
                polyline.RemoveAt(polyline.Count - 1);
            }

            if (polyline.Count < 3)
            {
                return null;
            }

            Vector3d zero = Vector3d.Zero;
            // Sums the cross products of consecutive position vectors; half the length of that sum
            // is the polygon's area, and an outline whose area is no more than the tolerance
            // squared is treated as degenerate.
            for (int i = 0; i < polyline.Count; i++)
            {
                zero += Vector3d.CrossProduct(new Vector3d(polyline[i]), new Vector3d(polyline[(i + 1) % polyline.Count]));
            }

            if (zero.Length / 2.0 <= relativeTolerance * relativeTolerance)
            {
                return null;
            }

            polyline.Add(polyline.First);
            return polyline;
        }

        private static void CheckBendEdgeLengths(List<CornerRelief> corners, double overlap)
        {
            double absoluteTolerance = UnitSettings.AbsoluteTolerance();
            // Groups every reported bend edge across all reliefs by EdgeIndex. The edge length
            // comes from the group's first entry, and the remaining length is that length minus
            // the sum of all depths. Example: a length of 10 with depths of 4 and 4.5 leaves 1.5,
            // which is flagged when the overlap is 2.
            foreach (var item in from edgeGroup in corners.SelectMany((CornerRelief corner) => corner.Edges.Select((ReliefEdge surface) => (corner, surface))).GroupBy((x) => x.Item2.EdgeIndex)
                let list = edgeGroup.ToList()
                let edgeLength = list[0].Item2.EdgeLength
                let remainingLength = edgeLength - list.Sum((x) => x.Item2.Depth)
                where !(remainingLength >= overlap - absoluteTolerance)
                let text = string.Join(App.Resources.StringTable.GetCachedString543(), list.Select((x) => FormatNumber(x.Item2.Depth)))
                select new
                {
                    edgeGroup.Key,
                    edgeLength,
                    remainingLength,
                    list,
                    text
                })
            {
                // Every relief that owns the short edge is told about it and loses its geometry
                // and segments, once for each entry it has in the group.
                foreach (var (r, r2) in item.list)
                {
                    r.AppendText(App.Resources.StringTable.GetCachedString544(), string.Concat(
                        string.Format(App.Resources.StringTable.GetCachedString545(), item.Key, FormatNumber(item.edgeLength), item.text),
                        App.Resources.StringTable.GetCachedString546(),
                        FormatNumber(item.remainingLength),
                        App.Resources.StringTable.GetCachedString547(),
                        FormatNumber(overlap),
                        App.Resources.StringTable.GetCachedString520()));
                    r.Geometries.Clear();
                    r.Segments.Clear();
                }
            }
        }

        private static string FormatNumber(double value)
        {
            // The invariant culture keeps the decimal separator the same whatever the machine's
            // locale.
            return value.ToString(App.Resources.StringTable.GetCachedString548(), CultureInfo.InvariantCulture);
        }
    }
}
