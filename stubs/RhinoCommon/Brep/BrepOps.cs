// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Brep construction and joining: faces from surfaces
// and planar loops, joins of coincident edges (orienting the faces alike, closed results outward).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>The face of the whole surface: its four sides (degenerate sides left out, the seam of a closed direction shared).</summary>
        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface == null) return null;
            if (surface is BrepFace face) return face.DuplicateFace(false);
            if (surface is Extrusion x && x.Capped) return x.ToBrep();
            Interval u = surface.Domain(0), v = surface.Domain(1);
            object seamU = surface.IsClosed(0) ? new object() : null, seamV = surface.IsClosed(1) ? new object() : null;
            var sides = new List<TrimDef>();
            void Side(int dir, double at, bool reverse, object key)
            {
                Curve c = surface.IsoCurve(dir, at);
                if (c == null || c.GetLength() <= Tol) return;
                if (reverse) c.Reverse();
                sides.Add(new TrimDef(c, key));
            }
            Side(0, v.Min, false, seamV);
            Side(1, u.Max, false, seamU);
            Side(0, v.Max, true, seamV);
            Side(1, u.Min, true, seamU);
            var def = new FaceDef { S = surface };
            def.Loops.Add(sides);
            return Build(new[] { def }, Tol);
        }

        /// <summary>
        /// Planar faces from closed planar curves (open ones are joined first): each outermost curve bounds a face whose
        /// normal is the one the curve turns counter-clockwise about; curves inside it become its holes, curves inside
        /// those new faces again. Null when no closed planar loop is found.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            double tol = Math.Max(tolerance, Tol);
            var loops = Curve.JoinCurves(inputLoops.Where(c => c != null), tol)
                .Where(c => c.PointAtStart.DistanceTo(c.PointAtEnd) <= tol && c.TryGetPlane(out _, tol)).ToList();
            if (loops.Count == 0) return null;
            var planes = loops.Select(c => { c.TryGetPlane(out Plane p, tol); return p; }).ToList();
            // depth: how many coplanar loops enclose each loop
            int n = loops.Count;
            var inside = new bool[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    inside[i, j] = i != j && Coplanar(planes[i], planes[j], tol) && Encloses(loops[j], planes[j], loops[i], tol);
            var depth = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, n).Count(j => inside[i, j])).ToArray();
            var result = new List<Brep>();
            for (int o = 0; o < n; o++)
            {
                if (depth[o] % 2 != 0) continue;
                var holes = Enumerable.Range(0, n).Where(h => depth[h] == depth[o] + 1 && inside[h, o]).Select(h => loops[h]);
                result.Add(PlanarFace(planes[o], loops[o], holes));
            }
            return result.ToArray();
        }

        static bool Coplanar(Plane a, Plane b, double tol) =>
            Math.Abs(a.ZAxis * b.ZAxis) > 1 - 1e-9 && Math.Abs(a.DistanceTo(b.Origin)) <= tol;

        /// <summary>True when curve b lies inside the closed planar curve a (tested at b's start, a point of b off a).</summary>
        static bool Encloses(Curve a, Plane plane, Curve b, double tol)
        {
            var r = Region(a, plane);
            foreach (var x in b.P)
                for (int k = 0; k < 4; k++)
                {
                    plane.ClosestParameter(x.G.At(k / 4.0), out double px, out double py);
                    var rel = r.Classify(px, py, tol);
                    if (rel != PointFaceRelation.Boundary) return rel == PointFaceRelation.Interior;
                }
            return false;
        }

        /// <summary>A closed curve in plane coordinates.</summary>
        internal static Region2 Region(Curve c, Plane plane)
        {
            var s = new PlaneSurface(plane, new Interval(-1, 1), new Interval(-1, 1));
            var b = new Brep();
            var f = new BrepFace(b, s, false);
            var loop = new BrepLoop(f, BrepLoopType.Outer);
            foreach (var pc in PieceCurves(c)) new BrepTrim(loop, new BrepEdge(b, pc), false);
            return f.Chart.Reg;
        }

        /// <summary>One curve per exact piece (a line or an arc), so that every edge is a line or an arc.</summary>
        internal static IEnumerable<Curve> PieceCurves(Curve c) =>
            c.P.Select(x => x.G is LineSeg ? new LineCurve(new[] { new Piece(x.G, x.T0, x.T1, false) }) : (Curve)new NurbsCurve(new[] { new Piece(x.G, x.T0, x.T1, false) }));

        /// <summary>A planar face on a PlaneSurface spanning the outer loop, its normal along plane's.</summary>
        internal static Brep PlanarFace(Plane plane, Curve outer, IEnumerable<Curve> holes)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in outer.GetBoundingBox(true).GetCorners())
            {
                plane.ClosestParameter(p, out double x, out double y);
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            var def = new FaceDef { S = new PlaneSurface(plane, new Interval(x0, x1), new Interval(y0, y1)) };
            def.Loops.Add(PieceCurves(outer).Select(c => new TrimDef(c, null)).ToList());
            foreach (var h in holes) def.Loops.Add(PieceCurves(h).Select(c => new TrimDef(c, null)).ToList());
            return Build(new[] { def }, Tol);
        }

        /// <summary>A face on the plane bounded by the curves (joined into loops: the largest is the boundary, loops inside it holes).</summary>
        public static Brep CreateTrimmedPlane(Plane plane, IEnumerable<Curve> curves)
        {
            double tol = Tol * 10;
            var loops = Curve.JoinCurves(curves.Where(c => c != null), tol).Where(c => c.PointAtStart.DistanceTo(c.PointAtEnd) <= tol).ToList();
            if (loops.Count == 0 || loops.Any(c => c.P.SelectMany(x => x.G.Defining()).Any(p => Math.Abs(plane.DistanceTo(p)) > tol))) return null;
            var outer = loops.OrderByDescending(c => Math.Abs(Region(c, plane).Area)).First();
            var holes = loops.Where(c => c != outer && Encloses(outer, plane, c, tol));
            return PlanarFace(plane, outer, holes);
        }

        // ---- joining ------------------------------------------------------------------------------------------

        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = brepsToJoin.Where(b => b != null && b.F.Count > 0).ToList();
            if (breps.Count == 0) return new Brep[0];
            return Parts(JoinDefs(breps.SelectMany(b => b.Defs(Enumerable.Range(0, b.F.Count))).ToList(), tolerance));
        }

        /// <summary>The joined Brep's connected parts, closed ones turned outward.</summary>
        internal static Brep[] Parts(Brep joined)
        {
            var comps = joined.Components();
            var result = comps.Count == 1 ? new[] { joined } : comps.Select(c => joined.DuplicateSubBrep(c)).ToArray();
            foreach (var r in result)
                if (r.IsSolid && r.SignedVolume() < 0) r.Flip();
            return result;
        }

        /// <summary>Joins naked edges that coincide within tolerance (ends and middles); returns how many joins were made.</summary>
        public int JoinNakedEdges(double tolerance)
        {
            int before = E.Count;
            Take(JoinDefs(Defs(Enumerable.Range(0, F.Count)), tolerance));
            return before - E.Count;
        }

        /// <summary>Builds the faces, merging naked edges that coincide, and orients the faces alike across their joins.</summary>
        internal static Brep JoinDefs(List<FaceDef> defs, double tolerance)
        {
            double tol = Math.Max(tolerance, Tol);
            var naked = Naked(defs);
            List<BoundingBox> Boxes() => naked.Select(i => { var x = Td(defs, i).C.GetBoundingBox(true); x.Inflate(tol); return x; }).ToList();
            var box = Boxes();
            // a naked edge along which shorter naked edges run is cut where they end (only edges whose boxes meet are compared)
            for (int pass = 0, cuts = 1; cuts > 0 && pass < 64; pass++, naked = Naked(defs), box = Boxes())
            {
                cuts = 0;
                for (int n = 0; n < naked.Count; n++)
                {
                    var i = naked[n];
                    Curve c = Td(defs, i).C;
                    var ts = new List<double>();
                    for (int m = 0; m < naked.Count; m++)
                    {
                        var j = naked[m];
                        if (j.face == i.face || !Near(box[n], box[m])) continue;
                        Curve o = Td(defs, j).C;
                        foreach (var (end, inner) in new[] { (o.PointAtStart, 0.25), (o.PointAtEnd, 0.75) })
                            if (end.DistanceTo(c.PointAtStart) > tol && end.DistanceTo(c.PointAtEnd) > tol && c.ClosestPoint(end, out double t) && c.PointAt(t).DistanceTo(end) <= tol && OnCurve(c, o.PointAtNormalizedLength(inner), tol))
                                ts.Add(t);
                    }
                    if (ts.Count == 0) continue;
                    var parts = c.Split(ts.Distinct());
                    if (parts.Length < 2) continue;
                    var loop = defs[i.face].Loops[i.loop];
                    loop.RemoveAt(i.trim);
                    loop.InsertRange(i.trim, parts.Select(x => new TrimDef(x, null)));
                    cuts++;
                    break; // indices moved: look again
                }
            }
            // the naked trims that coincide share one edge
            var group = Enumerable.Range(0, naked.Count).ToArray();
            int Find(int i) => group[i] == i ? i : group[i] = Find(group[i]);
            for (int i = 0; i < naked.Count; i++)
                for (int j = i + 1; j < naked.Count; j++)
                    if (naked[i].face != naked[j].face && Find(i) != Find(j) && Near(box[i], box[j]) && SameCurve(Td(defs, naked[i]).C, Td(defs, naked[j]).C, tol))
                        group[Find(j)] = Find(i);
            var keys = new Dictionary<int, object>();
            for (int i = 0; i < naked.Count; i++)
            {
                int g = Find(i);
                if (!keys.TryGetValue(g, out object key)) keys[g] = key = Td(defs, naked[i]).Key ?? new object();
                var (f, l, t) = naked[i];
                defs[f].Loops[l][t] = new TrimDef(defs[f].Loops[l][t].C, key);
            }
            Brep b = Build(defs, tol);
            return b.OrientFaces() ? Build(b.Defs(Enumerable.Range(0, b.F.Count)), tol) : b;
        }

        /// <summary>True when the boxes overlap.</summary>
        internal static bool Near(BoundingBox a, BoundingBox b) =>
            a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        static TrimDef Td(List<FaceDef> defs, (int face, int loop, int trim) i) => defs[i.face].Loops[i.loop][i.trim];

        /// <summary>Trims whose edge no other trim shares (cut edges that must stay apart left out).</summary>
        static List<(int face, int loop, int trim)> Naked(List<FaceDef> defs)
        {
            var naked = new List<(int face, int loop, int trim)>();
            var uses = new Dictionary<object, int>();
            foreach (var td in defs.SelectMany(d => d.Loops.SelectMany(l => l)))
                if (td.Key != null) uses[td.Key] = uses.TryGetValue(td.Key, out int k) ? k + 1 : 1;
            for (int f = 0; f < defs.Count; f++)
                for (int l = 0; l < defs[f].Loops.Count; l++)
                    for (int t = 0; t < defs[f].Loops[l].Count; t++)
                    {
                        var td = defs[f].Loops[l][t];
                        if (td.Key == null || (uses[td.Key] == 1 && !(td.Key is CutKey))) naked.Add((f, l, t));
                    }
            return naked;
        }

        /// <summary>Same ends (either way round) and each curve's middle on the other, within tol.</summary>
        internal static bool SameCurve(Curve a, Curve b, double tol)
        {
            Point3d a0 = a.PointAtStart, a1 = a.PointAtEnd, b0 = b.PointAtStart, b1 = b.PointAtEnd;
            if (!((a0.DistanceTo(b0) <= tol && a1.DistanceTo(b1) <= tol) || (a0.DistanceTo(b1) <= tol && a1.DistanceTo(b0) <= tol))) return false;
            return OnCurve(b, a.PointAt(a.Domain.Mid), tol) && OnCurve(a, b.PointAt(b.Domain.Mid), tol) && Math.Abs(a.GetLength() - b.GetLength()) <= 2 * tol;
        }

        static bool OnCurve(Curve c, Point3d p, double tol) => c.ClosestPoint(p, out double t) && c.PointAt(t).DistanceTo(p) <= tol;

        /// <summary>Marks faces to reverse (Rev) so that the two trims of every manifold edge run opposite ways; true if any.</summary>
        internal bool OrientFaces()
        {
            var flip = new int[F.Count]; // 0 unvisited, 1 keep, -1 reverse
            bool any = false;
            for (int s = 0; s < F.Count; s++)
            {
                if (flip[s] != 0) continue;
                flip[s] = 1;
                var stack = new Stack<int>();
                stack.Push(s);
                while (stack.Count > 0)
                {
                    int f = stack.Pop();
                    foreach (int e in F[f].AdjacentEdges())
                    {
                        if (E[e].Ti.Count != 2) continue;
                        BrepTrim t1 = T[E[e].Ti[0]], t2 = T[E[e].Ti[1]];
                        int f1 = L[t1.Li].Fi, f2 = L[t2.Li].Fi;
                        if (f1 == f2) continue;
                        int other = f1 == f ? f2 : f1;
                        if (flip[other] != 0) continue;
                        BrepTrim tf = f1 == f ? t1 : t2, to = f1 == f ? t2 : t1;
                        bool effective = tf.Rev ^ (flip[f] == -1);
                        flip[other] = to.Rev == effective ? -1 : 1;
                        stack.Push(other);
                    }
                }
            }
            for (int f = 0; f < F.Count; f++)
                if (flip[f] == -1) { F[f].Rev = !F[f].Rev; any = true; }
            return any;
        }

        /// <summary>Makes this Brep hold other's parts.</summary>
        internal void Take(Brep other)
        {
            F.Clear(); E.Clear(); V.Clear(); T.Clear(); L.Clear();
            Append(other);
        }

        /// <summary>The stand-in builds only valid topology; Repair checks it.</summary>
        public bool Repair(double tolerance) => IsValid;
    }
}
