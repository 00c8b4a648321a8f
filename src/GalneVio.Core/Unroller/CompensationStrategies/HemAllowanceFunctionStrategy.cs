using GalneVio.Core.FaceNodes.Enums;
using System;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Decorates another strategy by using a function to convert the material thickness 
    /// to a dynamic hem allowance. All inputs and outputs are in millimeters.
    /// Dynamic means that it gets various thicknesses for various hems during unroll without caching.
    /// </summary>
    internal sealed class HemAllowanceFunctionStrategy : IBendCompensationStrategy, IHemAllowanceStrategy
    {
        /// <summary>
        /// Called on every hem request with no caching, so each hem may get a different thickness
        /// and result.
        /// </summary>
        private readonly Func<double, double> _func;
        private readonly IBendCompensationStrategy _baseStrategy;

        /// <summary>
        /// Initializes a new strategy with a hem allowance function.
        /// </summary>
        /// <param name="baseStrategy">The underlying strategy to wrap.</param>
        /// <param name="func">
        /// The function that calculates hem compensation. 
        /// It receives: [Thickness (mm)] 
        /// and returns: [Hem allowance in mm].
        /// </param>
        /// <exception cref="ArgumentNullException">If <paramref name="baseStrategy"/> or <paramref name="func"/> is <see langword="null"/>.</exception>
        public HemAllowanceFunctionStrategy(IBendCompensationStrategy baseStrategy, Func<double, double> func)
        {
            // Both are required because every call is forwarded to one or the other.
            _baseStrategy = baseStrategy ?? throw new ArgumentNullException(LocalizationHelper.Instance.baseStrategy);
            _func = func ?? throw new ArgumentNullException(LocalizationHelper.Instance.hemAllowanceFunction);
        }

        /// <summary>
        /// Forwards the bend calculation to the base strategy.
        /// </summary>
        public double GetBendCompensation(double angleRadians, double thickness, double radius, BendDirection direction)
            => _baseStrategy.GetBendCompensation(angleRadians, thickness, radius, direction);

        /// <summary>
        /// Calculates the hem compensation by passing the material thickness to the injected function.
        /// </summary>
        /// <param name="thickness">The thickness in millimeters input into the function.</param>
        /// <param name="bendDirection">The bend direction.</param>
        /// <returns>The hem allowance returned by the function.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If result is not greater than 0 or is <see cref="double.IsNaN(double)"/>.</exception>
        public double? GetHemCompensation(double thickness, BendDirection bendDirection)
        {
            // The bend direction is not passed on; the function sees thickness only.
            double hemCompensation = _func.Invoke(thickness);
            
            // This runs before the sign check because NaN compares false with 0 and would pass it,
            // and positive infinity is greater than 0.
            if (double.IsNaN(hemCompensation) || double.IsInfinity(hemCompensation))
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.materialThickness, hemCompensation, 
                    string.Format(LocalizationHelper.Instance.hemAllowanceIsNotNumber, hemCompensation, thickness));
            }

            // Zero is rejected as well, so a returned allowance is always strictly positive.
            if (hemCompensation <= 0)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.materialThickness, hemCompensation, 
                    string.Format(LocalizationHelper.Instance.hemAllowanceMustBePositive, hemCompensation, thickness) + LocalizationHelper.Instance.hemAllowanceAccountForOverlap);
            }

            return hemCompensation;
        }
    }
}
