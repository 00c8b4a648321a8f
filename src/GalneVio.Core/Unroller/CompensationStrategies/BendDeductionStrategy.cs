using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Provides bend allowance deduction using empirically-determined lookup tables.
    /// Lookup tables are created based on practical experience.
    /// This strategy looks up the measured real-world bend deduction values for various bend angles.
    /// </summary>
    /// <remarks>
    /// <para><strong>Lookup Table Structure:</strong></para>
    /// <para>The bend deduction table contains empirical data mapping bend angles (in degrees) to
    /// measured deduction values (the difference between folded and unfolded geometry lengths).</para>
    /// 
    /// <para><strong>Bend Deduction vs Bend Allowance:</strong></para>
    /// <list type="bullet">
    /// <item>Bend Deduction = measured difference between folded and unfolded geometry</item>
    /// <item>Often defined as 2 × setback - bend allowance</item>
    /// <item>Provides more accurate results than K-factor approach for large bends</item>
    /// </list>
    /// </remarks>
    internal class BendDeductionStrategy : IBendCompensationStrategy
    {
        /// <summary>
        /// Keys are angles in degrees. The caller's dictionary is kept without copying, while the
        /// interpolator gets copies of its keys and values, so the dictionary must not change after
        /// construction.
        /// </summary>
        private readonly Dictionary<double, double> _bendDeductionTable;
        
        /// <summary>
        /// GetBendCompensation returns this for angles outside UnitSettings.IsWithinAngleRange,
        /// before any table lookup. Null means the zero-deduction K-factor from UndeductedFold is
        /// used instead.
        /// </summary>
        private readonly double? _interpolationFallback;
        private readonly InterpolationTable _interpolator;
        /// <summary>
        /// When true, no interpolator is built, so any angle that is not an exact table key throws.
        /// </summary>
        private readonly bool _useZeroAsFallback;

        /// <summary>
        /// Initializes a new instance of <see cref="BendDeductionStrategy"/> with a bend deduction table.
        /// </summary>
        /// <param name="bendDeductionTable">Dictionary mapping bend angles (in degrees) to bend deduction values.</param>
        public BendDeductionStrategy(Dictionary<double, double> bendDeductionTable, double? interpolationFallback = null, bool useZeroAsFallback = false)
        {
            _bendDeductionTable = bendDeductionTable;
            _useZeroAsFallback = useZeroAsFallback;
            _interpolationFallback = interpolationFallback;
            if (!useZeroAsFallback)
            {
                // Keys and Values of a Dictionary enumerate in matching order, so the two lists
                // pair each angle with its deduction.
                _interpolator = new InterpolationTable(
                    bendDeductionTable.Keys.ToList(),
                    bendDeductionTable.Values.ToList(),
                    0,
                    360,
                    double.MinValue,
                    double.MaxValue,
                    false);
            }
        }

        /// <summary>
        /// Gets the K-factor that reproduces the bend deduction taken from the empirical lookup table.
        /// Angles outside the supported range use the fallback value, or the K-factor of a fold without bend deduction.
        /// </summary>
        /// <param name="angleInRadians">The bend angle in radians (internal angle: 0 = flat, π/2 = 90° bend, etc.).</param>
        /// <param name="thickness"> Sheet thickness. </param>
        /// <param name="radius">The bend radius.</param>
        /// <param name="direction">The bend direction.</param>
        /// <returns>The K-factor matching the bend deduction.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the computed K-factor is outside [0, 1].</exception>
        public double GetBendCompensation(double angleInRadians, double thickness, double radius, BendDirection direction)
        {
            // The sign and the bend direction are dropped, so up and down bends of equal size
            // share one deduction.
            double absAngle = Math.Abs(angleInRadians);
            if (!UnitSettings.IsWithinAngleRange(absAngle))
            {
                // This value bypasses the [0, 1] checks below. SeedObjectConstants.KFactorStandard
                // only goes into the error text.
                return _interpolationFallback ?? UndeductedFold.ComputeFoldDeduction(absAngle, thickness, radius, SeedObjectConstants.KFactorStandard);
            }
            double bendDeduction = this.GetBendDeduction(absAngle);
            // K = (2×(r+T)×Tan(θ/2) - bendDeduction) / (θ×T) - r/T
            double kFactor = ((2 * (radius + thickness) * Math.Tan(absAngle / 2)) - bendDeduction) / (absAngle * thickness) - radius / thickness;
            // K drops below 0 once the deduction exceeds 2(r+T)tan(θ/2) − rθ, which is about 5.29
            // for the values above.
            if (kFactor < 0)
            {
                throw new ArgumentOutOfRangeException(null, string.Format(LocalizationHelper.Instance.bendDeductionComputedKFactorIsNegative, bendDeduction, absAngle * UnitSettings.DegreesPerRadian()) + string.Format(LocalizationHelper.Instance.bendDeductionCalculatedKFactor, kFactor));
            }
            // K exceeds 1 once the deduction is below 2(r+T)tan(θ/2) − (r+T)θ, which is about 2.15
            // for the values above, so a zero deduction at 90° already throws.
            if (kFactor > 1)
            {
                throw new ArgumentOutOfRangeException(null, string.Format(LocalizationHelper.Instance.bendDeductionCalculatedKFactorExceedsLimit, bendDeduction, absAngle * UnitSettings.DegreesPerRadian()) +
                                                            string.Format(LocalizationHelper.Instance.bendDeductionInvalidKFactor, kFactor) +
                                                            LocalizationHelper.Instance.bendDeductionCheckThicknessBendRadiusMaterialProperties);
            }
            return kFactor;
        }

        /// <summary>
        /// Gets the bend deduction value by interpolating from the empirical lookup table.
        /// Accepts angle in radians and converts to degrees for internal lookup.
        /// The value is returned directly without further processing.
        /// </summary>
        /// <param name="angleInRadians">The bend angle in radians (internal angle: 0 = flat, π/2 = 90° bend, etc.).</param>
        /// <returns>The bend deduction as an empirical measured value.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If angle is outside the supported range or outside the table range.</exception>
        public double GetBendDeduction(double angleInRadians)
        {
            // Validate input angle is in valid radian range
            double absoluteAngle = Math.Abs(angleInRadians);
            // Checked again because this method is public and can be called directly, not only
            // through GetBendCompensation.
            if (!UnitSettings.IsWithinAngleRange(absoluteAngle))
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.bendDeductionAngleInRadians, LocalizationHelper.Instance.bendDeductionAngleMustBeBetween0AndPiHalf);
            }

            // Convert angle from radians to degrees for lookup in empirical table
            double angleDegrees = absoluteAngle * UnitSettings.DegreesPerRadian();

            // First, check for exact match in the lookup table
            if (_bendDeductionTable.TryGetValue(angleDegrees, out double bendDeductionValue))
            {
                // This is exact double equality only. An angle that differs from a key in its last
                // bits goes on to interpolation.
                return bendDeductionValue;
            }
            // With _useZeroAsFallback set, every angle missing from the table throws below, and no
            // zero is returned.
            if (!_useZeroAsFallback)
            {
                // If angle is outside table range, throw ArgumentOutOfRangeException
                if (_interpolator != null)
                {
                    // Angles that fail the interpolator's tolerance check are reported together
                    // with its domain bounds.
                    if (!_interpolator.IsWithinTolerance(angleDegrees, UnitSettings.AngleToleranceDegrees()))
                    {
                        throw new ArgumentOutOfRangeException(null, string.Format(LocalizationHelper.Instance.bendDeductionAngleOutsideTableRange, angleDegrees) +
                                                                    string.Format(LocalizationHelper.Instance.bendDeductionAvailableRange, _interpolator.DomainStart(), _interpolator.DomainEnd()));
                    }
                    // Interpolate between neighboring table entries
                    bendDeductionValue = _interpolator.Evaluate(angleDegrees);
                }
            }
            else
            {
                throw new ArgumentException(string.Format(LocalizationHelper.Instance.bendDeductionAngleNotFoundInTable, angleDegrees) + LocalizationHelper.Instance.strategiesUseConstantKFactorOrLookupTableInterpolate);
            }
            // This is either the exact table value or the interpolated one. The interpolator is
            // always built when _useZeroAsFallback is false.
            return bendDeductionValue;
        }
    }
}
