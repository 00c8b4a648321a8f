// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Splitting Breps and faces along curves and along
// other Breps, and the Brep intersections (plane, Brep, curve) they rest on. Works in each face's chart: planes
// and cylinders cut by planes (axis-parallel or perpendicular on a cylinder), straight sweeps of a planar curve cut parallel
// to it, lines and arcs; faces whose boxes do not meet are not intersected.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>Key of a cut edge that must stay apart (not joined again by geometry).</summary>
        internal sealed class CutKey { }

        /// <summary>The pieces of face f cut along the chart pieces; null when they do not divide it.</summary>
        internal static List<FaceDef> SplitFace(BrepFace f, IEnumerable<Seg2> cutters, bool joinCuts, double tol)
        {
            Chart ch = f.Chart;
            // cutters clipped to the face; those along its boundary or repeating another are left out
            var clipped = new List<Seg2>();
            foreach (var c in cutters.SelectMany(c => ch.Reg.Clip(c, tol)))
            {
                bool Along(Func<double, double, bool> near) => new[] { 0, 0.5, 1 }.All(t => { c.At(t, out double x, out double y); return near(x, y); });
                if (Along((x, y) => ch.Reg.ClosestBoundary(x, y, out _, out _) <= tol)) continue;
                if (clipped.Any(k => Along((x, y) => k.Closest(x, y, out _) <= tol))) continue;
                clipped.Add(c);
            }
            if (clipped.Count == 0) return null;
            var pieces = ch.Reg.Split(clipped, tol);
            if (pieces.Count < 2) return null;
            var shared = new Dictionary<int, object>();
            return pieces.Select(p => new FaceDef
            {
                S = f.S,
                Rev = f.Rev,
                Loops = p.Cycles.Select(cyc => cyc.Select(e => new TrimDef(ch.To3d(e.s),
                    e.tag < 0 ? null : !joinCuts ? new CutKey() : shared.TryGetValue(e.part, out object k) ? k : shared[e.part] = new object())).ToList()).ToList()
            }).ToList();
        }

        /// <summary>Every face split by its cutters (chart pieces per face); the rest joined again by geometry.</summary>
        static Brep SplitFaces(Brep b, Func<BrepFace, IEnumerable<Seg2>> cutters, bool joinCuts, double tol, out bool split)
        {
            var defs = new List<FaceDef>();
            split = false;
            foreach (var f in b.F)
            {
                var pieces = SplitFace(f, cutters(f), joinCuts, tol);
                if (pieces == null) defs.AddRange(b.Defs(new[] { f.Index }).Select(d => { d.Loops = d.Loops.Select(l => l.Select(t => new TrimDef(t.C, null)).ToList()).ToList(); return d; }));
                else { defs.AddRange(pieces); split = true; }
            }
            return JoinDefs(defs, tol);
        }

        /// <summary>The pieces left after cutting along the curves (pulled onto the faces); empty when nothing is cut.</summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            double tol = Math.Max(intersectionTolerance, Tol);
            var list = cutters.Where(c => c != null).ToList();
            Brep b = SplitFaces(this, f => list.SelectMany(c => f.Chart.MapCurve(c)), false, tol, out bool split);
            return split ? b.GetConnectedComponents() : new Brep[0];
        }

        /// <summary>The pieces left after cutting along the cutter's faces; empty when nothing is cut.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            double tol = Math.Max(intersectionTolerance, Tol);
            Brep b = SplitFaces(this, f => cutter.F.SelectMany(g => FaceFace(f, g, tol)), false, tol, out bool split);
            return split ? b.GetConnectedComponents() : new Brep[0];
        }

        /// <summary>
        /// Boolean split of a closed Brep by a closed cutter: the parts inside and outside the cutter, each closed
        /// by the matching part of the cutter's surface. Null when they do not cross.
        /// </summary>
        public static Brep[] CreateBooleanSplit(Brep brep, Brep cutter, double tolerance)
        {
            if (brep == null || cutter == null) return null;
            double tol = Math.Max(tolerance, Tol);
            Brep a = SplitFaces(brep, f => cutter.F.SelectMany(g => FaceFace(f, g, tol)), false, tol, out bool cutA);
            Brep c = SplitFaces(cutter, f => brep.F.SelectMany(g => FaceFace(f, g, tol)), false, tol, out bool cutC);
            if (!cutA) return null;
            // each face of either side: inside or outside the other solid (tested just off its middle)
            bool Inside(BrepFace f, Brep other)
            {
                Point3d p = Middle(f, out Vector3d n);
                return other.IsPointInside(p, tol, n);
            }
            var aIn = a.F.Where(f => Inside(f, cutter)).ToList();
            var aOut = a.F.Where(f => !Inside(f, cutter)).ToList();
            var cIn = c.F.Where(f => Inside(f, brep)).ToList();
            var defs = new List<List<FaceDef>>
            {
                a.Defs(aOut.Select(f => f.Index)).Concat(FlipDefs(c.Defs(cIn.Select(f => f.Index)))).ToList(),
                a.Defs(aIn.Select(f => f.Index)).Concat(c.Defs(cIn.Select(f => f.Index))).ToList(),
            };
            var result = new List<Brep>();
            foreach (var d in defs.Where(x => x.Count > 0))
            {
                foreach (var fd in d) fd.Loops = fd.Loops.Select(l => l.Select(t => new TrimDef(t.C, null)).ToList()).ToList();
                result.AddRange(Parts(JoinDefs(d, tol)));
            }
            return result.ToArray();
        }

        static IEnumerable<FaceDef> FlipDefs(IEnumerable<FaceDef> defs) => defs.Select(d => { d.Rev = !d.Rev; return d; });

        /// <summary>A point inside the face (near its largest region's middle) and the face's normal there.</summary>
        internal static Point3d Middle(BrepFace f, out Vector3d normal)
        {
            Chart ch = f.Chart;
            var polys = ch.Reg.Polygons(Math.PI / 8);
            double x0 = polys.SelectMany(p => p).Min(p => p[0]), x1 = polys.SelectMany(p => p).Max(p => p[0]);
            double y0 = polys.SelectMany(p => p).Min(p => p[1]), y1 = polys.SelectMany(p => p).Max(p => p[1]);
            double bx = (x0 + x1) / 2, by = (y0 + y1) / 2, best = -1;
            for (int i = 1; i < 16; i++)
                for (int j = 1; j < 16; j++)
                {
                    double x = x0 + (x1 - x0) * i / 16, y = y0 + (y1 - y0) * j / 16;
                    if (ch.Reg.Classify(x, y, 0) != PointFaceRelation.Interior) continue;
                    double d = ch.Reg.ClosestBoundary(x, y, out _, out _);
                    if (d > best) { best = d; bx = x; by = y; }
                }
            Point3d p3 = ch.At(bx, by);
            f.S.ClosestPoint(p3, out double u, out double v);
            normal = f.S.NormalAt(u, v) * (f.Rev ? -1 : 1);
            return p3;
        }

        /// <summary>
        /// Inside: a ray from the point crosses the faces an odd number of times. An open Brep (a cutter tube without caps)
        /// is entered only through its faces, so the ray runs along the tested face (across its normal) and not out of the ends.
        /// </summary>
        internal bool IsPointInside(Point3d p, double tol, Vector3d normal)
        {
            var box = GetBoundingBox(true);
            box.Inflate(tol);
            if (!box.Contains(p) || ClosestPoint(p).DistanceTo(p) <= tol) return false;
            var dir = new Vector3d(0.5773411, 0.5773703, 0.5773388);
            if (!IsSolid && !normal.IsZero) { dir = Vector3d.CrossProduct(normal, dir); dir.Unitize(); }
            int crossings = 0;
            foreach (var f in F)
                crossings += RayFace(f, p, dir).Count;
            return crossings % 2 == 1;
        }

        /// <summary>Where the ray p + t dir (t > 0) meets the face.</summary>
        static List<Point3d> RayFace(BrepFace f, Point3d p, Vector3d dir)
        {
            var hits = new List<Point3d>();
            Chart ch = f.Chart;
            var candidates = new List<double>();
            if (ch.Kind == 0)
            {
                double den = dir * ch.Fr.ZAxis;
                if (Math.Abs(den) > 1e-12) candidates.Add(-ch.Fr.DistanceTo(p) / den);
            }
            else if (ch.Kind == 1)
            {
                Vector3d w = p - ch.Fr.Origin, z = ch.Fr.ZAxis;
                Vector3d wp = w - (w * z) * z, dp = dir - (dir * z) * z;
                double a = dp * dp, b = wp * dp, c = wp * wp - ch.R * ch.R, disc = b * b - a * c;
                if (a > 1e-12 && disc > 0) { candidates.Add((-b - Math.Sqrt(disc)) / a); candidates.Add((-b + Math.Sqrt(disc)) / a); }
            }
            else if (!ch.Sweep.IsZero)
            {
                // a straight sweep A(u) + v d: where (A(u) - p) . (dir x d) changes sign along A (sampled, then bisection); then t from (A - p) x d = t dir x d
                Vector3d k = Vector3d.CrossProduct(dir, ch.Sweep);
                foreach (var x in ((NurbsSurface)f.S).A.P)
                    for (int i = 0; i < 16 && k.SquareLength > 0; i++)
                    {
                        double G(double s) => (x.G.At(s) - p) * k;
                        double lo = i / 16.0, hi = (i + 1) / 16.0, glo = G(lo), ghi = G(hi);
                        if (glo * ghi > 0 || ghi == 0) continue;
                        for (int it = 0; it < 60; it++) { double mid = (lo + hi) / 2; if (G(mid) * glo > 0) lo = mid; else hi = mid; }
                        candidates.Add(Vector3d.CrossProduct(x.G.At(lo) - p, ch.Sweep) * k / (k * k));
                    }
            }
            else throw new NotSupportedException("Ray through a Brep face that is neither planar nor cylindrical nor a straight sweep");
            foreach (double t in candidates.Where(t => t > 0))
            {
                Point3d q = p + t * dir;
                ch.ToChart(q, out double x, out double y);
                if (ch.Reg.Classify(x, y, 0) != PointFaceRelation.Exterior) hits.Add(q);
            }
            return hits;
        }

        /// <summary>Where two faces meet, as chart pieces of face a (a face and a plane, either way round).</summary>
        internal static List<Seg2> FaceFace(BrepFace a, BrepFace b, double tol)
        {
            var box = a.GetBoundingBox(true);
            box.Inflate(tol);
            if (!Near(box, b.GetBoundingBox(true))) return new List<Seg2>(); // faces that do not reach each other
            Chart cb = b.Chart;
            if (cb.Kind == 0)
                return a.Chart.PlaneCut(cb.Fr, tol)
                    .SelectMany(s => cb.MapCurve(a.Chart.To3d(s)).SelectMany(q => cb.Reg.Clip(q, tol)))
                    .SelectMany(q => a.Chart.MapCurve(cb.To3d(q))).ToList();
            if (a.Chart.Kind == 0)
                return FaceFace(b, a, tol).SelectMany(s => a.Chart.MapCurve(cb.To3d(s))).ToList();
            throw new NotSupportedException("Intersection of two Brep faces that are not planar (" + a.S.GetType().Name + ", " + b.S.GetType().Name + ")");
        }

        /// <summary>3D curves from chart pieces, without repeats (an edge shared by two faces comes once), joined.</summary>
        internal static Curve[] Curves3d(IEnumerable<Curve> curves, double tol)
        {
            var unique = new List<Curve>();
            foreach (var c in curves)
                if (c.GetLength() > tol && !unique.Any(u => SameCurve(u, c, tol))) unique.Add(c);
            return Curve.JoinCurves(unique, tol);
        }
    }

    public partial class BrepFace
    {
        /// <summary>This face's Brep with the face cut along the curves (pulled onto it) into faces joined along the cuts.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            double tol = Math.Max(tolerance, Brep.Tol);
            var list = curves.Where(c => c != null).ToList();
            var pieces = Brep.SplitFace(this, list.SelectMany(c => Chart.MapCurve(c)), true, tol);
            if (pieces == null) return B.DuplicateBrep();
            var defs = B.Defs(Enumerable.Range(0, B.F.Count).Where(i => i != Index));
            foreach (var d in defs) d.Loops = d.Loops.Select(l => l.Select(t => new Brep.TrimDef(t.C, null)).ToList()).ToList();
            return Brep.JoinDefs(defs.Concat(pieces).ToList(), tol);
        }
    }
}
