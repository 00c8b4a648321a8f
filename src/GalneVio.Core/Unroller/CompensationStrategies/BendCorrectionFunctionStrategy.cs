using System;
using Common;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Evaluates a standalone bend-correction <c>Func{angle, radius, thickness}</c> supplied
    /// by the caller, with the angle passed in degrees.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the bend angle is outside the supported range, the optional undeducted fallback
    /// is returned, or otherwise the full fold deduction.
    /// </para>
    /// <para>
    /// A non-finite function result, a deduction longer than the bend leg allows, or a
    /// negative correction length aborts the unroll with a thrown exception.
    /// </para>
    /// </remarks>
    internal class BendCorrectionFunctionStrategy : IBendCompensationStrategy
    {
        /// <summary>
        /// Factor on the radius giving the largest deduction accepted.
        /// </summary>
        private const double MinBendLeg = 1.0;

        private readonly Func<double, double, double, double> func;
        private readonly double? undeductedFallback;
        private readonly FlangeMeasure _flangeMeasure;
        private readonly string name;

        /// <param name="correctionFunction">
        /// Returns the correction computed from angle (deg), radius and thickness.
        /// The strategy negates this value to obtain the deduction.
        /// </param>
        /// <param name="flangeMeasure">
        /// The flange measure used when turning the deduction into a correction length.
        /// </param>
        /// <param name="undeductedFallback">
        /// Optional value returned when the bend angle is outside the supported range.
        /// </param>
        /// <param name="name">Optional display name of the strategy.</param>
        public BendCorrectionFunctionStrategy(
            Func<double, double, double, double> correctionFunction,
            FlangeMeasure flangeMeasure,
            double? undeductedFallback = null,
            string name = null)
        {
            // The function is required, so a missing one fails when the strategy is built rather
            // than at the first bend.
            func = correctionFunction ?? throw new ArgumentNullException(nameof(correctionFunction));
            _flangeMeasure = flangeMeasure;
            this.undeductedFallback = undeductedFallback;
            // Name appears in every exception message below, so a blank or whitespace name is
            // replaced by a fixed default.
            this.name = string.IsNullOrWhiteSpace(name) ? "Correction Function Strategy" : name;
        }

        public string Name => name;

        public double GetBendCompensation(double angle, double radius, double thickness, BendDirection direction)
        {
            // Only the angle magnitude is used; the sign of the angle and the bend direction never
            // change the result.
            double angleValue = Math.Abs(angle);

            // Out-of-range angles never reach the function, and the fallback value is returned
            // as-is, with no leg conversion and no sign or size checks.
            if (!UnitSettings.IsWithinAngleRange(angleValue))
                return undeductedFallback ?? UndeductedFold.ComputeFoldDeduction(angleValue, radius, thickness, "the " + Name + " strategy");

            // The leg check below throws when the function result exceeds MinBendLeg × radius:
            // with radius 2 a result of 2.5 is rejected and 1.8 passes.
            double deduction = ComputeRawCorrection(angleValue, radius, thickness);

            // Reject deductions larger than the bend leg can take.
            if (-deduction > MinBendLeg * radius)
                throw new ArgumentOutOfRangeException(null,
                    $"{Name}: computed deduction {-deduction} mm shortens the bend leg " +
                    $"at angle = {angleValue * UnitSettings.DegreesPerRadian()}, radius = {radius}" +
                    $", thickness = {thickness}" +
                    $"; the minimum recess is {MinBendLeg} × radius. " +
                    "Either the calculator's formula doesn't apply here, or the bend's CorrectionLength is mismatched.");

            // The negative-length check runs after the leg conversion, so whether it throws
            // depends on the flange measure as well as the deduction.
            double correction = CorrectionLegs.ComputeLegCorrection(angleValue, radius, thickness, deduction, _flangeMeasure);
            if (correction < 0)
                throw new ArgumentOutOfRangeException(null,
                    $"{Name}: computed deduction {-deduction} mm " +
                    $"at angle = {angleValue * UnitSettings.DegreesPerRadian()}, radius = {radius}" +
                    $", thickness = {thickness} " +
                    $"gives a negative correction length {correction} mm.");

            return correction;
        }

        public double ComputeRawCorrection(double angle, double radius, double thickness)
        {
            double angleValue = Math.Abs(angle);

            if (!UnitSettings.IsWithinAngleRange(angleValue))
                throw new ArgumentOutOfRangeException(nameof(angle), "angle is outside the supported range");

            // The caller's function always receives degrees, while every other step in this class
            // works on the magnitude as given.
            double angleDegrees = angleValue * UnitSettings.DegreesPerRadian();
            double raw = func(angleDegrees, radius, thickness);

            // A non-finite output means the caller's formula hit a domain it wasn't
            // written for — failing the unroll beats baking a corrupt value into
            // the deduction.
            if (double.IsNaN(raw) || double.IsInfinity(raw))
                throw new ArgumentOutOfRangeException(null,
                    $"{Name} returned {raw} for angle={angleDegrees:G} deg" +
                    $", radius={radius:G}, thickness={thickness:G}. Check the correction calculator (invalid variable use, or values outside its domain of validity).");

            // Sign flip: a positive function result becomes a negative deduction, which is what
            // the leg check in GetBendCompensation compares against the radius.
            return -raw;
        }
    }
}
