/*
 * Thickens a brep by offsetting every face and walling the gap along its open edges, then joining
 * everything into one brep. OffsetFilletedBrep drives the process: it classifies a duplicate
 * through a topology graph and sends each face to PerformanceOffsetFace. It then hands each
 * original and offset face pair to ProcessFaceLoops, which matches their loop edges and builds a
 * ruled strip, or a straight loft, for every naked edge. Cylindrical faces are offset by scaling
 * about their axis, planar faces by translating along the normal, and other faces through
 * Brep.CreateFromOffsetFace. CreateExtrudedProfileFromCurve is separate: it turns a planar curve
 * and its offset into a closed strip and extrudes it.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using GalneVio.Core.Classification;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Geometry
{
    public static class BrepOffsetHelpers
    {
        /// <summary>
        /// Returns one brep holding the duplicated input, an offset copy of each face in the
        /// topology graph and the side strips along the input's naked edges, joined at the absolute
        /// tolerance. The distance is passed unchanged to each face offset, so
        /// PerformanceOffsetFace decides the side for each face.
        /// </summary>
        public static Brep OffsetFilletedBrep(Brep brep, double distance, double bendRadii)
        {
            if (brep == null) throw new ArgumentNullException(nameof(brep));

            try
            {
                // Duplicate the original brep to avoid modifying the input
                Brep workingBrep = brep.DuplicateBrep();

                // Build topology graph once and reuse
                var graph = new TopologyGraph(workingBrep, 0);
                // Classification of base faces, side indices and bend direction runs on the graph
                // before any face is offset; the loop below uses each graph face's FaceIndex to
                // find the face in the working copy.
                var classifierA = new TopologyGraphClassifierService(graph, new[] { ClassificationType.Base, ClassificationType.SideIndices, ClassificationType.BendDirection });
                classifierA.Classify();

                // Estimate capacity to avoid resizing
                var allofsetSurfaces = new List<Brep>(graph.Faces.Count + 1);
                var sideBreps = new List<Brep>(graph.Faces.Count * 4);

                // Process main faces
                foreach (var kvp in graph.Faces)
                {
                    var face = kvp.Value;
                    // Graph faces map back by FaceIndex, so the graph has to be built on
                    // workingBrep and not on the input.
                    var originalFace = workingBrep.Faces[face.FaceIndex];

                    var offsetFace = BrepOffsetHelpers.PerformanceOffsetFace(originalFace, distance);
                    allofsetSurfaces.Add(offsetFace);

                    // Process face loops efficiently
                    ProcessFaceLoops(originalFace, offsetFace, sideBreps);
                }

                // Reached only when the graph has no faces, since each face offset either returns
                // a brep or throws.
                if (allofsetSurfaces.Count == 0)
                    throw new InvalidOperationException("No offset breps were created.");

                // Combine all breps efficiently
                var combinedBreps = new List<Brep>(allofsetSurfaces.Count + sideBreps.Count + 1) { workingBrep };
                // The list starts with workingBrep itself, so the joined result holds the original
                // faces as well as the offset sheets and the walls between them.
                combinedBreps.AddRange(allofsetSurfaces);
                combinedBreps.AddRange(sideBreps);

                // Join all breps into a single solid
                var joinedBreps = Brep.JoinBreps(combinedBreps, Tolerances.AbsoluteTolerance);

                // JoinBreps may return several pieces when edges do not meet within tolerance;
                // only the first piece is kept and the others are discarded.
                if (joinedBreps == null || joinedBreps.Length == 0)
                    throw new InvalidOperationException("Failed to join offset breps.");

                // Return the first (and hopefully only) joined brep
                var result = joinedBreps[0];

                // Final validation and cleanup
                result.JoinNakedEdges(Tolerances.AbsoluteTolerance);
                // JoinNakedEdges runs first to merge coincident naked edges; Repair is tried only
                // if the brep is still invalid, and its outcome is not checked.
                if (!result.IsValid)
                {
                    result.Repair(Tolerances.AbsoluteTolerance);
                }

                return result;
            }
            catch (InvalidOperationException)
            {
                // Errors already raised as InvalidOperationException, including those from
                // PerformanceOffsetFace, pass through unchanged; any other error is wrapped below
                // with the original kept as the inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unexpected error during brep offset operation: {ex.Message}", ex);
            }
        }

        // Optimizes the performance of the offset operation by using a cylindrical brep to perform the offset (for cylinders and planar faces)
        public static Brep PerformanceOffsetFace(BrepFace face, double distance, double tolerance = -1d)
        {
            if (face == null)
            {
                throw new ArgumentNullException(nameof(face), "Input face cannot be null");
            }
            
            // A negative tolerance means none was given and falls back to a tenth of the absolute
            // tolerance; for example, an absolute tolerance of 0.01 gives 0.001 for the cylinder,
            // planarity and offset tests.
            tolerance = tolerance < 0 ? Tolerances.AbsoluteTolerance / 10d : tolerance;

            try
            {
                // Duplicate the face to avoid modifying the original
                var localFace = face.DuplicateFace(false);
                // The duplicate is a one-face brep; every branch below transforms or offsets a
                // copy of it, so the caller's brep is left unchanged.
                if (localFace == null || localFace.Faces.Count == 0)
                {
                    throw new InvalidOperationException($"Failed to duplicate face (ID: {face.FaceIndex})");
                }

                var subFace = localFace.Faces[0];

                // Get the faces underlying surface
                var underlyingSurface = subFace.UnderlyingSurface();

                // Planar faces of cylinders give a false positive for planarity.
                if (subFace.TryGetFiniteCylinder(out Cylinder cylinder, tolerance))
                {
                    // Get the current cylinder brep
                    var cylinderBrep = subFace.Brep.DuplicateBrep();
                    if (cylinderBrep == null)
                    {
                        throw new InvalidOperationException("Failed to duplicate cylinder brep for offset");
                    }

                    // Check if we flip the cylinder (so it scales outward)
                    var surfaceNormal = underlyingSurface.NormalAt(0.5, 0.5);
                    // Which side counts as outward follows the face orientation, so a reversed
                    // face flips the surface normal before it is compared with the radial
                    // direction.
                    if (subFace.OrientationIsReversed)
                        surfaceNormal.Reverse();
                    // The normal and the point are both sampled at surface parameters (0.5, 0.5),
                    // so they describe the same spot on the surface.
                    var pointOnCylindricalFace = underlyingSurface.PointAt(0.5, 0.5);

                    // project point to plane
                    Vector3d cAxis = cylinder.Axis; cAxis.Unitize();
                    Vector3d vec = pointOnCylindricalFace - cylinder.BasePlane.Origin;
                    Vector3d param = Vector3d.Multiply(vec, cAxis) * cAxis;
                    // Removing the component of vec along the unit axis leaves the direction from
                    // the axis out to the sampled point.
                    Vector3d radVector = vec - param;

                    radVector.Unitize();

                    double scaleOffset;
                    // A normal pointing away from the axis makes the offset grow the radius;
                    // otherwise the offset shrinks it.
                    if (Vector3d.Multiply(surfaceNormal, radVector) > 0)
                        scaleOffset = distance;
                    else
                        scaleOffset = -distance;

                    // Example: radius 10 and distance 2 give scale 1.2 (radius 12) for an outward
                    // normal and 0.8 (radius 8) for an inward one. The scale is taken about the
                    // base plane, which contains the axis, and the factor along the axis is 1, so
                    // the length stays the same.
                    double scale = (cylinder.Radius + scaleOffset) / cylinder.Radius;
                    // Scale the cylinder brep by the offset
                    cylinderBrep.Transform(Transform.Scale(cylinder.BasePlane, scale, scale, 1));
                    return cylinderBrep;
                }

                // Only faces that failed the cylinder test reach this planarity test.
                if (underlyingSurface.IsPlanar(tolerance))
                {
                    // Get the face normal and ensure it's normalized
                    var normal = GeometryHelpers.GetFaceNormalAtPoint(subFace, underlyingSurface.PointAt(0.5, 0.5));
                    // GetFaceNormalAtPoint returns a zero vector when no normal can be found, and
                    // that makes Unitize fail here.
                    if (!normal.Unitize())
                    {
                        throw new InvalidOperationException($"Failed to get unit normal for planar face");
                    }

                    // Create translated brep
                    var translatedBrep = subFace.Brep.DuplicateBrep();
                    if (translatedBrep == null)
                    {
                        throw new InvalidOperationException("Failed to duplicate planar brep for offset");
                    }

                    // The whole one-face brep moves by distance along the unit normal, so a
                    // negative distance moves it against the normal.
                    translatedBrep.Transform(Transform.Translation(normal * distance));

                    if (!translatedBrep.IsValid)
                    {
                        throw new InvalidOperationException("Planar offset operation resulted in an invalid brep");
                    }
                    return translatedBrep;
                }

                // For non-planar, non-cylindrical surfaces, perform offset
                var offsetBrep = Brep.CreateFromOffsetFace(subFace, distance, tolerance, false, false);

                // Both-sides and solid creation are off in the offset call above, so the result is
                // a single offset sheet.
                if (offsetBrep == null || offsetBrep.Faces.Count == 0)
                {
                    throw new InvalidOperationException($"Failed to create general offset for face (ID: {face.FaceIndex})");
                }

                if (offsetBrep.Faces.Count > 0)
                {
                    // ShrinkFaces reduces each face's underlying surface toward its trimmed
                    // region.
                    offsetBrep.Faces.ShrinkFaces();
                }

                return offsetBrep;
            }
            catch (InvalidOperationException)
            {
                // Exceptions from the checks above and argument exceptions pass through; any other
                // error is wrapped with the index of the input face.
                throw;
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to offset face (ID: {face.FaceIndex}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Offsets curve inside referencePlane, closes both ends with straight lines and extrudes
        /// the closed strip by depth with caps. Example: a straight curve 100 long with offset 3
        /// gives a 100 by 3 rectangle, which becomes a capped box of height depth.
        /// </summary>
        public static Brep CreateExtrudedProfileFromCurve(Curve curve, double offset, Plane referencePlane, double depth)
        {
            var joinedCurves = curve.Offset(referencePlane, offset, Tolerances.AbsoluteTolerance, CurveOffsetCornerStyle.None);
            // Only the first offset result is used, and CurveOffsetCornerStyle.None gives corners
            // no fill.
            var secondCurve = joinedCurves[0];

            if (secondCurve == null || !secondCurve.IsValid)
            {
                throw new InvalidOperationException("Failed to create second filled curves.");
            }

            // Create connecting lines
            var startPoint1 = curve.PointAtStart;
            var startPoint2 = secondCurve.PointAtStart;
            var connectLine1 = new Line(startPoint1, startPoint2).ToNurbsCurve();

            var endPoint1 = curve.PointAtEnd;
            var endPoint2 = secondCurve.PointAtEnd;
            var connectLine2 = new Line(endPoint1, endPoint2).ToNurbsCurve();

            // The original curve, its offset and the two end lines have to join end to end into
            // one curve; only the first joined curve is checked below.
            var combinedProfile = Curve.JoinCurves(new List<Curve> { curve, secondCurve, connectLine1, connectLine2 }, Tolerances.AbsoluteTolerance)[0];
            
            // Extrusion.Create works from a planar profile and closes it with end caps.
            if (!combinedProfile.IsPlanar())
            {
                throw new InvalidOperationException("The base curve needs to be planar");
            }
         
            if (combinedProfile == null || !combinedProfile.IsClosed)
            {
                throw new InvalidOperationException("Failed to join filleted curves.");
            }
            var extrusion = Extrusion.Create(combinedProfile, depth, true);
            
            var newBrep = extrusion.ToBrep() ?? throw new InvalidOperationException("Failed to create extrusion from joined curves.");
            return newBrep;
        }

        /// <summary>
        /// Adds one side strip for each naked edge of originalFace, pairing it with the edge at the
        /// same position in the matching loop of the offset face. The pairing relies on the offset
        /// keeping both the loop order and the trim order inside each loop; loops whose curve
        /// counts differ get no strips.
        /// </summary>
        private static void ProcessFaceLoops(BrepFace originalFace, Brep offsetFace, List<Brep> sideBreps)
        {
            var originalLoops = originalFace.Loops;
            var offsetLoops = offsetFace.Faces[0].Loops;
            // Loops beyond the shorter of the two lists are ignored.
            var loopCount = Math.Min(originalLoops.Count, offsetLoops.Count);

            for (int loopIndex = 0; loopIndex < loopCount; loopIndex++)
            {
                var originalLoop = originalLoops[loopIndex];

                // Skip non-boundary loops
                if (originalLoop.LoopType != Rhino.Geometry.BrepLoopType.Outer &&
                    originalLoop.LoopType != Rhino.Geometry.BrepLoopType.Inner)
                    continue;

                var originalCurves = GetLoopCurves(originalLoop);
                var offsetCurves = GetLoopCurves(offsetLoops[loopIndex]);

                if (originalCurves.Count != offsetCurves.Count)
                    continue;

                // Create side surfaces efficiently
                for (int curveIndex = 0; curveIndex < originalCurves.Count; curveIndex++)
                {
                    var edge = originalLoop.Trims[curveIndex].Edge;

                    // Only naked edges, those used by a single face, get a wall; edges shared by
                    // two faces and trims with no edge are skipped.
                    if (edge?.Valence != EdgeAdjacency.Naked)
                        continue;

                    var surface = CreateSideSurface(originalCurves[curveIndex], offsetCurves[curveIndex]);
                    if (surface != null)
                        sideBreps.Add(surface);
                }
            }
        }

        /// <summary>
        /// Returns copies of the loop's edge curves in loop order, reversing each one whose trim
        /// runs against its edge so every curve follows the loop direction. Original and offset
        /// curves then run the same way, so the strip between them is not twisted. Trims without an
        /// edge add no curve.
        /// </summary>
        private static List<Curve> GetLoopCurves(BrepLoop loop)
        {
            var curves = new List<Curve>(loop.Trims.Count);
            foreach (var trim in loop.Trims)
            {
                var edge = trim.Edge;
                if (edge != null)
                {
                    var curve = edge.DuplicateCurve();
                    if (trim.IsReversed())
                    {
                        curve.Reverse();
                    }
                    curves.Add(curve);
                }
            }
            return curves;
        }

        /// <summary>
        /// Builds the surface between two matching edge curves: a ruled surface when one can be
        /// made and is valid, otherwise a straight, open loft, otherwise null, which the caller
        /// skips.
        /// </summary>
        private static Brep CreateSideSurface(Curve curve1, Curve curve2)
        {
            // Try NURBS ruled surface first (most efficient)
            var ruledSurface = NurbsSurface.CreateRuledSurface(curve1, curve2);
            if (ruledSurface != null && ruledSurface.IsValid)
            {
                return ruledSurface.ToBrep();
            }

            // Fallback to loft
            var lofted = Brep.CreateFromLoft(
                new Curve[] { curve1, curve2 },
                Point3d.Unset, Point3d.Unset,
                LoftType.Straight, false);

            return lofted?.Length > 0 ? lofted[0] : null;
        }
    }
}
