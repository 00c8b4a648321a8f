using System;
using Common;
using GalneVio.Contracts.Unrolling;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Provides mechanics of <see cref="ConstantKFactorStrategy"/> (<see cref="ConstantKFactorStrategy.GetBendCompensation(double, double, double, GalneVio.Core.FaceNodes.Enums.BendDirection)"/>) as is without bend allowance.
    /// </summary>
    internal static class UndeductedFold
    {
        /// <summary>
        /// Calculates what k factor would compensate for unbend angle portrayed by <paramref name="unfoldedAngle"/>.
        /// </summary>
        /// <param name="unfoldedAngle">abs of bend angle on the edge to be compensated.</param>
        /// <param name="thickness">The specified in <see cref="UnrollOptions"/> material thickness in mm.</param>
        /// <param name="radius">The specified in <see cref="UnrollOptions"/> radius in mm.</param>
        /// <param name="constantMessage">The message string with description of limitations. </param>
        /// <returns>The K factor to divide bend allowance by.</returns>
        public static double ComputeFoldDeduction(double unfoldedAngle, double thickness, double radius, string constantMessage)
        {
            // Angles above UnitSettings.MaximumAngle are rejected. constantMessage is used only in
            // this message.
            if (unfoldedAngle > UnitSettings.MaximumAngle())
            {
                throw new ArgumentOutOfRangeException(null, 
                    string.Format(LocalizationHelper.Instance.kFactorAngleExceedsMaxLimit, unfoldedAngle * UnitSettings.DegreesPerRadian(), thickness) + 
                    string.Format(LocalizationHelper.Instance.kFactorMayPointBeyondMaximumEffectiveValue, radius, constantMessage) +
                    LocalizationHelper.Instance.kFactorCheckTableValuesOrConsiderDifferentSetup);
            }

            // This is the bend-deduction K formula with a deduction of zero. As the angle tends to
            // 0, it tends to (r + T)/T − r/T = 1, so returning 1.0 at zero keeps it continuous and
            // avoids 0/0. The result is not clamped: T = 2, r = 3 at 90° gives 1.683.
            return unfoldedAngle <= 0 ? 1.0 : (2 * (radius + thickness) * Math.Tan(unfoldedAngle / 2)) / (unfoldedAngle * thickness) - radius / thickness;
        }
    }
}
