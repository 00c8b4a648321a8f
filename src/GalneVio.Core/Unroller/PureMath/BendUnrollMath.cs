using System;
using Rhino.Geometry;

namespace GalneVio.Core.Unroller.PureMath
{
    /// <summary>
    /// Pure mathematical computations for bend face unrolling.
    /// No Grasshopper or state dependencies — only RhinoCommon types.
    /// </summary>
    public static class BendUnrollMath
    {
        /// <summary>
        /// Canonicalise an axis vector ONCE before any per-point decomposition,
        /// so every point on the cylinder uses the same axis vector.
        ///
        /// Rule: if the dominant-component sign of the input axis is negative,
        /// flip the result. This gives a deterministic axis that's geometrically
        /// identical to the input (cylinders don't have a preferred axis direction).
        ///
        /// Throws ArgumentException on zero-length input.
        /// </summary>
        public static Vector3d CanonicaliseAxis(Vector3d axis)
        {
            // Vector3d is a struct, so Unitize normalises this local copy only and the caller's
            // vector is unchanged. It returns false for zero length.
            if (!axis.Unitize()) throw new ArgumentException("Cylinder axis is zero-length", nameof(axis));

            double absX = Math.Abs(axis.X);
            double absY = Math.Abs(axis.Y);
            double absZ = Math.Abs(axis.Z);

            double dominant;
            // Ties go to X, then Y, then Z because of >=. For example (0.707, −0.707, 0) picks X,
            // which is positive, so it is not flipped.
            if (absX >= absY && absX >= absZ) dominant = axis.X;
            else if (absY >= absZ)             dominant = axis.Y;
            else                               dominant = axis.Z;

            // Strictly-negative dominant component → flip.
            return dominant < 0 ? -axis : axis;
        }

        /// <summary>
        /// Decomposes a point's relationship to a cylinder axis into
        /// angular (θ) and axial (v) coordinates.
        ///
        /// The axis should be canonicalised via <see cref="CanonicaliseAxis"/>
        /// before the first call so the same axis vector is used for every
        /// point on the cylinder.
        /// </summary>
        public static void DecomposePoint(Point3d point, Point3d axisOrigin, Vector3d axis, Vector3d angleZeroDir,
            out double angle, out double axial)
        {
            var relative = point - axisOrigin;
            // Signed distance from axisOrigin along the axis. It is a true length only when the
            // axis is unit.
            axial = relative * axis;

            // Project onto plane perpendicular to axis
            var perpComponent = relative - axial * axis;

            // Angle is positive when measured in the direction of cross(axis, angleZeroDir).
            var angleCross = Vector3d.CrossProduct(axis, angleZeroDir);
            // The length of perpComponent cancels in atan2. The two basis vectors must have equal
            // length, which holds when angleZeroDir is unit and perpendicular to the axis.
            var cosAngle = perpComponent * angleZeroDir;
            var sinAngle = perpComponent * angleCross;

            // Use atan2 for a stable signed angle in (-π, π].
            angle = Math.Atan2(sinAngle, cosAngle);
        }

        /// <summary>
        /// Converts angular+axial coordinates to unrolled-local 2D position.
        /// Unrolled local frame: X = R·θ (arc length), Y = v (axial), Z = 0.
        /// </summary>
        public static Point3d ToUnrolledLocal(double angle, double axial, double neutralRadius)
        {
            // Angle is in radians. For example R = 10 and θ = π/2 give X ≈ 15.708.
            return new Point3d(neutralRadius * angle, axial, 0.0);
        }

        /// <summary>
        /// Make consecutive angles in the array continuous so the unrolled
        /// arc-length sequence R·θ does not jump when the angles cross the
        /// atan2 ±π branch cut.
        ///
        /// Unwrap operates in-place. Caller is responsible for preserving
        /// indexing into the source point cloud.
        /// </summary>
        public static void UnwrapAnglesInPlace(double[] angles)
        {
            // Null, empty or single-element arrays have no consecutive pair to unwrap.
            if (angles == null || angles.Length < 2) return;
            const double twoPi = 2.0 * Math.PI;
            for (int i = 1; i < angles.Length; i++)
            {
                double delta = angles[i] - angles[i - 1];
                // Each element is corrected against its already-unwrapped predecessor, so turns
                // accumulate. For example [3.0, −3.0] becomes [3.0, ≈3.283]. The while loops also
                // absorb jumps of several full turns.
                while (delta > Math.PI) { angles[i] -= twoPi; delta = angles[i] - angles[i - 1]; }
                while (delta < -Math.PI) { angles[i] += twoPi; delta = angles[i] - angles[i - 1]; }
            }
        }
    }
}
