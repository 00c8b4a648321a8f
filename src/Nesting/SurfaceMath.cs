using System;
using App.Resources;
using Common;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Nesting
{
    /// <summary>
    /// Static utility class providing helper methods for face analysis and vector / angle computation.
    /// </summary>
    internal static class SurfaceMath
    {
        /// <summary>
        /// Measures the angular difference between the surface normals of two BrepFaces
        /// at the closest point to a given 3D location.
        /// </summary>
        public static double AngleBetweenFaces(BrepFace first, BrepFace second, Point3d point)
        {
            Surface firstSurface = first.UnderlyingSurface();
            Surface secondSurface = second.UnderlyingSurface();
            // -1 is the failure value because a real result always lies in [0, π].
            if (firstSurface == null || secondSurface == null)
                return -1;

            if (!first.ClosestPoint(point, out double firstU, out double firstV) ||
                !second.ClosestPoint(point, out double secondU, out double secondV))
            {
                return -1;
            }

            Vector3d firstNormal = first.NormalAt(firstU, firstV);
            Vector3d secondNormal = second.NormalAt(secondU, secondV);

            if (!firstNormal.IsValid || !secondNormal.IsValid || firstNormal.Length < 1e-8 || secondNormal.Length < 1e-8)
                return -1;

            if (!firstNormal.Unitize() || !secondNormal.Unitize())
                return -1;

            double dot = Vector3d.Multiply(firstNormal, secondNormal);
            // Rounding can push the dot product of unit vectors slightly past ±1, which would make
            // Math.Acos return NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));

            return Math.Acos(dot);
        }

        /// <summary>
        /// Computes the surface normal at the closest point
        /// on a given face to a specified 3D location.
        /// </summary>
        public static Vector3d FaceNormalAt(BrepFace face, Point3d point)
        {
            if (!face.ClosestPoint(point, out double u, out double v))
                return Vector3d.Zero;

            Vector3d normal = face.NormalAt(u, v);

            // Near-zero normals are reported as Vector3d.Zero rather than returned unnormalized.
            if (!normal.IsValid || normal.Length < 2.3283064365386963e-10)
            {
                return Vector3d.Zero;
            }

            return normal;
        }

        /// <summary>
        /// Determines the normal direction of a flange face
        /// at the closest point to a given 3D location.
        /// </summary>
        public static Vector3d FlangeNormalAt(FlangeFace flange, Point3d point)
        {
            if (!flange.GetBrepFace().UnderlyingSurface().ClosestPoint(point, out double u, out double v))
                return Vector3d.Zero;
            return flange.GetBrepFace().NormalAt(u, v);
        }

        /// <summary>
        /// Orients a computed surface normal vector to face consistently inward or outward
        /// based on its spatial relationship with a specific surface face.
        /// </summary>
        public static Vector3d OrientNormalToFace(FaceNode node, Vector3d normal,
            Vector3d direction, Point3d point)
        {
            Vector3d side = Vector3d.CrossProduct(normal, direction);
            // The probe is offset 20 times the absolute tolerance along normal × direction
            // (tolerance 0.01 gives 0.2). If it lands inside the face, the normal is reversed, so
            // the result always points away from the face's side.
            Point3d probe = point + side * (UnitSettings.AbsoluteTolerance() * 20);
            node.GetBrepFace().ClosestPoint(probe, out double u, out double v);
            if (node.GetBrepFace().IsPointOnFace(u, v, UnitSettings.AbsoluteTolerance()) == PointFaceRelation.Interior)
                normal.Reverse();

            return normal;
        }

        /// <summary>
        /// Determines whether an angle is sufficiently close to PI radians.
        /// </summary>
        public static bool IsNearPi(double angle)
        {
            // Comparing the absolute value lets -π count as well. The length tolerance is reused
            // as an angle tolerance in radians.
            return Math.Abs(Math.Abs(angle) - Math.PI) < UnitSettings.AbsoluteTolerance();
        }

        /// <summary>
        /// Determines whether two 3D vectors point away from each other,
        /// by checking their relative orientation to the segment connecting the two points.
        /// </summary>
        public static bool AreFacingApart(Point3d firstPoint, Vector3d firstDirection, Point3d secondPoint, Vector3d secondDirection)
        {
            Vector3d connection = secondPoint - firstPoint;
            if (!connection.Unitize())
                return false;

            if (!firstDirection.Unitize() || !secondDirection.Unitize())
                return false;

            double firstDot = Vector3d.Multiply(firstDirection, connection);
            double secondDot = Vector3d.Multiply(secondDirection, -connection);

            // Both directions must point against the connecting segment. Coincident points or zero
            // directions give false.
            return (firstDot < 0) && (secondDot < 0);
        }

        /// <summary>
        /// Calculates the signed angle in radians between two vectors relative to a reference normal.
        /// </summary>
        /// <param name="first">The first vector.</param>
        /// <param name="second">The second vector.</param>
        /// <param name="normal">The normal vector defining the rotation plane.</param>
        /// <returns>The signed angle in radians from vector first to vector second.</returns>
        public static double SignedAngle(Vector3d first, Vector3d second, Vector3d normal)
        {
            // Vector3d is a struct, so unitizing here leaves the caller's vectors unchanged.
            // Zero-length input throws.
            if (!first.Unitize() || !second.Unitize() || !normal.Unitize())
                throw new ArgumentException(StringTable.GetCachedString366());

            double dot = Vector3d.Multiply(first, second);
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            double angle = Math.Acos(dot);

            Vector3d cross = Vector3d.CrossProduct(first, second);
            double sign = Math.Sign(Vector3d.Multiply(cross, normal));

            // Parallel or opposite vectors give a zero cross product and no sign. The same applies
            // when the cross product is perpendicular to the reference normal. The angle is then
            // snapped to 0 or π by the dot product.
            if (cross.IsZero || sign == 0.0)
            {
                double cosine = dot;
                if (cosine < 0.0)
                    return Math.PI;
                return 0.0;
            }

            return sign * angle;
        }
    }
}
