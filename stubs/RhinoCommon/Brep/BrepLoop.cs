// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>A closed chain of trims of one face: the outer boundary (counter-clockwise in the surface parameters) or a hole (clockwise).</summary>
    public partial class BrepLoop : GeometryBase
    {
        internal Brep B;
        internal int Index, Fi;
        internal List<int> Ti = new List<int>();
        BrepLoopType type;

        internal BrepLoop(BrepFace f, BrepLoopType t)
        {
            B = f.B; Fi = f.Index; type = t;
            Index = B.L.Count; B.L.Add(this); f.Li.Add(Index);
        }

        public BrepTrimList Trims => new BrepTrimList(B, Ti);
        public BrepLoopType LoopType => type;
        public BrepFace Face => B.F[Fi];

        /// <summary>The loop's edges joined in loop order.</summary>
        public Curve To3dCurve()
        {
            var parts = Ti.Select(t => B.T[t].Curve3d()).ToList();
            return parts.Count == 1 ? parts[0] : Curve.JoinCurves(parts, Brep.Tol * 10).FirstOrDefault();
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (int t in Ti) box.Union(B.T[t].GetBoundingBox(accurate));
            return box;
        }

        public override bool Transform(Transform xform) => throw new NotSupportedException("Transform of a BrepLoop (transform its Brep)");

        /// <summary>Each trim's 2D curve: the edge sampled in trim direction and mapped to the surface parameters (a line when straight there).</summary>
        internal void MakeTrims2d()
        {
            Surface s = B.F[Fi].S;
            bool uClosed = s.IsClosed(0), vClosed = s.IsClosed(1);
            double pu = s.Domain(0).Length, pv = s.Domain(1).Length;
            double lastU = double.NaN, lastV = double.NaN;
            foreach (int ti in Ti)
            {
                var trim = B.T[ti];
                var c3 = trim.Curve3d();
                var pts = new List<Point3d>();
                foreach (var x in c3.P)
                {
                    int n = x.G is LineSeg ? 1 : 16;
                    for (int k = pts.Count == 0 ? 0 : 1; k <= n; k++)
                    {
                        s.ClosestPoint(x.G.At((double)k / n), out double u, out double v);
                        if (uClosed && !double.IsNaN(lastU)) u += Math.Round((lastU - u) / pu) * pu;
                        if (vClosed && !double.IsNaN(lastV)) v += Math.Round((lastV - v) / pv) * pv;
                        lastU = u; lastV = v;
                        pts.Add(new Point3d(u, v, 0));
                    }
                }
                Point3d a = pts[0], z = pts[pts.Count - 1];
                var chord = new Line(a, z);
                bool straight = a.DistanceTo(z) > 0 && pts.All(p => chord.DistanceTo(p, true) <= 1e-9 * (1 + a.DistanceTo(z)));
                trim.C2 = straight ? new LineCurve(a, z) : (Curve)new PolylineCurve(pts);
            }
        }
    }
}
