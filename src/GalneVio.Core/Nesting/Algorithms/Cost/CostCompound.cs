/*
 * Combines cost terms into one. Each term runs on the same solutions, and its cost and both
 * gradient arrays are added into a fresh result, scaled by one shared weight. An empty term list
 * yields all zeros.
 */
using System.Collections.Generic;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>The weighted sum of several costs.</summary>
    public class CostCompound : ICost
    {
        private readonly List<ICost> _terms;
        private readonly double _weight;

        public CostCompound(List<ICost> terms, double weight)
        {
            _terms = terms;
            _weight = weight;
        }

        public CostResult ComputeCost(SolutionCollection solutions, PackingConfiguration config)
        {
            var sum = new CostResult(solutions.NSolutions, solutions.NShapes, solutions.NBoundaryDOF);
            foreach (ICost term in _terms)
            {
                CostResult part = term.ComputeCost(solutions, config);
                for (int s = 0; s < solutions.NSolutions; s++)
                {
                    // This weight applies on top of any weight a term uses itself. For example, a
                    // compound weight of 2 over a ShapeCost of weight 3 counts that cost six
                    // times.
                    sum.Cost[s] += _weight * part.Cost[s];
                    for (int i = 0; i < solutions.NShapes; i++)
                        for (int k = 0; k < 3; k++)
                            sum.GradXyt[s, i, k] += _weight * part.GradXyt[s, i, k];
                    for (int b = 0; b < solutions.NBoundaryDOF; b++)
                        sum.GradBoundary[s, b] += _weight * part.GradBoundary[s, b];
                }
            }
            return sum;
        }
    }
}
