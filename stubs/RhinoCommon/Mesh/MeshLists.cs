// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh m;
        internal MeshVertexList(Mesh mesh) { m = mesh; }
        public int Count { get => m.V.Count; set => Resize(m.V, value); }
        public Point3f this[int index] { get => m.V[index]; set => m.V[index] = value; }
        public IEnumerator<Point3f> GetEnumerator() => m.V.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        internal static void Resize<T>(List<T> l, int n) { if (n < l.Count) l.RemoveRange(n, l.Count - n); while (l.Count < n) l.Add(default(T)); }
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh m;
        internal MeshFaceList(Mesh mesh) { m = mesh; }
        public int Count { get => m.Fa.Count; set => MeshVertexList.Resize(m.Fa, value); }
        public MeshFace this[int index] { get => m.Fa[index]; set => m.Fa[index] = value; }
        public Point3d GetFaceCenter(int faceIndex)
        {
            var f = m.Fa[faceIndex];
            var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            return new Point3d(idx.Average(i => m.V[i].X), idx.Average(i => m.V[i].Y), idx.Average(i => m.V[i].Z));
        }
        public IEnumerator<MeshFace> GetEnumerator() => m.Fa.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh m;
        internal MeshVertexNormalList(Mesh mesh) { m = mesh; }
        public int Count { get => m.N.Count; set => MeshVertexList.Resize(m.N, value); }
        public Vector3f this[int index] { get => m.N[index]; set => m.N[index] = value; }

        /// <summary>Each vertex normal: the area-weighted average of its faces' normals.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[m.V.Count];
            foreach (var f in m.Fa)
            {
                var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                Point3d a = m.V[idx[0]];
                for (int k = 1; k + 1 < idx.Length; k++)
                {
                    Vector3d n = Vector3d.CrossProduct((Point3d)m.V[idx[k]] - a, (Point3d)m.V[idx[k + 1]] - a);
                    foreach (int i in idx) sum[i] += n;
                }
            }
            m.N.Clear();
            foreach (var n in sum) { var u = n; u.Unitize(); m.N.Add(new Vector3f((float)u.X, (float)u.Y, (float)u.Z)); }
            return m.V.Count > 0;
        }

        public IEnumerator<Vector3f> GetEnumerator() => m.N.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        readonly Mesh m;
        internal MeshTextureCoordinateList(Mesh mesh) { m = mesh; }
        public void Clear() => m.Tc.Clear();
        public int Count { get => m.Tc.Count; set => MeshVertexList.Resize(m.Tc, value); }
        public bool SetTextureCoordinates(Point2f[] textureCoordinates)
        {
            if (textureCoordinates == null || textureCoordinates.Length != m.V.Count) return false;
            m.Tc.Clear(); m.Tc.AddRange(textureCoordinates);
            return true;
        }
        public Point2f this[int index] { get => m.Tc[index]; set => m.Tc[index] = value; }
        public IEnumerator<Point2f> GetEnumerator() => m.Tc.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
