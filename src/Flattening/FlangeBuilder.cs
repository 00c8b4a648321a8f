/*
 * Builds a hem or flange strip as its own brep along one straight naked edge of a planar sheet
 * face. GetEdge validates an edge index; the three public builders then all pass into
 * CreateFeature, which finds the owning face through the edge's trim, trims or extends the edge
 * curve, derives the face normal and the in-plane direction pointing away from the face, builds
 * two (flange) or three (hem) profile curves and lofts them with straight sections. Every failing
 * step throws instead of returning null, so callers get exactly one brep or an exception.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using App.Resources;

namespace Flattening
{
    // Erzeugt Flansche und Hems an freien, linearen Kanten.
    internal static class FlangeBuilder
    {
        public enum EdgeFeatureType { Hem = 0, Flange = 1 }

        // ── Edge Auswahl ──

        public static BrepEdge GetEdge(Brep brep, int edgeIndex)
        {
            // Rejects indices outside 0..Count-1; the message joins two formatted table strings,
            // the second naming the highest valid index.
            if(edgeIndex < 0 || edgeIndex >= brep.Edges.Count)
                throw new ArgumentOutOfRangeException(
                    string.Format(StringTable.GetCachedString549(), edgeIndex, brep.Edges.Count) +
                    string.Format(StringTable.GetCachedString550(), brep.Edges.Count - 1),
                    innerException: null);

            var edge = brep.Edges[edgeIndex];
            // Only naked edges with exactly one trim are accepted, which lets GetFaceFromEdge take
            // the first trim as the edge's only face.
            if(edge.Valence != EdgeAdjacency.Naked)
                throw new ArgumentException(string.Format(StringTable.GetCachedString551(), edgeIndex));
            if(edge.TrimCount != 1)
                throw new ArgumentException(string.Format(StringTable.GetCachedString552(), edgeIndex));
            if(!edge.IsLinear(UnitSettings.AngleTolerance()))
                throw new ArgumentException(string.Format(StringTable.GetCachedString553(), edgeIndex));

            return edge;
        }

        // ── Flansch / Hem ──

        public static Brep CreateHem(
            BrepEdge edge,
            double depth,
            double width,
            double extend_start,
            double extend_end,
            bool invert_flipping)
        {
            // Passes width, a fixed angle of 90 and zero end offsets.
            return CreateFeature(edge, depth, width, 90.0, extend_start, extend_end,
                invert_flipping, EdgeFeatureType.Hem, 0.0, 0.0);
        }

        public static Brep CreateFlange(
            BrepEdge edge,
            double depth,
            double bend_angle,
            double extend_start,
            double extend_end,
            bool invert_flipping)
        {
            // A flange has no width, so 0 is passed, and its end offsets stay 0, unlike
            // CreateFlangeWithOffsets.
            return CreateFeature(edge, depth, 0.0, bend_angle,
                extend_start, extend_end, invert_flipping,
                EdgeFeatureType.Flange, 0.0, 0.0);
        }

        public static Brep CreateFlangeWithOffsets(
            BrepEdge edge,
            double depth,
            double bend_angle,
            double extend_start,
            double extend_end,
            bool invert_flipping,
            double offset_start,
            double offset_end)
        {
            // offset_start and offset_end change only the far flange curve, while extend_start and
            // extend_end change both curves because the flange is built from the already extended
            // edge.
            return CreateFeature(edge, depth, 0.0, bend_angle,
                extend_start, extend_end, invert_flipping,
                EdgeFeatureType.Flange, offset_start, offset_end);
        }
        /// <summary>
        /// Erzeugt an einer freien Edge einen Hem- oder Flansch-Streifen.
        /// </summary>
        private static Brep CreateFeature(
            BrepEdge edge,
            double depth,
            double width,
            double bend_angle,
            double extend_start,
            double extend_end,
            bool invert_flipping,
            EdgeFeatureType featureType,
            double offset_start = 0.0,
            double offset_end = 0.0)
        {
            // 1. Sheet-Face über Trim-Info finden
            var face = GetFaceFromEdge(edge, featureType);

            // 2. Edge als NurbsCurve vorbereiten + Mittelpunkt
            var rail = edge.ToNurbsCurve();
            // Point at the middle of the parameter domain; it is used for the normal lookup and
            // the side probe.
            var middlePoint = edge.PointAt(edge.Domain.Mid);

            // 3. Extend/Trim auf der Curve
            var originalEdgeCurve = ExtendOrTrim(rail, extend_start, extend_end);

            // 4. Normal + invertierte Tangente
            var (faceNormal, invertedTangent) = GetNormalAndInvertedTangent(face, edge, middlePoint, invert_flipping);

            // 5. Hem- oder Flansch-Curven
            var resultCurves = BuildCurves(
                originalEdgeCurve,
                faceNormal, invertedTangent,
                depth, width, bend_angle,
                featureType, offset_start, offset_end);

            // 6. Lofting
            return CreateBrepFromCurves(resultCurves, featureType);
        }

        /// <summary>
        /// Hem: Versatz entlang der Normalen und zurück über die Face.
        /// Flansch: um den Biegewinkel gedrehter Versatz, an den Enden verlängert/getrimmt.
        /// </summary>
        private static List<Curve> BuildCurves(
            Curve edgeCurve,
            Vector3d normalVector, Vector3d tangentVector,
            double depth, double width,
            double bendAngle, EdgeFeatureType featureType,
            double offsetStart = 0.0, double offsetEnd = 0.0)
        {
            // The edge curve is always the first loft section; the order of the following curves
            // fixes the profile.
            var resultCurves = new List<Curve> { edgeCurve };

            if(featureType == EdgeFeatureType.Hem)
            {
                // Hem example: width 2 and depth 10 give a second curve 2 along the normal from
                // the edge and a third 2 along the normal and 10 back over the face, so the loft
                // rises from the edge and folds back over the sheet.
                var translation = normalVector * width;
                resultCurves.Add(new Line(edgeCurve.PointAtStart + translation, edgeCurve.PointAtEnd + translation).ToNurbsCurve());

                var inward = -tangentVector;
                resultCurves.Add(new Line(edgeCurve.PointAtStart + translation + inward * depth, edgeCurve.PointAtEnd + translation + inward * depth).ToNurbsCurve());
            }
            else
            {
                // The normal is perpendicular to the outward in-plane vector, so their cross
                // product runs along the edge and serves as bend axis through the edge start.
                var axis = Vector3d.CrossProduct(normalVector, tangentVector);
                // A bend angle of 0 gives the identity and the flange continues flat in the face
                // plane; other angles tilt it about the edge, the side depending on the normal's
                // sign.
                var rotation = Transform.Rotation(-bendAngle, axis, edgeCurve.PointAtStart);
                var flangeDirection = tangentVector;
                flangeDirection.Transform(rotation);
                flangeDirection.Unitize();

                // Both end points move by the same vector, so the flange curve stays parallel to
                // the edge curve at distance depth.
                var flangeCurve = new Line(edgeCurve.PointAtStart + flangeDirection * depth, edgeCurve.PointAtEnd + flangeDirection * depth).ToNurbsCurve();
                // Trimming or extending after the offset lets the far flange edge be shorter or
                // longer than the bend edge.
                flangeCurve = ExtendOrTrim(flangeCurve, offsetStart, offsetEnd).ToNurbsCurve();
                resultCurves.Add(flangeCurve);
            }

            return resultCurves;
        }
        /// <summary>
        /// Bestimmt die Face-Normale und die von der Face weg zeigende Querrichtung der Edge.
        /// </summary>
        private static (Vector3d faceNormal, Vector3d invertedTangent) GetNormalAndInvertedTangent(
            BrepFace face, BrepEdge edge, Point3d midPoint, bool invert)
        {
            // The closest point on the face gives the surface parameters at which the normal is
            // read.
            if(!face.ClosestPoint(midPoint, out var uFace, out var vFace))
                throw new InvalidOperationException(StringTable.GetCachedString562());

            var faceNormal = face.NormalAt(uFace, vFace);
            // The reversal comes before the cross product, but the probe check below corrects the
            // side, so invert changes only the returned normal and thereby the hem and flange
            // side, not the outward vector.
            if(invert) faceNormal.Reverse();

            if(!faceNormal.IsValid || faceNormal.IsZero)
                throw new InvalidOperationException(StringTable.GetCachedString563());

            // Direction from the chord between the domain end points, which for a linear edge
            // equals its tangent.
            var tangentAtMid = edge.PointAt(edge.Domain.Max) - edge.PointAt(edge.Domain.Min);
            tangentAtMid.Unitize();

            // Normal cross edge direction lies in the face plane, perpendicular to the edge, on
            // one of its two sides.
            var invertedTangent = Vector3d.CrossProduct(faceNormal, tangentAtMid);
            invertedTangent.Unitize();

            // A point one linear tolerance along the vector is projected onto the face; if it
            // lands in the interior the vector points into the face and is reversed, so the result
            // points away from it.
            var probe = midPoint + invertedTangent * UnitSettings.LinearTolerance();
            face.ClosestPoint(probe, out uFace, out vFace);
            if(face.IsPointOnFace(uFace, vFace, UnitSettings.AbsoluteTolerance()) == PointFaceRelation.Interior)
                invertedTangent.Reverse();

            return (faceNormal, invertedTangent);
        }
        /// <summary>
        /// Loftet die Curven-Liste zu einem Brep.
        /// </summary>
        private static Brep CreateBrepFromCurves(List<Curve> resultEdges, EdgeFeatureType featureType)
        {
            var brepArray = Brep.CreateFromLoft(
                curves: resultEdges,
                start: Point3d.Unset,
                end: Point3d.Unset,
                loftType: LoftType.Straight,
                closed: false);

            // The two ruled sections of a hem meet at a kink; splitting kinky faces makes them
            // separate faces.
            if(featureType == EdgeFeatureType.Hem && brepArray != null && brepArray.Length > 0)
                brepArray[0].Faces.SplitKinkyFaces();

            // Anything but exactly one brep, including null, throws an error naming the feature
            // type.
            if(brepArray == null || brepArray.Length != 1)
                throw new InvalidOperationException(StringTable.GetCachedString564() + GetFeatureName(featureType) + StringTable.GetCachedString565());

            return brepArray[0];
        }

        private static BrepFace GetFaceFromEdge(BrepEdge edge, EdgeFeatureType featureType)
        {
            // The first trim identifies the edge's face; GetEdge ensures there is only one.
            var trimIndices = edge.TrimIndices();
            if(trimIndices == null || trimIndices.Length == 0)
                throw new InvalidOperationException(StringTable.GetCachedString554());

            var trimIndex = trimIndices[0];
            if(trimIndex < 0 || trimIndex >= edge.Brep.Trims.Count)
                throw new InvalidOperationException(StringTable.GetCachedString555());

            var face = edge.Brep.Trims[trimIndex].Face;
            if(face == null)
                throw new InvalidOperationException(StringTable.GetCachedString556());

            // A non-planar face is rejected with a message naming the feature type.
            if(!face.IsPlanar(UnitSettings.AbsoluteTolerance()))
                throw new InvalidOperationException(StringTable.GetCachedString557() + GetFeatureName(featureType) + StringTable.GetCachedString520());

            return face;
        }
        /// <summary>
        /// Verlängert/verkürzt eine Curve an ihren Start/End-Parametern.
        /// </summary>
        private static Curve ExtendOrTrim(Curve curve, double startOffset, double endOffset)
        {
            Curve result = curve.ToNurbsCurve();

            // Positive offsets shorten that end by the given length, negative ones extend it
            // straight by the absolute value, zero leaves it. Example: a 100 long curve with start
            // 5 and end -10 ends up 105 long.
            if(startOffset != 0.0)
            {
                if(startOffset > 0.0)
                {
                    result = result.Trim(CurveEnd.Start, startOffset);
                    // A null from Trim or Extend becomes an exception specific to the end and
                    // operation.
                    if(result == null)
                        throw new InvalidOperationException(StringTable.GetCachedString558());
                }
                else
                {
                    result = result.Extend(CurveEnd.Start, -startOffset, CurveExtensionStyle.Line);
                    if(result == null)
                        throw new InvalidOperationException(StringTable.GetCachedString559());
                }
            }

            if(endOffset != 0.0)
            {
                if(endOffset > 0.0)
                {
                    result = result.Trim(CurveEnd.End, endOffset);
                    if(result == null)
                        throw new InvalidOperationException(StringTable.GetCachedString560());
                }
                else
                {
                    result = result.Extend(CurveEnd.End, -endOffset, CurveExtensionStyle.Line);
                    if(result == null)
                        throw new InvalidOperationException(StringTable.GetCachedString561());
                }
            }

            return result;

        }
        /// <summary>
        /// Flange gets one table string, Hem and any other value the other.
        /// </summary>
        private static string GetFeatureName(EdgeFeatureType featureType) =>
            featureType == EdgeFeatureType.Flange ? StringTable.GetCachedString566() : StringTable.GetCachedString567();

    }
}
