using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>A cost of the layouts in a solution collection, with its gradient.</summary>
    public interface ICost
    {
        CostResult ComputeCost(SolutionCollection solutions, PackingConfiguration config);
    }

    /// <summary>Cost per solution, and its gradient by shape (x, y, rotation) and by boundary parameter.</summary>
    public class CostResult
    {
        /// <summary>
        /// Every array starts zero-filled, so callers can accumulate into it directly.
        /// </summary>
        public CostResult(int solutions, int shapes, int boundaryDof)
        {
            Cost = new double[solutions];
            // The last index is 0 for x, 1 for y and 2 for rotation.
            GradXyt = new double[solutions, shapes, 3];
            GradBoundary = new double[solutions, boundaryDof];
        }

        public double[] Cost { get; }

        public double[,,] GradXyt { get; }

        public double[,] GradBoundary { get; }
    }
}
