using System;
using System.Collections.Generic;
using System.Diagnostics;
using Common;
using FaceTraversal;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;

namespace Nesting
{
    /// <summary>
    /// Builds a planar Brep for a single BendableFace by sampling its loop edges
    /// through a cylinder mapping, and records which flattened curve belongs to which edge link.
    /// </summary>
    internal static class FaceBrepBuilder {

        /// <summary>
        /// Point count for the cylinder mapper when no override is given. An override replaces this
        /// value and the per-edge counts alike.
        /// </summary>
        private const int DefaultMapperSamples = 50;
        private const int BaseChordSamples = 8;
        private const int MaxChordSamples = 50;
        private const int SamplesPerSegment = 6;

        /// <summary>
        /// Unfold the given BendableFace to a planar brep.
        /// </summary>
        /// <param name="face">BendableFace to unroll (must not be null).</param>
        /// <param name="frame">Bend frame used for the cylinder mapping (must not be null).</param>
        /// <param name="overrideSampleCount">Optional number of sample points used on every edge.</param>
        /// <returns>
        /// BrepResult with the unrolled brep and a map from edge link to flattened curve.
        /// </returns>
        public static BrepResult BuildBrep(BendableFace face, BendFrame frame, int? overrideSampleCount = null) {
            if (face == null) throw new ArgumentNullException(nameof(face));
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            BrepFace rf = face.GetBrepFace();
            if (rf is null)
                throw new InvalidOperationException($"BendableFace {face.GetIndex()} has no geometry");

            // When an override is given, it also becomes the mapper's own sample count, so one
            // value drives both.
            var mapper = new CylinderMapper(frame, overrideSampleCount.GetValueOrDefault(DefaultMapperSamples));
            UnrollTimings.CountBuild();

            // Collect all edge curves from all loops at once
            var loopEdges = new List<List<(Curve crv, Point3d[] pts, bool rev)>>();
            List<EdgeLink> edgeLinks = face.GetEdges();
            // Edge links are matched with a looser tolerance than welding, 100 times the absolute
            // tolerance. For 0.001 that gives 0.1.
            double matchTolerance = UnitSettings.AbsoluteTolerance() * 100.0;
            var loopStopwatch = Stopwatch.StartNew();
            foreach (BrepLoop loop in rf.Loops) {
                // Only outer and inner loops become boundary curves. Other loop types are dropped.
                if (loop.LoopType != BrepLoopType.Outer && loop.LoopType != BrepLoopType.Inner) continue;

                var loopTrimList = new List<(Curve crv, Point3d[] pts, bool rev)>(loop.Trims.Count);
                foreach (BrepTrim trim in loop.Trims) {
                    var edge = trim.Edge;
                    // Trims without an edge add no curve, so their neighbours become adjacent for
                    // the snap below.
                    if (edge is null) continue;

                    Curve crv = edge;

                    // 8 pts baseline + 6 pts per additional span, clamped to [8, 50].
                    // An explicit override is used unconditionally.
                    int preferedNumberOfPoints;
                    // Counts without an override: 1 span gives 8, 4 spans give 8 + 3*6 = 26, and
                    // 10 spans give 62, which is clamped to 50. An override is used as is, even
                    // below 8 or above 50.
                    if (overrideSampleCount.HasValue) {
                        preferedNumberOfPoints = overrideSampleCount.Value;
                    } else {
                        int spanCount = crv.SpanCount;
                        int recommended = BaseChordSamples + System.Math.Max(0, spanCount - 1) * SamplesPerSegment;
                        preferedNumberOfPoints = System.Math.Max(BaseChordSamples, System.Math.Min(MaxChordSamples, recommended));
                    }

                    Point3d[] edgePoints = mapper.SamplePoints(crv, preferedNumberOfPoints);
                    if (edgePoints == null || edgePoints.Length < 2)
                        throw new InvalidOperationException($"UpdateCurveAdaptive returned no points for {face.GetIndex()} edge {edge.EdgeIndex}");

                    // Points are flipped into loop direction here, before the snap, because the
                    // snap treats each array's end as the start of the next trim. The flag is kept
                    // so the mapped curve can be turned back later.
                    bool isReversed = trim.IsReversed();
                    if (isReversed)
                        Array.Reverse(edgePoints);

                    loopTrimList.Add((crv, edgePoints, isReversed));
                }
                if (loopTrimList.Count > 0) {
                    loopEdges.Add(loopTrimList);
                }
            }
            loopStopwatch.Stop();
            UnrollTimings.AddLoopTicks(loopStopwatch.ElapsedTicks);
            // Fails here when every loop was skipped or empty, instead of handing an empty curve
            // set to the planar fill.
            if (loopEdges.Count == 0)
                throw new InvalidOperationException($"BendableFace {face.GetIndex()} has no boundary loops");

            // Snap internal edge points to average positions for seamless welding
            var snapStopwatch = Stopwatch.StartNew();
            // Each trim's last point and the next trim's first point both move to their midpoint,
            // e.g. (0,0,0) and (0.002,0,0) become (0.001,0,0). The modulo wraps the last trim to
            // the first, and a loop with one trim has its own ends averaged. The arrays change in
            // place, so loopEdges holds the snapped points.
            foreach (var loopTrimList in loopEdges) {
                int edgeCount = loopTrimList.Count;
                for (int i = 0; i < edgeCount; i++) {
                    var edge1 = loopTrimList[i].pts;
                    var edge2 = loopTrimList[(i + 1) % edgeCount].pts;

                    var endPt = edge1[edge1.Length - 1];
                    var startPt = edge2[0];
                    var avgPt = new Point3d((endPt.X + startPt.X) * 0.5,
                                            (endPt.Y + startPt.Y) * 0.5,
                                            (endPt.Z + startPt.Z) * 0.5);

                    edge1[edge1.Length - 1] = avgPt;
                    edge2[0] = avgPt;
                }
            }
            snapStopwatch.Stop();
            UnrollTimings.AddJoinTicks(snapStopwatch.ElapsedTicks);

            // Single pass: convert edges → curves AND build edge mapping
            var pipelineStopwatch = Stopwatch.StartNew();
            var unrolledLoops = new List<List<Curve>>(loopEdges.Count);
            var edges = new Dictionary<EdgeLink, Curve>();
            var seenEdges = new HashSet<EdgeLink>();
            double weldEpsilon = UnitSettings.AbsoluteTolerance();

            foreach (var loopTrimList in loopEdges) {
                var curves = new List<Curve>(loopTrimList.Count);

                // Here curve is the original 3D edge, used only for matching; pts are the
                // flattened, snapped points.
                foreach (var (curve, pts, isReversed) in loopTrimList) {
                    Curve crv;

                    // Use line when points are collinear
                    if (IsCollinearPolyline(pts, weldEpsilon)) {
                        crv = new LineCurve(pts[0], pts[pts.Length - 1]);
                        UnrollTimings.CountLineCurves();
                    } else {
                        // Degree 3 interpolation passes through every point, including the snapped
                        // ends, so neighbouring curves still meet.
                        crv = Curve.CreateInterpolatedCurve(pts, 3);
                        if (crv == null)
                            throw new UnrollException("InterpolatedCurveFailed",
                                $"Failed to create interpolated curve for face {face.GetIndex()} with {pts.Length} points for bend unrolling");
                        UnrollTimings.CountInterpolated();
                    }

                    curves.Add(crv);

                    // Match the original edge curve against the face's edge links
                    var lookup = FindMatch(curve, edgeLinks, matchTolerance, seenEdges);
                    if (lookup != null) {
                        // The map stores curves in the edge's own direction. Reversed trims get a
                        // reversed copy so the loop curve keeps loop order.
                        Curve edgeCurve = isReversed ? crv.DuplicateCurve() : crv;
                        if (isReversed)
                            edgeCurve.Reverse();

                        edges[lookup] = edgeCurve;
                        seenEdges.Add(lookup);
                    }
                }

                unrolledLoops.Add(curves);
            }

            pipelineStopwatch.Stop();
            UnrollTimings.AddCurveTicks(pipelineStopwatch.ElapsedTicks);

            // Create planar brep from all loops at once
            var brepStopwatch = Stopwatch.StartNew();
            var allLoopCurves = new List<Curve>();
            foreach (var loopList in unrolledLoops)
                allLoopCurves.AddRange(loopList);

            // All outer and inner loop curves go in as one list with no loop grouping, and the
            // brep is built on world XY.
            Brep trimmedBrep = Brep.CreateTrimmedPlane(Plane.WorldXY, allLoopCurves);

            if (trimmedBrep is null) {
                // Fallback: try with the base tolerance, then with ten times that
                UnrollTimings.CountPlanarFallbacks();
                double coarseTol = UnitSettings.AbsoluteTolerance();
                // A null from the first attempt triggers a second one at ten times the tolerance,
                // 0.01 for 0.001. Only the first resulting brep is kept.
                Brep[] planarBreps = Brep.CreatePlanarBreps(allLoopCurves, coarseTol)
                                  ?? Brep.CreatePlanarBreps(allLoopCurves, coarseTol * 10.0);

                if (planarBreps is null || planarBreps.Length == 0) {
                    // The timer is recorded before throwing so failed fills still count toward
                    // brep time.
                    brepStopwatch.Stop();
                    UnrollTimings.AddBrepTicks(brepStopwatch.ElapsedTicks);
                    throw new InvalidOperationException($"BendableFace {face.GetIndex()} planar fill failed; check input curves");
                }
                trimmedBrep = planarBreps[0];
            } else {
                UnrollTimings.CountTrimmedPlanes();
            }

            brepStopwatch.Stop();
            UnrollTimings.AddBrepTicks(brepStopwatch.ElapsedTicks);

            // Build result with brep and edge mapping
            var result = new BrepResult();
            result.SetBrep(trimmedBrep);

            // Copy edge mapping to result
            foreach (var kvp in edges) {
                // The result holds the same curve instances as the edges dictionary.
                result.GetCurveMap()[kvp.Key] = kvp.Value;
            }

            return result;
        }

        /// <summary>
        /// Check if points are collinear (forming a straight line) within tolerance.
        /// Uses direct vector cross-product calculation to determine if any point deviates
        /// from the line formed by the first and last points beyond the warped threshold.
        /// Note: Threshold is internally multiplied by L1² (squared baseline length) for dimensional correctness.
        /// </summary>
        private static bool IsCollinearPolyline(Point3d[] pts, double warpedThreshold) {
            // Fewer than three points leave no interior point to test.
            if (pts.Length < 3) return true; // Lines with <3 points are implicitly collinear

            var p0 = pts[0];
            var d = pts[pts.Length - 1] - p0;
            double L1Sq = d.SquareLength;

            // Baseline too short, points are effectively at same location
            if (L1Sq < warpedThreshold * warpedThreshold) return false;

            // Normalized threshold: area² of parallelogram / L1²
            double thresholdSq = warpedThreshold * warpedThreshold * L1Sq;

            // Check interior points — direct cross product instead of ClosestPoint
            for (int i = 1; i < pts.Length - 1; i++) {
                var v = pts[i] - p0;
                var cross = Vector3d.CrossProduct(v, d);
                if (cross.SquareLength > thresholdSq)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Find matching edge link from candidates based on curve endpoint proximity.
        /// Compares start↔start and end↔end, or start↔end and end↔start; both
        /// endpoint distances of a pairing must be within tolerance.
        /// Skips already-seen edge links.
        /// </summary>
        private static EdgeLink FindMatch(Curve input, List<EdgeLink> candidates, double tolerance, HashSet<EdgeLink> seenEdges) {
            // Only endpoints are compared, so links sharing both ends are told apart only by the
            // seen set and candidate order.
            Point3d inputStart = input.PointAtStart;
            Point3d inputEnd = input.PointAtEnd;

            EdgeLink bestMatch = null;
            double bestDist = double.PositiveInfinity;

            foreach (var edge in candidates) {
                if (edge?.GetCurve() == null) continue;
                if (seenEdges.Contains(edge)) continue;

                var bStart = edge.GetCurve().PointAtStart;
                var bEnd = edge.GetCurve().PointAtEnd;

                double startStart = inputStart.DistanceTo(bStart);
                double endEnd = inputEnd.DistanceTo(bEnd);
                double startEnd = inputStart.DistanceTo(bEnd);
                double endStart = inputEnd.DistanceTo(bStart);
                // A pairing counts only if both its distances are strictly below tolerance;
                // otherwise it is infinite. The smallest sum wins, and an equal later sum keeps
                // the earlier candidate. Null means no candidate qualified.
                double dSame = startStart < tolerance && endEnd < tolerance ? startStart + endEnd : double.PositiveInfinity;
                double dCross = startEnd < tolerance && endStart < tolerance ? startEnd + endStart : double.PositiveInfinity;
                double best = Math.Min(dSame, dCross);

                if (best < bestDist) {
                    bestDist = best;
                    bestMatch = edge;
                }
            }

            return bestMatch;
        }

        /// <summary>Result container for the build operation.</summary>
        internal sealed class BrepResult {
            private Brep brep;

            private readonly Dictionary<EdgeLink, Curve> curveMap = new Dictionary<EdgeLink, Curve>();

            /// <summary>The unrolled planar Brep.</summary>
            public Brep GetBrep() {
                return brep;
            }

            public void SetBrep(Brep value) {
                brep = value;
            }

            /// <summary>Mapping from edge link to its curve on the unrolled Brep.</summary>
            public Dictionary<EdgeLink, Curve> GetCurveMap() {
                return curveMap;
            }
        }
    }
}
