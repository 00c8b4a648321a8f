/*
 * Small bend helpers. ComputeSignedBend negates factor·length, or negates length minus that
 * product's magnitude when value exceeds threshold by more than tolerance; e.g. factor 0.4 and
 * length 10 give -4, or -6 past the threshold.
 */
namespace Common
{
    internal static class BendCalculator
    {
        public static double ComputeSignedBend(double factor, double length, double value, double threshold) { double result = factor * length; if (value > threshold + UnitSettings.AbsoluteTolerance()) result = length - System.Math.Abs(result); return -result; }
        public static bool IsGreaterWithTolerance(double value, double reference) { return value > reference + UnitSettings.AbsoluteTolerance(); }
    }
}
