// Stand-in for RhinoCommon (Rhino 3D SDK): the stand-in's own plain text form of surfaces (for ToJSON/FromJSON). Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract partial class Surface
    {
        // One line of space-separated tokens, the class name first:
        //   PlaneSurface O X Y u0 u1 v0 v1 | CylinderSurface C X Y Z u0 u1 v0 v1
        //   NurbsSurface <curve A> <curve B> | Extrusion D height capped <profile curve>      (curves as Curve.ToText)
        internal override string ToText()
        {
            var t = new List<string> { GetType().Name };
            switch (this)
            {
                case PlaneSurface p: Curve.Num(t, p.O); Curve.Num(t, p.X, p.Y); Curve.Num(t, p.U.Min, p.U.Max, p.V.Min, p.V.Max); break;
                case CylinderSurface c: Curve.Num(t, c.C); Curve.Num(t, c.X, c.Y, c.Z); Curve.Num(t, c.U.Min, c.U.Max, c.V.Min, c.V.Max); break;
                case NurbsSurface n: t.Add(n.A.ToText()); t.Add(n.B.ToText()); break;
                case Extrusion x: Curve.Num(t, x.Direction); Curve.Num(t, x.Height, x.Capped ? 1 : 0); t.Add(x.Profile.ToText()); break;
                default: throw new NotSupportedException("ToJSON of " + GetType().Name);
            }
            return string.Join(" ", t);
        }

        internal static Surface FromText(string text) => Read(new Queue<string>(text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)));

        /// <summary>Reads one surface written by ToText from the front of the tokens.</summary>
        internal static Surface Read(Queue<string> t)
        {
            switch (t.Dequeue())
            {
                case nameof(PlaneSurface):
                    return new PlaneSurface(Curve.Pt(t), (Vector3d)Curve.Pt(t), (Vector3d)Curve.Pt(t), new Interval(Curve.D(t), Curve.D(t)), new Interval(Curve.D(t), Curve.D(t)));
                case nameof(CylinderSurface):
                    return new CylinderSurface(Curve.Pt(t), (Vector3d)Curve.Pt(t), (Vector3d)Curve.Pt(t), (Vector3d)Curve.Pt(t), new Interval(Curve.D(t), Curve.D(t)), new Interval(Curve.D(t), Curve.D(t)));
                case nameof(NurbsSurface):
                    return new NurbsSurface(Curve.Read(t), Curve.Read(t));
                case nameof(Extrusion):
                    Vector3d d = (Vector3d)Curve.Pt(t);
                    double h = Curve.D(t);
                    bool capped = Curve.D(t) != 0;
                    return new Extrusion(Curve.Read(t), d, h, capped);
                default: throw new NotSupportedException("FromJSON of this surface kind");
            }
        }
    }
}
