// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>A mesh of triangles and quads (D == C for a triangle) with optional vertex normals and texture coordinates.</summary>
    public partial class Mesh : GeometryBase
    {
        internal readonly List<Point3f> V = new List<Point3f>();
        internal readonly List<MeshFace> Fa = new List<MeshFace>();
        internal readonly List<Vector3f> N = new List<Vector3f>();
        internal readonly List<Point2f> Tc = new List<Point2f>();

        public Mesh() { }

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshTextureCoordinateList TextureCoordinates => new MeshTextureCoordinateList(this);

        public override bool IsValid => V.Count > 0 && Fa.Count > 0 && Fa.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < V.Count));

        public void Append(Mesh other)
        {
            if (other == null) return;
            int n = V.Count;
            bool normals = N.Count == n && other.N.Count == other.V.Count, tcs = Tc.Count == n && other.Tc.Count == other.V.Count;
            V.AddRange(other.V);
            Fa.AddRange(other.Fa.Select(f => new MeshFace(f.A + n, f.B + n, f.C + n, f.D + n)));
            if (normals) N.AddRange(other.N); else N.Clear();
            if (tcs) Tc.AddRange(other.Tc); else Tc.Clear();
        }

        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }

        /// <summary>Drops vertices that no face uses.</summary>
        public bool Compact()
        {
            var used = new SortedSet<int>(Fa.SelectMany(f => new[] { f.A, f.B, f.C, f.D }));
            var map = new Dictionary<int, int>();
            foreach (int i in used) map[i] = map.Count;
            List<T> Keep<T>(List<T> l) => l.Count == V.Count ? used.Select(i => l[i]).ToList() : l;
            var v = Keep(V); var n = Keep(N); var t = Keep(Tc);
            V.Clear(); V.AddRange(v); N.Clear(); N.AddRange(n); Tc.Clear(); Tc.AddRange(t);
            for (int k = 0; k < Fa.Count; k++) { var f = Fa[k]; Fa[k] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            return true;
        }

        public Mesh DuplicateMesh() { var m = new Mesh(); m.Append(this); return m; }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) { Point3d p = xform * (Point3d)V[i]; V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            // Existing vertex normals are recomputed from the faces rather than carried through
            // the transform as Rhino does, so normals that were set by hand are replaced.
            if (N.Count > 0) Normals.ComputeNormals();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in V) box.Union(p);
            return box;
        }

        /// <summary>The closest point on the faces (within maximumDistance when it is positive); null if none.</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            for (int i = 0; i < Fa.Count; i++)
            {
                var f = Fa[i];
                foreach (var tri in f.IsQuad ? new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } } : new[] { new[] { 0, 1, 2 } })
                {
                    int[] idx = { f.A, f.B, f.C, f.D };
                    Point3d a = V[idx[tri[0]]], b = V[idx[tri[1]]], c = V[idx[tri[2]]];
                    Point3d p = ClosestOnTriangle(testPoint, a, b, c, out double wa, out double wb, out double wc);
                    double d = p.DistanceTo(testPoint);
                    if ((maximumDistance > 0 && d > maximumDistance) || (best != null && d >= best.Distance)) continue;
                    var t = new double[4];
                    t[tri[0]] += wa; t[tri[1]] += wb; t[tri[2]] += wc;
                    best = new MeshPoint(i, t, p, d);
                }
            }
            return best;
        }

        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, n = Vector3d.CrossProduct(ab, ac);
            double nn = n * n;
            if (nn > 0)
            {
                Point3d q = p - ((p - a) * n / nn) * n;
                wb = Vector3d.CrossProduct(q - a, ac) * n / nn;
                wc = Vector3d.CrossProduct(ab, q - a) * n / nn;
                wa = 1 - wb - wc;
                if (wa >= 0 && wb >= 0 && wc >= 0) return q;
            }
            // outside: the closest of the three sides
            Point3d best = a; double bd = double.MaxValue; wa = 1; wb = wc = 0;
            foreach (var (s, e, i, j) in new[] { (a, b, 0, 1), (b, c, 1, 2), (c, a, 2, 0) })
            {
                Point3d x = new Line(s, e).ClosestPoint(p, true);
                double d = x.DistanceTo(p);
                if (d >= bd) continue;
                bd = d; best = x;
                double l = s.DistanceTo(e), u = l > 0 ? s.DistanceTo(x) / l : 0;
                var w = new double[3]; w[i] = 1 - u; w[j] = u;
                wa = w[0]; wb = w[1]; wc = w[2];
            }
            return best;
        }
    }
}
