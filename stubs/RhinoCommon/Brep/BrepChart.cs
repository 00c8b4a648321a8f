// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. A face's chart: an isometric 2D map of its surface
// (plane coordinates; or arc length around the axis and height along it for a cylinder; else the surface's own
// parameters) holding the face's loops as exact line and arc pieces. Containment, area, centroid and the volume
// contribution of the face are computed there.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal sealed class Chart
    {
        internal readonly BrepFace Face;
        internal readonly int Kind;     // 0 plane, 1 cylinder, 2 surface parameters
        internal readonly Plane Fr;     // plane: the chart's frame; cylinder: origin on the axis, Z along it
        internal readonly double R;     // cylinder radius
        internal double Th0 = -Math.PI; // cylinder: the angle window [Th0, Th0 + 2 pi) holding the face
        internal readonly double Sense; // +1 when the chart turns like the surface parameters (same normal)
        internal readonly Region2 Reg = new Region2();

        internal Chart(BrepFace f)
        {
            Face = f;
            Surface s = f.S;
            if (s.TryGetPlane(out Plane pl, Brep.Tol)) { Kind = 0; Fr = pl; }
            else if (s.TryGetFiniteCylinder(out Cylinder cy, Brep.Tol)) { Kind = 1; Fr = cy.BasePlane; R = cy.Radius; }
            else Kind = 2;
            var b = f.B;
            foreach (int li in f.Li)
            {
                var segs = new List<Seg2>();
                double last = double.NaN;
                foreach (int ti in b.L[li].Ti)
                {
                    if (Kind == 2)
                        foreach (var x in b.T[ti].C2.P) segs.Add(Seg2.Line(x.G.Start.X, x.G.Start.Y, x.G.End.X, x.G.End.Y));
                    else
                        foreach (var x in b.T[ti].Curve3d().P) Add(segs, x.G, ref last);
                }
                Reg.Loops.Add(segs);
            }
            if (Kind == 1 && Reg.Loops.Count > 0) Window();
            Sense = 1;
            if (Kind != 2 && f.Li.Count > 0)
            {
                Curve c = b.T[b.L[f.Li[0]].Ti[0]].Curve3d();
                Point3d p = c.PointAt(c.Domain.Mid);
                s.ClosestPoint(p, out double u, out double v);
                Vector3d n = s.NormalAt(u, v), cn = Fr.ZAxis;
                if (Kind == 1) { cn = p - Fr.Origin; cn -= (cn * Fr.ZAxis) * Fr.ZAxis; }
                Sense = n * cn < 0 ? -1 : 1;
            }
        }

        /// <summary>Maps one piece of an edge (in loop direction) into the chart.</summary>
        void Add(List<Seg2> segs, Seg g, ref double last)
        {
            if (g is LineSeg l)
            {
                ToChart(l.A, ref last, out double x0, out double y0);
                ToChart(l.B, ref last, out double x1, out double y1);
                segs.Add(Seg2.Line(x0, y0, x1, y1));
                return;
            }
            if (g is ArcSeg a && a.IsCircle && Math.Abs(a.Axis * Fr.ZAxis) > 1 - 1e-9)
            {
                if (Kind == 0)
                {
                    Vector3d c = a.C - Fr.Origin;
                    double xx = a.X * Fr.XAxis, xy = a.X * Fr.YAxis, yx = a.Y * Fr.XAxis, yy = a.Y * Fr.YAxis;
                    double alpha = Math.Atan2(xy, xx), k = xx * yy - xy * yx > 0 ? 1 : -1;
                    segs.Add(Seg2.Arc(c * Fr.XAxis, c * Fr.YAxis, a.Radius, alpha + k * a.A0, alpha + k * a.A1));
                    return;
                }
                Vector3d w = a.C - Fr.Origin;
                if ((w - (w * Fr.ZAxis) * Fr.ZAxis).Length <= Brep.Tol && Math.Abs(a.Radius - R) <= Brep.Tol)
                {
                    ToChart(a.Start, ref last, out double x0, out double y0);
                    last += Math.Abs(a.Sweep) * Math.Sign(a.Axis * Fr.ZAxis);
                    segs.Add(Seg2.Line(x0, y0, last * R, y0));
                    return;
                }
            }
            const int n = 24;
            ToChart(g.At(0), ref last, out double px, out double py);
            for (int k = 1; k <= n; k++)
            {
                ToChart(g.At((double)k / n), ref last, out double qx, out double qy);
                segs.Add(Seg2.Line(px, py, qx, qy));
                px = qx; py = qy;
            }
        }

        /// <summary>Chart coordinates of a point on the surface; on a cylinder the angle follows on from last (when set).</summary>
        void ToChart(Point3d p, ref double last, out double x, out double y)
        {
            Vector3d w = p - Fr.Origin;
            x = w * Fr.XAxis; y = w * Fr.YAxis;
            if (Kind != 1) return;
            double th = Math.Atan2(y, x);
            if (!double.IsNaN(last)) th += Math.Round((last - th) / (2 * Math.PI)) * 2 * Math.PI;
            last = th;
            x = R * th; y = w * Fr.ZAxis;
        }

        /// <summary>Cylinder: the angle window centred on the outer loop; holes moved into it.</summary>
        void Window()
        {
            var outer = Reg.Loops[0];
            double lo = outer.Min(s => Math.Min(s.X0, s.X1)) / R, hi = outer.Max(s => Math.Max(s.X0, s.X1)) / R;
            Th0 = lo - Math.Max(0, 2 * Math.PI - (hi - lo)) / 2;
            for (int i = 1; i < Reg.Loops.Count; i++)
            {
                var loop = Reg.Loops[i];
                double th = loop[0].X0 / R, d = Math.Floor((th - Th0) / (2 * Math.PI)) * 2 * Math.PI * R;
                for (int k = 0; k < loop.Count; k++) { var s = loop[k]; s.X0 -= d; s.X1 -= d; loop[k] = s; }
            }
        }

        internal void ToChart(Point3d p, out double x, out double y)
        {
            if (Kind == 2) { Face.S.ClosestPoint(p, out x, out y); return; }
            double last = double.NaN;
            ToChart(p, ref last, out x, out y);
            if (Kind == 1)
            {
                double th = x / R;
                th -= Math.Floor((th - Th0) / (2 * Math.PI)) * 2 * Math.PI;
                x = th * R;
            }
        }

        internal Point3d At(double x, double y)
        {
            if (Kind == 0) return Fr.PointAt(x, y);
            if (Kind == 2) return Face.S.PointAt(x, y);
            return Fr.Origin + (R * Math.Cos(x / R)) * Fr.XAxis + (R * Math.Sin(x / R)) * Fr.YAxis + y * Fr.ZAxis;
        }

        /// <summary>The closest point on the untrimmed plane or cylinder.</summary>
        internal Point3d OnSurface(Point3d p)
        {
            if (Kind == 0) return Fr.ClosestPoint(p);
            if (Kind == 2) { Face.S.ClosestPoint(p, out double u, out double v); return Face.S.PointAt(u, v); }
            ToChart(p, out double x, out double y);
            return At(x, y);
        }

        internal PointFaceRelation Classify(double u, double v, double tolerance)
        {
            if (Kind == 2) return Reg.Classify(u, v, tolerance);
            ToChart(Face.S.PointAt(u, v), out double x, out double y);
            return Reg.Classify(x, y, tolerance);
        }

        void Exact()
        {
            if (Kind == 2) throw new NotSupportedException("Area and volume of a Brep face that is neither planar nor cylindrical (" + Face.S.GetType().Name + ")");
        }

        internal double Area() { Exact(); return Reg.Area; }

        /// <summary>The integral of the position over the face (area times centroid).</summary>
        internal Vector3d Moment()
        {
            Exact();
            double a = Reg.Area, iy = Reg.Integral((x, y) => x * y);
            Vector3d o = (Vector3d)Fr.Origin;
            if (Kind == 0) return a * o + Reg.Integral((x, y) => x * x / 2) * Fr.XAxis + iy * Fr.YAxis;
            double r = R;
            return a * o + r * Cos(r) * Fr.XAxis + r * Sin(r) * Fr.YAxis + iy * Fr.ZAxis;
        }

        double Cos(double r) => Reg.Integral((x, y) => r * Math.Sin(x / r));
        double Sin(double r) => Reg.Integral((x, y) => -r * Math.Cos(x / r));

        /// <summary>The integral of position . outward normal over the face (a third of it is the face's share of the volume).</summary>
        internal double VolumeTerm()
        {
            Exact();
            double sigma = Sense * (Face.Rev ? -1 : 1);
            Vector3d o = (Vector3d)Fr.Origin;
            if (Kind == 0) return sigma * (o * Fr.ZAxis) * Reg.Area;
            return sigma * ((o * Fr.XAxis) * Cos(R) + (o * Fr.YAxis) * Sin(R) + R * Reg.Area);
        }
    }
}
