/*
 * Finds corners where two soft edges meet at a common endpoint and each borders a non-planar face,
 * and turns each such corner into a CornerCandidate. CollectCornerReliefs tests every unordered
 * pair of soft edges from the graph. For each pair it resolves each edge's non-planar face and a
 * second soft edge on that face, then hands the shared point and the near endpoints of those
 * second edges to BuildCandidate. BuildCandidate averages the points, finds the nearest curved
 * edge on each face, records the planar neighbour faces, and builds one side per face by chaining
 * connected curved boundary edges. Candidates whose average points coincide within tolerance are
 * reduced to the first one found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner
{
    /// <summary>
    /// Collects corner candidates from cylindrical faces sharing endpoints.
    /// </summary>
    public sealed class CornerReliefCollector
    {
        /// <summary>
        /// Source of the soft edges; _brep supplies the faces and edges that the FaceIndex and
        /// EdgeIndex values refer to.
        /// </summary>
        private readonly AttributedAdjacencyGraph _aag;
        private readonly Brep _brep;

        public CornerReliefCollector(AttributedAdjacencyGraph aag, Brep brep)
        {
            _aag = aag;
            _brep = brep;
        }

        /// <summary>
        /// Identifies corner candidates by comparing curve endpoints of soft edge pairs.
        /// </summary>
        public List<CornerCandidate> CollectCornerReliefs()
        {
            // Materialized once so pairs can be indexed and the same list can be scanned by
            // GetOtherSoftEdgeOnFace.
            var allSoftEdges = _aag.GetAllSoftEdges().ToList();
            var candidates = new List<CornerCandidate>();

            for (int i = 0; i < allSoftEdges.Count; i++)
            {
                // Starting j at i + 1 tests each unordered pair once, so 4 soft edges give 6
                // pairs. Several pairs can still describe the same corner, which is why the result
                // is deduplicated at the end.
                for (int j = i + 1; j < allSoftEdges.Count; j++)
                {
                    var edge1 = allSoftEdges[i];
                    var edge2 = allSoftEdges[j];

                    var sharedPoint = FindSharedEndpoint(edge1, edge2);
                    if (!sharedPoint.HasValue)
                        continue;

                    var cylinder1 = GetCylindricalFace(edge1);
                    var cylinder2 = GetCylindricalFace(edge2);
                    if (cylinder1 == null || cylinder2 == null)
                        continue;

                    // This is the first other soft edge, in list order, that borders the same
                    // face. If the face has several, the choice depends on the order returned by
                    // GetAllSoftEdges.
                    var otherEdge1 = GetOtherSoftEdgeOnFace(cylinder1, edge1, allSoftEdges);
                    var otherEdge2 = GetOtherSoftEdgeOnFace(cylinder2, edge2, allSoftEdges);
                    if (otherEdge1 == null || otherEdge2 == null)
                        continue;

                    // The endpoints of the second edges nearest the shared point supply the
                    // remaining corner points.
                    var otherPoint1 = GetClosestEndpoint(otherEdge1.EdgeCurve, sharedPoint.Value);
                    var otherPoint2 = GetClosestEndpoint(otherEdge2.EdgeCurve, sharedPoint.Value);

                    var candidate = BuildCandidate(sharedPoint.Value, otherPoint1, otherPoint2,
                        edge1, edge2, cylinder1, cylinder2);

                    if (candidate != null)
                        candidates.Add(candidate);
                }
            }

            return DeduplicateByAveragePoint(candidates);
        }

        private Point3d? FindSharedEndpoint(EdgeNode edge1, EdgeNode edge2)
        {
            Curve curve1 = edge1.EdgeCurve;
            Curve curve2 = edge2.EdgeCurve;
            if (curve1 == null || curve2 == null)
                return null;

            // Pairs are tried start-start, start-end, end-start, end-end, and the first match
            // returns edge1's point.
            var endpoints1 = new[] { curve1.PointAtStart, curve1.PointAtEnd };
            var endpoints2 = new[] { curve2.PointAtStart, curve2.PointAtEnd };

            foreach (Point3d p1 in endpoints1)
            {
                foreach (Point3d p2 in endpoints2)
                {
                    if (p1.EpsilonEquals(p2, Tolerances.AbsoluteTolerance))
                        return p1;
                }
            }

            return null;
        }

        private BrepFace GetCylindricalFace(EdgeNode edge)
        {
            // FaceA is checked first, so when both faces are non-planar FaceA wins. Null means
            // both faces are planar.
            if (!edge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance))
                return _brep.Faces[edge.FaceA.FaceIndex];
            if (!edge.FaceB.Face3D.IsPlanar(Tolerances.AbsoluteTolerance))
                return _brep.Faces[edge.FaceB.FaceIndex];
            return null;
        }

        private EdgeNode GetOtherSoftEdgeOnFace(BrepFace face, EdgeNode excludeEdge, List<EdgeNode> allSoftEdges)
        {
            int faceIndex = face.FaceIndex;
            foreach (EdgeNode edge in allSoftEdges)
            {
                // Reference comparison; the excluded edge is the same object taken from
                // allSoftEdges.
                if (edge == excludeEdge)
                    continue;
                if (edge.FaceA.FaceIndex == faceIndex || edge.FaceB.FaceIndex == faceIndex)
                    return edge;
            }
            return null;
        }

        private static Point3d GetClosestEndpoint(Curve curve, Point3d referencePoint)
        {
            Point3d start = curve.PointAtStart;
            Point3d end = curve.PointAtEnd;
            // On a tie the end point is returned.
            return start.DistanceTo(referencePoint) < end.DistanceTo(referencePoint) ? start : end;
        }

        private CornerCandidate BuildCandidate(Point3d sharedPoint, Point3d otherPoint1, Point3d otherPoint2,
            EdgeNode edge1, EdgeNode edge2, BrepFace face1, BrepFace face2)
        {
            var candidate = new CornerCandidate();

            // A coinciding far point is stored only once so it does not weigh the average twice.
            // With shared point (0,0,0) and both far points at (2,0,0), two points give an average
            // of (1,0,0); three would give (4/3,0,0).
            if (otherPoint1.EpsilonEquals(otherPoint2, Tolerances.AbsoluteTolerance))
            {
                candidate.UniqueEndpoints = new List<Point3d> { sharedPoint, otherPoint1 };
            }
            else
            {
                candidate.UniqueEndpoints = new List<Point3d> { sharedPoint, otherPoint1, otherPoint2 };
            }

            Point3d sum = Point3d.Origin;
            foreach (Point3d p in candidate.UniqueEndpoints)
                sum += (Vector3d)p;

            candidate.AverageCornerPoint = new Point3d(
                sum.X / candidate.UniqueEndpoints.Count,
                sum.Y / candidate.UniqueEndpoints.Count,
                sum.Z / candidate.UniqueEndpoints.Count);

            // Returns -1 when the face has no non-linear edge, and the candidate is then rejected.
            int filletEdgeIndex1 = FindFilletEdgeOnFace(face1, candidate.AverageCornerPoint);
            int filletEdgeIndex2 = FindFilletEdgeOnFace(face2, candidate.AverageCornerPoint);

            if (filletEdgeIndex1 < 0 || filletEdgeIndex2 < 0)
                return null;

            // Planar faces from both edges, kept once per FaceIndex, because the two edges can
            // border the same planar face.
            foreach (FaceNode faceNode in new[] { edge1.FaceA, edge1.FaceB, edge2.FaceA, edge2.FaceB })
            {
                if (faceNode.Face3D.IsPlanar(Tolerances.AbsoluteTolerance))
                {
                    if (!candidate.InvolvedPlanarFaceNodes.Exists(f => f.FaceIndex == faceNode.FaceIndex))
                        candidate.InvolvedPlanarFaceNodes.Add(faceNode);
                }
            }

            // GetCylindricalFaceNode uses the same FaceA-first rule as GetCylindricalFace, so each
            // side's node is the face passed in as face1 or face2.
            var side1 = BuildSide(GetCylindricalFaceNode(edge1), filletEdgeIndex1, edge1, candidate.AverageCornerPoint);
            var side2 = BuildSide(GetCylindricalFaceNode(edge2), filletEdgeIndex2, edge2, candidate.AverageCornerPoint);

            if (side1 == null || side2 == null)
                return null;

            candidate.Sides.Add(side1);
            candidate.Sides.Add(side2);

            return candidate;
        }

        private FaceNode GetCylindricalFaceNode(EdgeNode edge)
        {
            if (!edge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance))
                return edge.FaceA;
            if (!edge.FaceB.Face3D.IsPlanar(Tolerances.AbsoluteTolerance))
                return edge.FaceB;
            return null;
        }

        private CornerCandidate.CornerSide BuildSide(FaceNode faceNode, int filletEdgeIndex,
            EdgeNode clusterEdge, Point3d cornerPoint)
        {
            if (faceNode == null)
                return null;

            BrepFace face = _brep.Faces[faceNode.FaceIndex];
            // Distinct non-linear edges from all loops. Deduplication by EdgeIndex matters because
            // one edge can appear in several trims of the same face.
            var curvedEdgesOnFace = new List<BrepEdge>();

            foreach (BrepLoop loop in face.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    BrepEdge edge = trim.Edge;
                    if (edge == null)
                        continue;
                    if (edge.IsLinear(Tolerances.AbsoluteTolerance))
                        continue;
                    if (!curvedEdgesOnFace.Exists(e => e.EdgeIndex == edge.EdgeIndex))
                        curvedEdgesOnFace.Add(edge);
                }
            }

            if (curvedEdgesOnFace.Count == 0)
                return null;

            // The anchor is the curved edge closest to the corner point; on equal distances the
            // first edge found is kept.
            BrepEdge anchorEdge = null;
            double closestDist = double.MaxValue;

            foreach (BrepEdge edge in curvedEdgesOnFace)
            {
                edge.ClosestPoint(cornerPoint, out double t);
                Point3d closestPt = edge.PointAt(t);
                double dist = cornerPoint.DistanceTo(closestPt);

                if (dist < closestDist)
                {
                    closestDist = dist;
                    anchorEdge = edge;
                }
            }

            if (anchorEdge == null)
                return null;

            var collected = new List<BrepEdge> { anchorEdge };
            var visitedIndices = new HashSet<int> { anchorEdge.EdgeIndex };

            // Both walks share visitedIndices, so the second walk cannot reuse edges taken by the
            // first. collected holds the anchor, then the start-side chain, then the end-side
            // chain, and JoinCurves orders them.
            WalkCurvedEdges(anchorEdge.PointAtStart, curvedEdgesOnFace, visitedIndices, collected);
            WalkCurvedEdges(anchorEdge.PointAtEnd, curvedEdgesOnFace, visitedIndices, collected);

            // Only joined[0] is stored, so if the chain joins into several pieces the rest are
            // dropped.
            var joined = Curve.JoinCurves(collected.Select(e => e.DuplicateCurve()).ToArray(), Tolerances.AbsoluteTolerance);
            if (joined == null || joined.Length == 0)
                return null;

            return new CornerCandidate.CornerSide
            {
                FaceNode = faceNode,
                FilletEdgeIndex = filletEdgeIndex,
                ClusterEdge = clusterEdge,
                TangentTowardCorner = ComputeTangentTowardCorner(clusterEdge.EdgeCurve, cornerPoint),
                ChainEdgeIndices = collected.Select(e => e.EdgeIndex).ToList(),
                JoinedCurve = joined[0]
            };
        }

        private void WalkCurvedEdges(Point3d fromPoint, List<BrepEdge> curvedEdgesOnFace,
            HashSet<int> visitedIndices, List<BrepEdge> collected)
        {
            Point3d currentEnd = fromPoint;
            // Each step adds one unvisited edge, so the walk stops when nothing connects or after
            // 100 steps.
            for (int iter = 0; iter < 100; iter++)
            {
                BrepEdge connected = null;
                Point3d otherEnd = Point3d.Unset;

                foreach (var edge in curvedEdgesOnFace)
                {
                    if (visitedIndices.Contains(edge.EdgeIndex))
                        continue;

                    bool startMatches = edge.PointAtStart.EpsilonEquals(currentEnd, Tolerances.AbsoluteTolerance);
                    bool endMatches = edge.PointAtEnd.EpsilonEquals(currentEnd, Tolerances.AbsoluteTolerance);

                    if (startMatches || endMatches)
                    {
                        connected = edge;
                        // The walk continues from the far end of the matched edge, whichever way
                        // that edge is oriented.
                        otherEnd = startMatches ? edge.PointAtEnd : edge.PointAtStart;
                        break;
                    }
                }

                if (connected == null)
                    break;

                collected.Add(connected);
                visitedIndices.Add(connected.EdgeIndex);
                currentEnd = otherEnd;
            }
        }

        /// <summary>
        /// Uses the same nearest-curved-edge search as the anchor in BuildSide, but runs directly
        /// over the trims. It returns an EdgeIndex, or -1 when no non-linear edge exists.
        /// </summary>
        private int FindFilletEdgeOnFace(BrepFace face, Point3d referencePoint)
        {
            int bestIndex = -1;
            double bestDist = double.MaxValue;

            foreach (BrepLoop loop in face.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    BrepEdge edge = trim.Edge;
                    if (edge == null)
                        continue;
                    if (edge.IsLinear(Tolerances.AbsoluteTolerance))
                        continue;

                    edge.ClosestPoint(referencePoint, out double t);
                    Point3d closest = edge.PointAt(t);
                    double dist = referencePoint.DistanceTo(closest);

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIndex = edge.EdgeIndex;
                    }
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Takes the tangent at the curve end nearer the corner and flips it so that its dot
        /// product with the vector to the corner is not negative. For tangent (1,0,0), near end
        /// (0,0,0) and corner (-1,0,0), the dot product is -1, so the result is (-1,0,0). A null
        /// curve gives the zero vector.
        /// </summary>
        private static Vector3d ComputeTangentTowardCorner(Curve edgeCurve, Point3d cornerCenter)
        {
            if (edgeCurve == null)
                return Vector3d.Zero;

            Point3d start = edgeCurve.PointAtStart;
            Point3d end = edgeCurve.PointAtEnd;
            double distStart = cornerCenter.DistanceTo(start);
            double distEnd = cornerCenter.DistanceTo(end);

            Vector3d tangent;
            Point3d nearEnd;

            if (distStart < distEnd)
            {
                tangent = edgeCurve.TangentAtStart;
                nearEnd = start;
            }
            else
            {
                tangent = edgeCurve.TangentAtEnd;
                nearEnd = end;
            }

            Vector3d toCorner = cornerCenter - nearEnd;
            if (Vector3d.Multiply(tangent, toCorner) < 0)
                tangent = -tangent;

            return tangent;
        }

        /// <summary>
        /// Quadratic scan that keeps the first candidate in collection order for each average
        /// point.
        /// </summary>
        private List<CornerCandidate> DeduplicateByAveragePoint(List<CornerCandidate> candidates)
        {
            var deduplicated = new List<CornerCandidate>();
            foreach (var candidate in candidates)
            {
                bool isDuplicate = deduplicated.Any(existing =>
                    existing.AverageCornerPoint.EpsilonEquals(candidate.AverageCornerPoint, Tolerances.AbsoluteTolerance));
                if (!isDuplicate)
                    deduplicated.Add(candidate);
            }
            return deduplicated;
        }
    }
}
