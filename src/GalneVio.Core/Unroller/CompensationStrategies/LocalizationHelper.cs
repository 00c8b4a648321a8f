/*
 * Keeps the parameter names and message texts of the compensation strategies and the face aligner
 * as read-only properties on one shared instance, each returning a fixed literal. Several messages
 * end in a space or an open parenthesis that a following text continues. Many are composite format
 * strings whose placeholders the caller fills.
 */
namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Parameter names and messages of the compensation strategies and the face aligner.
    /// </summary>
    internal sealed class LocalizationHelper
    {
        /// <summary>
        /// Created once when the type is initialised. The properties hold no state, so every caller
        /// gets the same texts through this one instance.
        /// </summary>
        public static LocalizationHelper Instance { get; } = new LocalizationHelper();

        // Parameter names.
        public string kFactor => "kFactor";
        public string fallbackValue => "fallbackValue";
        public string angleInRadians => "angleInRadians";
        public string thickness => "thickness";
        public string radius => "radius";
        public string materialThickness => "materialThickness";
        public string baseStrategy => "baseStrategy";
        /// <summary>
        /// Both function-parameter properties return the same text 'func', and
        /// bendDeductionAngleInRadians repeats angleInRadians, so these names cannot tell the cases
        /// apart in a message.
        /// </summary>
        public string hemAllowanceFunction => "func";
        public string correctionFunction => "func";
        public string bendDeductionAngleInRadians => "angleInRadians";
        public string fixedNodeCannotBeNullFor2DTransformationMatrix => "fixedNode";
        public string transformedNodeCannotBeNullFor2DTransformationMatrix => "transformedNode";
        public string intermediaryNodeCannotBeNullFor2DTransformationMatrix => "intermediaryNode";

        // Constant K-factor.
        public string kFactorMustBeBetween0And1 => "The K-factor must be between 0 and 1.";
        /// <summary>
        /// {0} takes the K-factor value; the trailing space lets limitations follow as a second
        /// sentence.
        /// </summary>
        public string standardKFactorDoc => "No compensation strategy given: every bend uses the standard K-factor {0}. ";
        public string limitations => "A constant K-factor is most accurate near 90° bends with an inner radius above the thickness.";

        // K-factor tables.
        public string fallbackKFactorCannotBeNull => "The K-factor table cannot be empty.";
        public string fallbackValueMustBeBetween0And1 => "K-factor {0} at angle {1}° must be between 0 and 1.";
        public string fallbackKFactorValidationMessage => "The fallback K-factor must be between 0 and 1.";
        /// <summary>
        /// Takes three arguments, the last shown in parentheses: 1.2, 90 and up give 'K-factor 1.2
        /// at angle 90° (up) must be between 0 and 1.'
        /// </summary>
        public string kFactorInTableMustBeBetween0And1 => "K-factor {0} at angle {1}° ({2}) must be between 0 and 1.";
        public string invalidDirectionInKFactorTable => "Direction '{0}' at angle {1}° must be 'up' or 'down'.";
        /// <summary>
        /// Ends with a space so existingValueVsNew can follow. Each of the two texts numbers its
        /// own {0} and {1}, so each is formatted separately.
        /// </summary>
        public string duplicateKeyInKFactorTable => "The K-factor table has two rows for angle {0}° ({1}). ";
        public string existingValueVsNew => "Values: {0} and {1}.";
        public string angleMustBeBetweenZeroAndTwoPi => "The bend angle must be between 0 and 2π radians.";
        public string thicknessMustBeGreater0 => "The thickness must be greater than 0.";
        public string radiusMustBeGeaterOrEqual0 => "The bend radius must be 0 or greater.";
        /// <summary>
        /// '0.###' keeps at most three decimals and drops trailing zeros, so 92.50001 prints as
        /// 92.5 and 180 as 180.
        /// </summary>
        public string kFactorAngleOutsideTableRange => "Bend angle {0:0.###}° is outside the K-factor table. ";
        public string kFactorAngleNotFoundInTable => "Bend angle {0:0.###}° is not in the K-factor table. ";
        public string availableRange => "Table range: {0:0.###}° to {1:0.###}°. ";
        public string noKeysInTable => "The table has no rows for this direction. ";
        public string noFallbackValueIsProvided => "No fallback applies outside the table range.";
        public string strategiesUseConstantKFactorOrLookupTableInterpolate => "Give a fallback K-factor or allow interpolation.";
        public string bendAllowanceStrategyOnlyCalculatesBendAllowance => "This strategy gives K-factors, not bend deductions.";

        // Bend deduction table.
        public string bendDeductionComputedKFactorIsNegative => "Bend deduction {0} at {1:0.###}° gives a negative K-factor. ";
        public string bendDeductionCalculatedKFactor => "Calculated K-factor: {0:0.####}.";
        public string bendDeductionCalculatedKFactorExceedsLimit => "Bend deduction {0} at {1:0.###}° gives a K-factor above 1. ";
        public string bendDeductionInvalidKFactor => "Calculated K-factor: {0:0.####}. ";
        public string bendDeductionCheckThicknessBendRadiusMaterialProperties => "Check the thickness, the bend radius and the table values.";
        public string bendDeductionAngleMustBeBetween0AndPiHalf => "The bend angle is outside the supported range.";
        public string bendDeductionAngleOutsideTableRange => "Bend angle {0:0.###}° is outside the bend deduction table. ";
        public string bendDeductionAvailableRange => "Table range: {0:0.###}° to {1:0.###}°.";
        public string bendDeductionAngleNotFoundInTable => "Bend angle {0:0.###}° is not in the bend deduction table. ";

        // Folds without deduction.
        public string kFactorAngleExceedsMaxLimit => "Bend angle {0:0.###}° (thickness {1}) is beyond the largest angle a K-factor can describe. ";
        public string kFactorMayPointBeyondMaximumEffectiveValue => "At radius {0}, {1} cannot compensate it. ";
        public string kFactorCheckTableValuesOrConsiderDifferentSetup => "Check the table values or use another compensation.";

        // Hems.
        public string materialThicknessMustBeGreater0 => "The material thickness must be greater than 0.";
        public string hemAllowanceIsNotNumber => "Hem allowance {0} for thickness {1} is not a number.";
        /// <summary>
        /// Ends with a space so the next text can follow. {0} and {1} are unformatted, so a
        /// thickness of 1.5 prints as 1.5 and an allowance of 2.0000001 prints in full.
        /// </summary>
        public string hemAllowanceMustBePositive => "Hem allowance {0} for thickness {1} must be greater than 0. ";
        public string hemAllowanceHemGapThickness => "Hem gap {0} gives length {1}. ";
        public string hemAllowanceAccountForOverlap => "A hem adds length to the flat.";

        // Face alignment (UnrollException codes and messages).
        public string missingFaceNumberOrArea => "UNROLL_MISSING_EDGE";
        public string topSurfacesMustHaveNonEmptyCurves => "UNROLL_MISSING_CURVE";
        public string endPointsMustNotBeCoincidentOrShorterThanLengthTolerance => "UNROLL_DEGENERATE_EDGE";
        /// <summary>
        /// Read in order with an edge number after node, node, presentInFaceWithNumber, one of the
        /// two face texts and faceSurfaceArea give, for example, 'Edge 4 is not an edge of the
        /// reference face 2 (3 tracked edges).'
        /// </summary>
        public string node => "Edge ";
        public string presentInFaceWithNumber => " is not an edge of ";
        public string theReferenceFaceWasNotTrackedByFaceNodePartition => "the reference face {0}";
        public string theTransformedFaceWasNotTrackedByFaceNodePartition => "the transformed face {0}";
        public string faceSurfaceArea => " ({0} tracked edges).";
        public string matchingSurfaceInNumberFace => "The flat junction curve is missing between ";
        /// <summary>
        /// Opens a parenthesis that innerFace closes, and innerFace numbers from {0} again, so each
        /// is formatted on its own: 1, 2, 5 and then 6 give 'face 1 and face 2 (first missing: 5,
        /// second missing: 6).'
        /// </summary>
        public string face => "face {0} and face {1} (first missing: {2}";
        public string innerFace => ", second missing: {0}).";
        public string lineOnFace => "The flat junction line on face {0} is degenerate";
        public string havingDirection1Direction2 => " / {0}";
    }

    /// <summary>
    /// Names used in messages of the compensation strategies.
    /// </summary>
    internal static class SeedObjectConstants
    {
        /// <summary>The K-factor of a fold without bend deduction, named in messages.</summary>
        public const string KFactorStandard = "the standard K-factor";
    }
}
