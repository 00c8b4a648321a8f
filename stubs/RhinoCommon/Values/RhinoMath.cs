// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double TwoPI = 2.0 * Math.PI;
        public const double ZeroTolerance = 2.3283064365386962890625e-10; // 2^-32
        /// <summary>
        /// Public in RhinoCommon; internal in this stub.
        /// </summary>
        internal const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);
        public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

        public static bool EpsilonEquals(double x, double y, double epsilon)
        {
            if (double.IsNaN(x) || double.IsNaN(y)) return false;
            if (double.IsInfinity(x) || double.IsInfinity(y)) return x == y;
            return Math.Abs(x - y) <= epsilon;
        }

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to) return 1.0;
            double a = MetersPerUnit(from), b = MetersPerUnit(to);
            return (a > 0 && b > 0) ? a / b : 1.0;
        }

        internal static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

        static double MetersPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1.0e-6;
                case UnitSystem.Millimeters: return 1.0e-3;
                case UnitSystem.Centimeters: return 1.0e-2;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Kilometers: return 1.0e3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Miles: return 1609.344;
                // Any unit without a case, not only None, makes UnitScale return 1 here, while
                // RhinoCommon also converts units such as yards and nanometers.
                default: return 0.0; // None: no scaling
            }
        }
    }
}
