using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Geometry;
using GalneVio.Core.Unroller.Abstractions;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.Core.Unroller.PureMath;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller.Engines;

/// <summary>
/// Unroll engine backed by <c>Rhino.Geometry.Unroller</c>. Bend faces are
/// offset for bend compensation before unrolling.
/// </summary>
public class RhinoUnrollEngine : IUnrollEngine
{
    /// <summary>
    /// Human-readable engine name for logging/debugging.
    /// </summary>
    public string EngineName => "Rhino Geometry Unroller";

    /// <summary>
    /// Unrolls a single face using the mature Rhino.Geometry.Unroller API.
    /// </summary>
    /// <param name="face">The face to unroll (must have Face3D set).</param>
    /// <param name="context">Configuration and callbacks for the unroll operation.</param>
    /// <returns>Result containing flat face, flat curves, and tracking information.</returns>
    public UnrollSurfaceResult UnrollSurface(FaceNode face, UnrollContext context)
    {
        // A missing Face3D reports the same message as a null face.
        if (face == null || face.Face3D == null)
        {
            return new UnrollSurfaceResult
            {
                Success = false,
                ErrorMessage = "Input face is null"
            };
        }

        // Ensure context is not null; use defaults if not provided
        if (context == null)
        {
            context = new UnrollContext();
        }

        try
        {
            // Apply bend compensation if applicable
            double kFactor;
            double offsetDistance;
            // Bend faces are unrolled from an offset copy, while tracked curves come from the
            // original face. offsetDistance shifts those curves onto the copy.
            var faceToUnroll = ApplyBendCompensation(
                face,
                context.Thickness,
                context.CompensationStrategy,
                context.Tolerances,
                out kFactor,
                out offsetDistance);

            // Collect curves to track
            var trackedCurves = context.CollectTrackedCurves
                ? CollectTrackedCurves(face, offsetDistance)
                : new List<TrackedCurve>();

            // Setup Unroller
            var unroller = new Rhino.Geometry.Unroller(faceToUnroll);

            // Add tracked curves for unrolling
            foreach (var tracked in trackedCurves)
            {
                // CollectTrackedCurves never yields a null Curve3D. Following-geometry order
                // therefore matches the trackedCurves index, and the mapping below relies on this.
                if (tracked?.Curve3D != null)
                {
                    unroller.AddFollowingGeometry(tracked.Curve3D);
                }
            }

            // Perform unroll
            Curve[] flatCurves;
            Point3d[] labelLocations;
            TextDot[] textDots;

            var unrolledBreps = unroller.PerformUnroll(out flatCurves, out labelLocations, out textDots);

            if (unrolledBreps == null || unrolledBreps.Length == 0)
            {
                return new UnrollSurfaceResult
                {
                    Success = false,
                    ErrorMessage = "Rhino unroller returned no results"
                };
            }

            // Build curve index mapping using FollowingGeometryIndex
            var curveIndexMapping = new Dictionary<int, int>();
            if (flatCurves != null)
            {
                for (int i = 0; i < flatCurves.Length; i++)
                {
                    var flatCurve = flatCurves[i];
                    if (flatCurve == null) continue;

                    // Skip degenerate curves
                    if (flatCurve.IsShort(Core.Utils.Tolerances.AbsoluteTolerance))
                        continue;

                    try
                    {
                        // Find which input curve produced this output
                        int followingIndex = unroller.FollowingGeometryIndex(flatCurve);
                        if (followingIndex >= 0 && followingIndex < trackedCurves.Count)
                        {
                            int trackedCurveId = trackedCurves[followingIndex].TrackingId;
                            // If several flat curves trace back to one tracked curve, the last
                            // index wins.
                            curveIndexMapping[trackedCurveId] = i;
                        }
                    }
                    catch
                    {
                        // FollowingGeometryIndex can throw if curve not in table, skip
                    }
                }
            }

            // Only the first unrolled Brep is returned. Label locations and text dots are dropped.
            return new UnrollSurfaceResult
            {
                Success = true,
                FlatFace = unrolledBreps[0],
                FlatCurves = flatCurves ?? Array.Empty<Curve>(),
                TrackedCurves = trackedCurves,
                CurveIndexMapping = curveIndexMapping,
                KFactor = kFactor
            };
        }
        catch (Exception ex)
        {
            // Failures thrown by ApplyBendCompensation end up here as an unsuccessful result
            // rather than propagating.
            return new UnrollSurfaceResult
            {
                Success = false,
                ErrorMessage = $"Rhino unroller exception: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Applies bend compensation to a face if it's a BendableFace.
    /// Returns an offset copy of the face and calculates the k-factor.
    /// </summary>
    private static Brep ApplyBendCompensation(
        FaceNode face,
        double thickness,
        IBendCompensationStrategy? strategy,
        UnrollTolerances? tolerances,
        out double kFactor,
        out double offsetDistance)
    {
        offsetDistance = 0;
        kFactor = 0;

        // Duplicate the face
        var facePart = face.Face3D!.DuplicateFace(false);
        if (facePart == null)
        {
            throw new InvalidOperationException(
                $"Failed to duplicate face {face.FaceIndex}");
        }

        // If not a bend, return unmodified
        if (face is not BendableFace bend)
        {
            // Non-bend faces keep kFactor and offsetDistance at zero, so their tracked curves are
            // never translated.
            return facePart;
        }

        // Face IS a bendable face - compensation is mandatory, not optional
        if (strategy == null)
        {
            throw new InvalidOperationException(
                $"Bend face {face.FaceIndex} requires a compensation strategy but none was provided");
        }

        // Calculate k-factor
        kFactor = strategy.GetKFactor(
            bend.BendingAngleRad,
            thickness,
            bend.LocalBendRadius,
            bend.BendDirection);

        // Calculate compensation offset distance
        offsetDistance = BendCompensationMath.CalculateBendOffset(
            kFactor,
            thickness,
            bend.SurfaceRadiusRad,
            bend.LocalBendRadius);

        // Validate offset is non-zero for bend faces
        if (Math.Abs(offsetDistance) < Tolerances.AbsoluteTolerance)
        {
            // A bend face must be compensated, so a near-zero offset is rejected rather than
            // unrolled unchanged.
            throw new InvalidOperationException(
                $"Offset distance is effectively zero for bend face {face.FaceIndex}. " +
                $"K-factor: {kFactor}, Thickness: {thickness}");
        }

        // Get the duplicated BrepFace
        var bendFace = facePart.Faces[0];

        if (bendFace == null || !bendFace.IsValid)
        {
            throw new InvalidOperationException(
                $"Duplicated bend face {face.FaceIndex} is invalid");
        }

        // Create offset surface from BrepFace
        var offsetBrep = Brep.CreateFromOffsetFace(
            bendFace,
            offsetDistance,
            tolerances?.DocumentTolerance ?? 0.0,
            false,
            false);

        if (offsetBrep == null)
        {
            throw new InvalidOperationException(
                $"Failed to create offset surface for bend face {face.FaceIndex}");
        }

        // Shrinks each underlying surface to its trimmed face before unrolling.
        offsetBrep.Faces.ShrinkFaces();
        return offsetBrep;
    }

    /// <summary>
    /// Collects all curves that need tracking during unroll, with positioning
    /// adjustments for bend compensation. Thickness faces and hole faces are
    /// skipped.
    /// </summary>
    private static List<TrackedCurve> CollectTrackedCurves(FaceNode face, double offsetDistance)
    {
        var curvesToUnroll = new List<TrackedCurve>();

        var originalBrepFace = face.Face3D;
        int curveId = 0;

        bool isBend = face is BendableFace;
        bool needsOffsetAdjustment = Math.Abs(offsetDistance) > Tolerances.AbsoluteTolerance;

        foreach (var adjacentFace in face.AdjacentFaces)
        {
            // Thickness and hole neighbours get no tracked curve. Their shared edges never take
            // part in edge matching.
            if (adjacentFace is ThicknessFace || adjacentFace is HoleFace)
            {
                continue;
            }

            var edge = face.GetSharedEdge(adjacentFace);
            if (edge?.EdgeCurve == null)
            {
                continue;
            }

            var curveCopy = edge.EdgeCurve.DuplicateCurve();
            if (curveCopy == null)
                continue;

            // Taken before the translation, so OriginalPoint and NormalAtStart describe the
            // unshifted edge on the original face.
            var connectionPoint = curveCopy.PointAtStart;

            // Apply positioning shift for bend faces
            if (isBend && needsOffsetAdjustment)
            {
                // One normal, taken at the edge midpoint, moves the whole curve by a single rigid
                // translation.
                var midPoint = edge.EdgeCurve.PointAtNormalizedLength(0.5);
                var faceNormal = GeometryHelpers.GetFaceNormalAtPoint(originalBrepFace, midPoint);

                // With a zero normal the curve is left unshifted.
                if (!faceNormal.IsZero)
                {
                    var translation = faceNormal * offsetDistance;
                    curveCopy.Translate(translation);
                }
            }

            var normalAtConnection = GeometryHelpers.GetFaceNormalAtPoint(originalBrepFace, connectionPoint);

            // TrackingId equals the curve's index in the returned list, because curveId only
            // advances when a curve is added.
            curvesToUnroll.Add(new TrackedCurve
            {
                Curve3D = curveCopy,
                EdgeReference = edge,
                TrackingId = curveId++,
                NormalAtStart = normalAtConnection,
                OriginalPoint = connectionPoint
            });
        }

        return curvesToUnroll;
    }

}
