// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class BrepLoopList : IEnumerable<BrepLoop>
    {
        readonly Brep b;
        readonly List<int> ids; // null: all of the Brep's

        internal BrepLoopList(Brep brep, List<int> indices = null) { b = brep; ids = indices; }

        public BrepLoop this[int index] => ids == null ? b.L[index] : b.L[ids[index]];
        public int Count => ids == null ? b.L.Count : ids.Count;
        public IEnumerator<BrepLoop> GetEnumerator() => (ids == null ? b.L : ids.Select(i => b.L[i])).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
