using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
/// <summary>
/// Strategy that uses K-factor lookup tables directly via tuple keys (angle, direction).
/// Avoids intermediate LUTs and complex setup by passing the table directly.
/// </summary>
internal class LookupTableKFactorDirectionStrategy : IBendCompensationStrategy
    {
        /// <summary>
        /// Keys hold angles in degrees and directions already lowered. The constructor builds this
        /// as a new dictionary, so later changes to the caller's table have no effect.
        /// </summary>
        private readonly Dictionary<(double, string), double> _kFactorTable;
        private readonly bool _useZeroFallback;
        /// <summary>
        /// Returned only for in-range angles with no table match, and only when _useZeroFallback is
        /// false.
        /// </summary>
        private readonly double? _zeroFallbackValue;

        /// <summary>
        /// Initializes a new strategy using a K-factor lookup table.
        /// </summary>
        /// <param name="kFactorTable">Dictionary with keys: (angleDegrees, directionString) where directionString is "up" or "down".</param>
        /// <param name="fallbackValue">Fallback K-factor when not found in table.</param>
        public LookupTableKFactorDirectionStrategy(Dictionary<(double, string), double> kFactorTable, double? fallbackValue = null, bool useZeroFallback = false)
        {
            if (kFactorTable == null || kFactorTable.Count == 0)
                throw new ArgumentException(LocalizationHelper.Instance.fallbackKFactorCannotBeNull, LocalizationHelper.Instance.fallbackValue);

            // Validate K-factor table values
            var validatedTable = new Dictionary<(double, string), double>();
            foreach (var kvp in kFactorTable)
            {
                if (kvp.Value < 0 || kvp.Value > 1)
                {
                    throw new ArgumentException(string.Format(LocalizationHelper.Instance.kFactorInTableMustBeBetween0And1, kvp.Value, kvp.Key.Item1, kvp.Key.Item2), LocalizationHelper.Instance.fallbackValue);
                }
                
                // Lowered with the invariant culture, so differently cased spellings of one
                // direction become one key. Anything that is then neither BendDirections.Up nor
                // Down is rejected.
                string normalizedDir = kvp.Key.Item2?.ToLowerInvariant();
                if (normalizedDir != GalneVio.Contracts.Constants.BendDirections.Up && normalizedDir != GalneVio.Contracts.Constants.BendDirections.Down)
                {
                    throw new ArgumentException(string.Format(LocalizationHelper.Instance.invalidDirectionInKFactorTable, kvp.Key.Item2, kvp.Key.Item1), LocalizationHelper.Instance.fallbackValue);
                }

                var normalizedKey = (kvp.Key.Item1, normalizedDir);
                // Duplicates are checked after lowering, so (90, "Up") and (90, "up") throw
                // instead of one replacing the other.
                if (validatedTable.TryGetValue(normalizedKey, out var existingValue))
                {
                    throw new ArgumentException(string.Format(LocalizationHelper.Instance.duplicateKeyInKFactorTable, kvp.Key.Item1, normalizedDir) + string.Format(LocalizationHelper.Instance.existingValueVsNew, existingValue, kvp.Value), LocalizationHelper.Instance.fallbackValue);
                }
                validatedTable[normalizedKey] = kvp.Value;
            }

            if (fallbackValue.HasValue && (fallbackValue.Value < 0 || fallbackValue.Value > 1))
            {
                throw new ArgumentException(LocalizationHelper.Instance.fallbackKFactorValidationMessage, LocalizationHelper.Instance.fallbackValue);
            }

            this._kFactorTable = validatedTable;
            this._zeroFallbackValue = fallbackValue;
            this._useZeroFallback = useZeroFallback;
        }

        /// <summary>
        /// Gets K-factor by looking up in the supplied table with angle and direction.
        /// </summary>
        /// <param name="angleInRadians">Bend angle in radians (0 to 2π).</param>
        /// <param name="thickness">Material thickness in current units.</param>
        /// <param name="radius">Bend radius in current units.</param>
        /// <param name="direction">Bend direction (Up or Down).</param>
        /// <returns>K-factor value from table or fallback if not found.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If angle is outside [0, 2π] radians range or outside the table range.</exception>
        public double GetBendCompensation(double angleInRadians, double thickness, double radius, BendDirection direction)
        {
            double absoluteAngle = Math.Abs(angleInRadians);
            // The limit here is 2π directly. The sign is dropped, so the direction comes only from
            // the direction argument.
            if (absoluteAngle > 2 * Math.PI)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.angleInRadians, LocalizationHelper.Instance.angleMustBeBetweenZeroAndTwoPi);
            }

            // Thickness and radius are checked but do not affect the K-factor returned.
            if (thickness <= 0)
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.thickness, LocalizationHelper.Instance.thicknessMustBeGreater0);

            if (radius < 0)
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.radius, LocalizationHelper.Instance.radiusMustBeGeaterOrEqual0);

            // Convert angle from radians to degrees for lookup in empirical table
            double angleDegrees = absoluteAngle * UnitSettings.DegreesPerRadian();
            // Any direction other than Up is looked up as Down.
            string dirString = direction == BendDirection.Up ? GalneVio.Contracts.Constants.BendDirections.Up : GalneVio.Contracts.Constants.BendDirections.Down;

            // Direct tuple lookup with tolerance
            double angleTolerance = UnitSettings.AngleTolerance() * UnitSettings.DegreesPerRadian(); // Convert tolerance to degrees
            
            // A match needs a difference strictly below the tolerance. If several keys qualify,
            // the first one enumerated wins.
            foreach (var kvp in _kFactorTable)
            {
                if (Math.Abs(kvp.Key.Item1 - angleDegrees) < angleTolerance && kvp.Key.Item2 == dirString)
                {
                    return kvp.Value;
                }
            }

            // The range covers only keys of the requested direction, so a table with only up
            // entries rejects every down bend.
            var dirKeys = _kFactorTable.Keys.Where(k => k.Item2 == dirString).Select(k => k.Item1).ToList();
            if (dirKeys.Count == 0 || angleDegrees < dirKeys.Min() - angleTolerance || angleDegrees > dirKeys.Max() + angleTolerance)
            {
                string rangeMsg = dirKeys.Count == 0 ? LocalizationHelper.Instance.noKeysInTable : string.Format(LocalizationHelper.Instance.availableRange, dirKeys.Min(), dirKeys.Max());
                throw new ArgumentOutOfRangeException(null, string.Format(LocalizationHelper.Instance.kFactorAngleOutsideTableRange, angleDegrees, dirString) + rangeMsg + LocalizationHelper.Instance.noFallbackValueIsProvided);
            }

            // An in-range angle without a match is never interpolated here. It throws unless a
            // fallback is set and _useZeroFallback is false.
            if (_useZeroFallback || !_zeroFallbackValue.HasValue)
            {
                throw new ArgumentException(string.Format(LocalizationHelper.Instance.kFactorAngleNotFoundInTable, angleDegrees, dirString) + LocalizationHelper.Instance.strategiesUseConstantKFactorOrLookupTableInterpolate);
            }

            return _zeroFallbackValue.Value;
        }

        /// <inheritdoc />
        public double GetBendDeduction(double angleInRadians)
        {
            throw new NotSupportedException(LocalizationHelper.Instance.bendAllowanceStrategyOnlyCalculatesBendAllowance);
        }
    }
}
