// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class BrepTrimList : IEnumerable<BrepTrim>
    {
        readonly Brep b;
        readonly List<int> ids; // null: all of the Brep's

        internal BrepTrimList(Brep brep, List<int> indices = null) { b = brep; ids = indices; }

        public BrepTrim this[int index] => ids == null ? b.T[index] : b.T[ids[index]];
        public int Count => ids == null ? b.T.Count : ids.Count;
        public IEnumerator<BrepTrim> GetEnumerator() => (ids == null ? b.T : ids.Select(i => b.T[i])).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
