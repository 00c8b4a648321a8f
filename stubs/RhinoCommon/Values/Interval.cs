// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double T0 { get; set; }
        internal double T1 { get; set; }

        public double Min => T0 <= T1 ? T0 : T1;
        public double Max => T0 <= T1 ? T1 : T0;
        public double Mid => T0 == T1 ? T0 : 0.5 * (T0 + T1);
        /// <summary>Signed: negative for a decreasing interval.</summary>
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

        /// <summary>Maps 0..1 to T0..T1 (values outside extrapolate).</summary>
        public double ParameterAt(double normalizedParameter) =>
            IsValid && RhinoMath.IsValidDouble(normalizedParameter)
                ? (1.0 - normalizedParameter) * T0 + normalizedParameter * T1
                : RhinoMath.UnsetValue;

        /// <summary>The common part of a and b (increasing); an invalid (unset) interval when they do not overlap.</summary>
        public static Interval FromIntersection(Interval a, Interval b)
        {
            if (!a.IsValid || !b.IsValid) return Unset;
            double lo = Math.Max(a.Min, b.Min), hi = Math.Min(a.Max, b.Max);
            return lo <= hi ? new Interval(lo, hi) : Unset;
        }

        internal static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        // Inverse of ParameterAt, used inside the stand-in.
        internal double NormalizedParameterAt(double t) => T1 == T0 ? 0.0 : (t - T0) / (T1 - T0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }
}
