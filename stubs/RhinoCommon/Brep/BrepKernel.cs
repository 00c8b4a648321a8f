// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Lofts, offsets, pipes, fillets and merges of Breps
// made of planar and cylindrical faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>
        /// Straight lofts only: ruled faces between consecutive curves (piece by piece when they have as many
        /// pieces, else between whole curves), joined into one Brep.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // Only straight lofts are made, and start and end are ignored. RhinoCommon's
            // CreateFromLoft also handles its other loft types, and uses start and end as the
            // loft's end points.
            if (loftType != LoftType.Straight) throw new NotSupportedException("Brep.CreateFromLoft with loft type " + loftType + " (only Straight)");
            var list = curves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            if (list.Count < 2) return null;
            for (int i = 1; i < list.Count; i++)
            {
                Curve a = list[i - 1], b = list[i];
                if (!b.IsClosed && a.PointAtStart.DistanceTo(b.PointAtStart) + a.PointAtEnd.DistanceTo(b.PointAtEnd) > a.PointAtStart.DistanceTo(b.PointAtEnd) + a.PointAtEnd.DistanceTo(b.PointAtStart)) b.Reverse();
            }
            if (closed) list.Add(list[0]);
            var faces = new List<Brep>();
            for (int i = 1; i < list.Count; i++) faces.AddRange(Ruled(list[i - 1], list[i]));
            var joined = JoinBreps(faces, Tol * 10);
            return joined.Length == 0 ? null : joined;
        }

        /// <summary>Ruled faces between two curves, piece by piece when they have as many pieces.</summary>
        internal static IEnumerable<Brep> Ruled(Curve a, Curve b)
        {
            var pa = PieceCurves(a).ToList();
            var pb = PieceCurves(b).ToList();
            if (pa.Count != pb.Count) { pa = new List<Curve> { a }; pb = new List<Curve> { b }; }
            for (int k = 0; k < pa.Count; k++)
            {
                if (pa[k].PointAtStart.DistanceTo(pb[k].PointAtStart) <= Tol && pa[k].PointAtEnd.DistanceTo(pb[k].PointAtEnd) <= Tol) continue;
                yield return CreateFromSurface(NurbsSurface.CreateRuledSurface(pa[k], pb[k]));
            }
        }

        /// <summary>How a face moves when offset by d along its normal: a plane translates, a cylinder grows about its axis.</summary>
        static Geometry.Transform OffsetOf(BrepFace f, double d)
        {
            Chart ch = f.Chart;
            double sigma = ch.Sense * (f.Rev ? -1 : 1);
            if (ch.Kind == 0) return Geometry.Transform.Translation(ch.Fr.ZAxis * (sigma * d));
            if (ch.Kind == 1)
            {
                double k = (ch.R + sigma * d) / ch.R;
                if (!(k > 0)) throw new InvalidOperationException("Offset collapses the cylindrical face (radius " + ch.R + ", distance " + d + ")");
                return Geometry.Transform.Scale(ch.Fr, k, k, 1);
            }
            throw new NotSupportedException("Offsetting a Brep face that is neither planar nor cylindrical (" + f.S.GetType().Name + ")");
        }

        /// <summary>
        /// The face moved by offsetDistance along its normal; both sides when asked; closed by ruled walls along
        /// its boundary when createSolid.
        /// </summary>
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            if (face == null) return null;
            Brep one = face.DuplicateFace(false);
            // offsetTolerance is ignored. A face that is neither planar nor cylindrical throws
            // through OffsetOf, whereas RhinoCommon offsets faces on any surface.
            return OffsetSheet(one, bothSides ? -offsetDistance : 0, offsetDistance, createSolid || bothSides);
        }

        /// <summary>Every face moved by distance along its normal (faces meeting smoothly stay joined); a solid adds the original and the walls.</summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            // extend and tolerance are ignored, and no blends or walls are ever returned. Faces
            // meeting at a sharp edge throw below, whereas RhinoCommon's CreateOffsetBrep offsets
            // across sharp edges and can return blends and walls through these out arguments.
            outBlends = new Brep[0];
            outWalls = new Brep[0];
            if (brep == null) return null;
            foreach (var e in brep.E.Where(e => e.Ti.Count == 2))
            {
                var fs = e.AdjacentFaces();
                Point3d p = e.C.PointAt(e.C.Domain.Mid);
                if (Math.Abs(NormalAt(brep.F[fs[0]], p) * NormalAt(brep.F[fs[1]], p)) < 1 - 1e-6)
                    throw new NotSupportedException("Brep.CreateOffsetBrep across a sharp edge (only faces that meet smoothly)");
            }
            return new[] { OffsetSheet(brep, 0, distance, solid) };
        }

        static Vector3d NormalAt(BrepFace f, Point3d p)
        {
            f.S.ClosestPoint(p, out double u, out double v);
            return f.S.NormalAt(u, v) * (f.Rev ? -1 : 1);
        }

        /// <summary>The sheet offset to d0 and to d1 along its normals: one offset copy, or (solid) both copies closed by walls.</summary>
        static Brep OffsetSheet(Brep sheet, double d0, double d1, bool solid)
        {
            Brep Moved(double d)
            {
                var defs = sheet.Defs(Enumerable.Range(0, sheet.F.Count));
                for (int i = 0; i < defs.Count; i++)
                {
                    Geometry.Transform x = OffsetOf(sheet.F[i], d);
                    defs[i].S = Dup(defs[i].S);
                    defs[i].S.Transform(x);
                    defs[i].Loops = defs[i].Loops.Select(l => l.Select(t => { var c = t.C.DuplicateCurve(); c.Transform(x); return new TrimDef(c, t.Key); }).ToList()).ToList();
                }
                return Build(defs, Tol);
            }
            Brep b1 = Moved(d1);
            if (!solid) return b1;
            Brep b0 = d0 == 0 ? sheet.DuplicateBrep() : Moved(d0);
            var parts = new List<Brep> { b0, b1 };
            foreach (var t in sheet.T.Where(t => sheet.E[t.Ei].Ti.Count == 1))
            {
                BrepFace f = sheet.F[sheet.L[t.Li].Fi];
                Curve c0 = t.Curve3d(), c1 = c0.DuplicateCurve();
                c1.Transform(OffsetOf(f, d1));
                if (d0 != 0) c0.Transform(OffsetOf(f, d0));
                parts.AddRange(Ruled(c0, c1));
            }
            var joined = JoinBreps(parts, Tol * 10);
            return joined.Length == 1 ? joined[0] : joined.OrderByDescending(x => x.F.Count).First();
        }

        /// <summary>A cylinder of the radius around a straight rail (a line), capped flat when asked.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || !(radius > 0)) return null;
            // Only a straight rail is accepted, and localBlending, fitRail and
            // angleToleranceRadians are ignored. RhinoCommon's CreatePipe sweeps along any rail
            // curve.
            if (!rail.IsLinear(Math.Max(absoluteTolerance, Tol))) throw new NotSupportedException("Brep.CreatePipe along a rail that is not a line");
            // Round caps throw here, whereas RhinoCommon supports PipeCapMode.Round.
            if (cap == PipeCapMode.Round) throw new NotSupportedException("Brep.CreatePipe with round caps");
            Point3d a = rail.PointAtStart, b = rail.PointAtEnd;
            var plane = new Plane(a, b - a);
            var tube = CreateFromSurface(new CylinderSurface(plane, radius, new Interval(0, 2 * Math.PI), new Interval(0, a.DistanceTo(b))));
            if (cap == PipeCapMode.None) return new[] { tube };
            var parts = new List<Brep> { tube };
            foreach (var o in new[] { a, b })
            {
                var circle = new NurbsCurve(new[] { new Piece(new ArcSeg(o, plane.XAxis * radius, plane.YAxis * radius, 0, 2 * Math.PI), 0, 2 * Math.PI, false) });
                parts.AddRange(CreatePlanarBreps(new[] { circle }, Tol));
            }
            return JoinBreps(parts, Tol * 10);
        }

        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, 0.0174532925199433);

        /// <summary>Joins neighbouring faces on one plane (facing the same way) into one face; true if any were merged.</summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            double tol = Math.Max(tolerance, Tol);
            var group = Enumerable.Range(0, F.Count).ToArray();
            int Find(int i) => group[i] == i ? i : group[i] = Find(group[i]);
            bool Same(BrepFace f, BrepFace g)
            {
                Chart a = f.Chart, b = g.Chart;
                if (a.Kind != 0 || b.Kind != 0) return false;
                Vector3d na = a.Fr.ZAxis * (a.Sense * (f.Rev ? -1 : 1)), nb = b.Fr.ZAxis * (b.Sense * (g.Rev ? -1 : 1));
                return na * nb >= Math.Cos(angleTolerance) && Math.Abs(a.Fr.DistanceTo(b.Fr.Origin)) <= tol;
            }
            foreach (var e in E.Where(e => e.Ti.Count == 2))
            {
                int f = L[T[e.Ti[0]].Li].Fi, g = L[T[e.Ti[1]].Li].Fi;
                if (f != g && Find(f) != Find(g) && Same(F[f], F[g])) group[Find(g)] = Find(f);
            }
            var groups = Enumerable.Range(0, F.Count).GroupBy(Find).Where(x => x.Count() > 1).ToList();
            if (groups.Count == 0) return false;
            var defs = new List<FaceDef>();
            var merged = new HashSet<int>(groups.SelectMany(x => x));
            defs.AddRange(Defs(Enumerable.Range(0, F.Count).Where(i => !merged.Contains(i))));
            foreach (var g in groups) defs.Add(MergedFace(g.ToList()));
            Take(Build(defs, Tol));
            return true;
        }

        /// <summary>One planar face from neighbouring coplanar faces: their trims on edges they do not share, chained into loops.</summary>
        FaceDef MergedFace(List<int> faces)
        {
            var set = new HashSet<int>(faces);
            var trims = faces.SelectMany(f => F[f].Li).SelectMany(l => L[l].Ti).Select(t => T[t])
                .Where(t => E[t.Ei].Ti.Count(o => set.Contains(L[T[o].Li].Fi)) < 2).ToList();
            var loops = new List<List<BrepTrim>>();
            var left = new List<BrepTrim>(trims);
            while (left.Count > 0)
            {
                var loop = new List<BrepTrim> { left[0] };
                left.RemoveAt(0);
                while (loop[loop.Count - 1].EndVertex != loop[0].StartVertex)
                {
                    int next = left.FindIndex(t => t.StartVertex == loop[loop.Count - 1].EndVertex);
                    if (next < 0) break;
                    loop.Add(left[next]);
                    left.RemoveAt(next);
                }
                loops.Add(loop);
            }
            Chart ch = F[faces[0]].Chart;
            var outer = loops.OrderByDescending(l => Math.Abs(Region2.LoopIntegral(l.SelectMany(t => ch.MapCurve(t.Curve3d())).ToList(), (x, y) => x))).First();
            Plane plane = ch.Fr;
            if (ch.Sense * (F[faces[0]].Rev ? -1 : 1) < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            var outerCurve = Curve.JoinCurves(outer.Select(t => t.Curve3d()), Tol * 10).First();
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in outerCurve.GetBoundingBox(true).GetCorners())
            {
                plane.ClosestParameter(p, out double x, out double y);
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            var def = new FaceDef { S = new PlaneSurface(plane, new Interval(x0, x1), new Interval(y0, y1)) };
            def.Loops.Add(outer.Select(t => new TrimDef(t.Curve3d(), E[t.Ei])).ToList());
            foreach (var l in loops.Where(l => l != outer)) def.Loops.Add(l.Select(t => new TrimDef(t.Curve3d(), E[t.Ei])).ToList());
            return def;
        }

        /// <summary>
        /// Blends line edges between two planar faces: the faces are cut back along rails parallel to the edge and a
        /// strip joins the rails, a cylinder tangent to both faces (Fillet, rolling ball of the radius) or a plane
        /// (Chamfer, rails at the radius from the edge, or where the rolling ball touches). Null when a rail misses its face.
        /// </summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
        {
            // BlendType.Blend throws in this stub, whereas RhinoCommon's CreateFilletEdges
            // supports it. Here only line edges between two planar faces are blended, each with
            // one radius.
            if (blendType == BlendType.Blend) throw new NotSupportedException("Brep.CreateFilletEdges with BlendType.Blend");
            double tol = Math.Max(tolerance, Tol);
            var edges = edgeIndices.ToList();
            var r0 = startRadii.ToList(); var r1 = endRadii.ToList();
            var cutters = new Dictionary<int, List<Seg2>>();   // per face: its rails, in its chart
            var drop = new List<(int face, Point3d inStrip)>();
            var strips = new List<Brep>();
            for (int k = 0; k < edges.Count; k++)
            {
                BrepEdge e = brep.E[edges[k]];
                double r = r0[Math.Min(k, r0.Count - 1)];
                // Differing start and end radii throw here. RhinoCommon accepts them and makes a
                // variable-radius blend.
                if (Math.Abs(r1[Math.Min(k, r1.Count - 1)] - r) > tol) throw new NotSupportedException("Brep.CreateFilletEdges with a varying radius");
                if (e.Ti.Count != 2 || !e.C.IsLinear(tol)) throw new NotSupportedException("Brep.CreateFilletEdges of an edge that is not a line between two faces");
                var fs = e.AdjacentFaces().Select(i => brep.F[i]).ToArray();
                if (fs.Any(f => f.Chart.Kind != 0)) throw new NotSupportedException("Brep.CreateFilletEdges between faces that are not planar");
                Point3d a = e.C.PointAtStart, b = e.C.PointAtEnd, m = 0.5 * (a + b);
                Vector3d d = b - a; d.Unitize();
                var u = new Vector3d[2];
                for (int i = 0; i < 2; i++)
                {
                    Chart ch = fs[i].Chart;
                    u[i] = Vector3d.CrossProduct(ch.Fr.ZAxis, d);
                    ch.ToChart(m + u[i] * Math.Max(10 * tol, 1e-3 * e.C.GetLength()), out double x, out double y);
                    if (ch.Reg.Classify(x, y, 0) == PointFaceRelation.Exterior) u[i] = -u[i];
                }
                double beta = Vector3d.VectorAngle(u[0], u[1]);
                if (beta > Math.PI - 1e-6) continue; // flat: nothing to blend
                double t = blendType == BlendType.Chamfer && railType == RailType.DistanceFromEdge ? r : r / Math.Tan(beta / 2);
                var rails = new Curve[2];
                for (int i = 0; i < 2; i++)
                {
                    Chart ch = fs[i].Chart;
                    double far = 10 * (e.C.GetLength() + t + 1);
                    var line = new LineCurve(a + u[i] * t - d * far, b + u[i] * t + d * far);
                    var segs = ch.MapCurve(line);
                    if (!cutters.TryGetValue(fs[i].Index, out var list)) cutters[fs[i].Index] = list = new List<Seg2>();
                    list.AddRange(segs);
                    drop.Add((fs[i].Index, m + u[i] * (t / 2)));
                    var onFace = segs.SelectMany(s => ch.Reg.Clip(s, tol)).Select(s => ch.To3d(s)).OrderBy(c => c.PointAt(c.Domain.Mid).DistanceTo(m + u[i] * t)).FirstOrDefault();
                    if (onFace == null) return null;
                    rails[i] = onFace;
                }
                if (blendType == BlendType.Chamfer) { strips.AddRange(Ruled(rails[0], rails[1])); continue; }
                // fillet: the arc from rail 0 to rail 1 about the axis, swept along the edge
                if (Math.Abs((rails[0].PointAtStart - a) * d - (rails[1].PointAtStart - a) * d) > tol && Math.Abs((rails[0].PointAtStart - a) * d - (rails[1].PointAtEnd - a) * d) > tol)
                    throw new NotSupportedException("Brep.CreateFilletEdges where the two faces end at different places along the edge");
                Point3d p0 = rails[0].PointAtStart, p1 = p0 + (u[1] - u[0]) * t;
                Vector3d bis = u[0] + u[1]; bis.Unitize();
                Point3d c = p0 - u[0] * t + bis * (r / Math.Sin(beta / 2));
                var arc = new NurbsCurve(new[] { new Piece(new ArcSeg(c, p0 - c, Vector3d.CrossProduct(d, p0 - c) * ((p1 - c) * Vector3d.CrossProduct(d, p0 - c) > 0 ? 1 : -1), 0, Math.PI - beta), 0, Math.PI - beta, false) });
                double len = (rails[0].PointAtEnd - rails[0].PointAtStart) * d;
                strips.Add(CreateFromSurface(Surface.CreateExtrusion(arc, d * len)));
            }
            var defs = new List<FaceDef>();
            foreach (var f in brep.F)
            {
                var pieces = cutters.TryGetValue(f.Index, out var list) ? SplitFace(f, list, false, tol) : null;
                var faceDefs = pieces ?? brep.Defs(new[] { f.Index });
                foreach (var fd in faceDefs)
                {
                    var probe = Build(new[] { fd }, tol).F[0].Chart;
                    bool inStrip = drop.Where(x => x.face == f.Index).Any(x => { probe.ToChart(x.inStrip, out double px, out double py); return probe.Reg.Classify(px, py, 0) != PointFaceRelation.Exterior; });
                    if (inStrip) continue;
                    fd.Loops = fd.Loops.Select(l => l.Select(x => new TrimDef(x.C, null)).ToList()).ToList();
                    defs.Add(fd);
                }
            }
            var parts = new List<Brep> { JoinDefs(defs, tol) };
            parts.AddRange(strips);
            return JoinBreps(parts, tol);
        }

        /// <summary>Merges pairs of edges that meet smoothly at a vertex of only those two edges and border the same faces; returns how many.</summary>
        internal int MergeAllEdges(double angleTolerance)
        {
            int merged = 0;
            for (bool again = true; again;)
            {
                again = false;
                foreach (var v in V)
                {
                    var es = v.Ei.Distinct().ToList();
                    if (es.Count != 2) continue;
                    BrepEdge a = E[es[0]], b = E[es[1]];
                    if (a.Vi0 == a.Vi1 || b.Vi0 == b.Vi1 || !a.AdjacentFaces().OrderBy(i => i).SequenceEqual(b.AdjacentFaces().OrderBy(i => i))) continue;
                    Vector3d ta = a.Vi1 == v.Index ? a.C.TangentAtEnd : -a.C.TangentAtStart, tb = b.Vi0 == v.Index ? b.C.TangentAtStart : -b.C.TangentAtEnd;
                    if (Vector3d.VectorAngle(ta, tb) > Math.Max(angleTolerance, 1e-9)) continue;
                    var defs = Defs(Enumerable.Range(0, F.Count));
                    var key = new object();
                    foreach (var loop in defs.SelectMany(d => d.Loops))
                        for (int i = 0; i < loop.Count; i++)
                        {
                            int j = (i + 1) % loop.Count;
                            if (!((loop[i].Key == a && loop[j].Key == b) || (loop[i].Key == b && loop[j].Key == a))) continue;
                            Curve c0 = loop[i].C, c1 = loop[j].C;
                            Curve m = c0.IsLinear(Tol) && c1.IsLinear(Tol) ? new LineCurve(c0.PointAtStart, c1.PointAtEnd) : Curve.JoinCurves(new[] { c0, c1 }, Tol * 10)[0];
                            loop[i] = new TrimDef(m, key);
                            loop.RemoveAt(j);
                            break;
                        }
                    Take(Build(defs, Tol));
                    merged++;
                    again = true;
                    break;
                }
            }
            return merged;
        }
    }
}
