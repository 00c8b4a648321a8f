// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// A surface P(u, v). The kinds: PlaneSurface, CylinderSurface (internal), NurbsSurface (a ruled surface
    /// between two curves), Extrusion (a curve swept along a vector); BrepFace overrides the members to answer
    /// from its underlying surface. Normals are dP/du x dP/dv.
    /// </summary>
    public abstract partial class Surface : GeometryBase
    {
        public virtual Interval Domain(int direction) => throw new NotSupportedException("Surface.Domain of " + GetType().Name);
        public virtual Point3d PointAt(double u, double v) => throw new NotSupportedException("Surface.PointAt of " + GetType().Name);
        internal virtual void Derivatives(double u, double v, out Vector3d du, out Vector3d dv) => throw new NotSupportedException("Surface derivatives of " + GetType().Name);

        public virtual Vector3d NormalAt(double u, double v)
        {
            Derivatives(u, v, out Vector3d du, out Vector3d dv);
            Vector3d n = Vector3d.CrossProduct(du, dv);
            n.Unitize();
            return n;
        }

        public virtual Brep ToBrep() => Brep.CreateFromSurface(this);
        public virtual bool IsClosed(int direction) => false;

        /// <summary>Parameters of the closest point inside the domain: sampled, then Newton steps (exact kinds override it).</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            u = du.Min; v = dv.Min;
            double best = double.MaxValue;
            const int n = 16;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double a = du.ParameterAt((double)i / n), b = dv.ParameterAt((double)j / n);
                    double d = PointAt(a, b).DistanceToSquared(testPoint);
                    if (d < best) { best = d; u = a; v = b; }
                }
            Newton(testPoint, ref u, ref v);
            return true;
        }

        /// <summary>Newton steps towards the closest point from (u, v), kept inside the domain.</summary>
        internal void Newton(Point3d testPoint, ref double u, ref double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            for (int k = 0; k < 50; k++)
            {
                Derivatives(u, v, out Vector3d su, out Vector3d sv);
                Vector3d w = testPoint - PointAt(u, v);
                double a11 = su * su, a12 = su * sv, a22 = sv * sv, det = a11 * a22 - a12 * a12;
                if (!(det > 0)) break;
                double b1 = su * w, b2 = sv * w;
                double nu = Math.Max(du.Min, Math.Min(du.Max, u + (a22 * b1 - a12 * b2) / det));
                double nv = Math.Max(dv.Min, Math.Min(dv.Max, v + (a11 * b2 - a12 * b1) / det));
                bool done = Math.Abs(nu - u) <= 1e-15 * (1 + Math.Abs(u)) && Math.Abs(nv - v) <= 1e-15 * (1 + Math.Abs(v));
                u = nu; v = nv;
                if (done) break;
            }
        }

        public virtual bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

        /// <summary>The plane through the surface within tolerance, its normal along the surface normal at the middle.</summary>
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = DefiningPoints();
            if (pts == null || !Curve.PlaneThrough(pts, tolerance, out Vector3d n)) return false;
            double u = Domain(0).Mid, v = Domain(1).Mid;
            Vector3d sn = NormalAt(u, v);
            if (Math.Abs(sn * n) < 1 - 1e-6) return false;
            plane = new Plane(PointAt(u, v), sn * n < 0 ? -n : n);
            return true;
        }

        /// <summary>Points whose plane holds the whole surface (null when the kind has none).</summary>
        internal virtual List<Point3d> DefiningPoints() => null;

        public virtual bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance)
        {
            cylinder = new Cylinder();
            return false;
        }

        public virtual Curve IsoCurve(int direction, double constantParameter) => throw new NotSupportedException("Surface.IsoCurve of " + GetType().Name);

        /// <summary>
        /// The profile swept along the direction: a PlaneSurface for a line, a cylinder for a circular arc about the
        /// direction, else an uncapped Extrusion. u follows the profile, v runs 0..|direction|.
        /// </summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.P.Length == 0 || direction.IsZero) return null;
            double h = direction.Length;
            Vector3d z = direction / h;
            if (profile.P.Length == 1)
            {
                Seg g = profile.P[0].G;
                if (g is LineSeg l)
                {
                    Vector3d x = l.B - l.A;
                    double len = x.Length;
                    if (len > 0 && Vector3d.CrossProduct(x, z).Length > 1e-12 * len)
                        return new PlaneSurface(l.A, x / len, z, new Interval(0, len), new Interval(0, h));
                }
                if (g is ArcSeg a && a.IsCircle && Vector3d.CrossProduct(a.Axis, z).Length <= 1e-9)
                    return a.Sweep > 0
                        ? new CylinderSurface(a.C, a.X, a.Y, z, new Interval(a.A0, a.A1), new Interval(0, h))
                        : new CylinderSurface(a.C, a.X, -a.Y, z, new Interval(-a.A0, -a.A1), new Interval(0, h));
            }
            return new Extrusion(profile.DuplicateCurve(), z, h, false);
        }
    }
}
