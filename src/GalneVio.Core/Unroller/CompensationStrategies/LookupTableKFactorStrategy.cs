using Common;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.FaceNodes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Uses a K-factor lookup dictionary (angle → K-factor) to calculate bend compensation.
    /// This allows custom K-factors for specific angles with interpolation between them.
    /// </summary>
    /// <remarks>
    /// <para><strong>K-Factor Lookup Table:</strong></para>
    /// <para>The dictionary maps bend angles (in degrees) to K-factor values. The strategy will:</para>
    /// <list type="bullet">
    /// <item>Find matches within the angle tolerance if available</item>
    /// <item>Interpolate between nearby table entries for intermediate angles, if interpolation is enabled</item>
    /// <item>Throw <see cref="ArgumentOutOfRangeException"/> if the angle is outside the table range</item>
    /// <item>Fall back to the provided fallback K-factor otherwise, or throw if there is none</item>
    /// </list>
    /// 
    /// <para><strong>Example K-Factor Table:</strong></para>
    /// <code>
    /// var kFactorTable = new Dictionary&lt;double, double&gt;
    /// {
    ///     { 0.0, 0.45 },
    ///     { 60.0, 0.45 },
    ///     { 75.0, 0.482 },
    ///     { 90.0, 0.45 },
    ///     { 120.0, 0.477 }
    /// };
    /// 
    /// var strategy = new LookupTableKFactorStrategy(kFactorTable, fallbackValue: 0.45);
    /// 
    /// // Queries for specific angles return exact or interpolated values
    /// double kFactor = strategy.GetBendCompensation(Math.PI / 4, 2.0, 3.0, BendDirection.Up);
    /// // Returns interpolated K-factor between 0° and 60°
    /// </code>
    /// 
    /// <para><strong>Loading K-Factor Tables:</strong></para>
    /// <para>Typical use case: load K-Factor data from manufacturer specifications or engineering standards.</para>
    /// 
    /// <para><strong>Alternative to K-Factor LUT:</strong></para>
    /// <para><see cref="BendDeductionStrategy"/>  uses altternative bend allowance measurements directly.</para>
    /// </remarks>
    internal class LookupTableKFactorStrategy : IBendCompensationStrategy
    {  
        /// <summary>
        /// Stored without copying, while the range and the interpolator are built once from it, so
        /// the caller must not change it afterwards.
        /// </summary>
        private readonly Dictionary<double, double> _kFactorTable;
        private readonly double _minAngle;
        private readonly double _maxAngle;

        /// <summary>
        /// Used only when interpolation is off and _useZeroFallback is false.
        /// </summary>
        private readonly double? _retriveFallbackK;
        /// <summary>
        /// Whether angles missing in the table are interpolated between neighboring entries.
        /// </summary>
        private readonly bool _useNearest;
        /// <summary>
        /// When true, unmatched in-range angles throw even if a fallback value is given.
        /// </summary>
        private readonly bool _useZeroFallback;
        /// <summary>
        /// Null whenever interpolation is disabled.
        /// </summary>
        private readonly InterpolationTable? _kInterpolation;

       /// <summary>
       /// Initializes a new instance of <see cref="LookupTableKFactorStrategy"/> with a K-factor lookup table.
       /// </summary>
       /// <param name="kFactorTable">
       /// The table of bend angles in degrees as keys and K-factors in [0, 1] as values, directions are not handled here.
       /// </param>
       /// <param name="fallbackValue">Fallback utilization when thre's no K factor.</param>
       /// <param name="useInterpolationAlways">
       /// Whether angles missing in the table are linearly interpolated between neighboring keys.
       /// </param>
       /// <param name="useZeroFallback">
       /// Whether to fail instead of using the fallback value when interpolation is not used.
       /// </param>
       public LookupTableKFactorStrategy(Dictionary<double, double> kFactorTable, double? fallbackValue = null, bool useInterpolationAlways = true, bool useZeroFallback = false)
        {
            if (kFactorTable == null || kFactorTable.Count == 0)
                throw new ArgumentException(LocalizationHelper.Instance.fallbackKFactorCannotBeNull, LocalizationHelper.Instance.fallbackValue);

            foreach (var kvp in kFactorTable)
            {
                if (kvp.Value < 0 || kvp.Value > 1)
                {
                    throw new ArgumentException(string.Format(LocalizationHelper.Instance.fallbackValueMustBeBetween0And1, kvp.Value, kvp.Key), LocalizationHelper.Instance.fallbackValue);
                }
            }

            if (fallbackValue.HasValue && (fallbackValue.Value < 0 || fallbackValue.Value > 1))
            {
                throw new ArgumentException(LocalizationHelper.Instance.fallbackKFactorValidationMessage, LocalizationHelper.Instance.fallbackValue);
            }
            this._kFactorTable = kFactorTable;
            this._retriveFallbackK = fallbackValue;
            this._useNearest = useInterpolationAlways;
            this._useZeroFallback = useZeroFallback;
            // Min and Max cannot throw here because the table was checked to be non-empty.
            _minAngle = kFactorTable.Keys.Min();
            _maxAngle = kFactorTable.Keys.Max();
            if (useInterpolationAlways)
            {
                // The interpolator gets the table's angle span and the K-factor bounds 0 and 1.
                // Keys and Values enumerate in matching order, so the two lists stay paired.
                _kInterpolation = new InterpolationTable(
                    kFactorTable.Keys.ToList(), kFactorTable.Values.ToList(),
                    _minAngle, _maxAngle,
                    0, 1,
                    false);
            }
        }

        /// <summary>
        /// Gets the K-factor by looking up the bend angle in the supplied table.
        /// If the angle matches a key within tolerance, its K-factor is returned;
        /// if it lies outside the table range, <see cref="ArgumentOutOfRangeException"/> is thrown;
        /// otherwise linear interpolation between neighboring keys is used if enabled,
        /// else the fallback K-factor, or <see cref="ArgumentException"/> if there is none.
        /// </summary>
        public double GetBendCompensation(double angleInRadians, double thickness, double radius, BendDirection bendDirection)
        {
            double absoluteAngle = Math.Abs(angleInRadians);
            // The sign and the bend direction are ignored; only the magnitude is looked up.
            if (absoluteAngle > UnitSettings.FullAngle())
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.angleInRadians, LocalizationHelper.Instance.angleMustBeBetweenZeroAndTwoPi);
            }
            // Thickness and radius are validated but do not change the returned K-factor.
            if (thickness <= 0)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.thickness, LocalizationHelper.Instance.thicknessMustBeGreater0);
            }
            if (radius < 0)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.radius, LocalizationHelper.Instance.radiusMustBeGeaterOrEqual0);
            }

            // Convert angle from radians to degrees for lookup in empirical table
            double angleDegrees = absoluteAngle * UnitSettings.DegreesPerRadian();

            // Find exact match
            double angleTolerance = UnitSettings.AngleTolerance() * UnitSettings.DegreesPerRadian(); // Convert tolerance to degrees
            // A match needs a difference strictly below the tolerance. If several keys qualify,
            // the first key in enumeration order wins.
            foreach (KeyValuePair<double, double> kvp in _kFactorTable)
            {
                if (Math.Abs(kvp.Key - angleDegrees) < angleTolerance)
                {
                    return kvp.Value;
                }                
            }
            
            // Check if angle is outside the table range
            if (angleDegrees < _minAngle - angleTolerance || angleDegrees > _maxAngle + angleTolerance)
            {
                // Thrown before interpolation, so the interpolator never sees angles that lie
                // beyond the table span by more than the tolerance.
                throw new ArgumentOutOfRangeException(null, string.Format(LocalizationHelper.Instance.kFactorAngleOutsideTableRange, angleDegrees) + string.Format(LocalizationHelper.Instance.availableRange, _minAngle, _maxAngle));
            }
            
            // Exact angle not in table, interpolate between 2 neighring values 
            if (_useNearest && _kInterpolation != null)
            {
                // Clamp angle to valid range before interpolation
                double clampedAngle = Math.Max(_minAngle, Math.Min(_maxAngle, angleDegrees));
                // The clamp only matters for an angle exactly one tolerance past an end, which
                // neither matches nor counts as out of range. With keys 75 → 0.482 and 90 → 0.45,
                // a linear blend at 82.5° gives 0.466.
                return _kInterpolation.Evaluate(clampedAngle);
            }

            // Reached only when interpolation is off.
            if (_useZeroFallback || !_retriveFallbackK.HasValue)
            {
                throw new ArgumentException(string.Format(LocalizationHelper.Instance.kFactorAngleNotFoundInTable, angleDegrees) + string.Format(LocalizationHelper.Instance.availableRange, _minAngle, _maxAngle) + LocalizationHelper.Instance.strategiesUseConstantKFactorOrLookupTableInterpolate);
            }
            return _retriveFallbackK.Value;
        }
    }
}
