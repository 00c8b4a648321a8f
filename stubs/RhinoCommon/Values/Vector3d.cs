// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d point) { X = point.X; Y = point.Y; Z = point.Z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);

        /// <summary>Scales to length 1; false (and the vector set to zero) when it has no direction.</summary>
        public bool Unitize()
        {
            double d = IsValid ? Length : 0.0;
            if (!(d > 0.0) || double.IsInfinity(d)) { this = Zero; return false; }
            X /= d; Y /= d; Z /= d;
            return true;
        }

        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }

        public static double Multiply(Vector3d vector1, Vector3d vector2) => vector1 * vector2;
        public static Vector3d Multiply(Vector3d vector, double t) => vector * t;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle in radians in [0, pi]; RhinoMath.UnsetValue when a vector has no direction.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Atan2(CrossProduct(a, b).Length, a * b);
        }

        /// <summary>Counter-clockwise angle from a to b, both projected onto the plane (seen from its normal), in [0, 2pi).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            if ((ax == 0 && ay == 0) || (bx == 0 && by == 0)) return RhinoMath.UnsetValue;
            double angle = Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
            if (angle < 0) angle += 2.0 * Math.PI;
            return angle;
        }

        /// <summary>1 when parallel, -1 when anti-parallel, 0 otherwise (or for a zero vector).</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0.0)) return 0;
            double cos = (this * other) / ll, cosTol = Math.Cos(angleTolerance);
            if (cos >= cosTol) return 1;
            if (cos <= -cosTol) return -1;
            return 0;
        }

        /// <summary>Applies the 3x3 part of the matrix (translation does not move a vector).</summary>
        public void Transform(Transform transformation) => this = transformation * this;

        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!rotationAxis.IsValid || rotationAxis.IsZero) return false;
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin));
            return true;
        }

        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);

        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

        // Used inside the stand-in: a unit vector perpendicular to this one (X axis of a plane with this normal).
        internal Vector3d PerpendicularUnit()
        {
            double ax = Math.Abs(X), ay = Math.Abs(Y), az = Math.Abs(Z);
            Vector3d p;
            if (az >= ax && az >= ay) p = new Vector3d(Z, 0, -X);        // mostly Z: (0,0,1) -> (1,0,0)
            else if (ay >= ax) p = new Vector3d(Y, -X, 0);               // mostly Y: (0,1,0) -> (1,0,0)
            else p = new Vector3d(-Y, X, 0);                             // mostly X: (1,0,0) -> (0,1,0)
            p.Unitize();
            return p;
        }
    }
}
