// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Flattens a one-face Brep on a plane or a cylinder onto the world XY plane (its chart: plane coordinates, or
    /// arc length and height on a cylinder), the face's normal turned to +Z, with the curves that follow it.
    /// </summary>
    public partial class Unroller
    {
        readonly Brep brep;
        readonly List<Curve> following = new List<Curve>();
        readonly Dictionary<Curve, int> made = new Dictionary<Curve, int>();

        public Unroller(Brep brep) { this.brep = brep; }

        public void AddFollowingGeometry(Curve curve) { if (curve != null) following.Add(curve); }

        /// <summary>Which following curve an unrolled curve came from; -1 if none.</summary>
        public int FollowingGeometryIndex(Curve curve) => curve != null && made.TryGetValue(curve, out int i) ? i : -1;

        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            unrolledPoints = new Point3d[0];
            unrolledDots = new TextDot[0];
            if (brep == null || brep.F.Count != 1) throw new NotSupportedException("Unroller of a Brep with " + brep?.F.Count + " faces (one face only)");
            BrepFace f = brep.F[0];
            Chart ch = f.Chart;
            if (ch.Kind == 2) throw new NotSupportedException("Unroller of a face that is neither planar nor cylindrical");
            double mirror = ch.Sense * (f.Rev ? -1 : 1);
            Curve Flat(Seg2 s) => s.IsArc
                ? new NurbsCurve(new[] { new Piece(new ArcSeg(new Point3d(mirror * s.Cx, s.Cy, 0), new Vector3d(mirror * s.R, 0, 0), new Vector3d(0, s.R, 0), s.A0, s.A1), 0, Math.Abs(s.A1 - s.A0), false) })
                : (Curve)new LineCurve(new Point3d(mirror * s.X0, s.Y0, 0), new Point3d(mirror * s.X1, s.Y1, 0));
            var loops = ch.Reg.Loops.Select(l => Curve.JoinCurves(l.Select(Flat), Brep.Tol * 10).First()).ToList();
            var flat = Brep.CreatePlanarBreps(loops, Brep.Tol * 10);
            var curves = new List<Curve>();
            made.Clear();
            for (int i = 0; i < following.Count; i++)
                foreach (var c in Curve.JoinCurves(ch.MapCurve(following[i]).Select(Flat), Brep.Tol * 10))
                {
                    made[c] = i;
                    curves.Add(c);
                }
            unrolledCurves = curves.ToArray();
            return flat;
        }
    }
}
