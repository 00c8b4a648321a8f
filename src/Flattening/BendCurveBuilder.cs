/*
 * Builds relief curves around the ends of each bend edge in the face graph and sorts them by brep
 * face index into two maps, angle curves and planar curves. For every edge link, the brep edges
 * meeting its end vertices are gathered and grouped by the shared vertex. Each vertex group is
 * then run through an angle pass and a planar pass, which choose neighbour edges from
 * EdgeClassifier flags. Both passes anchor a Plane at the vertex and hand it to CreateCurve, which
 * adds a face-distance offset and the bend angle before calling ReliefGeometry. The neighbour-edge
 * and face-plane caches persist for the builder's lifetime, while failures from the planar pass
 * are gathered per call and thrown together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Nesting;
using Rhino;
using Rhino.Geometry;

namespace Flattening
{
    internal sealed class BendCurveBuilder
    {
        private readonly FaceGraph faceGraph;
        private readonly Brep brep;
        /// <summary>
        /// Keyed by bend edge index; each entry pairs a neighbouring edge with the index of the end
        /// vertex it was found through.
        /// </summary>
        private readonly Dictionary<int, List<(BrepEdge edge, int adjacentVertexIndex)>> connectedEdgesCache;
        private readonly EdgeClassifier edgeClassifier;
        private readonly ReliefGeometry reliefGeometry;
        /// <summary>
        /// Face planes keyed by face index, filled lazily by GetEdgeDirections so each face's
        /// TryGetPlane runs once.
        /// </summary>
        private readonly Dictionary<int, Plane> facePlaneCache;
        private readonly BendFaceCollector bendFaceCollector;
        private readonly double tolerance;
        /// <summary>
        /// Holds the vertex key and message for each vertex whose planar curve threw; cleared at
        /// the start of every BuildBendCurves call.
        /// </summary>
        private readonly List<(int edgeIndex, string errorMessage)> failedCurves = new List<(int, string)>();

        public BendCurveBuilder(FaceGraph faceGraph, Brep brep, ReliefGeometry reliefGeometry, List<double> hemWidths)
        {
            this.faceGraph = faceGraph ?? throw new ArgumentNullException(nameof(faceGraph));
            this.brep = brep ?? throw new ArgumentNullException(nameof(brep));
            this.reliefGeometry = reliefGeometry ?? throw new ArgumentNullException(nameof(reliefGeometry));
            bendFaceCollector = new BendFaceCollector(faceGraph, hemWidths);
            edgeClassifier = new EdgeClassifier(brep);
            // Read once here, but the linearity test in BuildAngleCurves and the thresholds in
            // AddShortEdgeCurves query UnitSettings again on every call.
            tolerance = UnitSettings.AbsoluteTolerance();
            connectedEdgesCache = new Dictionary<int, List<(BrepEdge, int)>>();
            facePlaneCache = new Dictionary<int, Plane>();
        }

        /// <summary>
        /// First map comes from the angle pass and second from the planar pass; curves from
        /// different bend edges that land on the same face key are concatenated by MergeCurves.
        /// </summary>
        public (Dictionary<int, List<Curve>> AngleCurveToReflect, Dictionary<int, List<Curve>> PlanarCurves) BuildBendCurves()
        {
            Dictionary<int, List<Curve>> dictionary = new Dictionary<int, List<Curve>>();
            Dictionary<int, List<Curve>> dictionary2 = new Dictionary<int, List<Curve>>();
            failedCurves.Clear();

            foreach (EdgeLink item in faceGraph.GetEdges())
            {
                BrepEdge brepEdge = brep.Edges[item.GetEdgeIndex()];
                if (brepEdge != null)
                {
                    List<(BrepEdge, int)> list = GetConnectedEdges(item.GetEdgeIndex());
                    // Keys are the bend edge's end vertices; values list the other edges at that
                    // vertex in EdgeIndices order, which fixes what value[0] and value[1] mean in
                    // both passes.
                    Dictionary<int, List<BrepEdge>> dictionary3 = GroupEdgesByVertex(list);
                    // Exceptions raised in the angle pass are not caught here and leave
                    // BuildBendCurves immediately, unlike planar-pass errors.
                    Dictionary<int, List<Curve>> dictionary4 = BuildAngleCurves(dictionary3, brepEdge);
                    Dictionary<int, List<Curve>> dictionary5 = BuildPlanarCurves(dictionary3, brepEdge);
                    MergeCurves(dictionary, dictionary4);
                    MergeCurves(dictionary2, dictionary5);
                }
            }

            if (failedCurves.Count > 0)
            {
                // Entries are joined with an empty separator, so the message runs them together;
                // the recorded index is the vertex key from BuildPlanarCurves.
                string text = string.Join(string.Empty, failedCurves.Select(f => $"{f.Item1}, 错误: {f.Item2}"));
                throw new GalneVio.Core.Exceptions.ConversionException("曲线创建失败", $"共有 {failedCurves.Count} 条曲线创建失败：{text}");
            }

            return (dictionary, dictionary2);
        }

        /// <summary>
        /// Only vertices with exactly two neighbouring edges are handled. Short-edge curves are
        /// tried first at every such vertex. An angle curve is then added when at least one
        /// neighbour has the first pair flag set and neither has the second. The chosen neighbour
        /// is the flagged one, with value[0] preferred if both are flagged, and it must be linear.
        /// </summary>
        private Dictionary<int, List<Curve>> BuildAngleCurves(Dictionary<int, List<BrepEdge>> connectedEdgesByVertex, BrepEdge edge)
        {
            Dictionary<int, List<Curve>> dictionary = new Dictionary<int, List<Curve>>();
            EdgeLink edgeLink = faceGraph.FindEdge(edge);
            foreach (KeyValuePair<int, List<BrepEdge>> item in connectedEdgesByVertex)
            {
                int key = item.Key;
                List<BrepEdge> value = item.Value;
                if (value.Count != 2)
                {
                    continue;
                }

                Point3d location = brep.Vertices[key].Location;
                BrepEdge brepEdge = value[0];
                BrepEdge brepEdge2 = value[1];
                // Runs before the flag checks, so a vertex that gets no angle curve can still
                // receive extended edge curves.
                AddShortEdgeCurves(edge, edgeLink, brepEdge, brepEdge2, location, dictionary);
                var (flag, flag2) = edgeClassifier.GetPairInfo(brepEdge, edge);
                var (flag3, flag4) = edgeClassifier.GetPairInfo(brepEdge2, edge);
                if (flag || flag3)
                {
                    if (!flag2 && !flag4)
                    {
                        BrepEdge brepEdge3 = flag ? brepEdge : brepEdge2;
                        if (brepEdge3.IsLinear(UnitSettings.AbsoluteTolerance()))
                        {
                            AddAngleCurve(edgeLink, brepEdge3, location, dictionary);
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// The threshold is |tan(angle/2)| times the offset. For example, a 90° bend that is not
        /// Down, with clearance 0.5 and thickness 2, gives an offset of 2.5 and a threshold of 2.5.
        /// Each neighbour is tested independently, so both can produce a curve. A neighbour
        /// qualifies when it is no longer than the threshold and nearly perpendicular to the bend
        /// edge.
        /// </summary>
        private void AddShortEdgeCurves(BrepEdge edge, EdgeLink edgeNode, BrepEdge connectedEdge, BrepEdge parallelEdge, Point3d vertex, Dictionary<int, List<Curve>> result)
        {
            double angle;
            // Bends reported as Down use only the clearance; every other direction adds the sheet
            // thickness.
            double num = edgeNode.GetBendDirection(out angle) == GalneVio.Core.FaceNodes.Enums.BendDirection.Down ? reliefGeometry.Clearance : reliefGeometry.Clearance + reliefGeometry.Thickness;
            double num2 = Math.Abs(Math.Tan(RhinoMath.ToRadians(angle) / 2.0) * num);
            // Absolute dot of unit start tangents, so edge orientation does not matter; a value
            // below the collinearity tolerance means close to perpendicular.
            double num3 = Math.Abs(connectedEdge.TangentAtStart * edge.TangentAtStart);
            double num4 = Math.Abs(parallelEdge.TangentAtStart * edge.TangentAtStart);
            double length = connectedEdge.GetLength();
            double length2 = parallelEdge.GetLength();
            if (length <= num2 && num3 < UnitSettings.CollinearityTolerance())
            {
                AddExtendedEdgeCurve(connectedEdge, edgeNode, vertex, result, length);
            }

            if (length2 <= num2 && num4 < UnitSettings.CollinearityTolerance())
            {
                AddExtendedEdgeCurve(parallelEdge, edgeNode, vertex, result, length2);
            }
        }

        /// <summary>
        /// Plane at the vertex with X running along the neighbour away from the vertex and Y lying
        /// in the face, pointing inward; the curve is filed under the neighbour's first adjacent
        /// face.
        /// </summary>
        private void AddAngleCurve(EdgeLink edgeNode, BrepEdge connectedEdge, Point3d vertex, Dictionary<int, List<Curve>> result)
        {
            int num = connectedEdge.AdjacentFaces()[0];
            BrepFace brepFace = brep.Faces[num];
            var (vector, vector2) = GetEdgeDirections(brepFace, connectedEdge, vertex);
            Plane plane = new Plane(vertex, vector, vector2);
            Curve curve = CreateCurve(plane, isFlip: false, edgeNode);
            AddCurve(result, num, curve);
        }

        /// <summary>
        /// Unlike the angle pass, a vertex needs only two or more neighbours, and only the first
        /// two are examined. If the second flag is set on either neighbour and the first flag on
        /// neither, a flipped curve goes on the neighbour with the second flag. If exactly one
        /// neighbour has the first flag, a plain planar curve goes on it instead. Any exception is
        /// recorded in failedCurves and the loop moves on.
        /// </summary>
        private Dictionary<int, List<Curve>> BuildPlanarCurves(Dictionary<int, List<BrepEdge>> connectedEdgesByVertex, BrepEdge edge)
        {
            Dictionary<int, List<Curve>> dictionary = new Dictionary<int, List<Curve>>();
            if (connectedEdgesByVertex == null || edge == null)
            {
                return dictionary;
            }

            EdgeLink edgeNode = faceGraph.FindEdge(edge);
            foreach (KeyValuePair<int, List<BrepEdge>> item in connectedEdgesByVertex)
            {
                int key = item.Key;
                List<BrepEdge> value = item.Value;
                try
                {
                    if (value == null || value.Count < 2)
                    {
                        continue;
                    }

                    if (key < 0 || key >= brep.Vertices.Count)
                    {
                        continue;
                    }

                    Point3d location = brep.Vertices[key].Location;
                    BrepEdge brepEdge = value[0];
                    BrepEdge brepEdge2 = value[1];
                    if (brepEdge == null || brepEdge2 == null)
                    {
                        continue;
                    }

                    // Vertices touching a flange face through either neighbour produce no planar
                    // curve.
                    if (bendFaceCollector.IsEdgeOnFlangeFace(brepEdge) || bendFaceCollector.IsEdgeOnFlangeFace(brepEdge2))
                    {
                        continue;
                    }

                    var (flag, flag2) = edgeClassifier.GetPairInfo(brepEdge, edge);
                    var (flag3, flag4) = edgeClassifier.GetPairInfo(brepEdge2, edge);
                    bool flag5 = flag2 || flag4;
                    bool flag7 = flag || flag3;
                    if (flag5 && !flag7)
                    {
                        BrepEdge brepEdge3 = flag2 ? brepEdge : brepEdge2;
                        AddFlippedPlanarCurve(brepEdge3, edge, edgeNode, location, dictionary);
                    }
                    else if (flag5 && flag != flag3)
                    {
                        BrepEdge edge2 = flag ? brepEdge : brepEdge2;
                        AddPlanarCurve(edge2, edgeNode, location, dictionary);
                    }
                }
                catch (Exception ex)
                {
                    failedCurves.Add((key, ex.Message));
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Unlike AddPlanarCurve, the axes are swapped here. X becomes the in-face normal, turned
        /// away from the bend edge. Y becomes the reversed edge direction, which points back
        /// through the vertex.
        /// </summary>
        private void AddFlippedPlanarCurve(BrepEdge edge, BrepEdge originalEdge, EdgeLink edgeNode, Point3d vertex, Dictionary<int, List<Curve>> result)
        {
            int num = edge.AdjacentFaces()[0];
            BrepFace brepFace = brep.Faces[num];
            var (vector, vector2) = GetEdgeDirections(brepFace, edge, vertex);
            vector.Reverse();
            Vector3d vector3 = originalEdge.PointAtNormalizedLength(0.5) - vertex;
            // The normal points toward the bend edge's midpoint when this dot product is positive,
            // so it is reversed to face away from it.
            if (Vector3d.Multiply(vector2, vector3) > 0.0)
            {
                vector2.Reverse();
            }

            Plane plane = new Plane(vertex, vector2, vector);
            Curve curve = CreateCurve(plane, isFlip: true, edgeNode);
            AddCurve(result, num, curve);
        }

        /// <summary>
        /// Uses the same plane construction as AddAngleCurve but passes isFlip true.
        /// </summary>
        private void AddPlanarCurve(BrepEdge edge, EdgeLink edgeNode, Point3d vertex, Dictionary<int, List<Curve>> result)
        {
            int num = edge.AdjacentFaces()[0];
            BrepFace brepFace = brep.Faces[num];
            var (vector, vector2) = GetEdgeDirections(brepFace, edge, vertex);
            Plane plane = new Plane(vertex, vector, vector2);
            Curve curve = CreateCurve(plane, isFlip: true, edgeNode);
            AddCurve(result, num, curve);
        }

        /// <summary>
        /// The offset is half the larger face distance of the link's two faces. For example,
        /// distances 4 and 6 give 3, and the offset stays 0 when neither face has a distance.
        /// </summary>
        private Curve CreateCurve(Plane curvePlane, bool isFlip, EdgeLink edgeNode)
        {
            double num = 0.0;
            if (bendFaceCollector.TryGetFaceDistance(edgeNode.GetFirstFace().GetIndex(), out double result))
            {
                num = result / 2.0;
            }

            if (bendFaceCollector.TryGetFaceDistance(edgeNode.GetSecondFace().GetIndex(), out double result2) && result2 / 2.0 > num)
            {
                num = result2 / 2.0;
            }

            // The bend angle is passed together with its success flag, so CreateReliefCurve
            // decides whether to use the value.
            bool flag = FilletRepair.TryGetBendAngle(edgeNode, out double result3);
            return reliefGeometry.CreateReliefCurve(curvePlane, isFlip, flag, result3, num);
        }

        /// <summary>
        /// Extends past a short neighbour edge onto the next edge at its far end. The far end needs
        /// exactly two edges. The plane's X runs along that next edge and its Y along the short
        /// edge, pointing away from the vertex. The curve is filed under the next edge's first
        /// adjacent face.
        /// </summary>
        private void AddExtendedEdgeCurve(BrepEdge edge, EdgeLink edgeNode, Point3d vertex, Dictionary<int, List<Curve>> result, double connectedEdgeLength)
        {
            double num = edge.PointAtStart.DistanceTo(vertex);
            double num2 = edge.PointAtEnd.DistanceTo(vertex);
            bool flag = num > num2;
            Point3d point3d = (flag ? edge.PointAtStart : edge.PointAtEnd);
            BrepVertex brepVertex = (flag ? edge.StartVertex : edge.EndVertex);
            if (brepVertex == null)
            {
                return;
            }

            int[] array = brepVertex.EdgeIndices();
            if (array.Length != 2)
            {
                return;
            }

            int num4 = -1;
            int[] array2 = array;
            // Keeps the single edge other than this one at the far vertex; more than one, or none,
            // aborts.
            foreach (int num5 in array2)
            {
                if (brep.Edges[num5].EdgeIndex != edge.EdgeIndex)
                {
                    if (num4 != -1)
                    {
                        return;
                    }

                    num4 = num5;
                }
            }

            if (num4 == -1)
            {
                return;
            }

            BrepEdge brepEdge = brep.Edges[num4];
            Vector3d vector = GetEdgeDirection(brepEdge, point3d);
            // The start tangent points from the vertex toward the far end in both cases: it is
            // used as is when the far end is the end point, and reversed when the far end is the
            // start.
            Vector3d vector2 = edge.TangentAtStart;
            if (flag)
            {
                vector2.Reverse();
            }

            // Steps back by the edge's length. For a straight edge from the vertex (0,0,0) to
            // (2,0,0), the origin moves from (2,0,0) back to (0,0,0).
            point3d.Transform(Transform.Translation(-vector2 * connectedEdgeLength));
            Plane plane = new Plane(point3d, vector, vector2);
            int num6 = brepEdge.AdjacentFaces()[0];
            Curve curve = CreateCurve(plane, isFlip: false, edgeNode);
            AddCurve(result, num6, curve);
        }

        /// <summary>
        /// The cached list is returned as is, so callers must not modify it. Out-of-range indices
        /// return an empty list that is not cached.
        /// </summary>
        private List<(BrepEdge edge, int adjacentVertexIndex)> GetConnectedEdges(int edgeIndex)
        {
            if (connectedEdgesCache.TryGetValue(edgeIndex, out var value))
            {
                return value;
            }

            List<(BrepEdge, int)> list = new List<(BrepEdge, int)>();
            if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count)
            {
                return list;
            }

            BrepEdge brepEdge = brep.Edges[edgeIndex];
            HashSet<int> hashSet = new HashSet<int>();
            // The processed-index set is shared across both ends, so an edge touching both end
            // vertices is listed once, under the start vertex.
            CollectVertexEdges(brepEdge.StartVertex, edgeIndex, list, hashSet);
            CollectVertexEdges(brepEdge.EndVertex, edgeIndex, list, hashSet);
            connectedEdgesCache[edgeIndex] = list;
            return list;
        }

        private void CollectVertexEdges(BrepVertex vertex, int targetEdgeIndex, List<(BrepEdge edge, int adjacentVertexIndex)> connectedEdges, HashSet<int> processedEdgeIndices)
        {
            int[] array = vertex.EdgeIndices();
            foreach (int num in array)
            {
                if (num != targetEdgeIndex && processedEdgeIndices.Add(num))
                {
                    connectedEdges.Add((brep.Edges[num], vertex.VertexIndex));
                }
            }
        }

        private Dictionary<int, List<BrepEdge>> GroupEdgesByVertex(List<(BrepEdge edge, int adjacentVertexIndex)> connectedEdges)
        {
            Dictionary<int, List<BrepEdge>> dictionary = new Dictionary<int, List<BrepEdge>>(connectedEdges.Count);
            foreach (var (item, adjacentVertexIndex) in connectedEdges)
            {
                if (!dictionary.TryGetValue(adjacentVertexIndex, out List<BrepEdge> value))
                {
                    value = new List<BrepEdge>(4);
                    dictionary[adjacentVertexIndex] = value;
                }

                value.Add(item);
            }

            return dictionary;
        }

        /// <summary>
        /// Returns a unit direction along the edge, pointing away from the vertex, and a unit
        /// in-face normal to it that is oriented into the face. A face that is not planar within
        /// tolerance throws; in the planar pass this is recorded, and in the angle pass it
        /// propagates.
        /// </summary>
        private (Vector3d directionV, Vector3d directionNormal) GetEdgeDirections(BrepFace face, BrepEdge edge, Point3d vertex)
        {
            if (!facePlaneCache.TryGetValue(face.FaceIndex, out var result))
            {
                if (!face.TryGetPlane(out result, tolerance))
                {
                    throw new InvalidOperationException(string.Format("无法从面 {0} 获取平面", face.FaceIndex));
                }

                facePlaneCache[face.FaceIndex] = result;
            }

            Vector3d zAxis = result.ZAxis;
            double num = edge.PointAtStart.DistanceTo(vertex);
            double num2 = edge.PointAtEnd.DistanceTo(vertex);
            bool flag = num < num2;
            Vector3d vector = (flag ? edge.TangentAt(edge.Domain.Min) : edge.TangentAt(edge.Domain.Max));
            Vector3d vector2 = (flag ? vector : (-vector));
            vector2.Unitize();
            // The cross product of the face normal with the edge direction lies in the face plane,
            // perpendicular to the edge.
            Vector3d v = Vector3d.CrossProduct(zAxis, vector2);
            v.Unitize();
            // The probe step is capped at 10% of the edge length. For example, an edge of length
            // 50 with tolerance 0.01 gives min(5, 1) = 1.
            double num3 = Math.Min(edge.GetLength() * 0.1, tolerance * 100.0);
            Point3d point = vertex + v * num3;
            if (face.ClosestPoint(point, out var u, out var v2))
            {
                // ClosestPoint works on the underlying surface, so IsPointOnFace checks the trims;
                // a probe that lands outside or on the boundary flips the normal.
                if (face.IsPointOnFace(u, v2, tolerance) != PointFaceRelation.Interior)
                {
                    v.Reverse();
                }
            }
            else
            {
                // Fallback: the normal is oriented toward the face centroid, or toward the plane
                // origin when area properties are unavailable.
                Point3d vector3 = AreaMassProperties.Compute(face)?.Centroid ?? result.Origin;
                Vector3d vector4 = vector3 - vertex;
                if (Vector3d.Multiply(v, vector4) < 0.0)
                {
                    v.Reverse();
                }
            }

            return (directionV: vector2, directionNormal: v);
        }

        private Vector3d GetEdgeDirection(BrepEdge edge, Point3d vertex)
        {
            bool flag = edge.PointAtStart.DistanceTo(vertex) < edge.PointAtEnd.DistanceTo(vertex);
            // Tangent is sampled at 10% or 90% of the domain, just inside the near end, rather
            // than exactly at it.
            Vector3d vector = (flag ? edge.TangentAt(edge.Domain.ParameterAt(0.1)) : edge.TangentAt(edge.Domain.ParameterAt(0.9)));
            if (!flag)
            {
                vector.Reverse();
            }

            Vector3d vector2 = edge.PointAtNormalizedLength(0.5) - vertex;
            // The midpoint check overrides the earlier reversal, so the result never points away
            // from the edge's middle.
            if (Vector3d.Multiply(vector, vector2) < 0.0)
            {
                vector.Reverse();
            }

            return vector;
        }

        /// <summary>
        /// Adds the lists from the second argument into the first. New keys get a copied list,
        /// while existing keys are appended to; the curves themselves are shared, not copied.
        /// </summary>
        private void MergeCurves(Dictionary<int, List<Curve>> source, Dictionary<int, List<Curve>> target)
        {
            foreach (KeyValuePair<int, List<Curve>> item in target)
            {
                int key = item.Key;
                List<Curve> value = item.Value;
                if (source.ContainsKey(key))
                {
                    source[key].AddRange(value);
                }
                else
                {
                    source[key] = new List<Curve>(value);
                }
            }
        }

        private void AddCurve(Dictionary<int, List<Curve>> target, int faceKey, Curve curve)
        {
            // A null curve from CreateReliefCurve is dropped silently and is not recorded as a
            // failure.
            if (curve == null)
            {
                return;
            }

            if (target.ContainsKey(faceKey))
            {
                target[faceKey].Add(curve);
            }
            else
            {
                target[faceKey] = new List<Curve>
                {
                    curve
                };
            }
        }
    }
}
