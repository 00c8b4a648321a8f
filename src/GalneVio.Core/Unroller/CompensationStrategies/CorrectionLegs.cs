using GalneVio.Contracts.Unrolling;
using System;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Converts a bend deduction into the K factor that reproduces it.
    /// </summary>
    internal static class CorrectionLegs
    {
        /// <summary>
        /// Calculates what K factor would compensate for given angle and measurement and supplied radius and thickness, just converts the function 
        /// result (K value) to another measurement type using K value, angle, radius and thickness.
        /// </summary>
        /// <param name="fromMeasure"> Changes how the flange legs are measured for bends of 90° and more. </param>
        public static double ComputeLegCorrection(double angleInRadians, double thickness, double radius, double bendDeduction, FlangeMeasure fromMeasure)
        {
            // For MaterialInside legs at 90° or more, tan(θ/2) is replaced by 1, its value at
            // exactly 90°. At 120° the term is therefore 2(r+T) instead of 3.46(r+T). Otherwise
            // this is the BendDeductionStrategy formula.
            return (((fromMeasure == FlangeMeasure.MaterialInside && angleInRadians >= Math.PI/2)
                ? (2 * (radius + thickness))
                : (2 * (radius + thickness) * Math.Tan(angleInRadians / 2)))
                    - bendDeduction) / (angleInRadians * thickness) - radius / thickness;
        }
    }
}
