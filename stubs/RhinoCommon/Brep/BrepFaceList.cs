// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep b;
        readonly List<int> ids; // null: all of the Brep's

        internal BrepFaceList(Brep brep, List<int> indices = null) { b = brep; ids = indices; }

        public BrepFace this[int index] => ids == null ? b.F[index] : b.F[ids[index]];
        public int Count => ids == null ? b.F.Count : ids.Count;
        public IEnumerator<BrepFace> GetEnumerator() => (ids == null ? b.F : ids.Select(i => b.F[i])).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        // Every face of the stand-in lies on one smooth surface (its edges break at the kinks), and surfaces are
        // kept as they are: splitting kinky faces and shrinking surfaces have nothing to do.
        public bool SplitKinkyFaces() => true;
        /// <summary>
        /// kinkTolerance and compact are ignored, whereas Rhino uses them when splitting.
        /// </summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
        public bool ShrinkFaces() => true;
    }
}
