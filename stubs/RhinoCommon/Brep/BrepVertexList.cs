// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly Brep b;
        readonly List<int> ids; // null: all of the Brep's

        internal BrepVertexList(Brep brep, List<int> indices = null) { b = brep; ids = indices; }

        public BrepVertex this[int index] => ids == null ? b.V[index] : b.V[ids[index]];
        public int Count => ids == null ? b.V.Count : ids.Count;
        public IEnumerator<BrepVertex> GetEnumerator() => (ids == null ? b.V : ids.Select(i => b.V[i])).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
