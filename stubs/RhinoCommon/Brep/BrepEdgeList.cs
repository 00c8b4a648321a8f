// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly Brep b;
        readonly List<int> ids; // null: all of the Brep's

        internal BrepEdgeList(Brep brep, List<int> indices = null) { b = brep; ids = indices; }

        public BrepEdge this[int index] => ids == null ? b.E[index] : b.E[ids[index]];
        public int Count => ids == null ? b.E.Count : ids.Count;
        public IEnumerator<BrepEdge> GetEnumerator() => (ids == null ? b.E : ids.Select(i => b.E[i])).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public int MergeAllEdges(double angleTolerance) => b.MergeAllEdges(angleTolerance);
    }
}
