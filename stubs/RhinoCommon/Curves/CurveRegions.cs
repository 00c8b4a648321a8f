// Stand-in for RhinoCommon (Rhino 3D SDK): planes, polylines, containment and region booleans of curves. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        public bool IsPlanar() => TryGetPlane(out _, RhinoMath.ZeroTolerance);

        /// <summary>
        /// The plane holding the curve within tolerance (any plane through a line). Its origin is the start point;
        /// its normal is the one about which the curve (closed by its chord if open) turns counter-clockwise.
        /// </summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = P.SelectMany(x => x.G.Defining()).ToList();
            if (pts.Count == 0) return false;
            Point3d o = PointAtStart;
            if (!PlaneThrough(pts, tolerance, out Vector3d n)) return false;
            if (AreaVector() * n < -1e-12 * Math.Pow(1 + GetLength(), 2)) n = -n;
            plane = new Plane(o, n);
            return true;
        }

        /// <summary>
        /// A normal of the plane through the points, false when they are not within tolerance of one plane or all
        /// coincide; for collinear points a normal perpendicular to their line.
        /// </summary>
        internal static bool PlaneThrough(IList<Point3d> pts, double tolerance, out Vector3d n)
        {
            n = Vector3d.Zero;
            Point3d o = pts[0];
            Point3d far = pts.OrderByDescending(q => q.DistanceTo(o)).First();
            Vector3d dir = far - o;
            if (!dir.Unitize()) return false;
            var axis = new Line(o, far);
            Point3d third = pts.OrderByDescending(q => axis.DistanceTo(q, false)).First();
            if (axis.DistanceTo(third, false) <= tolerance)
            {
                n = Vector3d.CrossProduct(Vector3d.CrossProduct(dir, Math.Abs(dir.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis), dir);
                return n.Unitize();
            }
            n = Vector3d.CrossProduct(dir, third - o);
            n.Unitize();
            Vector3d nn = n;
            return pts.All(q => Math.Abs((q - o) * nn) <= tolerance);
        }

        /// <summary>Newell's vector of the curve sampled in order and closed by its chord: twice the enclosed area along the normal.</summary>
        internal Vector3d AreaVector()
        {
            var pts = Samples(16);
            var sum = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
                sum += Vector3d.CrossProduct((Vector3d)pts[i], (Vector3d)pts[(i + 1) % pts.Count]);
            return sum;
        }

        List<Point3d> Samples(int perArc)
        {
            var pts = new List<Point3d>();
            foreach (var x in P)
            {
                int k = x.G is LineSeg ? 1 : perArc;
                for (int i = 0; i < k; i++) pts.Add(x.G.At((double)i / k));
            }
            if (P.Length > 0 && !IsClosed) pts.Add(PointAtEnd);
            return pts;
        }

        /// <summary>
        /// A polyline within tolerance of the curve: lines keep their ends, arcs and cubic spans are divided so that
        /// the chord error stays below tolerance and each step turns by at most angleTolerance; segments longer than
        /// maximumLength (if positive) are divided.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var pts = new List<Point3d>();
            foreach (var x in P)
            {
                int n = Divisions(x.G, tolerance, angleTolerance);
                for (int i = pts.Count == 0 ? 0 : 1; i <= n; i++) pts.Add(x.G.At((double)i / n));
            }
            if (maximumLength > 0)
            {
                var split = new List<Point3d> { pts[0] };
                for (int i = 1; i < pts.Count; i++)
                {
                    int k = (int)Math.Ceiling(pts[i - 1].DistanceTo(pts[i]) / maximumLength);
                    for (int j = 1; j <= k; j++) split.Add(pts[i - 1] + (pts[i] - pts[i - 1]) * ((double)j / k));
                }
                pts = split;
            }
            return pts.Count < 2 ? null : new PolylineCurve(pts);
        }

        static int Divisions(Seg g, double tolerance, double angleTolerance)
        {
            if (g is LineSeg) return 1;
            tolerance = tolerance > 0 ? tolerance : 1e-3 * g.Length;
            if (g is ArcSeg a && a.IsCircle)
            {
                double r = a.Radius, step = tolerance >= r ? Math.PI / 2 : 2 * Math.Acos(1 - tolerance / r);
                if (angleTolerance > 0) step = Math.Min(step, angleTolerance);
                return Math.Max(1, (int)Math.Ceiling(Math.Abs(a.Sweep) / step - 1e-9));
            }
            for (int n = 4; ; n *= 2)
            {
                bool ok = n >= 4096;
                if (!ok)
                {
                    ok = true;
                    for (int i = 0; i < n && ok; i++)
                    {
                        Point3d p0 = g.At((double)i / n), p1 = g.At((i + 1.0) / n);
                        ok = new Line(p0, p1).DistanceTo(g.At((i + 0.5) / n), true) <= tolerance;
                        if (ok && angleTolerance > 0) ok = Vector3d.VectorAngle(g.D1((double)i / n), g.D1((i + 1.0) / n)) <= angleTolerance;
                    }
                }
                if (ok) return n;
            }
        }

        /// <summary>Where the point lies in the plane with respect to this closed curve (projected onto the plane).</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var poly = Flat(this, plane, Math.Max(tolerance, 1e-9) * 0.1);
            plane.ClosestParameter(testPoint, out double x, out double y);
            var q = new PointD(x, y);
            for (int i = 0; i < poly.Count; i++)
            {
                PointD a = poly[i], b = poly[(i + 1) % poly.Count];
                double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
                double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((q.x - a.x) * dx + (q.y - a.y) * dy) / l2)) : 0;
                double ex = a.x + t * dx - q.x, ey = a.y + t * dy - q.y;
                if (Math.Sqrt(ex * ex + ey * ey) <= tolerance) return PointContainment.Coincident;
            }
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].y > q.y) != (poly[j].y > q.y) && q.x < poly[j].x + (q.y - poly[j].y) * (poly[i].x - poly[j].x) / (poly[i].y - poly[j].y))
                    inside = !inside;
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>The closed curve as a polygon in the plane's coordinates (arcs divided within tolerance).</summary>
        static PathD Flat(Curve c, Plane plane, double tolerance)
        {
            var path = new PathD();
            foreach (Point3d p in c.ToPolyline(tolerance, 0, 0, 0).P.Select(x => x.G.Start))
            {
                plane.ClosestParameter(p, out double x, out double y);
                path.Add(new PointD(x, y));
            }
            return path;
        }

        /// <summary>Union of closed planar curves (Clipper2); the results are closed PolylineCurves in the first curve's plane.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves.Where(c => c != null).ToList();
            if (!Regions(list, tolerance, out Plane plane, out PathsD paths)) return new Curve[0];
            return Back(Clipper.Union(paths, new PathsD(), FillRule.NonZero, Digits(tolerance)), plane);
        }

        /// <summary>curveA less the subtractors (closed planar curves, Clipper2): outer boundaries and holes as closed PolylineCurves.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            var list = new List<Curve> { curveA };
            list.AddRange(subtractors.Where(c => c != null));
            if (curveA == null || !Regions(list, tolerance, out Plane plane, out PathsD paths)) return new Curve[0];
            var clip = new PathsD(paths.Skip(1));
            return Back(Clipper.Difference(new PathsD { paths[0] }, clip, FillRule.NonZero, Digits(tolerance)), plane);
        }

        // Each curve as a counter-clockwise polygon in one plane; false unless all are closed and in that plane.
        static bool Regions(List<Curve> curves, double tolerance, out Plane plane, out PathsD paths)
        {
            paths = new PathsD();
            plane = Plane.Unset;
            if (curves.Count == 0 || !curves[0].TryGetPlane(out plane, tolerance)) return false;
            foreach (var c in curves)
            {
                Plane pl = plane;
                if (!c.IsClosed || c.P.SelectMany(x => x.G.Defining()).Any(q => Math.Abs(pl.DistanceTo(q)) > tolerance)) return false;
                PathD path = Flat(c, plane, tolerance * 0.5);
                if (Clipper.Area(path) < 0) path.Reverse();
                paths.Add(path);
            }
            return true;
        }

        static int Digits(double tolerance) => Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(tolerance > 0 ? tolerance : 1e-6)) + 2));

        static Curve[] Back(PathsD paths, Plane plane) =>
            paths.Where(p => p.Count >= 3).Select(p =>
            {
                var pts = p.Select(q => plane.Origin + q.x * plane.XAxis + q.y * plane.YAxis).ToList();
                pts.Add(pts[0]);
                return (Curve)new PolylineCurve(pts);
            }).ToArray();
    }
}
