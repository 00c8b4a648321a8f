// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>4x4 matrix acting on column vectors: p' = M * (x, y, z, 1).</summary>
    public partial struct Transform : IEquatable<Transform>
    {
        // Row-major elements, reachable by the rest of the stand-in.
        internal double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        /// <summary>
        /// RhinoCommon makes this indexer public and exposes the elements as public M00 to M33
        /// properties; in this stub both the indexer and the elements are internal.
        /// </summary>
        internal double this[int row, int column]
        {
            get
            {
                // RhinoCommon checks row and column each against 0 to 3 and throws
                // IndexOutOfRangeException; this stub checks only row * 4 + column, so (0, 5)
                // reads m11 instead of throwing.
                switch (row * 4 + column)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; case 15: return m33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                // The setter uses the same flat index as the getter: (1, -1) writes m03 here,
                // where RhinoCommon throws.
                switch (row * 4 + column)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Transform Identity => new Transform { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public bool IsIdentity => this == Identity;

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz)
        {
            Transform t = Identity;
            t.m03 = dx; t.m13 = dy; t.m23 = dz;
            return t;
        }

        /// <summary>Rotation about the world Z axis through the center.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Right-handed rotation about the axis through the center (identity for a zero axis).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            double s = Math.Sin(angleRadians), c = Math.Cos(angleRadians);
            // quarter and half turns come out exact
            if (Math.Abs(s) < 1e-15) { s = 0; c = c < 0 ? -1 : 1; }
            else if (Math.Abs(c) < 1e-15) { c = 0; s = s < 0 ? -1 : 1; }
            return Rotation(s, c, rotationAxis, rotationCenter);
        }

        /// <summary>The rotation about startDirection x endDirection that takes startDirection to endDirection.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            Vector3d a = startDirection, b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            Vector3d axis = Vector3d.CrossProduct(a, b);
            double s = axis.Length, c = a * b;
            if (s < 1e-15)
            {
                if (c > 0) return Identity;
                return Rotation(0.0, -1.0, a.PerpendicularUnit(), rotationCenter); // half turn about any perpendicular
            }
            return Rotation(s, c, axis, rotationCenter);
        }

        static Transform Rotation(double s, double c, Vector3d axis, Point3d center)
        {
            if (!axis.Unitize()) return Identity;
            double x = axis.X, y = axis.Y, z = axis.Z, k = 1 - c;
            Transform r = Identity;
            r.m00 = c + k * x * x; r.m01 = k * x * y - s * z; r.m02 = k * x * z + s * y;
            r.m10 = k * y * x + s * z; r.m11 = c + k * y * y; r.m12 = k * y * z - s * x;
            r.m20 = k * z * x - s * y; r.m21 = k * z * y + s * x; r.m22 = c + k * z * z;
            r.FixPoint(center);
            return r;
        }

        /// <summary>Maps plane0's frame onto plane1's: a point at (s,t,u) in plane0 goes to (s,t,u) in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Transform t = Identity;
            Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = Comp(b[0], i) * Comp(a[0], j) + Comp(b[1], i) * Comp(a[1], j) + Comp(b[2], i) * Comp(a[2], j);
            Point3d o = t * plane0.Origin;
            t.m03 = plane1.Origin.X - o.X; t.m13 = plane1.Origin.Y - o.Y; t.m23 = plane1.Origin.Z - o.Z;
            return t;
        }

        /// <summary>Reflection through the plane.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            Vector3d n = mirrorPlane.ZAxis;
            if (!n.Unitize()) return Identity;
            Transform t = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = (i == j ? 1 : 0) - 2 * Comp(n, i) * Comp(n, j);
            t.FixPoint(mirrorPlane.Origin);
            return t;
        }

        /// <summary>Scales by the factors along the plane's X, Y and Z axes, keeping its origin fixed.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            Vector3d[] a = { plane.XAxis, plane.YAxis, plane.ZAxis };
            double[] f = { xScaleFactor, yScaleFactor, zScaleFactor };
            Transform t = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = f[0] * Comp(a[0], i) * Comp(a[0], j) + f[1] * Comp(a[1], i) * Comp(a[1], j) + f[2] * Comp(a[2], i) * Comp(a[2], j);
            t.FixPoint(plane.Origin);
            return t;
        }

        /// <summary>Perpendicular projection onto the plane.</summary>
        public static Transform PlanarProjection(Plane plane) => Scale(plane, 1, 1, 0);

        /// <summary>Determinant of the 4x4 matrix (Gaussian elimination with partial pivoting).</summary>
        public double Determinant
        {
            get
            {
                double[,] a = ToArray();
                double det = 1;
                for (int col = 0; col < 4; col++)
                {
                    int piv = col;
                    for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                    if (a[piv, col] == 0) return 0.0;
                    if (piv != col) { SwapRows(a, piv, col); det = -det; }
                    det *= a[col, col];
                    for (int r = col + 1; r < 4; r++)
                    {
                        double f = a[r, col] / a[col, col];
                        for (int j = col; j < 4; j++) a[r, j] -= f * a[col, j];
                    }
                }
                return det;
            }
        }

        /// <summary>Gauss-Jordan inverse; false for a singular matrix.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            inverseTransform = Identity;
            double[,] a = ToArray(), inv = Identity.ToArray();
            double scale = 0;
            foreach (double e in a) scale = Math.Max(scale, Math.Abs(e));
            if (!(scale > 0) || double.IsInfinity(scale)) return false;
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                if (Math.Abs(a[piv, col]) <= 1e-15 * scale) return false;
                if (piv != col) { SwapRows(a, piv, col); SwapRows(inv, piv, col); }
                double d = a[col, col];
                for (int j = 0; j < 4; j++) { a[col, j] /= d; inv[col, j] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int j = 0; j < 4; j++) { a[r, j] -= f * a[col, j]; inv[r, j] -= f * inv[col, j]; }
                }
            }
            Transform result = default;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) result[i, j] = inv[i, j];
            inverseTransform = result;
            return true;
        }

        /// <summary>Rigid: no perspective, orthonormal 3x3 part (within tolerance); RigidReversing when it mirrors.</summary>
        public TransformRigidType IsRigid(double tolerance)
        {
            if (Math.Abs(m30) > tolerance || Math.Abs(m31) > tolerance || Math.Abs(m32) > tolerance || Math.Abs(m33 - 1) > tolerance)
                return TransformRigidType.NotRigid;
            var x = new Vector3d(m00, m10, m20); var y = new Vector3d(m01, m11, m21); var z = new Vector3d(m02, m12, m22);
            if (Math.Abs(x.Length - 1) > tolerance || Math.Abs(y.Length - 1) > tolerance || Math.Abs(z.Length - 1) > tolerance) return TransformRigidType.NotRigid;
            if (Math.Abs(x * y) > tolerance || Math.Abs(y * z) > tolerance || Math.Abs(z * x) > tolerance) return TransformRigidType.NotRigid;
            return Vector3d.CrossProduct(x, y) * z > 0 ? TransformRigidType.Rigid : TransformRigidType.RigidReversing;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            Transform r = default;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.m00 * p.X + m.m01 * p.Y + m.m02 * p.Z + m.m03;
            double y = m.m10 * p.X + m.m11 * p.Y + m.m12 * p.Z + m.m13;
            double z = m.m20 * p.X + m.m21 * p.Y + m.m22 * p.Z + m.m23;
            double w = m.m30 * p.X + m.m31 * p.Y + m.m32 * p.Z + m.m33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(
            m.m00 * v.X + m.m01 * v.Y + m.m02 * v.Z,
            m.m10 * v.X + m.m11 * v.Y + m.m12 * v.Z,
            m.m20 * v.X + m.m21 * v.Y + m.m22 * v.Z);

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) h = h * 31 + this[i, j].GetHashCode();
            return h;
        }

        // --- helpers ---
        static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        // Sets the translation so that the 3x3 part acts about center: t = center - A * center.
        void FixPoint(Point3d c)
        {
            m03 = c.X - (m00 * c.X + m01 * c.Y + m02 * c.Z);
            m13 = c.Y - (m10 * c.X + m11 * c.Y + m12 * c.Z);
            m23 = c.Z - (m20 * c.X + m21 * c.Y + m22 * c.Z);
        }

        double[,] ToArray()
        {
            var a = new double[4, 4];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
            return a;
        }

        static void SwapRows(double[,] a, int r0, int r1)
        {
            for (int j = 0; j < 4; j++) { double t = a[r0, j]; a[r0, j] = a[r1, j]; a[r1, j] = t; }
        }
    }
}
