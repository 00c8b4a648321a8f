using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Unroller.CompensationStrategies;
using System;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Decorates another strategy by using a function to convert the thickness and hem height.
    /// Use only a <see cref="HemAllowanceFunctionStrategy"/> if the actual hem allowance is known.
    /// </summary>
    internal sealed class HemCorrectionFunctionStrategy : IBendCompensationStrategy
    {
        /// <summary>
        /// This returns a correction that may be negative, as long as the corrected length stays
        /// above zero.
        /// </summary>
        private readonly Func<double, double> _func;
        /// <summary>
        /// This class does not implement IHemAllowanceStrategy, so
        /// HemAllowance.WrapWithHemAllowance leaves it unwrapped.
        /// </summary>
        private readonly IBendCompensationStrategy _baseStrategy;

        /// <summary>
        /// Initializes a new strategy with a custom hem compensation function.
        /// </summary>
        /// <param name="baseStrategy">The underlying strategy to wrap.</param>
        /// <param name="func">
        /// The function that calculates hem compensation. 
        /// It receives: [Thickness in mm] 
        /// and returns: [Correction added to the hem length in mm].
        /// </param>
        /// <exception cref="ArgumentNullException">If <paramref name="baseStrategy"/> or <paramref name="func"/> is <see langword="null"/>.</exception>
        public HemCorrectionFunctionStrategy(IBendCompensationStrategy baseStrategy, Func<double, double> func)
        {
            _baseStrategy = baseStrategy ?? throw new ArgumentNullException(LocalizationHelper.Instance.baseStrategy);
            _func = func ?? throw new ArgumentNullException(LocalizationHelper.Instance.correctionFunction);
        }

        /// <summary>
        /// Forwards the bend calculation to the base strategy.
        /// </summary>
        public double GetBendCompensation(double angleRadians, double thickness, double radius, BendDirection direction)
            => _baseStrategy.GetBendCompensation(angleRadians, thickness, radius, direction);

        /// <summary>
        /// Calculates hem compensation.
        /// </summary>
        /// <param name="bendRadians">The value of the unbent hem edge added to the thickness.</param>
        /// <param name="thickness">The material thickness passed into the correction function.</param>
        /// <returns>Twice the sum of <paramref name="thickness"/> and <paramref name="bendRadians"/> plus the function result, always greater than 0.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the function result is not a number or the corrected length is not greater than 0.</exception>
        public double ComputeCorrectedLength(double bendRadians, double thickness)
        {
            // Only thickness reaches the function; bendRadians enters in the sum below.
            double compensationValue = _func.Invoke(thickness);
            // Validate the returned value
            if (double.IsNaN(compensationValue) || double.IsInfinity(compensationValue))
            {
                // NaN must be caught here, because result <= 0 is false for NaN and it would
                // otherwise be returned.
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.materialThickness, compensationValue, string.Format(LocalizationHelper.Instance.hemAllowanceIsNotNumber, compensationValue, thickness));
            }

            // For thickness 2, bendRadians 0.5 and correction −1: 2 × 2.5 − 1 = 4. A correction of
            // −5 gives 0 and throws.
            double result = (2 * (thickness + bendRadians)) + compensationValue;
            if (result <= 0)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.materialThickness, compensationValue, 
                    string.Format(LocalizationHelper.Instance.hemAllowanceMustBePositive, compensationValue, thickness) 
                    + string.Format(LocalizationHelper.Instance.hemAllowanceHemGapThickness, bendRadians, result) 
                    + LocalizationHelper.Instance.hemAllowanceAccountForOverlap);
            }

            return result;
        }
    }
}
