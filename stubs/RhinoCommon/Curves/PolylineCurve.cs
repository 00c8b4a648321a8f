// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Line pieces through the points (repeated points dropped); segment i has the domain i..i+1 like RhinoCommon's.</summary>
    public partial class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) { P = Pieces(points); }
        internal PolylineCurve(Piece[] pieces) { P = pieces; }

        internal static Piece[] Pieces(IEnumerable<Point3d> points)
        {
            var pts = new List<Point3d>();
            foreach (var p in points)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-12) pts.Add(p);
            return Enumerable.Range(0, pts.Count - 1).Select(i => new Piece(new LineSeg(pts[i], pts[i + 1]), i, i + 1, i > 0)).ToArray();
        }
    }
}
