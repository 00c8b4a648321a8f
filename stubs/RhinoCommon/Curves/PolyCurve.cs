// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Segments appended end to end; each keeps its own pieces, the segment breaks are remembered for Explode.</summary>
    public partial class PolyCurve : Curve
    {
        public PolyCurve() { }

        /// <summary>Appends the curve after the current end (its domain shifted to follow on); a line start snaps onto the end.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || curve.P.Length == 0 || (P.Length > 0 && IsClosed)) return false;
            var add = curve.P;
            if (P.Length == 0) { P = add.Select((x, k) => new Piece(x.G, x.T0, x.T1, k > 0 && x.Joint)).ToArray(); return true; }
            Point3d end = PointAtEnd;
            double shift = Domain.Max - add[0].T0;
            var moved = add.Select((x, k) => new Piece(x.G, x.T0 + shift, x.T1 + shift, k == 0 || x.Joint)).ToArray();
            if (moved[0].G is LineSeg l) moved[0].G = new LineSeg(end, l.B);
            P = P.Concat(moved).ToArray();
            return true;
        }

        public bool Append(Arc arc) => Append(arc.ToNurbsCurve());
        public bool Append(Line line) => Append(new LineCurve(line.From, line.To));
        public Curve[] Explode() => DuplicateSegments();
    }
}
