// Stand-in for RhinoCommon (Rhino 3D SDK): the stand-in's own plain text form of Breps (for ToJSON/FromJSON). Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        // Tokens: face count; per face: <surface as Surface.ToText> reversed loopCount; per loop: trimCount;
        // per trim: edgeIndex <its 3D curve in loop direction as Curve.ToText>. Trims with one edge index share that edge.
        internal override string ToText()
        {
            var t = new List<string> { F.Count.ToString(CultureInfo.InvariantCulture) };
            foreach (var f in F)
            {
                t.Add(f.S.ToText());
                t.Add(f.Rev ? "1" : "0");
                t.Add(f.Li.Count.ToString(CultureInfo.InvariantCulture));
                foreach (int li in f.Li)
                {
                    t.Add(L[li].Ti.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (int ti in L[li].Ti) { t.Add(T[ti].Ei.ToString(CultureInfo.InvariantCulture)); t.Add(T[ti].Curve3d().ToText()); }
                }
            }
            return string.Join(" ", t);
        }

        internal static Brep FromText(string text)
        {
            var t = new Queue<string>(text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            int Int() => int.Parse(t.Dequeue(), CultureInfo.InvariantCulture);
            var keys = new Dictionary<int, object>();
            var defs = new List<FaceDef>();
            for (int f = Int(); f > 0; f--)
            {
                var def = new FaceDef { S = Surface.Read(t), Rev = Int() != 0 };
                for (int l = Int(); l > 0; l--)
                {
                    var loop = new List<TrimDef>();
                    for (int n = Int(); n > 0; n--)
                    {
                        int e = Int();
                        if (!keys.TryGetValue(e, out object key)) keys[e] = key = new object();
                        loop.Add(new TrimDef(Curve.Read(t), key));
                    }
                    def.Loops.Add(loop);
                }
                defs.Add(def);
            }
            return Build(defs, Tol);
        }
    }
}
