// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
// A boundary representation: faces on surfaces, loops of trims (2D curves in the face's surface parameters),
// edges (3D curves shared by trims) and vertices. Kernel operations live in BrepOps.cs, mass properties and
// face containment in BrepChart.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class Brep : GeometryBase
    {
        internal readonly List<BrepFace> F = new List<BrepFace>();
        internal readonly List<BrepEdge> E = new List<BrepEdge>();
        internal readonly List<BrepVertex> V = new List<BrepVertex>();
        internal readonly List<BrepTrim> T = new List<BrepTrim>();
        internal readonly List<BrepLoop> L = new List<BrepLoop>();

        /// <summary>Tolerance of the stand-in's own constructions (vertex merging, recognising planes and cylinders).</summary>
        internal const double Tol = 1e-6;

        /// <summary>The tolerance this Brep was built (joined) with; copies keep it for merging vertices.</summary>
        internal double BuildTol = Tol;

        public Brep() { }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public BrepVertexList Vertices => new BrepVertexList(this);
        public BrepTrimList Trims => new BrepTrimList(this);
        public BrepLoopList Loops => new BrepLoopList(this);

        /// <summary>Closed and manifold: every edge has exactly two trims.</summary>
        public bool IsSolid => F.Count > 0 && E.All(e => e.Ti.Count == 2);

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                double v = SignedVolume();
                return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
            }
        }

        /// <summary>Valid: faces with one outer loop first, closed loops of trims whose edges meet at shared vertices, edges used by trims.</summary>
        public override bool IsValid
        {
            get
            {
                if (F.Count == 0 || E.Any(e => e.Ti.Count == 0 || e.C == null || !e.C.IsValid)) return false;
                foreach (var f in F)
                {
                    if (f.S == null || f.Li.Count == 0 || f.Li.Select(i => L[i].LoopType).Count(t => t == BrepLoopType.Outer) != 1 || L[f.Li[0]].LoopType != BrepLoopType.Outer) return false;
                    foreach (int li in f.Li)
                    {
                        var trims = L[li].Ti.Select(i => T[i]).ToList();
                        if (trims.Count == 0) return false;
                        for (int k = 0; k < trims.Count; k++)
                            if (trims[k].EndVertex != trims[(k + 1) % trims.Count].StartVertex) return false;
                    }
                }
                return true;
            }
        }

        public Brep DuplicateBrep() => Build(Defs(Enumerable.Range(0, F.Count)), Tol);

        public Brep DuplicateSubBrep(IEnumerable<int> faceIndices) => Build(Defs(faceIndices.Distinct()), Tol);

        /// <summary>Reverses every face (the orientation of a solid turns inside out).</summary>
        public void Flip()
        {
            foreach (var f in F) f.S = f.S.ReversedForBrep();
            Finish(BuildTol);
        }

        public void Append(Brep other)
        {
            if (other == null) return;
            var copy = other.DuplicateBrep();
            int f0 = F.Count, e0 = E.Count, v0 = V.Count, t0 = T.Count, l0 = L.Count;
            foreach (var f in copy.F) { f.B = this; f.Index += f0; f.Li = f.Li.Select(i => i + l0).ToList(); F.Add(f); }
            foreach (var l in copy.L) { l.B = this; l.Index += l0; l.Fi += f0; l.Ti = l.Ti.Select(i => i + t0).ToList(); L.Add(l); }
            foreach (var t in copy.T) { t.B = this; t.Index += t0; t.Li += l0; t.Ei += e0; T.Add(t); }
            foreach (var e in copy.E) { e.B = this; e.Index += e0; e.Ti = e.Ti.Select(i => i + t0).ToList(); e.Vi0 += v0; e.Vi1 += v0; E.Add(e); }
            foreach (var v in copy.V) { v.B = this; v.Index += v0; v.Ei = v.Ei.Select(i => i + e0).ToList(); V.Add(v); }
        }

        /// <summary>The stand-in keeps no unused parts, so there is nothing to compact.</summary>
        public void Compact() { }

        public override bool Transform(Transform xform)
        {
            foreach (var f in F) f.S.Transform(xform);
            foreach (var e in E) e.C.Transform(xform);
            foreach (var v in V) v.Location = xform * v.Location;
            Finish(BuildTol);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var e in E) box.Union(e.C.GetBoundingBox(accurate)); // planes and cylinders peak on their edges
            return box;
        }

        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);

        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => E.Where(e => !nakedOnly || e.Ti.Count == 1).Select(e => e.C.DuplicateCurve()).ToArray();

        /// <summary>Naked edges of outer loops (nakedOuter) and of inner loops (nakedInner), as in their loops' direction.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
            T.Where(t => E[t.Ei].Ti.Count == 1 && (L[t.Li].LoopType == BrepLoopType.Outer ? nakedOuter : nakedInner))
             .Select(t => t.Curve3d()).ToArray();

        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset;
            double bestD = double.MaxValue;
            void Take(Point3d p) { double d = p.DistanceTo(testPoint); if (d < bestD) { bestD = d; best = p; } }
            foreach (var f in F)
            {
                var ch = f.Chart;
                if (ch.Kind == 2) continue;
                Point3d p = ch.OnSurface(testPoint);
                ch.ToChart(p, out double x, out double y);
                if (ch.Reg.Classify(x, y, 0) != PointFaceRelation.Exterior) Take(p);
            }
            foreach (var e in E)
                if (e.C.ClosestPoint(testPoint, out double t)) Take(e.C.PointAt(t));
            return best;
        }

        public double GetArea() => F.Sum(f => f.Chart.Area());

        public double GetVolume() => IsSolid ? Math.Abs(SignedVolume()) : 0.0;

        internal double SignedVolume() => F.Sum(f => f.Chart.VolumeTerm()) / 3.0;

        public Brep[] GetConnectedComponents()
        {
            var comps = Components();
            return comps.Count == 1 ? new[] { DuplicateBrep() } : comps.Select(c => DuplicateSubBrep(c)).ToArray();
        }

        /// <summary>Face index sets joined through shared edges.</summary>
        internal List<List<int>> Components()
        {
            var seen = new bool[F.Count];
            var result = new List<List<int>>();
            for (int i = 0; i < F.Count; i++)
            {
                if (seen[i]) continue;
                var comp = new List<int>();
                var stack = new Stack<int>();
                stack.Push(i); seen[i] = true;
                while (stack.Count > 0)
                {
                    int f = stack.Pop();
                    comp.Add(f);
                    foreach (int n in F[f].AdjacentFaces())
                        if (!seen[n]) { seen[n] = true; stack.Push(n); }
                }
                comp.Sort();
                result.Add(comp);
            }
            return result;
        }

        // ---- construction -------------------------------------------------------------------------------------

        /// <summary>One face to build: its surface, whether it is reversed, and its loops (outer first) of 3D curves running along the loop.</summary>
        internal sealed class FaceDef
        {
            internal Surface S;
            internal bool Rev;
            internal List<List<TrimDef>> Loops = new List<List<TrimDef>>();
            internal double Tol = Brep.Tol;
        }

        /// <summary>A trim's 3D curve (in loop direction) and the key of its edge: trims with the same key share one edge.</summary>
        internal struct TrimDef
        {
            internal Curve C;
            internal object Key;
            internal TrimDef(Curve c, object key) { C = c; Key = key; }
        }

        /// <summary>Definitions of the given faces; edges shared between them keep being shared.</summary>
        internal List<FaceDef> Defs(IEnumerable<int> faces) =>
            faces.Select(i => F[i]).Select(f => new FaceDef
            {
                S = f.S,
                Rev = f.Rev,
                Tol = BuildTol,
                Loops = f.Li.Select(li => L[li].Ti.Select(ti => new TrimDef(T[ti].Curve3d(), E[T[ti].Ei])).ToList()).ToList()
            }).ToList();

        internal static Brep Build(IEnumerable<FaceDef> defs, double tol)
        {
            var b = new Brep();
            var byKey = new Dictionary<object, BrepEdge>();
            defs = defs.ToList();
            tol = defs.Select(d => d.Tol).Concat(new[] { tol }).Max();
            b.BuildTol = tol;
            // edges of a source Brep keep their order (copies number them as the original does)
            var sources = new List<Brep>();
            foreach (var g in defs.SelectMany(d => d.Loops.SelectMany(l => l)).Where(td => td.Key is BrepEdge).GroupBy(td => td.Key)
                         .OrderBy(g => { var s = ((BrepEdge)g.Key).B; if (!sources.Contains(s)) sources.Add(s); return sources.IndexOf(s); })
                         .ThenBy(g => ((BrepEdge)g.Key).Index))
                byKey[g.Key] = new BrepEdge(b, EdgeCurve(g.First().C, ((BrepEdge)g.Key).C)) { Tolerance = ((BrepEdge)g.Key).Tolerance };
            foreach (var d in defs)
            {
                var f = new BrepFace(b, d.Rev ? d.S.ReversedForBrep() : Dup(d.S), false);
                for (int li = 0; li < d.Loops.Count; li++)
                {
                    if (d.Loops[li].Count == 0) continue;
                    var loop = new BrepLoop(f, f.Li.Count == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                    foreach (var td in d.Loops[li])
                    {
                        bool rev = false;
                        if (td.Key == null || !byKey.TryGetValue(td.Key, out BrepEdge e))
                        {
                            e = new BrepEdge(b, td.C.DuplicateCurve());
                            if (td.Key != null) byKey[td.Key] = e;
                        }
                        else
                        {
                            rev = Opposite(td.C, e.C);
                            Point3d s0 = rev ? e.C.PointAtEnd : e.C.PointAtStart, s1 = rev ? e.C.PointAtStart : e.C.PointAtEnd;
                            e.C.ClosestPoint(td.C.PointAt(td.C.Domain.Mid), out double tm);
                            e.Tolerance = Math.Max(e.Tolerance, Math.Max(Math.Max(td.C.PointAtStart.DistanceTo(s0), td.C.PointAtEnd.DistanceTo(s1)), td.C.PointAt(td.C.Domain.Mid).DistanceTo(e.C.PointAt(tm))));
                        }
                        new BrepTrim(loop, e, rev);
                    }
                }
            }
            b.Finish(tol);
            return b;
        }

        /// <summary>
        /// The new edge's curve: the source edge's own curve (its direction kept) when the trim lies on it; else (a moved
        /// copy, e.g. an offset) the trim's curve turned the source edge's way, on the source edge's domain.
        /// </summary>
        static Curve EdgeCurve(Curve trim, Curve source)
        {
            Point3d a = trim.PointAtStart, z = trim.PointAtEnd, s0 = source.PointAtStart, s1 = source.PointAtEnd;
            if ((a.DistanceTo(s0) <= Tol && z.DistanceTo(s1) <= Tol) || (a.DistanceTo(s1) <= Tol && z.DistanceTo(s0) <= Tol)) return source.DuplicateCurve();
            Curve c = trim.DuplicateCurve();
            if (Opposite(c, source)) c.Reverse();
            c.Domain = source.Domain;
            return c;
        }

        /// <summary>True when c runs against the edge curve ec (same geometry).</summary>
        internal static bool Opposite(Curve c, Curve ec)
        {
            Point3d a = c.PointAtStart, z = c.PointAtEnd;
            if (a.DistanceTo(z) > Tol) return a.DistanceTo(ec.PointAtEnd) + z.DistanceTo(ec.PointAtStart) < a.DistanceTo(ec.PointAtStart) + z.DistanceTo(ec.PointAtEnd);
            return c.TangentAtStart * ec.TangentAtStart < 0;
        }

        /// <summary>Vertices from edge ends, loops turned counter-clockwise (outer) / clockwise (inner) in the surface parameters, 2D trims.</summary>
        internal void Finish(double tol)
        {
            V.Clear();
            foreach (var e in E)
            {
                e.Vi0 = VertexAt(e.C.PointAtStart, tol, e.Index);
                e.Vi1 = VertexAt(e.C.PointAtEnd, tol, e.Index);
            }
            foreach (var f in F)
            {
                foreach (int li in f.Li) L[li].MakeTrims2d();
                f.ChartCache = null;
                if (!f.S.IsValid) continue; // a degenerate surface (e.g. a cylinder scaled to its axis) has no side to turn its loops by
                var ch = f.Chart;
                for (int k = 0; k < f.Li.Count; k++)
                {
                    double a = Region2.LoopIntegral(ch.Reg.Loops[k], (x, y) => x) * ch.Sense;
                    if ((a > 0) == (L[f.Li[k]].LoopType == BrepLoopType.Outer)) continue;
                    ReverseLoop(L[f.Li[k]]);
                    L[f.Li[k]].MakeTrims2d();
                    f.ChartCache = null;
                }
            }
        }

        int VertexAt(Point3d p, double tol, int edge)
        {
            foreach (var v in V)
                if (v.Location.DistanceTo(p) <= tol) { if (!v.Ei.Contains(edge)) v.Ei.Add(edge); return v.Index; }
            var nv = new BrepVertex(this, p);
            nv.Ei.Add(edge);
            return nv.Index;
        }

        internal void ReverseLoop(BrepLoop loop)
        {
            loop.Ti.Reverse();
            foreach (int ti in loop.Ti) T[ti].Rev = !T[ti].Rev;
        }

        /// <summary>A private copy of a surface (so that transforming a Brep leaves others alone).</summary>
        internal static Surface Dup(Surface s) => s.DuplicateForBrep();
    }
}
