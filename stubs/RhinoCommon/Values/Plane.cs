// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct Plane : IEquatable<Plane>
    {
        /// <summary>X = xDirection unitized; Y = the part of yDirection perpendicular to X, unitized; Z = X x Y.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            Vector3d x = xDirection;
            Vector3d y = default;
            if (x.Unitize())
            {
                y = yDirection - (yDirection * x) * x;
                if (y.Unitize()) y = y - (y * x) * x; // second pass against rounding
                if (!y.Unitize()) x = Vector3d.Zero;
            }
            XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
        }

        /// <summary>Z = normal unitized; X is a perpendicular picked from the normal (world X for a world Z normal); Y = Z x X.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            Vector3d z = normal;
            if (!z.Unitize()) { XAxis = YAxis = ZAxis = Vector3d.Zero; return; }
            Vector3d x = z.PerpendicularUnit();
            ZAxis = z; XAxis = x; YAxis = Vector3d.CrossProduct(z, x);
        }

        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane WorldYZ => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        /// <summary>Valid: a valid origin and a right-handed orthonormal frame.</summary>
        public bool IsValid
        {
            get
            {
                const double tol = 1e-8;
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                if (Math.Abs(XAxis.Length - 1) > tol || Math.Abs(YAxis.Length - 1) > tol || Math.Abs(ZAxis.Length - 1) > tol) return false;
                if (Math.Abs(XAxis * YAxis) > tol || Math.Abs(YAxis * ZAxis) > tol || Math.Abs(ZAxis * XAxis) > tol) return false;
                return Vector3d.CrossProduct(XAxis, YAxis) * ZAxis > 0;
            }
        }

        public Plane Clone() => this;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            Vector3d v = testPoint - Origin;
            s = v * XAxis;
            t = v * YAxis;
            return true;
        }

        public Point3d ClosestPoint(Point3d testPoint) => testPoint - ((testPoint - Origin) * ZAxis) * ZAxis;

        /// <summary>Signed: negative below the plane.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        /// <summary>Moves origin and axes, then rebuilds an orthonormal right-handed frame from the moved X and Y.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            Point3d o = xform * Origin;
            bool affine = xform.m30 == 0 && xform.m31 == 0 && xform.m32 == 0 && xform.m33 == 1;
            Vector3d x = affine ? xform * XAxis : (xform * (Origin + XAxis)) - o;
            Vector3d y = affine ? xform * YAxis : (xform * (Origin + YAxis)) - o;
            Plane p = new Plane(o, x, y);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }

        /// <summary>Rotates the frame about the axis through its origin.</summary>
        public bool Rotate(double angle, Vector3d axis)
        {
            if (!axis.IsValid || axis.IsZero) return false;
            Transform r = Geometry.Transform.Rotation(angle, axis, Origin);
            Vector3d x = r * XAxis, y = r * YAxis, z = r * ZAxis;
            XAxis = x; YAxis = y; ZAxis = z;
            return true;
        }

        /// <summary>
        /// Least-squares plane: origin at the centroid, Z along the direction of least spread.
        /// Failure for fewer than 3 points or all points coincident; Inconclusive when they are collinear.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            plane = Unset;
            maximumDeviation = 0.0;
            var pts = new List<Point3d>(points ?? new Point3d[0]);
            if (pts.Count < 3) return PlaneFitResult.Failure;
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts) { cx += p.X; cy += p.Y; cz += p.Z; }
            var c = new Point3d(cx / pts.Count, cy / pts.Count, cz / pts.Count);
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            SymmetricEigen(m, out double[] values, out Vector3d[] vectors); // descending values
            if (!(values[0] > 0)) return PlaneFitResult.Failure;
            plane = new Plane(c, vectors[0], vectors[1]);
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
            return values[1] <= 1e-20 * values[0] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }

        // Jacobi rotations on a symmetric 3x3 matrix; eigenvalues in descending order with their unit eigenvectors.
        static void SymmetricEigen(double[,] a, out double[] values, out Vector3d[] vectors)
        {
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 60; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off == 0) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            var order = new[] { 0, 1, 2 };
            Array.Sort(order, (i, j) => a[j, j].CompareTo(a[i, i]));
            values = new double[3];
            vectors = new Vector3d[3];
            for (int n = 0; n < 3; n++)
            {
                int i = order[n];
                values[n] = a[i, i];
                vectors[n] = new Vector3d(v[0, i], v[1, i], v[2, i]);
            }
        }

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (XAxis.GetHashCode() * 31) ^ (YAxis.GetHashCode() * 17);

        // Used inside the stand-in: the point at plane coordinates (s, t).
        internal Point3d PointAt(double s, double t) => Origin + s * XAxis + t * YAxis;
    }
}
