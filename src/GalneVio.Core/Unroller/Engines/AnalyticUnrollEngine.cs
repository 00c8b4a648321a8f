/*
 * Unrolls one face of a sheet model onto the world XY plane. Planar flange faces get a rigid
 * plane-to-plane transform. Bendable faces get cylinder map parameters that are handed to
 * BendBoundaryUnroller. Every other face type goes to a held RhinoUnrollEngine. Both analytic
 * paths optionally gather the face's shared edges as tracked curves and build a
 * TrackingId-to-index map into the flat curve array. Any failure or exception is routed through
 * DelegateToFallback, which runs the fallback engine and stamps a reason and message on its
 * result. For bends, TryBuildBendMapParameters calls TryComputeAngleZeroDir for the α=0 direction
 * and derives the neutral radius from the context's compensation strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Geometry;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.Abstractions;
using GalneVio.Core.Unroller.Mapping;
using GalneVio.Core.Unroller.PureMath;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller.Engines
{
    /// <summary>
    /// Phase-1 analytic unroll engine. Handles only the trivial, high-value cases
    /// geometrically: <see cref="FlangeFace"/> and <see cref="BendableFace"/>. Every
    /// other <see cref="FaceNode"/> subtype delegates to an internal
    /// <see cref="RhinoUnrollEngine"/> instance so the hybrid <see cref="HybridUnrollEngine"/>
    /// router never duplicates the fallback decision.
    /// </summary>
    public class AnalyticUnrollEngine : IUnrollEngine
    {
        /// <summary>
        /// One fallback engine is created per instance and reused for every face this engine gives
        /// up on; DelegateToFallback is its only user.
        /// </summary>
        private readonly RhinoUnrollEngine _fallback = new RhinoUnrollEngine();

        /// <inheritdoc />
        public string EngineName => "Analytic Unroll Engine";

        /// <inheritdoc />
        public UnrollSurfaceResult UnrollSurface(FaceNode face, UnrollContext context)
        {
            // A null face or a face without 3D geometry fails at once, without running the
            // fallback, so such a result carries no FallbackEvent.
            if (face == null || face.Face3D == null)
            {
                return new UnrollSurfaceResult { Success = false, ErrorMessage = "Input face is null" };
            }

            // A missing context is replaced by a default-constructed one, so later reads of
            // CollectTrackedCurves, Thickness and CompensationStrategy need no null checks.
            if (context == null)
            {
                context = new UnrollContext();
            }

            if (face is FlangeFace flange)
            {
                return UnrollFlange(flange, context);
            }

            if (face is BendableFace bend)
            {
                return UnrollBend(bend, context);
            }

            // Any subtype other than FlangeFace or BendableFace is routed to the fallback with
            // UnsupportedFaceType, so the caller sees one uniform result shape.
            return DelegateToFallback(
                face,
                context,
                AnalyticFallbackReason.UnsupportedFaceType,
                $"Face type {face.GetType().Name} is not handled analytically");
        }

        /// <summary>
        /// Plane-to-plane transform of a planar flange leaf onto the global XY plane.
        /// </summary>
        private UnrollSurfaceResult UnrollFlange(FlangeFace flange, UnrollContext context)
        {
            try
            {
                BrepFace brepFace = flange.Face3D;

                // A surface that is missing or not planar within AbsoluteTolerance is sent to the
                // fallback, and the reported reason is CylinderDrift.
                if (!TryGetPlanarFrame(brepFace, out Plane planarFrame))
                {
                    return DelegateToFallback(
                        flange,
                        context,
                        AnalyticFallbackReason.CylinderDrift,
                        $"Flange face {flange.FaceIndex} is not planar within tolerance");
                }

                // The Plane constructor takes the normal as XAxis × YAxis, so negating YAxis
                // reverses the normal. After the transform, the face's logical normal then points
                // along world +Z.
                if (brepFace.OrientationIsReversed)
                {
                    // Flip the plane so the geometric normal agrees with the logical BrepFace
                    // orientation.
                    planarFrame = new Plane(planarFrame.Origin, planarFrame.XAxis, -planarFrame.YAxis);
                }

                // A rigid map that sends the frame origin to the world origin and the frame axes
                // to world X, Y and Z, so lengths and angles survive unchanged.
                Transform toXy = Transform.PlaneToPlane(planarFrame, Plane.WorldXY);

                // The face is duplicated so that the transform moves only the copy and leaves the
                // input Brep in place.
                Brep flatFace = brepFace.DuplicateFace(duplicateMesh: false);
                if (flatFace == null)
                {
                    throw new InvalidOperationException("Failed to duplicate flange face");
                }

                flatFace.Transform(toXy);

                // With tracking off the list stays empty, so the loop and the zero-curve check
                // below are both skipped and FlatCurves comes out empty.
                List<TrackedCurve> trackedCurves = context.CollectTrackedCurves
                    ? CollectAnalyticTrackedCurves(flange)
                    : new List<TrackedCurve>();

                var flatCurves = new List<Curve>(trackedCurves.Count);
                var curveIndexMapping = new Dictionary<int, int>();

                for (int i = 0; i < trackedCurves.Count; i++)
                {
                    TrackedCurve tracked = trackedCurves[i];
                    // Each tracked curve is copied and moved by the same toXy as the face, so the
                    // flat curves line up with FlatFace.
                    Curve duplicate = tracked.Curve3D.DuplicateCurve();
                    duplicate.Transform(toXy);

                    // Curves that become shorter than AbsoluteTolerance are dropped, and their
                    // TrackingId gets no entry in curveIndexMapping.
                    if (duplicate.IsShort(Tolerances.AbsoluteTolerance))
                    {
                        continue;
                    }

                    // Indices are positions in flatCurves, not TrackingIds. For example, if id 1
                    // is dropped, id 0 maps to 0 and id 2 maps to 1.
                    curveIndexMapping[tracked.TrackingId] = flatCurves.Count;
                    flatCurves.Add(duplicate);
                }

                // When 3D tracked curves existed but every one collapsed to a sub-tolerance
                // duplicate, the analytic transform lost the boundary – treat as unsafe.
                if (trackedCurves.Count > 0 && flatCurves.Count == 0)
                {
                    // Every tracked edge was lost in the flat copy, so the analytic result is
                    // abandoned for the fallback engine's.
                    return DelegateToFallback(
                        flange,
                        context,
                        AnalyticFallbackReason.AnalyticException,
                        $"Flange face {flange.FaceIndex} produced 0 flat tracked curves from {trackedCurves.Count} tracked");
                }

                // TrackedCurves keeps the full 3D list, including dropped curves. KFactor is zero
                // because a flange does not bend, and FaceMapData keeps toXy so later stages can
                // map further points the same way.
                return new UnrollSurfaceResult
                {
                    Success = true,
                    FlatFace = flatFace,
                    FlatCurves = flatCurves.ToArray(),
                    TrackedCurves = trackedCurves,
                    CurveIndexMapping = curveIndexMapping,
                    KFactor = 0.0,
                    FaceMapData = new FaceMapData
                    {
                        PlanarSourceTransform = toXy,
                    },
                };
            }
            catch (Exception ex)
            {
                // Any exception on this path, including the failed-duplicate one thrown above,
                // ends in the fallback with AnalyticException.
                return DelegateToFallback(
                    flange,
                    context,
                    AnalyticFallbackReason.AnalyticException,
                    $"Analytic flange path threw: {ex.Message}");
            }
        }

        /// <summary>
        /// Cylinder + boundary remap for a soft <see cref="BendableFace"/> leaf.
        /// Every failure mode (no cylinder, no soft-edge anchors, boundary remap exception)
        /// returns a fallback result with a structured
        /// <see cref="AnalyticFallbackReason"/> so <see cref="HybridUnrollEngine"/> can
        /// count fallbacks deterministically.
        /// </summary>
        private UnrollSurfaceResult UnrollBend(BendableFace bend, UnrollContext context)
        {
            try
            {
                // An invalid cylinder or a missing soft-edge anchor ends here. The specific
                // failureReason becomes the fallback message, tagged CylinderDrift.
                if (!TryBuildBendMapParameters(bend, context, out BendMapParameters parameters, out string failureReason))
                {
                    return DelegateToFallback(
                        bend,
                        context,
                        AnalyticFallbackReason.CylinderDrift,
                        failureReason);
                }

                // The boundary result supplies the flat face and a dictionary from each boundary
                // EdgeNode to its flat curve. Exceptions raised here land in the catch below.
                BendBoundaryUnroller.Result boundary = BendBoundaryUnroller.Unroll(bend, parameters);

                List<TrackedCurve> trackedCurves = context.CollectTrackedCurves
                    ? CollectAnalyticTrackedCurves(bend)
                    : new List<TrackedCurve>();

                // Tracked edges are matched to flat curves through EdgeReference. Matched curves
                // take the first indices, in tracked order, and edges absent from the boundary are
                // skipped.
                var flatCurves = new List<Curve>(boundary.FlatEdgesByEdge.Count);
                var curveIndexMapping = new Dictionary<int, int>();
                // This set records curves already placed in flatCurves so that the second pass
                // does not append them again.
                var addedFlatCurves = new HashSet<Curve>();
                foreach (TrackedCurve tracked in trackedCurves)
                {
                    if (tracked?.EdgeReference == null)
                    {
                        continue;
                    }
                    if (!boundary.FlatEdgesByEdge.TryGetValue(tracked.EdgeReference, out Curve flatCurve))
                    {
                        continue;
                    }
                    curveIndexMapping[tracked.TrackingId] = flatCurves.Count;
                    flatCurves.Add(flatCurve);
                    addedFlatCurves.Add(flatCurve);
                }

                // Edges of the bend boundary missing from the tracked set must still ship
                // in FlatCurves.
                foreach (KeyValuePair<EdgeNode, Curve> flatEntry in boundary.FlatEdgesByEdge)
                {
                    // HashSet.Add returns false for a curve already present, so only boundary
                    // curves that no tracked edge claimed are appended, after the tracked ones,
                    // and they get no mapping entry.
                    if (addedFlatCurves.Add(flatEntry.Value))
                    {
                        flatCurves.Add(flatEntry.Value);
                    }
                }

                // Tracked edges existed but the boundary doesn't carry any of their EdgeNode
                // references → remap is unsafe to ship.
                if (trackedCurves.Count > 0 && curveIndexMapping.Count == 0)
                {
                    return DelegateToFallback(
                        bend,
                        context,
                        AnalyticFallbackReason.AnalyticException,
                        $"Bend face {bend.FaceIndex} produced 0 mapped tracked edges from {trackedCurves.Count} tracked " +
                        $"(boundary mapped {boundary.FlatEdgesByEdge.Count} edges total — possible BrepEdgeId/loop mismatch)");
                }

                // This recovers the K-factor from the neutral radius. With LocalBendRadius 2,
                // thickness 1.5 and a strategy K of 0.4, the neutral radius is 2.6 and (2.6 − 2) /
                // 1.5 gives 0.4 back. A non-positive neutral radius or thickness yields 0.
                double kFactor = parameters.NeutralRadius > 0.0 && context.Thickness > 0.0
                    ? (parameters.NeutralRadius - bend.LocalBendRadius) / context.Thickness
                    : 0.0;

                return new UnrollSurfaceResult
                {
                    Success = true,
                    FlatFace = boundary.FlatFace,
                    FlatCurves = flatCurves.ToArray(),
                    TrackedCurves = trackedCurves,
                    CurveIndexMapping = curveIndexMapping,
                    KFactor = kFactor,
                    FaceMapData = new FaceMapData { BendParameters = parameters },
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the boundary unroller or the curve mapping end in the fallback
                // with AnalyticException.
                return DelegateToFallback(
                    bend,
                    context,
                    AnalyticFallbackReason.AnalyticException,
                    $"Analytic bend path threw: {ex.Message}");
            }
        }

        /// <summary>Composes a fully-wired <see cref="BendMapParameters"/> from a bend face and context.</summary>
        private static bool TryBuildBendMapParameters(
            BendableFace bend,
            UnrollContext context,
            out BendMapParameters parameters,
            out string failureReason)
        {
            // Both outs are set first so that every early false return leaves them defined.
            parameters = null;
            failureReason = null;

            Cylinder cylinder = bend.UnderlyingCylinder;
            if (!cylinder.IsValid)
            {
                failureReason = $"Bend face {bend.FaceIndex} has no valid classified cylinder";
                return false;
            }

            Point3d axisOrigin = cylinder.Center;
            // The canonicalised axis is used both for the α=0 search and in the parameters, so the
            // two agree on axis direction.
            Vector3d axis = BendUnrollMath.CanonicaliseAxis(cylinder.Axis);

            if (!TryComputeAngleZeroDir(bend, axisOrigin, axis, out Vector3d angleZeroDir, out failureReason))
            {
                return false;
            }

            // Without a compensation strategy, K is 0 and the neutral radius equals
            // LocalBendRadius. For example, radius 3, K 0.33 and thickness 2 give a neutral radius
            // of 3.66.
            double kFactor = context.CompensationStrategy?.GetKFactor(
                                bend.BendingAngleRad,
                                context.Thickness,
                                bend.LocalBendRadius,
                                bend.BendDirection)
                             ?? 0.0;
            double neutralRadius = bend.LocalBendRadius + kFactor * context.Thickness;

            // Keep α monotonic in v: the sign of the bending angle is flipped for
            // SideIndex==1 faces.
            double angleSign = (bend.SideIndex == 1 ? -bend.BendingAngleRad : bend.BendingAngleRad) < 0.0
                ? -1.0
                : 1.0;

            // PlacementTransform starts as identity. AxisOrigin and Axis are kept in the
            // cylinder's own 3D position.
            parameters = new BendMapParameters
            {
                AxisOrigin = axisOrigin,
                Axis = axis,
                AngleZeroDir = angleZeroDir,
                AngleSign = angleSign,
                NeutralRadius = neutralRadius,
                PlacementTransform = Transform.Identity,
            };
            return true;
        }

        /// <summary>
        /// Picks the α=0 direction. Groups the bend face's soft edges by adjacent flange,
        /// averages each group's radial direction and orders the groups by axial position;
        /// the radial direction through a sample point on the bend face itself is preferred
        /// when it can be computed.
        /// </summary>
        private static bool TryComputeAngleZeroDir(
            BendableFace bend,
            Point3d axisOrigin,
            Vector3d axis,
            out Vector3d angleZeroDir,
            out string failureReason)
        {
            angleZeroDir = Vector3d.Unset;
            failureReason = null;

            // Borders to flanges (either side): soft edges only.
            var candidates = new Dictionary<FlangeFace, List<EdgeNode>>();
            // Only edges whose tangent angle is within this threshold count as soft and can anchor
            // the α=0 direction.
            double softMaxAngle = Tolerances.SoftEdgeMaxTangentAngleRadians;

            foreach (EdgeNode edge in bend.SharedEdges)
            {
                if (edge?.EdgeCurve == null)
                {
                    continue;
                }

                FlangeFace flange = null;
                // The bend may sit on either side of the edge. Edges whose other face is not a
                // FlangeFace, such as bend-to-bend edges, are not candidates.
                if (ReferenceEquals(edge.FaceA, bend) && edge.FaceB is FlangeFace fb) flange = fb;
                else if (ReferenceEquals(edge.FaceB, bend) && edge.FaceA is FlangeFace fa) flange = fa;

                if (flange == null || !edge.IsSoftEdge(softMaxAngle))
                {
                    continue;
                }

                // Edges are grouped per neighbouring flange, so a flange touching the bend along
                // several edge pieces yields one anchor.
                if (!candidates.TryGetValue(flange, out List<EdgeNode> bucket))
                {
                    bucket = new List<EdgeNode>();
                    candidates[flange] = bucket;
                }

                bucket.Add(edge);
            }

            if (candidates.Count == 0)
            {
                failureReason = $"Bend face {bend.FaceIndex} has no soft-edge neighbours";
                return false;
            }

            var anchors = new List<(FlangeFace flange, double angle, Vector3d dir)>();
            foreach (KeyValuePair<FlangeFace, List<EdgeNode>> entry in candidates)
            {
                // Each edge contributes its point at half its arc length.
                List<Point3d> midpoints = entry.Value
                    .Select(edge => edge.EdgeCurve.PointAtNormalizedLength(0.5))
                    .ToList();

                // This is the mean axial coordinate of the group's midpoints relative to
                // axisOrigin. It is stored in the tuple's angle field and is later used as the
                // sort key.
                double currentV = midpoints.Average(p => (p - axisOrigin) * axis);

                Vector3d avgRadial = Vector3d.Zero;
                foreach (Point3d mid in midpoints)
                {
                    Vector3d geomDir = mid - axisOrigin;
                    double alongAxis = geomDir * axis;
                    // Removing the axial component leaves the vector from the axis to the
                    // midpoint, perpendicular to the axis.
                    Vector3d radialDir = geomDir - alongAxis * axis;
                    avgRadial += radialDir;
                }

                // Unitize fails on a zero vector, for example when the radial parts of a group
                // cancel out. That group then gives no anchor.
                if (!avgRadial.Unitize())
                {
                    continue;
                }

                anchors.Add((entry.Key, currentV, avgRadial));
            }

            if (anchors.Count == 0)
            {
                failureReason = $"Bend face {bend.FaceIndex} produced no usable angle-zero anchor";
                return false;
            }

            // The group with the smallest axial position wins. Ties are broken by direction X,
            // then Y, so the pick does not depend on dictionary enumeration order.
            Vector3d chosenAngleZeroDir = anchors
                .OrderBy(f => f.angle)
                .ThenBy(f => f.dir.X).ThenBy(f => f.dir.Y)
                .First().dir;

            // Sample a point on the bend face's own surface and derive a "local v=0"
            // reference radially outward from the axis.
            BrepFace brepFace = bend.Face3D;
            // A non-zero radial direction at a point on the bend's own surface overrides the
            // anchor. Even so, the anchors remain required, because without them the method has
            // already returned false.
            if (brepFace != null)
            {
                Surface surface = brepFace.UnderlyingSurface();
                if (surface != null)
                {
                    // Trim bounding boxes lie in surface parameter space, so X and Y of the union
                    // are u and v, and the box centre is a UV sample.
                    BoundingBox loopBox = BoundingBox.Empty;
                    BrepLoop outerLoop = brepFace.OuterLoop;
                    if (outerLoop != null)
                    {
                        foreach (BrepTrim trim in outerLoop.Trims)
                        {
                            loopBox.Union(trim.GetBoundingBox(true));
                        }
                    }

                    double sampleU;
                    double sampleV;
                    if (loopBox.IsValid)
                    {
                        sampleU = 0.5 * (loopBox.Min.X + loopBox.Max.X);
                        sampleV = 0.5 * (loopBox.Min.Y + loopBox.Max.Y);
                    }
                    else
                    {
                        // If there is no outer loop or the box stays empty, the sample falls back
                        // to the middle of the full surface domain.
                        Interval uInterval = surface.Domain(0);
                        Interval vInterval = surface.Domain(1);
                        sampleU = uInterval.Mid;
                        sampleV = vInterval.Mid;
                    }

                    Point3d surfacePoint = surface.PointAt(sampleU, sampleV);
                    Vector3d geomDir = surfacePoint - axisOrigin;
                    double alongAxis = geomDir * axis;
                    Vector3d radialDir = geomDir - alongAxis * axis;
                    // A sample lying on the axis gives a zero radial vector, and the anchor
                    // direction is then kept.
                    if (radialDir.Unitize())
                    {
                        chosenAngleZeroDir = radialDir;
                    }
                }
            }

            angleZeroDir = chosenAngleZeroDir;
            return true;
        }

        /// <summary>
        /// Returns false with plane left Unset when there is no underlying surface. Otherwise
        /// planarity is tested with AbsoluteTolerance.
        /// </summary>
        private static bool TryGetPlanarFrame(BrepFace brepFace, out Plane plane)
        {
            plane = Plane.Unset;
            Surface surface = brepFace.UnderlyingSurface();
            if (surface == null)
            {
                return false;
            }

            return surface.TryGetPlane(out plane, Tolerances.AbsoluteTolerance);
        }

        /// <summary>
        /// Collects the edges shared with adjacent faces (thickness and hole faces excluded)
        /// as tracked curves, each with the face normal at its start point.
        /// </summary>
        private static List<TrackedCurve> CollectAnalyticTrackedCurves(FaceNode face)
        {
            var trackedCurves = new List<TrackedCurve>();
            // The id increments only when a curve is added, so ids run 0 to n−1 and match list
            // positions.
            int trackingId = 0;
            BrepFace brepFace = face.Face3D;

            // For a planar flange leaf use the face normal resolved once, uniformly for
            // every tracked edge.
            bool useFacePlaneNormal = face is FlangeFace;
            Vector3d facePlaneNormal = Vector3d.Zero;
            bool facePlaneNormalResolved = false;

            foreach (FaceNode adjacentFace in face.AdjacentFaces)
            {
                // Edges shared with thickness and hole faces are never tracked, so they appear in
                // neither path's mapping.
                if (adjacentFace is ThicknessFace || adjacentFace is HoleFace)
                {
                    continue;
                }

                // A missing shared edge or edge curve skips that neighbour without consuming an
                // id.
                EdgeNode sharedEdge = face.GetSharedEdge(adjacentFace);
                Curve edgeCurve = sharedEdge?.EdgeCurve;
                if (edgeCurve == null)
                {
                    continue;
                }

                Point3d pointAtStart = edgeCurve.PointAtStart;
                Vector3d normalAtStart;

                if (useFacePlaneNormal)
                {
                    if (!facePlaneNormalResolved)
                    {
                        facePlaneNormal = GeometryHelpers.GetFaceNormalAtPoint(brepFace, pointAtStart);
                        facePlaneNormalResolved = true;
                    }
                    normalAtStart = facePlaneNormal;
                }
                else
                {
                    normalAtStart = GeometryHelpers.GetFaceNormalAtPoint(brepFace, pointAtStart);
                }

                // Curve3D is the edge's own curve object, which is why the flange path duplicates
                // it before transforming.
                trackedCurves.Add(new TrackedCurve
                {
                    Curve3D = edgeCurve,
                    EdgeReference = sharedEdge,
                    TrackingId = trackingId++,
                    NormalAtStart = normalAtStart,
                    OriginalPoint = pointAtStart,
                });
            }

            return trackedCurves;
        }

        /// <summary>
        /// Wraps the requested <see cref="FaceNode"/> in a fallback unroll, stamps the
        /// <see cref="UnrollSurfaceResult.FallbackEvent"/>, and returns the inner result.
        /// </summary>
        private UnrollSurfaceResult DelegateToFallback(
            FaceNode face,
            UnrollContext context,
            AnalyticFallbackReason reason,
            string message)
        {
            // Success and geometry come entirely from the fallback engine. The event only records
            // which face left the analytic path and why.
            UnrollSurfaceResult fallbackResult = _fallback.UnrollSurface(face, context);
            fallbackResult.FallbackEvent = new AnalyticFallbackEvent
            {
                FaceIndex = face.FaceIndex,
                FaceType = face.GetType().Name,
                Reason = reason,
                Message = message,
            };
            return fallbackResult;
        }
    }
}
