// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>An edge: a 3D curve shared by the trims that use it; evaluates as that curve.</summary>
    public partial class BrepEdge : Curve
    {
        internal Brep B;
        internal int Index, Vi0, Vi1;
        internal Curve C;
        internal List<int> Ti = new List<int>();

        internal BrepEdge(Brep b, Curve c) { B = b; C = c; Index = b.E.Count; b.E.Add(this); Tolerance = 0; }

        internal override Curve Proto => C;

        /// <summary>The face of each trim (a seam lists its face twice).</summary>
        public int[] AdjacentFaces() => Ti.Select(t => B.L[B.T[t].Li].Fi).ToArray();
        public int EdgeIndex => Index;
        public Curve EdgeCurve => C;
        public EdgeAdjacency Valence => Ti.Count == 0 ? EdgeAdjacency.None : Ti.Count == 1 ? EdgeAdjacency.Naked : Ti.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
        public int TrimCount => Ti.Count;
        public BrepVertex StartVertex => B.V[Vi0];
        public BrepVertex EndVertex => B.V[Vi1];
        public Brep Brep => B;
        public int[] TrimIndices() => Ti.ToArray();
        public double Tolerance { get; set; }
    }
}
