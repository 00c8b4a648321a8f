using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller.PureMath
{
    /// <summary>
    /// Pure computation: calculates bend axis geometry from bend region and edge data.
    /// No Grasshopper or state dependencies — only uses RhinoCommon Geometry types.
    /// </summary>
    internal static class BendGeometryMath
    {
        /// <summary>
        /// Computes bend axis from unrolled face boundary data.
        /// PRIMARY: Uses explicitly collected bend region edges if provided.
        /// SECONDARY: Falls back to the two longest unrolled edges of the bend face and
        /// uses the line through the midpoints of their matching endpoints.
        /// </summary>
        public static bool TryCalculateBendAxis(
            BendableFace bendFace,
            Brep unrolledFaceBrep,
            IReadOnlyList<Curve> bendRegionCurves,
            double bendRadius,
            out Line bendAxis,
            out bool usedFallback,
            out string errorMessage)
        {
            // Outputs are set first so every return path, including the catch, leaves them
            // defined. usedFallback stays false only when the region edges gave the axis.
            bendAxis = Line.Unset;
            usedFallback = false;
            errorMessage = null;

            try
            {
                // PRIMARY: derive the axis from the region edges and clip it to the face.
                if (TryAxisFromRegionEdges(bendRegionCurves, out var candidateAxis))
                {
                    // The region-edge axis is kept only if it still projects onto the face after
                    // extending and clipping.
                    if (TryClipAxisToFace(candidateAxis, unrolledFaceBrep, bendRadius, out bendAxis, out errorMessage))
                    {
                        return true;
                    }
                    // The primary failure reason is dropped. If the fallback also fails, its own
                    // message is what the caller sees.
                    errorMessage = null; // clip failed — fall through to fallback
                }

                // SECONDARY: Fallback to face-edge analysis if region edges are unavailable
                usedFallback = true;

                // Edges whose curve cannot be duplicated are skipped, so the count below is of
                // usable edges, not of brep edges.
                var allEdges = new List<Curve>();
                for (int i = 0; i < unrolledFaceBrep.Edges.Count; i++)
                {
                    var edge = unrolledFaceBrep.Edges[i].DuplicateCurve();
                    if (edge != null)
                    {
                        allEdges.Add(edge);
                    }
                }

                if (allEdges.Count < 2)
                {
                    errorMessage = $"Unrolled face has only {allEdges.Count} valid edge(s); need at least 2 to determine bend axis";
                    return false;
                }

                // Use the two longest edges.
                allEdges.Sort((a, b) => b.GetLength().CompareTo(a.GetLength()));
                // List.Sort is not stable, so edges of equal length come in no guaranteed order.
                var edge1 = allEdges[0];
                var edge2 = allEdges[1];

                var start1 = edge1.PointAtStart;
                var end1 = edge1.PointAtEnd;
                var start2 = edge2.PointAtStart;
                var end2 = edge2.PointAtEnd;

                // Without orienting, a reversed pair collapses the axis. For example, edge1
                // (0,0)-(10,0) and edge2 (10,2)-(0,2) give both midpoints (5,1). After the swap,
                // edge2 runs (0,2)-(10,2) and the axis is (0,1)-(10,1).
                OrientEdgePair(start1, end1, ref start2, ref end2);

                var mid1 = (start1 + start2) / 2.0;
                var mid2 = (end1 + end2) / 2.0;
                return TryClipAxisToFace(new Line(mid1, mid2), unrolledFaceBrep, bendRadius, out bendAxis, out errorMessage);
            }
            catch (Exception ex)
            {
                // Any exception ends in false with its message. usedFallback may already be true
                // by then.
                errorMessage = $"Failed to calculate bend axis: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Extends a candidate bend axis by twice the bend radius at both ends, projects it
        /// onto the unrolled face along the Z axis and returns the segment between the two
        /// projected endpoints that lie farthest apart.
        /// </summary>
        private static bool TryClipAxisToFace(
            Line candidateAxis,
            Brep unrolledFaceBrep,
            double bendRadius,
            out Line bendAxis,
            out string errorMessage)
        {
            bendAxis = Line.Unset;
            errorMessage = null;

            // Line is a struct, so this lengthens only the local copy. Each end grows by two
            // radii: a 10 long candidate with radius 1 becomes 14 long. This lets the projection
            // reach the face boundary when the candidate stopped short. A zero radius adds
            // nothing.
            candidateAxis.Extend(bendRadius * 2.0, bendRadius * 2.0);

            var axisCurve = candidateAxis.ToNurbsCurve();
            // The check runs on the extended line.
            if (axisCurve == null || !candidateAxis.IsValid || candidateAxis.Length <= Tolerances.AbsoluteTolerance)
            {
                errorMessage = "Computed bend axis is degenerate (zero length); cannot project onto face";
                return false;
            }

            // Projecting along world Z drops the parts of the extended axis that do not lie over
            // the face, which trims it back to the face. A notch or hole across the axis yields
            // several pieces.
            var projected = Curve.ProjectToBrep(axisCurve, unrolledFaceBrep, Vector3d.ZAxis, Tolerances.AbsoluteTolerance);
            if (projected == null || projected.Length == 0)
            {
                errorMessage = "Failed to project bend axis onto face";
                return false;
            }

            var endpoints = new List<Point3d>();
            // Null pieces are skipped. Only the ends of each piece are used, not its shape.
            foreach (var piece in projected)
            {
                if (piece != null)
                {
                    endpoints.Add(piece.PointAtStart);
                    endpoints.Add(piece.PointAtEnd);
                }
            }

            if (endpoints.Count < 2)
            {
                errorMessage = "Projected bend axis produced no usable endpoints";
                return false;
            }

            // Keep the pair of endpoints that lie farthest apart.
            var farStart = endpoints[0];
            // The kept segment spans any gaps between projected pieces. Every pair is compared, so
            // the cost is quadratic in the number of endpoints.
            var farEnd = endpoints[1];
            // Starting below zero means the first pair is always taken, even when all endpoints
            // coincide.
            double maxDistanceSquared = -1.0;
            for (int i = 0; i < endpoints.Count; i++)
            {
                for (int j = i + 1; j < endpoints.Count; j++)
                {
                    double distanceSquared = endpoints[i].DistanceToSquared(endpoints[j]);
                    if (distanceSquared > maxDistanceSquared)
                    {
                        maxDistanceSquared = distanceSquared;
                        farStart = endpoints[i];
                        farEnd = endpoints[j];
                    }
                }
            }

            bendAxis = new Line(farStart, farEnd);
            return true;
        }

        /// <summary>
        /// Orients edge B so it is parallel and same-direction to edge A.
        /// Uses dot product for primary check, then shared-vertex distance for
        /// deterministic resolution when an edge is degenerate.
        /// </summary>
        private static void OrientEdgePair(Point3d startA, Point3d endA, ref Point3d startB, ref Point3d endB)
        {
            var dirA = endA - startA;
            var dirB = endB - startB;

            // A near-zero direction gives no usable sign. Instead, B is turned so that its start
            // is the end nearer A's start.
            if (dirA.Length <= Tolerances.AbsoluteTolerance || dirB.Length <= Tolerances.AbsoluteTolerance)
            {
                // Degenerate: align using shared-vertex distance
                if (startA.DistanceTo(startB) > startA.DistanceTo(endB))
                {
                    var t = endB;
                    var u = startB;
                    startB = t;
                    endB = u;
                }
                return;
            }

            // Parallel check: dot product sign (primary)
            if (dirA * dirB < 0)
            {
                var t = endB;
                var u = startB;
                startB = t;
                endB = u;
            }
        }

        /// <summary>
        /// Derives bend axis from exactly two parallel region edges by
        /// perpendicular bisector. Primary method for simple through-bends.
        /// </summary>
        private static bool TryAxisFromRegionEdges(IReadOnlyList<Curve> bendRegionCurves, out Line bendAxis)
        {
            bendAxis = Line.Unset;
            if (bendRegionCurves == null)
            {
                return false;
            }

            var validCurves = bendRegionCurves.Where(c => c != null).ToList();
            // A single curve's chord is taken as it is. The caller clips it to the face
            // afterwards.
            if (validCurves.Count == 1)
            {
                // Single-curve region: the bend region collapses to one line,
                // which is used directly as the unrolled bend axis.
                var segment = new Line(validCurves[0].PointAtStart, validCurves[0].PointAtEnd);
                if (segment.Length > Tolerances.AbsoluteTolerance)
                {
                    bendAxis = segment;
                    return true;
                }
                return false;
            }
            // No curves, or more than two, give no axis here, and the caller falls back.
            if (validCurves.Count != 2)
            {
                return false;
            }

            var start1 = validCurves[0].PointAtStart;
            var end1 = validCurves[0].PointAtEnd;
            var start2 = validCurves[1].PointAtStart;
            var end2 = validCurves[1].PointAtEnd;

            OrientEdgePair(start1, end1, ref start2, ref end2);

            // Reject if the two edges are essentially the same line (zero inter-edge distance)
            double tol = Tolerances.AbsoluteTolerance;
            // This is the mean of the start-to-start and end-to-end gaps after orienting. Edges
            // (0,0)-(10,0) and (0,2)-(10,2) give 2.
            var minSeparation = 0.5 * (start1.DistanceTo(start2) + end1.DistanceTo(end2));
            if (minSeparation <= tol) return false;

            // The axis joins the midpoints of matching ends, so it runs midway between the two
            // edges.
            var line = new Line((start1 + start2) / 2.0, (end1 + end2) / 2.0);
            if (line.Length > tol)
            {
                bendAxis = line;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extracts bend region edges from unrolled edge data.
        /// Collects curves and validates count.
        /// </summary>
        public static bool TryGetBendRegionEdges(
            BendableFace bendFace,
            Dictionary<EdgeNode, UnrolledEdgeData> unrolledEdges,
            out List<Curve> bendRegionCurves,
            out string errorMessage)
        {
            bendRegionCurves = new List<Curve>();
            errorMessage = null;

            try
            {
                // Only edges shared with Flange neighbours count. An edge missing from
                // unrolledEdges, or one without a 2D curve, is skipped without an error.
                foreach (var adjacentFace in bendFace.AdjacentFaces)
                {
                    if (adjacentFace.FaceType == FaceType.Flange)
                    {
                        var sharedEdge = bendFace.GetSharedEdge(adjacentFace);
                        if (sharedEdge != null && unrolledEdges.TryGetValue(sharedEdge, out var edgeData)
                            && edgeData.UnrolledEdge2D != null)
                        {
                            bendRegionCurves.Add(edgeData.UnrolledEdge2D);
                        }
                    }
                }

                // Validate we found the expected edges
                if (bendRegionCurves.Count == 0)
                {
                    errorMessage = "Bend region has no flange edges";
                    return false;
                }
                // One or two edges pass, matching the counts TryAxisFromRegionEdges accepts.
                if (bendRegionCurves.Count > 2)
                {
                    errorMessage = $"Bend region has {bendRegionCurves.Count} edges, expected 1 or 2";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to extract bend region: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Clips a candidate line to the edges of the unrolled face brep.
        /// Collects every intersection parameter against all edges and
        /// returns the min–max span.
        /// </summary>
        private static bool TryClipLineToPlanarBrepLoops(Line line, Brep brep, out Line clipped)
        {
            clipped = Line.Unset;
            double tol = Tolerances.AbsoluteTolerance;
            if (line.Length <= tol)
            {
                return false;
            }

            var axisCurve = line.ToNurbsCurve();
            double tMin = double.PositiveInfinity;
            double tMax = double.NegativeInfinity;

            // Every edge of the brep is tested, inner loops too. Only the outermost hits are kept,
            // so the result spans any hole along the line.
            for (int i = 0; i < brep.Edges.Count; i++)
            {
                var edge = brep.Edges[i];
                var inter = Intersection.CurveCurve(axisCurve, edge, tol, tol);
                if (inter == null || inter.Count == 0)
                {
                    continue;
                }

                for (int j = 0; j < inter.Count; j++)
                {
                    var ev = inter[j];
                    // Overlap events are ignored; only crossing points set the span.
                    if (!ev.IsPoint)
                    {
                        continue;
                    }
                    var t = ev.ParameterA;
                    if (t < tMin)
                    {
                        tMin = t;
                    }
                    if (t > tMax)
                    {
                        tMax = t;
                    }
                }
            }

            // No hit, or hits all at one parameter, leave no span to return.
            if (double.IsPositiveInfinity(tMin) || double.IsNegativeInfinity(tMax) || tMax - tMin < tol)
            {
                return false;
            }

            var pStart = axisCurve.PointAt(tMin);
            var pEnd = axisCurve.PointAt(tMax);
            clipped = new Line(pStart, pEnd);
            return true;
        }
    }
}
