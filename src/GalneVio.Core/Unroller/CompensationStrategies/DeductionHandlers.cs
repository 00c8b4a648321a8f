using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller.CompensationStrategies
{

    /// <summary>
    /// Implements bend compensation using bend deduction tables with interpolation support.
    /// </summary>
    public class BendDeductionCompensation : IBendCompensationStrategy
    {
        private readonly Dictionary<double, double> _bdPerAngle;
        private readonly double _fallbackKFac;
        private readonly ValueInterpolator _interpolator;
        private readonly bool _strictMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="BendDeductionCompensation"/> class.
        /// </summary>
        /// <param name="deductionTable">
        /// A dictionary mapping bend angles to their corresponding bend deduction values.
        /// </param>
        /// <param name="fallbackKFac">
        /// A fallback K-factor to use when the bend angle is invalid or zero.
        /// </param>
        /// <param name="strictMode">
        /// If <c>true</c>, disables interpolation. Lookups for angles not in the table
        /// will throw an exception. If <c>false</c>, interpolation is enabled for missing angles.
        /// </param>
        public BendDeductionCompensation(Dictionary<double, double> deductionTable, double fallbackKFac, bool strictMode = false)
        {
            // The caller's dictionary is kept by reference, while the interpolator copies keys and
            // values into new lists at construction.
            _bdPerAngle = deductionTable;
            _strictMode = strictMode;
            _fallbackKFac = fallbackKFac;

            // Initialize interpolator only if not in strict mode
            if (!strictMode)
            {
                // Built only in non-strict mode; in strict mode an angle missing from the table
                // throws instead.
                _interpolator = new ValueInterpolator(
                    deductionTable.Keys.ToList(),
                    deductionTable.Values.ToList(),
                    0.0, // minXClamp
                    360.0, // maxXClamp
                    double.MinValue, // minYClamp
                    double.MaxValue, // maxYClamp
                    false); // autoSort
            }
        }

        /// <inheritdoc/>
        public double GetKFactor(double angleRad, double thickness, double radius, BendDirection direction)
        {
            double deg = Math.Abs(angleRad);
            // An invalid angle returns the fallback K-factor here, while GetBendDeduction throws
            // for the same angle.
            if (!deg.IsValidBendAngleForDeduction())
                return _fallbackKFac; // fallback k-fac

            double bendDeduction = GetBendDeduction(deg);
            // Angle in radians. Example: radius 1, thickness 1, π/2 rad gives 2·2·tan(π/4) = 4,
            // and a deduction of 1.644 gives (4 − 1.644)/(π/2) − 1 ≈ 0.5.
            double K = (2 * (radius + thickness) * Math.Tan(deg / 2) - bendDeduction) / (deg * thickness) - radius / thickness;
            
            // correctness checks
            if (K < 0.0)
                throw new ArgumentOutOfRangeException(nameof(angleRad), 
                    $"Computed K-Factor is negative ({K:F4}) from bend deduction of {bendDeduction:F2}." +
                    $"Check if your bend deduction table has values that are too large. " +
                    $"Angle was {deg * Tolerances.RadiansToDegrees:F2}°.");
                
            // Only K in [0, 1] is returned; values outside throw rather than being clamped.
            if (K > 1.0)
                throw new ArgumentOutOfRangeException(nameof(angleRad), 
                    $"Computed K-Factor exceeds 1 ({K:F4}) from bend deduction of {bendDeduction:F2}, " +
                    $"which is unrealistic for standard sheet metal bending. " +
                    $"The neutral axis cannot shift outside the material. " +
                    $"Angle was {deg * Tolerances.RadiansToDegrees:F2}°.");
                
            return K;
        }

        /// <summary>
        /// Retrieves the bend deduction value corresponding to the given bend angle.
        /// </summary>
        /// <param name="angleRad">The bend angle in radians.</param>
        /// <returns>
        /// The bend deduction value. If the table does not contain the angle:
        /// - Throws <see cref="ArgumentException"/> if <c>strictMode</c> is enabled.
        /// - Otherwise, interpolates the value using <see cref="ValueInterpolator"/>.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the angle is not between 0 and 179 degrees.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown if no deduction value exists for the given angle in strict mode.
        /// </exception>
        public double GetBendDeduction(double angleRad)
        {
            double angleMag = Math.Abs(angleRad);

            if (!angleMag.IsValidBendAngleForDeduction())
                throw new ArgumentOutOfRangeException(nameof(angleRad), "Angle magnitude must be between 0 and 179 degrees.");

            // Table keys are degrees, so the radian input is converted before matching.
            double angleDeg = angleMag * Tolerances.RadiansToDegrees; // Convert radians to degrees

            // Match table angles at single precision so conversion rounding does not miss a listed angle
            foreach (double key in _bdPerAngle.Keys)
                if ((float)key == (float)angleDeg)
                    return _bdPerAngle[key];

            if (_bdPerAngle.TryGetValue(angleDeg, out double bendDeduction))
                return bendDeduction;
            else if (!_strictMode)
            {
                if (_interpolator != null)
                    bendDeduction = _interpolator.Interpolate(angleDeg);
            }
            else
            {
                throw new ArgumentException($"No bend deduction defined for angle {angleDeg} degrees and interpolation is disabled.");
            }

            return bendDeduction;
        }
    }

    /// <summary>
    /// Implements bend compensation using a constant K-Factor.
    /// </summary>
    public class ConstantKFactorCompensation : IBendCompensationStrategy
    {
        private readonly double _kFactor;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConstantKFactorCompensation"/> class.
        /// </summary>
        /// <param name="kFactor">The constant K-Factor to apply to all bends.</param>
        public ConstantKFactorCompensation(double kFactor)
        {
            // No range check: any value, including one outside [0, 1], is returned for every bend.
            _kFactor = kFactor;
        }

        /// <inheritdoc/>
        public double GetKFactor(double angleRad, double thickness, double radius, BendDirection direction)
        {
            return _kFactor;
        }
    }
}
