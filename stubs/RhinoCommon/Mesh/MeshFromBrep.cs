// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Mesh.CreateFromBrep: each face's region is taken in
// its chart (Clipper2 cleans it and cuts a bend into strips no wider than the meshing angle), ear-clipped, and
// mapped back onto the plane or cylinder (a straight sweep: in its surface parameters).
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        /// <summary>One mesh per face.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            // Only the meshing angle is read from the parameters; RhinoCommon's mesher also
            // honours the parameters' other limits, such as tolerances and edge lengths.
            double maxAngle = (meshingParameters ?? MeshingParameters.Default).MaxAngle;
            return brep.F.Select(f => FaceMesh(f, maxAngle)).ToArray();
        }

        static Mesh FaceMesh(BrepFace f, double maxAngle)
        {
            Chart ch = f.Chart;
            // This stub throws for such a face; RhinoCommon meshes faces of any surface type.
            if (ch.Kind == 2 && ch.Sweep.IsZero) throw new NotSupportedException("Meshing a Brep face that is neither planar nor cylindrical nor a straight sweep (" + f.S.GetType().Name + ")");
            double strip = ch.Kind == 1 ? ch.R * maxAngle : double.MaxValue;
            var subject = new PathsD(ch.Reg.Polygons(maxAngle, strip).Select(p => new PathD(p.Select(q => new PointD(q[0], q[1])))));
            RectD box = Clipper.GetBounds(subject);
            int n = ch.Kind == 1 ? Math.Max(1, (int)Math.Ceiling((box.right - box.left) / strip)) : 1;
            double sigma = ch.Sense * (f.Rev ? -1 : 1);
            Vector3d normalPlane = sigma * ch.Fr.ZAxis;
            var mesh = new Mesh();
            var index = new Dictionary<(long, long), int>();
            int Vertex(PointD q)
            {
                var key = ((long)Math.Round(q.x * 1e8), (long)Math.Round(q.y * 1e8));
                if (index.TryGetValue(key, out int i)) return i;
                Point3d p = ch.At(q.x, q.y);
                Vector3d nv = normalPlane;
                if (ch.Kind == 1) { nv = p - ch.Fr.Origin; nv -= (nv * ch.Fr.ZAxis) * ch.Fr.ZAxis; nv.Unitize(); nv *= sigma; }
                if (ch.Kind == 2) nv = f.S.NormalAt(q.x, q.y) * sigma;
                mesh.V.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
                mesh.N.Add(new Vector3f((float)nv.X, (float)nv.Y, (float)nv.Z));
                return index[key] = mesh.V.Count - 1;
            }
            for (int k = 0; k < n; k++)
            {
                double x0 = n == 1 ? box.left - 1 : box.left + k * (box.right - box.left) / n, x1 = n == 1 ? box.right + 1 : box.left + (k + 1) * (box.right - box.left) / n;
                double y0 = Math.Min(box.top, box.bottom) - 1, y1 = Math.Max(box.top, box.bottom) + 1;
                var rect = new PathD { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) };
                var c = new ClipperD(8);
                c.AddSubject(subject);
                c.AddClip(new PathsD { rect });
                var tree = new PolyTreeD();
                c.Execute(ClipType.Intersection, FillRule.EvenOdd, tree);
                foreach (var (outer, holes) in Regions(tree))
                    foreach (var t in EarClip(outer, holes))
                    {
                        int a = Vertex(t[0]), b = Vertex(t[1]), d = Vertex(t[2]);
                        if (a != b && b != d && d != a) mesh.Fa.Add(sigma > 0 ? new MeshFace(a, b, d) : new MeshFace(a, d, b));
                    }
            }
            return mesh;
        }

        /// <summary>Each outer polygon of the tree with its holes (islands inside holes come as outers again).</summary>
        static IEnumerable<(PathD, List<PathD>)> Regions(PolyPathD node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outer = (PolyPathD)node[i];
                var holes = new List<PathD>();
                for (int j = 0; j < outer.Count; j++)
                {
                    holes.Add(((PolyPathD)outer[j]).Polygon);
                    foreach (var r in Regions((PolyPathD)outer[j])) yield return r;
                }
                yield return (outer.Polygon, holes);
            }
        }

        static double Cross(PointD o, PointD a, PointD b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        static double Area(PathD p) { double s = 0; for (int i = 0; i < p.Count; i++) s += Cross(new PointD(0, 0), p[i], p[(i + 1) % p.Count]); return s / 2; }

        /// <summary>Triangles of a polygon with holes: holes bridged into the outer boundary, then ears clipped.</summary>
        static List<PointD[]> EarClip(PathD outer, List<PathD> holes)
        {
            var poly = new List<PointD>(outer);
            if (Area(outer) < 0) poly.Reverse();
            foreach (var h in holes.OrderByDescending(h => h.Max(q => q.x)))
            {
                var hole = new List<PointD>(h);
                if (Area(h) > 0) hole.Reverse();
                int m = hole.IndexOf(hole.OrderByDescending(q => q.x).First());
                // the nearest boundary vertex that sees the hole's rightmost vertex
                int best = -1; double bestD = double.MaxValue;
                for (int i = 0; i < poly.Count; i++)
                {
                    double d = Math.Pow(poly[i].x - hole[m].x, 2) + Math.Pow(poly[i].y - hole[m].y, 2);
                    if (d < bestD && Visible(poly, holes, hole[m], poly[i])) { bestD = d; best = i; }
                }
                if (best < 0) best = poly.IndexOf(poly.OrderBy(q => Math.Pow(q.x - hole[m].x, 2) + Math.Pow(q.y - hole[m].y, 2)).First());
                var splice = new List<PointD>();
                for (int k = 0; k <= hole.Count; k++) splice.Add(hole[(m + k) % hole.Count]);
                splice.Add(poly[best]);
                poly.InsertRange(best + 1, splice);
            }
            var tris = new List<PointD[]>();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count && !cut; i++)
                {
                    PointD a = poly[idx[(i + idx.Count - 1) % idx.Count]], b = poly[idx[i]], c = poly[idx[(i + 1) % idx.Count]];
                    if (Cross(a, b, c) <= 0) continue;
                    bool empty = true;
                    foreach (int j in idx)
                    {
                        PointD p = poly[j];
                        if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
                        if (Cross(a, b, p) > 0 && Cross(b, c, p) > 0 && Cross(c, a, p) > 0) { empty = false; break; }
                    }
                    if (!empty) continue;
                    tris.Add(new[] { a, b, c });
                    idx.RemoveAt(i);
                    cut = true;
                }
                if (!cut) idx.RemoveAt(0); // degenerate rest (collinear or touching): drop a vertex
            }
            if (idx.Count == 3 && Cross(poly[idx[0]], poly[idx[1]], poly[idx[2]]) > 0) tris.Add(new[] { poly[idx[0]], poly[idx[1]], poly[idx[2]] });
            return tris;
        }

        static bool Same(PointD a, PointD b) => a.x == b.x && a.y == b.y;

        /// <summary>True when the segment a-b crosses no edge of the polygon or the holes (edges touching a or b aside).</summary>
        static bool Visible(List<PointD> poly, List<PathD> holes, PointD a, PointD b)
        {
            foreach (var ring in new[] { (IList<PointD>)poly }.Concat(holes))
                for (int i = 0; i < ring.Count; i++)
                {
                    PointD p = ring[i], q = ring[(i + 1) % ring.Count];
                    if (Same(p, a) || Same(p, b) || Same(q, a) || Same(q, b)) continue;
                    if (Cross(a, b, p) * Cross(a, b, q) < 0 && Cross(p, q, a) * Cross(p, q, b) < 0) return false;
                }
            return true;
        }
    }
}
