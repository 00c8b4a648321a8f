using System;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// These are shared hem constants and helpers. HemRatio equals the multiplier that the
    /// one-argument ConstantKFactorStrategy constructor uses.
    /// </summary>
    internal static class HemAllowance
    {
        /// <summary>
        /// Original production value as measured.
        /// </summary>
        public const double MinKFactor = 0.43;

        /// <summary>
        /// An ugly, somewhat stiff closed 0° hem.
        /// </summary>
        public const double ReliefRatio = 2.363;

        /// <summary>
        /// According to <see cref="ConstantKFactorStrategy"/> if it uses <see cref="ConstantKFactorStrategy.DefaultKFactor"/> as
        /// <see cref="ConstantKFactorStrategy.GetBendCompensation(double, double, double, BendDirection)"/>
        /// </summary>
        public const double HemRatio = 2.793;

        /// <summary>
        /// Largest hem height as a fraction of the material thickness.
        /// </summary>
        public const double MaxGapRatio = 0.5;

        /// <summary>
        /// Only allow hemming when the hem will fit.
        /// </summary>
        /// <param name="bendHeight"> The height of hem bend just after it. </param>
        /// <param name="materialThickness"> Thickness of the material. </param>
        /// <returns></returns>
        public static bool IsWithinMaxGap(double bendHeight, double materialThickness) => materialThickness > 0 && bendHeight <= 0.5 * materialThickness;

        /// <summary>
        /// Calculates a flat hem allowance when it's not handled by the user or strategy.
        /// </summary>
        /// <param name="materialThickness">Thickness of the sheet metal in mm.</param>
        /// <returns>Allowance to add at the end of flat length.</returns>
        public static double ComputeHemAllowance(double materialThickness)
        {
            // This also guarantees a positive result, which HemAllowanceFunctionStrategy requires
            // when this method is its function.
            if (materialThickness <= 0)
            {
                throw new ArgumentOutOfRangeException(LocalizationHelper.Instance.materialThickness, materialThickness, LocalizationHelper.Instance.materialThicknessMustBeGreater0);
            }
            // For 1.5 mm sheet: 2.793 × 1.5 = 4.1895 mm.
            return HemRatio * materialThickness;
        }

        /// <summary>
        /// Wraps any strategy in <see cref="HemAllowanceFunctionStrategy"/> providing hem by such function instead.
        /// </summary>
        public static IBendCompensationStrategy WrapWithHemAllowance(IBendCompensationStrategy fromUser)
        {
            // Strategies that already supply a hem allowance, and HemCorrectionFunctionStrategy,
            // are returned unwrapped so their own hem handling is kept. Null is returned as null.
            if (fromUser != null && fromUser is not IHemAllowanceStrategy && fromUser is not HemCorrectionFunctionStrategy)
            {
                return new HemAllowanceFunctionStrategy(fromUser, ComputeHemAllowance);
            }
            return fromUser;
        }

        /// <summary>
        /// Converts a radian angle to a fraction of π.
        /// </summary>
        /// <param name="angle">Angle in radians.</param>
        /// <returns>The angle divided by π.</returns>
        public static double ToPiFraction(double angle) => angle / Math.PI;
    }
}
