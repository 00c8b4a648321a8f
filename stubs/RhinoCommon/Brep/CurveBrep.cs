// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>
        /// The curve projected along direction onto the Brep's planar faces (the parts that land inside them),
        /// joined. Lines project anywhere; arcs only onto planes parallel to theirs.
        /// </summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            if (curve == null || brep == null || !direction.Unitize()) return new Curve[0];
            double tol = Math.Max(tolerance, Brep.Tol);
            var result = new List<Curve>();
            foreach (var f in brep.F)
            {
                Chart ch = f.Chart;
                if (ch.Kind != 0) throw new NotSupportedException("Curve.ProjectToBrep onto a face that is not planar");
                double den = direction * ch.Fr.ZAxis;
                if (Math.Abs(den) < 1e-12) continue;
                foreach (var x in curve.P)
                {
                    Point3d a = x.G.Start, b = x.G.End;
                    Point3d pa = a - (ch.Fr.DistanceTo(a) / den) * direction, pb = b - (ch.Fr.DistanceTo(b) / den) * direction;
                    Curve piece;
                    if (x.G is LineSeg) piece = new LineCurve(pa, pb);
                    else if (x.G is ArcSeg arc && arc.IsCircle && Math.Abs(arc.Axis * ch.Fr.ZAxis) > 1 - 1e-9)
                    {
                        piece = new NurbsCurve(new[] { new Piece(x.G, x.T0, x.T1, false) });
                        piece.Translate(pa - a);
                    }
                    else throw new NotSupportedException("Curve.ProjectToBrep of a curve piece that is neither a line nor an arc parallel to the face");
                    foreach (var s in ch.MapCurve(piece).SelectMany(s => ch.Reg.Clip(s, tol))) result.Add(ch.To3d(s));
                }
            }
            return Brep.Curves3d(result, tol);
        }
    }
}
