/*
 * Angle (radians) and distance tolerances for alignment, defaulting to the shared Tolerances
 * values.
 */
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller.Abstractions
{
    public class AlignmentOptions
    {
        public double AngleTolerance { get; set; } = Tolerances.AngleToleranceRadians;
        public double DistanceTolerance { get; set; } = Tolerances.AbsoluteTolerance;
    }
}
