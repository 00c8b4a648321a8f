using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Gives the K-factor that compensates one bend of the unrolled sheet.
    /// </summary>
    public interface IBendCompensationStrategy
    {
        /// <summary>K-factor for a bend of the given angle (radians), thickness, inner radius and direction.</summary>
        double GetBendCompensation(double angleInRadians, double thickness, double radius, BendDirection bendDirection);
    }

    /// <summary>
    /// A strategy that also gives the flat length of a closed hem.
    /// </summary>
    internal interface IHemAllowanceStrategy
    {
        /// <summary>Hem allowance for the thickness, or null when hems are not supported.</summary>
        double? GetHemCompensation(double thickness, BendDirection bendDirection);
    }
}
