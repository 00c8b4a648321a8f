// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public partial class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        internal readonly List<IntersectionEvent> Events = new List<IntersectionEvent>();
        public int Count => Events.Count;
        public IntersectionEvent this[int index] { get => Events[index]; set => Events[index] = value; }
        public IEnumerator<IntersectionEvent> GetEnumerator() => Events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
