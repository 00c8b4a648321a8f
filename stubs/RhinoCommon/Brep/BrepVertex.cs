// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial class BrepVertex : Point
    {
        internal Brep B;
        internal int Index;
        internal List<int> Ei = new List<int>();

        internal BrepVertex(Brep b, Point3d p) { B = b; Location = p; Index = b.V.Count; b.V.Add(this); }

        public int VertexIndex => Index;
        public int[] EdgeIndices() => Ei.ToArray();
    }
}
