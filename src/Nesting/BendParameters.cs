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
        /// Sheet thickness.
        /// </summary>
        public double Thickness { get; set; }

        /// <summary>
        /// The bend strategy in use here.
        /// </summary>
        public IBendCompensationStrategy Compensation { get; set; }

        /// <summary>
        /// Relief overrides of the bend.
        /// </summary>
        public ReliefOverrides ReliefOverrides { get; set; }

        /// <summary>
        /// Whether to collect the bend segments (tracked edges) of the face.
        /// </summary>
        public bool CollectTrackedEdges { get; set; } = true;
    }
}
