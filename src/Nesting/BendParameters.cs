using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace Nesting
{
    /// <summary>
    /// References the parameters of a bend during unfolding.
    /// </summary>
    internal class BendParameters
    {
        /// <summary>
        /// The bend angle.
        /// </summary>
        public double Angle { get; set; }

        /// <summary>
        /// The bend strategy in use here.
        /// </summary>
        public IBendCompensationStrategy Compensation { get; set; }

        /// <summary>
        /// Relief overrides of the bend.
        /// </summary>
        public ReliefOverrides Segment { get; set; }

        /// <summary>
        /// Whether the bend is enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }
}
