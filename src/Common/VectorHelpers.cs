/*
 * Vector and angle helpers for flattening points around an axis. ComputeAngle gives a point's
 * angle and height about an axis, and UnwrapAngles makes a sequence of such angles continuous.
 * MakePoint then lays an angle and height out flat as arc length and height. UnitizeAndOrient
 * reduces a direction to a unit vector whose sign does not depend on the input's.
 */
namespace Common
{
    internal static class VectorHelpers
    {
        public static Rhino.Geometry.Vector3d UnitizeAndOrient(Rhino.Geometry.Vector3d vector)
        {
            if (!vector.Unitize()) throw new System.ArgumentException(App.Resources.StringTable.ZeroLengthVector(), App.Resources.StringTable.VectorParameterName());
            var absX = System.Math.Abs(vector.X);
            var absY = System.Math.Abs(vector.Y);
            var absZ = System.Math.Abs(vector.Z);
            // The largest-magnitude component decides the sign, with ties going to X and then Y;
            // e.g. (-3,1,0) is flipped toward +X, so v and -v give the same result.
            double dominant = (absX >= absY && absX >= absZ) ? vector.X : (absY >= absZ ? vector.Y : vector.Z);
            return dominant < 0 ? -vector : vector;
        }

        public static void ComputeAngle(Rhino.Geometry.Point3d point, Rhino.Geometry.Point3d origin, Rhino.Geometry.Vector3d axis, Rhino.Geometry.Vector3d reference, out double angle, out double height)
        {
            var offset = point - origin;
            // The height and radial split assume axis is a unit vector. The angle lies in (-π, π]
            // and is measured from reference toward axis × reference.
            height = offset * axis;
            var radial = offset - height * axis;
            var side = Rhino.Geometry.Vector3d.CrossProduct(axis, reference);
            var x = radial * reference;
            var y = radial * side;
            angle = System.Math.Atan2(y, x);
        }

        public static Rhino.Geometry.Point3d MakePoint(double angle, double height, double radius)
        {
            // X is the arc length radius·angle, so the angle must be in radians.
            return new Rhino.Geometry.Point3d(radius * angle, height, 0.0);
        }

        public static void UnwrapAngles(double[] angles)
        {
            if (angles == null || angles.Length < 2) return;
            for (int i = 1; i < angles.Length; i++)
            {
                var delta = angles[i] - angles[i - 1];
                // Each entry is shifted by whole turns until it lies within π of the previous,
                // already unwrapped entry; e.g. [3.0, -3.0] becomes [3.0, about 3.28].
                while (delta > System.Math.PI)
                {
                    angles[i] -= 2 * System.Math.PI;
                    delta = angles[i] - angles[i - 1];
                }
                while (delta < -System.Math.PI)
                {
                    angles[i] += 2 * System.Math.PI;
                    delta = angles[i] - angles[i - 1];
                }
            }
        }
    }
}
