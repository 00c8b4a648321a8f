// Stand-in for RhinoCommon (Rhino 3D SDK): the stand-in's own plain text form of curves (for ToJSON/FromJSON). Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        // One line of space-separated tokens: the class name, the piece count, then per piece
        //   L t0 t1 joint A B | A t0 t1 joint C X Y a0 a1 | B t0 t1 joint P0 P1 P2 P3   (points and vectors as x y z).
        internal override string ToText()
        {
            var t = new List<string> { Proto.GetType().Name, P.Length.ToString(CultureInfo.InvariantCulture) };
            foreach (var x in P)
            {
                t.Add(x.G is LineSeg ? "L" : x.G is ArcSeg ? "A" : "B");
                Num(t, x.T0, x.T1, x.Joint ? 1 : 0);
                if (x.G is LineSeg l) Num(t, l.A, l.B);
                else if (x.G is ArcSeg a) { Num(t, a.C); Num(t, a.X, a.Y); Num(t, a.A0, a.A1); }
                else { var z = (BezSeg)x.G; Num(t, z.P0, z.P1, z.P2, z.P3); }
            }
            return string.Join(" ", t);
        }

        internal static Curve FromText(string text) => Read(new Queue<string>(text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)));

        /// <summary>Reads one curve written by ToText from the front of the tokens.</summary>
        internal static Curve Read(Queue<string> t)
        {
            string kind = t.Dequeue();
            int n = int.Parse(t.Dequeue(), CultureInfo.InvariantCulture);
            var p = new Piece[n];
            for (int i = 0; i < n; i++)
            {
                string g = t.Dequeue();
                double t0 = D(t), t1 = D(t);
                bool joint = D(t) != 0;
                Seg s = g == "L" ? new LineSeg(Pt(t), Pt(t))
                    : g == "A" ? new ArcSeg(Pt(t), (Vector3d)Pt(t), (Vector3d)Pt(t), D(t), D(t))
                    : (Seg)new BezSeg(Pt(t), Pt(t), Pt(t), Pt(t));
                p[i] = new Piece(s, t0, t1, joint);
            }
            switch (kind)
            {
                case nameof(LineCurve): return new LineCurve(p);
                case nameof(PolylineCurve): return new PolylineCurve(p);
                case nameof(PolyCurve): return new PolyCurve { P = p };
                default: return new NurbsCurve(p);
            }
        }

        internal static void Num(List<string> t, params double[] v) => t.AddRange(v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        internal static void Num(List<string> t, params Point3d[] v) { foreach (var p in v) Num(t, p.X, p.Y, p.Z); }
        internal static void Num(List<string> t, params Vector3d[] v) { foreach (var p in v) Num(t, p.X, p.Y, p.Z); }
        internal static double D(Queue<string> t) => double.Parse(t.Dequeue(), CultureInfo.InvariantCulture);
        internal static Point3d Pt(Queue<string> t) => new Point3d(D(t), D(t), D(t));
    }
}
