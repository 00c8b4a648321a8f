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
        internal readonly Vector3d Sweep; // surface parameters: the ruled surface A + v Sweep, a straight sweep of its curve A (else zero)
        internal readonly Region2 Reg = new Region2();

        internal Chart(BrepFace f)
        {
            Face = f;
            Surface s = f.S;
            if (s.TryGetPlane(out Plane pl, Brep.Tol)) { Kind = 0; Fr = pl; }
            else if (s.TryGetFiniteCylinder(out Cylinder cy, Brep.Tol)) { Kind = 1; Fr = cy.BasePlane; R = cy.Radius; }
            else { Kind = 2; if (s is NurbsSurface ns && ns.Translation(out Vector3d d)) Sweep = d; }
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
            // on a plane, a piece within Brep.Tol of the circular arc through its ends and middle (e.g. a resampled circle) maps as that arc
            var arc = Kind == 0 && !(g is ArcSeg) ? new Arc(g.At(0), g.At(0.5), g.At(1)) : new Arc();
            if (arc.IsValid && Enumerable.Range(1, 7).All(k => Math.Abs(g.At(k / 8.0).DistanceTo(arc.Center) - arc.Radius) <= Brep.Tol))
            {
                Add(segs, arc.ToNurbsCurve().P[0].G, ref last);
                return;
            }
            // Pieces that are neither lines nor matching arcs become 24 chords, so containment and
            // area on such faces are approximate, unlike Rhino, which works with the exact trim
            // curves.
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

        /// <summary>A curve on the face's surface in the chart (on a cylinder: moved into the face's angle window).</summary>
        internal List<Seg2> MapCurve(Curve c)
        {
            var segs = new List<Seg2>();
            if (Kind == 2)
            {
                // in the surface parameters: pieces along an iso-curve (v constant) or a ruling (u constant), from their ends
                foreach (var x in c.P)
                {
                    ToChart(x.G.At(0), out double x0, out double y0);
                    ToChart(x.G.At(1), out double x1, out double y1);
                    Face.S.Derivatives(x0, y0, out Vector3d du, out Vector3d dv);
                    if (Math.Abs(y1 - y0) * dv.Length <= Brep.Tol) y1 = y0;
                    else if (Math.Abs(x1 - x0) * du.Length <= Brep.Tol) x1 = x0;
                    else throw new NotSupportedException("A curve across the iso-curves of a Brep face that is neither planar nor cylindrical (" + Face.S.GetType().Name + ")");
                    segs.Add(Seg2.Line(x0, y0, x1, y1));
                }
                return segs;
            }
            double last = double.NaN;
            foreach (var x in c.P) Add(segs, x.G, ref last);
            if (Kind == 1 && segs.Count > 0)
            {
                double d = Math.Floor((segs[0].X0 / R - Th0) / (2 * Math.PI)) * 2 * Math.PI * R;
                for (int k = 0; k < segs.Count; k++) { var s = segs[k]; s.X0 -= d; s.X1 -= d; segs[k] = s; }
            }
            return segs;
        }

        /// <summary>A chart piece back in 3D: a line or an arc (on a cylinder: lines along the axis and arcs around it).</summary>
        internal Curve To3d(Seg2 s)
        {
            if (Kind == 0 && s.IsArc)
                return new NurbsCurve(new[] { new Piece(new ArcSeg(At(s.Cx, s.Cy), s.R * Fr.XAxis, s.R * Fr.YAxis, s.A0, s.A1), 0, Math.Abs(s.A1 - s.A0), false) });
            if (Kind == 1 && Math.Abs(s.Y1 - s.Y0) <= 1e-12 * (1 + Math.Abs(s.Y0)) && s.X1 != s.X0)
                return new NurbsCurve(new[] { new Piece(new ArcSeg(Fr.Origin + s.Y0 * Fr.ZAxis, R * Fr.XAxis, R * Fr.YAxis, s.X0 / R, s.X1 / R), 0, Math.Abs(s.X1 - s.X0) / R, false) });
            if (Kind == 1 && Math.Abs(s.X1 - s.X0) > 1e-12 * (1 + Math.Abs(s.X0)))
                throw new NotSupportedException("A helix on a cylindrical Brep face");
            if (Kind == 2 && s.Y1 == s.Y0 && s.X1 != s.X0)
            {
                Curve iso = Face.S.IsoCurve(0, s.Y0).Trim(Math.Min(s.X0, s.X1), Math.Max(s.X0, s.X1));
                if (s.X1 < s.X0) iso.Reverse();
                return iso;
            }
            if (Kind == 2 && s.X1 != s.X0) throw new NotSupportedException("Curves on a Brep face that is neither planar nor cylindrical");
            return new LineCurve(At(s.X0, s.Y0), At(s.X1, s.Y1));
        }

        /// <summary>Where the plane cuts the face, in the chart (nothing for a parallel plane).</summary>
        internal List<Seg2> PlaneCut(Plane plane, double tol)
        {
            var result = new List<Seg2>();
            if (Kind == 2)
            {
                // a straight sweep A + v Sweep cut parallel to A's plane: the iso-curve at the v where A + v Sweep meets the plane
                Curve curve = Sweep.IsZero ? null : ((NurbsSurface)Face.S).A;
                double rise = Sweep * plane.ZAxis;
                // Rhino intersects a plane with any face, but this stub throws for freeform faces
                // unless the face is a straight sweep of a planar curve cut parallel to that
                // curve's plane.
                if (curve == null || !curve.TryGetPlane(out Plane pa, Brep.Tol) || Math.Abs(pa.ZAxis * plane.ZAxis) < 1 - 1e-9 || Math.Abs(rise) <= 1e-12 * Sweep.Length)
                    throw new NotSupportedException("Intersecting a plane with a Brep face that is neither planar nor cylindrical (" + Face.S.GetType().Name + "), unless a straight sweep of a planar curve cut parallel to it");
                Interval u = Face.S.Domain(0);
                double v = -plane.DistanceTo(curve.PointAtStart) / rise;
                return Reg.Clip(Seg2.Line(u.Min, v, u.Max, v), tol);
            }
            var box = Reg.Polygons(Math.PI / 2).SelectMany(p => p).ToList();
            double x0 = box.Min(p => p[0]) - 1, x1 = box.Max(p => p[0]) + 1, y0 = box.Min(p => p[1]) - 1, y1 = box.Max(p => p[1]) + 1;
            double big = 2 * (x1 - x0 + y1 - y0);
            Vector3d n = plane.ZAxis;
            if (Kind == 0)
            {
                Vector3d d = Vector3d.CrossProduct(Fr.ZAxis, n);
                if (d.Length < 1e-9) return result;
                d.Unitize();
                // the point of the line nearest the chart's origin: in the face plane, along the face direction that climbs n
                Vector3d up = Vector3d.CrossProduct(d, Fr.ZAxis);
                double t = plane.DistanceTo(Fr.Origin) / -(up * n);
                ToChart(Fr.Origin + t * up, out double px, out double py);
                double dx = d * Fr.XAxis, dy = d * Fr.YAxis;
                result.AddRange(Reg.Clip(Seg2.Line(px - big * dx, py - big * dy, px + big * dx, py + big * dy), tol));
                return result;
            }
            double along = n * Fr.ZAxis;
            if (Math.Abs(along) > 1 - 1e-9)
            {
                double h = (plane.Origin - Fr.Origin) * Fr.ZAxis;
                result.AddRange(Reg.Clip(Seg2.Line(R * Th0, h, R * (Th0 + 2 * Math.PI), h), tol));
                return result;
            }
            // An oblique plane on a cylinder throws here, though Rhino gives the ellipse; only
            // PlaneSection builds it.
            if (Math.Abs(along) > 1e-9) throw new NotSupportedException("A plane cutting a cylindrical Brep face obliquely (an ellipse) in a face split or a Brep intersection (Intersection.BrepPlane handles it)");
            double dist = plane.DistanceTo(Fr.Origin), a = n * Fr.XAxis, b = n * Fr.YAxis;
            if (Math.Abs(dist) > R + tol) return result;
            double phi = Math.Atan2(b, a), w = Math.Acos(Math.Max(-1, Math.Min(1, -dist / R)));
            foreach (double th in w < 1e-12 ? new[] { phi } : new[] { phi - w, phi + w })
            {
                double x = th - Math.Floor((th - Th0) / (2 * Math.PI)) * 2 * Math.PI;
                result.AddRange(Reg.Clip(Seg2.Line(R * x, y0, R * x, y1), tol));
            }
            return result;
        }

        /// <summary>Where the plane cuts the face, as 3D curves: lines and arcs, or on a cylinder cut obliquely exact ellipse arcs.</summary>
        internal List<Curve> PlaneSection(Plane plane, double tol)
        {
            double along = plane.ZAxis * Fr.ZAxis;
            if (Kind != 1 || Math.Abs(along) <= 1e-9 || Math.Abs(along) > 1 - 1e-9) return PlaneCut(plane, tol).Select(To3d).ToList();
            // the section is C + cos(t) X + sin(t) Y at height H(t) = -(dist + R (a cos t + b sin t)) / along
            Vector3d n = plane.ZAxis;
            double dist = plane.DistanceTo(Fr.Origin), a = n * Fr.XAxis, b = n * Fr.YAxis;
            double H(double t) => -(dist + R * (a * Math.Cos(t) + b * Math.Sin(t))) / along;
            // angles where it crosses the face's boundary (chart lines: sampled sign changes, then bisection)
            var ts = new List<double> { Th0, Th0 + 2 * Math.PI };
            foreach (var seg in Reg.Loops.SelectMany(l => l))
            {
                double G(double u) { seg.At(u, out double x, out double y); return y - H(x / R); }
                const int m = 64;
                double u0 = 0, g0 = G(0);
                for (int k = 1; k <= m; k++)
                {
                    double u1 = (double)k / m, g1 = G(u1);
                    if (g0 == 0) ts.Add(Angle(seg, u0));
                    else if (g0 * g1 < 0)
                    {
                        double lo = u0, hi = u1, glo = g0;
                        for (int it = 0; it < 100 && hi - lo > 1e-16; it++)
                        {
                            double mid = (lo + hi) / 2, gm = G(mid);
                            if (gm * glo > 0) { lo = mid; glo = gm; } else hi = mid;
                        }
                        ts.Add(Angle(seg, (lo + hi) / 2));
                    }
                    u0 = u1; g0 = g1;
                }
                if (g0 == 0) ts.Add(Angle(seg, 1));
            }
            ts = ts.Where(t => t >= Th0 && t <= Th0 + 2 * Math.PI).OrderBy(t => t).ToList();
            // keep the spans between crossings whose middle lies on the face; join neighbouring spans (also across the window's ends)
            var spans = new List<double[]>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (ts[i + 1] - ts[i] <= 1e-12) continue;
                double mid = (ts[i] + ts[i + 1]) / 2;
                if (Reg.Classify(R * mid, H(mid), tol) == PointFaceRelation.Exterior) continue;
                if (spans.Count > 0 && ts[i] - spans[spans.Count - 1][1] <= 1e-12) spans[spans.Count - 1][1] = ts[i + 1];
                else spans.Add(new[] { ts[i], ts[i + 1] });
            }
            if (spans.Count > 1 && spans[0][0] <= Th0 + 1e-12 && spans[spans.Count - 1][1] >= Th0 + 2 * Math.PI - 1e-12)
            {
                spans[spans.Count - 1][1] = spans[0][1] + 2 * Math.PI;
                spans.RemoveAt(0);
            }
            Point3d c = Fr.Origin - (dist / along) * Fr.ZAxis;
            Vector3d ex = R * (Fr.XAxis - (a / along) * Fr.ZAxis), ey = R * (Fr.YAxis - (b / along) * Fr.ZAxis);
            return spans.Select(sp => (Curve)new NurbsCurve(new[] { new Piece(new ArcSeg(c, ex, ey, sp[0], sp[1]), sp[0], sp[1], false) })).ToList();
        }

        /// <summary>The angle (in the face's window) of a chart point of a boundary piece.</summary>
        double Angle(Seg2 seg, double u)
        {
            seg.At(u, out double x, out _);
            double th = x / R;
            return th - Math.Floor((th - Th0) / (2 * Math.PI)) * 2 * Math.PI;
        }

        /// <summary>False for a degenerate surface (no area, e.g. a cylinder scaled onto its axis).</summary>
        bool Exact()
        {
            if (!Face.S.IsValid) return false;
            // Rhino computes area and volume for faces on any surface, but here a freeform face
            // that is not a straight sweep throws.
            if (Kind == 2 && Sweep.IsZero) throw new NotSupportedException("Area and volume of a Brep face that is neither planar nor cylindrical nor a straight sweep (" + Face.S.GetType().Name + ")");
            return true;
        }

        internal double Area() => !Exact() ? 0 : Kind == 2 ? OverParameters((p, du, dv) => Vector3d.CrossProduct(du, dv).Length) : Reg.Area;

        /// <summary>The integral of f(point, dP/du, dP/dv) du dv over the face's region in the surface parameters (Green's theorem, Gauss along u).</summary>
        double OverParameters(Func<Point3d, Vector3d, Vector3d, double> f)
        {
            double u0 = Face.S.Domain(0).Min;
            return Reg.Integral((x, y) => Enumerable.Range(0, Region2.GaussX.Length).Sum(g =>
            {
                double u = u0 + (x - u0) * (1 + Region2.GaussX[g]) / 2;
                Face.S.Derivatives(u, y, out Vector3d du, out Vector3d dv);
                return f(Face.S.PointAt(u, y), du, dv) * Region2.GaussW[g] * (x - u0) / 2;
            }));
        }

        /// <summary>The integral of the position over the face (area times centroid).</summary>
        internal Vector3d Moment()
        {
            if (!Exact()) return Vector3d.Zero;
            // Centroids of freeform faces, straight sweeps included, throw here, unlike Rhino's
            // area mass properties.
            if (Kind == 2) throw new NotSupportedException("Centroid of a Brep face that is neither planar nor cylindrical (" + Face.S.GetType().Name + ")");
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
            if (!Exact()) return 0;
            double sigma = Sense * (Face.Rev ? -1 : 1);
            if (Kind == 2) return sigma * OverParameters((p, du, dv) => (Vector3d)p * Vector3d.CrossProduct(du, dv));
            Vector3d o = (Vector3d)Fr.Origin;
            if (Kind == 0) return sigma * (o * Fr.ZAxis) * Reg.Area;
            return sigma * ((o * Fr.XAxis) * Cos(R) + (o * Fr.YAxis) * Sin(R) + R * Reg.Area);
        }
    }
}
