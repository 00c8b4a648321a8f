global using NmFeatureBuilder = GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation.NonManifoldFeatureBuilder;
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Utils;
using Curve = Rhino.Geometry.Curve;
using Line = Rhino.Geometry.Line;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;

namespace GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;

/// <summary>
/// Provides methods to construct edge feature geometry (such as hems and flanges)
/// on naked linear edges of planar faces.
/// </summary>
public static class NonManifoldFeatureBuilder
{
    /// <summary>
    /// Gets the BrepEdge by its index, with validation.
    /// </summary>
    /// <param name="brep">The brep.</param>
    /// <param name="edgeIndex">Edge index.</param>
    /// <returns>The BrepEdge at the specified index.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when edge index is out of range.</exception>
    /// <exception cref="ArgumentException">Thrown when edge is not a naked edge, has more than one trim, or is not linear.</exception>
    public static BrepEdge GetEdgeByIndex(Brep brep, int edgeIndex)
    {
        if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(edgeIndex), "Edge index is out of range.");
        }

        // The checks below reject any edge that is not a single straight, naked boundary with
        // exactly one trim. Feature placement uses that one trim's face.
        var edge = brep.Edges[edgeIndex];
        // Validations
        if (edge.Valence != EdgeAdjacency.Naked)
        {
            throw new ArgumentException("The selected edge must be a naked edge for hem creation.", nameof(edgeIndex));
        }

        if (edge.TrimCount != 1)
        {
            throw new ArgumentException("The selected edge must have exactly one adjacent face for hem creation.", nameof(edgeIndex));
        }

        // Check that the edge is linear (straight)
        if (!edge.IsLinear(Tolerances.AngleToleranceRadians))
        {
            throw new ArgumentException("The selected edge must be linear (straight) for hem creation.", nameof(edgeIndex));
        }

        // The edge is straight within the angle tolerance, so later code may treat its chord as
        // its tangent.
        return edge;
    }

    /// <summary>
    /// Creates an edge feature using the specified feature type and flip.
    /// </summary>
    /// <param name="edge">The edge to create the feature on.</param>
    /// <param name="height">The height/length of the feature.</param>
    /// <param name="gap">The gap between the original edge and the feature.</param>
    /// <param name="angleRad">The bend angle in radians (used for flanges only).</param>
    /// <param name="fromStart">Distance to shift the start point of the edge.</param>
    /// <param name="fromEnd">Distance to shift the end point of the edge.</param>
    /// <param name="flip">Whether to flip the feature direction.</param>
    /// <param name="featureType">Type of feature to create.</param>
    /// <returns>The created feature Brep.</returns>
    /// <exception cref="InvalidOperationException">Thrown when edge data is invalid or the feature cannot be created.</exception>
    private static Brep CreateEdgeFeature(BrepEdge edge, double height, double gap, double angleRad, double fromStart, double fromEnd, bool flip, EdgeFeatureType featureType, double startTaperRatio = 0, double endTaperRatio = 0)
    {
        // Get the adjacent face
        var adjacentFace = GetAdjacentFace(edge, featureType);

        // Process the edge curve with offsets
        var edgeCurve = edge.ToNurbsCurve();
        // The mid-domain point is used both to sample the face normal and as the base of the
        // inside/outside test.
        var edgeMidpoint = edge.PointAt(edge.Domain.Mid);
        // Positive offsets shorten the edge and negative ones extend it linearly. A 100-long edge
        // with fromStart 10 and fromEnd -5 gives a 95-long base line.
        var processedCurve = ProcessEdgeCurve(edgeCurve, fromStart, fromEnd);

        // Calculate directions
        var directions = CalculateDirections(adjacentFace, edge, edgeMidpoint, flip);
        var faceNormal = directions.faceNormal;
        var perpDirection = directions.perpDirection;

        // Create the feature curves
        var featureCurves = CreateFeatureCurves(processedCurve, faceNormal, perpDirection, height, gap, angleRad, featureType, startTaperRatio, endTaperRatio);

        // Create the feature brep from curves
        return CreateFeatureBrep(featureCurves, featureType);
    }

    /// <summary>
    /// Gets and validates the adjacent face for feature creation.
    /// </summary>
    /// <param name="edge">The edge to find the adjacent face for.</param>
    /// <param name="featureType">The feature type for error messages.</param>
    /// <returns>The adjacent planar BrepFace.</returns>
    /// <exception cref="InvalidOperationException">Thrown when no adjacent face is found or face is not planar.</exception>
    private static BrepFace GetAdjacentFace(BrepEdge edge, EdgeFeatureType featureType)
    {
        // These are trim indices. The value named faceIndex below indexes Trims, and the face is
        // read from that trim.
        int[] trimIndices = edge.TrimIndices();
        if (trimIndices == null || trimIndices.Length == 0)
        {
            throw new InvalidOperationException("Edge has no associated trims.");
        }

        // Only the first trim is used; GetEdgeByIndex guarantees there is exactly one.
        int faceIndex = trimIndices[0];

        if (faceIndex < 0 || faceIndex >= edge.Brep.Trims.Count)
        {
            throw new InvalidOperationException("Invalid trim index.");
        }

        BrepFace? adjacentFace = edge.Brep.Trims[faceIndex].Face;
        if (adjacentFace == null)
        {
            throw new InvalidOperationException("Failed to find adjacent face for the edge.");
        }

        // The normal is sampled at a single point, which describes the whole face only if the face
        // is planar.
        if (!adjacentFace.IsPlanar(Tolerances.AbsoluteTolerance))
        {
            throw new InvalidOperationException($"The adjacent face must be planar for {featureType} creation.");
        }

        return adjacentFace;
    }

    /// <summary>
    /// Processes the edge curve by applying trimming and extension based on the provided parameters.
    /// </summary>
    /// <param name="edgeCurve">The original edge curve to process.</param>
    /// <param name="fromStart">Distance to shift the start point (positive = trim, negative = extend).</param>
    /// <param name="fromEnd">Distance to shift the end point (positive = trim, negative = extend).</param>
    /// <returns>The processed curve with offsets applied.</returns>
    /// <exception cref="InvalidOperationException">Thrown when curve trimming or extension fails.</exception>
    private static Curve ProcessEdgeCurve(Curve edgeCurve, double fromStart, double fromEnd)
    {
        // Each end is skipped when its offset is exactly 0. Trimming away the whole curve returns
        // null, which ends in the exception.
        Curve processedCurve = edgeCurve.ToNurbsCurve();

        // Apply offsets and validate curve operations
        if (fromStart != 0)
        {
            if (fromStart > 0)
            {
                processedCurve = processedCurve.Trim(CurveEnd.Start, fromStart);
                if (processedCurve == null)
                {
                    throw new InvalidOperationException("Failed to trim curve from start.");
                }
            }
            else
            {
                // A negative value is negated to give the positive extension length.
                processedCurve = processedCurve.Extend(CurveEnd.Start, -fromStart, CurveExtensionStyle.Line);
                if (processedCurve == null)
                {
                    throw new InvalidOperationException("Failed to extend curve at start.");
                }
            }
        }

        if (fromEnd != 0)
        {
            if (fromEnd > 0)
            {
                // Removing distance from the end
                processedCurve = processedCurve.Trim(CurveEnd.End, fromEnd);
                if (processedCurve == null)
                {
                    throw new InvalidOperationException("Failed to trim curve from end.");
                }
            }
            else
            {
                // Adding distance at the end, extending the feature
                processedCurve = processedCurve.Extend(CurveEnd.End, -fromEnd, CurveExtensionStyle.Line);
                if (processedCurve == null)
                {
                    throw new InvalidOperationException("Failed to extend curve at end.");
                }
            }
        }

        return processedCurve;
    }

    /// <summary>
    /// Calculates the face normal and perpendicular direction for feature placement.
    /// </summary>
    /// <param name="trimFace">The adjacent face to the feature edge.</param>
    /// <param name="edge">The edge around which the feature is built.</param>
    /// <param name="edgeMidpoint">The midpoint of the edge curve.</param>
    /// <param name="flip">Whether to flip the feature direction.</param>
    /// <returns>A tuple containing the face normal and perpendicular direction vectors.</returns>
    /// <exception cref="InvalidOperationException">Thrown when face normal or direction calculations fail.</exception>
    private static (Vector3d faceNormal, Vector3d perpDirection) CalculateDirections(BrepFace trimFace, BrepEdge edge, Point3d edgeMidpoint, bool flip)
    {
        // The closest-point parameters locate where the face normal is sampled.
        if (!trimFace.ClosestPoint(edgeMidpoint, out double u, out double v))
        {
            throw new InvalidOperationException("Failed to find a point on the adjacent face.");
        }

        var faceNormal = trimFace.NormalAt(u, v);

        if (flip)
        {
            // Reversing the normal picks the other side of the sheet. The perpendicular is then
            // re-aimed outward below, so flip changes only the hem offset side and the flange's
            // bend side.
            faceNormal.Reverse();
        }

        if (!faceNormal.IsValid || faceNormal.IsZero)
        {
            throw new InvalidOperationException("Adjacent face has an invalid normal.");
        }

        // Create direction along the edge from its start to its end
        var tangentAtEnd = edge.PointAt(edge.Domain.Max) - edge.PointAt(edge.Domain.Min);
        tangentAtEnd.Unitize();

        // Lies in the face plane, square to the edge. It may still point into the face or away
        // from it.
        var perpDirection = Vector3d.CrossProduct(faceNormal, tangentAtEnd);
        perpDirection.Unitize();

        // A point just off the midpoint: if it lands inside the face, the perpendicular points
        // inward and is reversed. It then always points away from the face.
        var directionTestPoint = edgeMidpoint + (perpDirection * Tolerances.FeatureTestPointOffset);

        // The return value is not checked; the parameters from this call feed the interior test
        // directly.
        trimFace.ClosestPoint(directionTestPoint, out u, out v);

        if (trimFace.IsPointOnFace(u, v, Tolerances.AbsoluteTolerance) == PointFaceRelation.Interior)
        {
            perpDirection.Reverse();
        }

        return (faceNormal, perpDirection);
    }

    /// <summary>
    /// Creates the feature curves including connecting lines for hems.
    /// </summary>
    /// <param name="processedCurve">The processed edge curve.</param>
    /// <param name="faceNormal">The normal vector of the adjacent face.</param>
    /// <param name="perpDirection">The perpendicular direction for feature placement.</param>
    /// <param name="height">The height of the feature.</param>
    /// <param name="gap">The gap for hem features (ignored for flanges).</param>
    /// <param name="angleRad">The bend angle in radians.</param>
    /// <param name="featureType">The type of feature being created.</param>
    /// <returns>A list of curves representing the feature section.</returns>
    private static List<Curve> CreateFeatureCurves(Curve processedCurve, Vector3d faceNormal, Vector3d perpDirection, double height, double gap, double angleRad, EdgeFeatureType featureType, double startTaperRatio = 0, double endTaperRatio = 0)
    {
        // The edge curve is always the first loft section, so the feature starts exactly on the
        // edge.
        var featureCurves = new List<Curve> { processedCurve };

        if (featureType == EdgeFeatureType.Hem)
        {
            // Create returning part curves for hem
            featureCurves.Add(new Line(processedCurve.PointAtStart + (faceNormal * gap), processedCurve.PointAtEnd + (faceNormal * gap)).ToNurbsCurve());
            // The hem's return runs back over the face, opposite to the outward perpendicular.
            var returnDirection = new Vector3d(-perpDirection.X, -perpDirection.Y, -perpDirection.Z);
            // Hem sections: the edge, the edge lifted by gap along the normal, and that lifted
            // line moved height back over the face. With gap 2 and height 10, the third line sits
            // 2 above the face and 10 inside the edge.
            featureCurves.Add(new Line(processedCurve.PointAtStart + (faceNormal * gap) + (returnDirection * height), processedCurve.PointAtEnd + (faceNormal * gap) + (returnDirection * height)).ToNurbsCurve());
        }
        else // Flange
        {
            // The axis is n x p, which lies along the edge. Rotating p by -angle about it gives p
            // cos(a) + n sin(a): 0 keeps the flange flat and outward, 90 points it along the
            // normal, and 180 folds it back over the face.
            var rotationAxis = Vector3d.CrossProduct(faceNormal, perpDirection);
            // The rotation centre does not matter because only a direction vector is transformed,
            // and translation does not affect vectors.
            var fullRotation = Transform.Rotation(-angleRad, rotationAxis, processedCurve.PointAtStart);

            // Create the rotated direction vector
            var rotatedDirection = perpDirection;
            // The rotation preserves length; Unitize below only guards against round-off.
            rotatedDirection.Transform(fullRotation);
            rotatedDirection.Unitize();

            // Create reference line 
            var referenceLine = new Line(
                processedCurve.PointAtStart + rotatedDirection * height,
                processedCurve.PointAtEnd + rotatedDirection * height).ToNurbsCurve();
            // The start and end tapers are applied as lengths with the same sign rule as the edge
            // offsets. On a 100-long edge, 10 and 5 leave a far edge of 85.
            referenceLine = ProcessEdgeCurve(referenceLine, startTaperRatio, endTaperRatio).ToNurbsCurve();

            featureCurves.Add(referenceLine);
        }

        return featureCurves;
    }

    /// <summary>
    /// Creates the final feature brep from the feature curves.
    /// </summary>
    /// <param name="curves">The curves defining the feature shape.</param>
    /// <param name="featureType">The type of feature for error messages.</param>
    /// <returns>The created feature brep.</returns>
    /// <exception cref="InvalidOperationException">Thrown when brep creation fails.</exception>
    private static Brep CreateFeatureBrep(List<Curve> curves, EdgeFeatureType featureType)
    {
        // A straight loft through the sections in list order. All sections run start to end in the
        // same direction, which keeps the surface from twisting. Anything other than exactly one
        // brep is treated as failure.
        var result = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
        
        if(featureType == EdgeFeatureType.Hem && result != null && result.Length == 1)
        {
            // The three hem sections loft into one face with a crease at the middle curve.
            // Splitting it gives separate faces for the gap wall and the return.
            result[0].Faces.SplitKinkyFaces();
        }

        if (result != null && result.Length == 1)
        {
            return result[0];
        }

        throw new InvalidOperationException($"Failed to create {featureType} from lofted curves.");
    }

    /// <summary>
    /// Creates a hem on a planar edge using the specified parameters.
    /// The hem is perpendicular to the face and placed towards the given direction.
    /// Only works with linear/straight edges.
    /// </summary>
    /// <param name="edge">The planar edge to create a hem on (must be linear and have only one adjacent face).</param>
    /// <param name="hemHeight">The height distance for the flip part of the hem (how far down it goes).</param>
    /// <param name="hemGap">The distance to keep between the original edge and the return part (going down).</param>
    /// <param name="fromStart">Distance to shift the start point of the edge (negative = away from start).</param>
    /// <param name="fromEnd">Distance to shift the end point of the edge (negative = away from end).</param>
    /// <param name="flip">Whether to flip the hem direction.</param>
    /// <returns>The created hem Brep.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the adjacent face is invalid or the hem cannot be created.</exception>
    public static Brep CreateHemFeature(BrepEdge edge, double hemHeight, double hemGap, double fromStart, double fromEnd, bool flip)
    {
        // The 90 is ignored, because angleRad is read only on the flange path.
        return CreateEdgeFeature(edge, hemHeight, hemGap, 90, fromStart, fromEnd, flip, EdgeFeatureType.Hem);
    }

    /// <summary>
    /// Creates a flange on a planar edge using the specified bend angle.
    /// The bend angle can be in range of (0-180)
    /// Only works with linear/straight edges.
    /// </summary>
    /// <param name="edge">The planar edge to create a flange on (must be linear and have only one adjacent face).</param>
    /// <param name="flangeHeight">The height distance from the egde for the non offseted part.</param>
    /// <param name="angleRad">The angle in radians. Can be in range of (0-180).</param>
    /// <param name="fromStart">Distance to shift the start point of the edge (negative = away from start).</param>
    /// <param name="fromEnd">Distance to shift the end point of the edge (negative = away from end).</param>
    /// <param name="flip">Whether to flip the flange direction.</param>
    /// <returns>The created flange Brep.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the adjacent face is invalid or the flange cannot be created.</exception>
    public static Brep CreateFlangeFeature(BrepEdge edge, double flangeHeight, double angleRad, double fromStart, double fromEnd, bool flip)
    {
        // The gap is 0 because only the hem path reads it.
        return CreateEdgeFeature(edge, flangeHeight, 0, angleRad, fromStart, fromEnd, flip, EdgeFeatureType.Flange);
    }

    /// <summary>
    /// Creates a tapered flange on a planar edge.
    /// The far edge of the flange is trimmed (positive) or extended (negative) at its start and end by the given distances.
    /// Uses the same structure as CreateFlangeFeature but with a tapered reference line.
    /// Only works with linear/straight edges.
    /// </summary>
    /// <param name="edge">The planar edge to create a tapered flange on (must be linear and have only one adjacent face).</param>
    /// <param name="flangeHeight">The height distance from the edge for the non-offset part.</param>
    /// <param name="angleRad">The angle in radians. Can be in range of (0-180).</param>
    /// <param name="fromStart">Distance to shift the start point of the edge (negative = away from start).</param>
    /// <param name="fromEnd">Distance to shift the end point of the edge (negative = away from end).</param>
    /// <param name="flip">Whether to flip the flange direction.</param>
    /// <param name="startTaperRatio">Distance to trim or extend the far edge at its start.</param>
    /// <param name="endTaperRatio">Distance to trim or extend the far edge at its end.</param>
    /// <returns>The created tapered flange Brep.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the adjacent face is invalid or the flange cannot be created.</exception>
    public static Brep CreateTaperedFlangeFeature(BrepEdge edge, double flangeHeight, double angleRad, double fromStart, double fromEnd, bool flip, double startTaperRatio, double endTaperRatio)
    {
        // The taper values reach the far edge of the flange; the base edge uses only fromStart and
        // fromEnd.
        return CreateEdgeFeature(edge, flangeHeight, 0, angleRad, fromStart, fromEnd, flip, EdgeFeatureType.Flange, startTaperRatio, endTaperRatio);
    }

    /// <summary>
    /// Defines the type of edge feature to create.
    /// </summary>
    public enum EdgeFeatureType
    {
        Hem,
        Flange
    }
}
