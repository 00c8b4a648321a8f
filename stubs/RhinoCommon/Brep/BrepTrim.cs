// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>A trim: the use of an edge by a loop; evaluates as its 2D curve in the face's surface parameters (z = 0).</summary>
    public partial class BrepTrim : Curve
    {
        internal Brep B;
        internal int Index, Li, Ei;
        internal bool Rev;
        internal Curve C2 = new LineCurve(Point3d.Origin, Point3d.Origin);
        BrepTrimType? type;

        internal BrepTrim(BrepLoop loop, BrepEdge e, bool rev)
        {
            B = loop.B; Li = loop.Index; Ei = e.Index; Rev = rev;
            Index = B.T.Count; B.T.Add(this); loop.Ti.Add(Index); e.Ti.Add(Index);
        }

        internal override Curve Proto => C2;

        /// <summary>The edge's 3D curve in this trim's direction.</summary>
        internal Curve Curve3d()
        {
            Curve c = B.E[Ei].C.DuplicateCurve();
            if (Rev) c.Reverse();
            return c;
        }

        public BrepEdge Edge => B.E[Ei];
        public bool IsReversed() => Rev;
        public BrepFace Face => B.F[B.L[Li].Fi];
        public BrepLoop Loop => B.L[Li];
        public BrepVertex StartVertex => B.V[Rev ? Edge.Vi1 : Edge.Vi0];
        public BrepVertex EndVertex => B.V[Rev ? Edge.Vi0 : Edge.Vi1];

        public BrepTrimType TrimType
        {
            get
            {
                if (type.HasValue) return type.Value;
                var e = Edge;
                if (e.Ti.Count == 1) return BrepTrimType.Boundary;
                foreach (int t in e.Ti) if (t != Index && B.T[t].Li == Li) return BrepTrimType.Seam;
                return BrepTrimType.Mated;
            }
            set => type = value;
        }
    }
}
