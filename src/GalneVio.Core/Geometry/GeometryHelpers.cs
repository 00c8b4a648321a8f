/*
 * Vector and normal tests on brep faces: the angle between two faces' normals at a shared point,
 * face normals at world points, orienting a tangent against a face, and angle checks. Failures
 * come back as -1, a zero vector or false rather than as exceptions, except in SignedAngle3d.
 */
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;
using Rhino;
using Rhino.Geometry;
using System;

namespace GalneVio.Core.Geometry
{
    public static class GeometryHelpers
    {
        /// <summary>
        /// Projects anchor onto each face, takes the face normals there and returns the angle
        /// between them in radians, from 0 for the same direction to π for opposite ones;
        /// perpendicular faces give π/2. Returns -1 when a surface, a projection or a normal is
        /// missing.
        /// </summary>
        public static double ComputeFacesAngle(BrepFace faceA, BrepFace faceB, Point3d anchor)
        {
            // Surfaces
            var srfA = faceA.UnderlyingSurface();
            var srfB = faceB.UnderlyingSurface();
            if (srfA == null || srfB == null) return -1d;

            // UV at the chosen anchor for each face
            if (!faceA.ClosestPoint(anchor, out double uA, out double vA)) return -1d;
            if (!faceB.ClosestPoint(anchor, out double uB, out double vB)) return -1d;

            // Normals at the anchor
            var nA = faceA.NormalAt(uA, vA);
            var nB = faceB.NormalAt(uB, vB);

            // Handle invalid normals
            if (!nA.IsValid || !nB.IsValid || nA.Length < 1e-8 || nB.Length < 1e-8)
                return -1d;
            
            // Unitize once
            if (!nA.Unitize() || !nB.Unitize()) return -1d;

            double dot = Vector3d.Multiply(nA, nB);
            // Clamping keeps rounding, such as a dot product of 1.0000000002, from making Acos
            // return NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return Math.Acos(dot);
        }

        /// <summary>
        /// Returns the normal of face at the point closest to worldPt, not unitized; returns the
        /// zero vector when the projection fails or the normal is invalid or shorter than
        /// RhinoMath.ZeroTolerance.
        /// </summary>
        public static Vector3d GetFaceNormalAtPoint(BrepFace face, Point3d worldPt)
        {
            if (!face.ClosestPoint(worldPt, out double u, out double v))
                return Vector3d.Zero;

            var normal = face.NormalAt(u, v);
            if (!normal.IsValid || normal.Length < RhinoMath.ZeroTolerance)
                return Vector3d.Zero;

            return normal;
        }

        /// <summary>
        /// Projects onto the untrimmed underlying surface of the flange face, so a point outside
        /// the trimmed region still gets a normal; unlike GetFaceNormalAtPoint, the normal is
        /// returned without a validity check.
        /// </summary>
        public static Vector3d GetFaceNormalAt(FlangeFace face, Point3d point)
        {
            if (!face.Face3D.UnderlyingSurface().ClosestPoint(point, out double paramU, out double paramV))
                return Vector3d.Zero;

            return face.Face3D.NormalAt(paramU, paramV);
        }

        /// <summary>
        /// Steps from point along tangent × normal by 20 times the absolute tolerance (0.2 for a
        /// tolerance of 0.01); if that step lands inside the face, the tangent is reversed so the
        /// cross product no longer points into the face.
        /// </summary>
        public static Vector3d AdjustTangentIfPointInside(FaceNode face, Vector3d tangent, Vector3d normal, Point3d point)
        {
            var crossP = Vector3d.CrossProduct(tangent, normal);

            // Tiny nudge before ClosestPoint:
            var testPt = point + crossP * (Tolerances.AbsoluteTolerance * 20.0);
            face.Face3D.ClosestPoint(testPt, out double u, out double v);

            if (face.Face3D.IsPointOnFace(u, v, Tolerances.AbsoluteTolerance) == PointFaceRelation.Interior)
            {
                tangent.Reverse();
            }

            return tangent;
        }

        /// <summary>
        /// True for angles within the absolute tolerance of π or of -π.
        /// </summary>
        public static bool IsAngleCloseToPi(double angle)
        {
            return Math.Abs(Math.Abs(angle) - RhinoMath.Pi) < Tolerances.AbsoluteTolerance;
        }

        /// <summary>
        /// True only when each normal points away from the other point: normal1 against the
        /// direction from point1 to point2, and normal2 against the reverse direction. Coincident
        /// points or zero normals return false.
        /// </summary>
        public static bool AreFacesFacingEachOther(Point3d point1, Vector3d normal1, Point3d point2, Vector3d normal2)
        {
            // Direction between points
            var direction = point2 - point1;
            if (!direction.Unitize()) return false;

            // Normalize normals
            if (!normal1.Unitize() || !normal2.Unitize()) return false;

            var dot1 = Vector3d.Multiply(normal1, direction);
            var dot2 = Vector3d.Multiply(normal2, -direction);

            return dot1 < 0 && dot2 < 0;
        }

        /// <summary>
        /// Returns the signed angle between two vectors 
        /// by using a reference vector to determine the rotation direction
        /// </summary>
        /// <param name="a">vector</param>
        /// <param name="b">vector</param>
        /// <param name="reference">reference vector</param>
        /// <returns>angle in radians</returns>
        /// <exception cref="ArgumentException">Thrown when an input vector is zero.</exception>
        public static double SignedAngle3d (Vector3d a, Vector3d b, Vector3d reference)
        {
            if (!a.Unitize() || !b.Unitize() || !reference.Unitize())
                throw new System.ArgumentException("Input vectors must be non-zero.");

            double dotAB = Vector3d.Multiply(a, b);
            dotAB = Math.Max(-1.0, Math.Min(1.0, dotAB));

            double angle = Math.Acos(dotAB);
            var crossVector = Vector3d.CrossProduct(a, b);
            double cross = Vector3d.Multiply(crossVector, reference);
            double sign = Math.Sign(cross);

            // Parallel or opposite vectors, or a cross product perpendicular to reference, give no
            // sign; the result is then π when the dot product is negative and 0 otherwise.
            // Example: a = X, b = Y, reference = Z returns π/2, and reference -Z returns -π/2.
            if (crossVector.IsZero || sign == 0) // no rotation direction can be determined
                return dotAB < 0.0 ? Math.PI : 0.0;

            return sign * angle;

        }
    }
}
