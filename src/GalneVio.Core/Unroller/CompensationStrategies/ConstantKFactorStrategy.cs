using System;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Standard K-Factor strategy using a constant K value for all bend angles.
    /// 
    /// <para><strong>General Theory:</strong></para>
    /// <para>In sheet metal bending:</para>
    /// <list type="bullet">
    /// <item>The neutral axis (NA) runs through the thickness, typically offset from the center</item>
    /// <item>K-Factor represents the NA position expressed as a fraction of thickness: K = NA / T, where T is sheet thickness</item>
    /// <item>When a sheet is bent, material on the inside compresses and material on the outside stretches</item>
    /// <item>The neutral axis experiences no length change during bending (theoretically)</item>
    /// </list>
    /// 
    /// <para><strong>Typical Values:</strong></para>
    /// <list type="bullet">
    /// <item>K-Factor range: 0.33 to 0.50 (depends on material, tooling, bend method)</item>
    /// <item>K = 0.45: positioned slightly inside center (45% from inner edge) - typical for aluminum/mild steel</item>
    /// </list>
    /// 
    /// <para><strong>K-Factor Limitations:</strong></para>
    /// <list type="bullet">
    /// <item>Most accurate for 90° bends with standard radii (R/T &gt; 1)</item>
    /// <item>Tends to be less accurate for acute angles (&lt;30°) and very large angles (&gt;120°)</item>
    /// <item>Deviations up to 5° from 90° typically introduce larger than desired errors, especially for small radii</item>
    /// <item>For higher precision on large bends or tight radii, consider BendDeductionStrategy instead</item>
    /// </list>
    /// </summary>
    /// <example>
    /// <code>
    /// // Create a strategy with K-Factor = 0.47 for a sheet with thickness = 2.0mm
    /// // Neutral axis will be positioned at 0.47 * 2.0 = 0.94mm from inner surface
    /// var strategy = new ConstantKFactorStrategy(0.47);
    /// 
    /// // Get the K-Factor for a 90° bend with inner radius = 3.0mm
    /// double bendAngleRadians = Math.PI / 2;  // 90 degrees
    /// double thickness = 2.0;
    /// double innerRadius = 3.0;
    /// double kFactor = strategy.GetBendCompensation(bendAngleRadians, thickness, innerRadius, BendDirection.Up);
    /// 
    /// // Result: 0.47 for any bend angle
    /// </code>
    /// </example>
    internal class ConstantKFactorStrategy : IBendCompensationStrategy, IHemAllowanceStrategy
    {
        /// <summary>
        /// Standard K-Factor value used in calculations (0.45).
        /// </summary>
        public const double DefaultKFactor = 0.45;

        /// <summary>
        /// The constructor check keeps this within [0, 1]. It is returned unchanged for every
        /// angle, thickness, radius and direction.
        /// </summary>
        private readonly double _k;
        /// <summary>
        /// Hem allowance as multiple of material's thickness.
        /// </summary>
        private readonly double? _hemMultiplier;

        /// <summary>
        /// Creates constant K factor compensation.
        /// </summary>
        public ConstantKFactorStrategy(double kFactor) : this(kFactor, 2.793)
        { }

        /// <summary>
        /// Creates constant K factor compensation.
        /// </summary>
        /// <param name="thicknessDoublingMultiplier"> Closed hem allowance. Null if hemm is unsupported. </param>
        public ConstantKFactorStrategy(double kFactor, double? thicknessDoublingMultiplier)
        {
            // The comparisons are negated so that NaN fails both and is rejected; kFactor < 0 ||
            // kFactor > 1 would let NaN through.
            if (!(kFactor >= 0) || !(kFactor <= 1))
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.kFactor, kFactor, LocalizationHelper.Instance.kFactorMustBeBetween0And1);
            }
            this._k = kFactor;
            // Null turns hems off for this strategy. The one-argument constructor passes 2.793,
            // the same as HemAllowance.HemRatio.
            _hemMultiplier = thicknessDoublingMultiplier;
        }

        /// <summary>
        /// This is rebuilt on each access from the localized texts, with DefaultKFactor formatted
        /// in.
        /// </summary>
        public static string Description => string.Format(LocalizationHelper.Instance.standardKFactorDoc, DefaultKFactor) + LocalizationHelper.Instance.limitations;

        /// <summary>
        /// Gets the constant K-Factor value.
        /// </summary>
        public double GetBendCompensation(double angleInRadians, double thickness, double radius, BendDirection bendDirection)
        {
            return this._k;
        }

        /// <summary>
        /// Gets the hem allowance as the material's thikness times <see cref="_hemMultiplier"/>.
        /// </summary>
        public double? GetHemCompensation(double thickness, BendDirection bendDirection)
        {
            // Null, not zero, tells the caller that hems are unsupported.
            if (!_hemMultiplier.HasValue)
            {
                return null;
            }

            // For example, 2.793 × 2 mm = 5.586 mm.
            return _hemMultiplier.Value * thickness;
        }
    }
}
