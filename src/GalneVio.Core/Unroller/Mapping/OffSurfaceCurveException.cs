using System;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Raised by the walker when a sample's distance to its chosen face exceeds
    /// <c>2 * Tolerances.AbsoluteTolerance</c>.
    /// </summary>
    public class OffSurfaceCurveException : InvalidOperationException
    {
        /// <summary>
        /// From ClassifyPoint this is the nearest face's distance for one point, and it is
        /// +infinity when no candidate had a BrepFace.
        /// </summary>
        public OffSurfaceCurveException(double worstDistance, double allowedDistance)
            : base(
                "Input geometry is off-surface: "
                + $"worst sample distance from the unrolled side is {worstDistance:F4}, "
                + $"allowed maximum is {allowedDistance:F4}.")
        {
            WorstDistance = worstDistance;
            AllowedDistance = allowedDistance;
        }

        /// <summary>Largest distance computed across the walked samples.</summary>
        public double WorstDistance { get; }
        /// <summary>The allowed maximum distance.</summary>
        public double AllowedDistance { get; }
    }
}
