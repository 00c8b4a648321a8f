// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. What the Brep stand-in needs of surfaces:
// a private copy for a face, and the same surface with its normal reversed (faces keep OrientationIsReversed false).
using System;

namespace Rhino.Geometry
{
    public abstract partial class Surface
    {
        internal Surface DuplicateForBrep()
        {
            if (this is BrepFace f) return f.S.DuplicateForBrep();
            var s = (Surface)MemberwiseClone();
            if (s is NurbsSurface n) { n.A = n.A.DuplicateCurve(); n.B = n.B.DuplicateCurve(); }
            if (s is Extrusion x) x.Profile = x.Profile.DuplicateCurve();
            return s;
        }

        /// <summary>A copy whose normal points the other way, over the same points.</summary>
        internal Surface ReversedForBrep()
        {
            Surface s = DuplicateForBrep();
            switch (s)
            {
                case PlaneSurface p: p.Y = -p.Y; p.V = new Interval(-p.V.Max, -p.V.Min); break;
                case CylinderSurface c: c.Y = -c.Y; c.U = new Interval(-c.U.Max, -c.U.Min); break;
                case NurbsSurface n: var a = n.A; n.A = n.B; n.B = a; break;
                case Extrusion x: x.Profile.Reverse(); break;
                default: throw new NotSupportedException("Reversing a Brep face on a " + GetType().Name);
            }
            return s;
        }
    }
}
