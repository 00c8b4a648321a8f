using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>
    /// A weighted cost of the placed shapes. Its gradient is taken by central differences:
    /// each shape in turn is moved a little along x and y. The rotation gradient is left at
    /// zero, so the optimizer slides the shapes and keeps their turn.
    /// </summary>
    public abstract class ShapeCost : ICost
    {
        /// <summary>
        /// The difference step is in the same units as shape positions.
        /// </summary>
        private const double Step = 1e-3;

        private readonly double _weight;

        protected ShapeCost(double weight)
        {
            _weight = weight;
        }

        /// <summary>
        /// The cost of the layout when <paramref name="moved"/> is negative; otherwise at least
        /// every part of it that changes when shape <paramref name="moved"/> moves.
        /// </summary>
        protected abstract double Evaluate(List<PackingShape> shapes, int moved, PackingConfiguration config);

        public CostResult ComputeCost(SolutionCollection solutions, PackingConfiguration config)
        {
            var result = new CostResult(solutions.NSolutions, solutions.NShapes, solutions.NBoundaryDOF);
            for (int s = 0; s < solutions.NSolutions; s++)
            {
                // Slot i of this list is replaced while its gradient is taken and restored
                // afterwards.
                List<PackingShape> shapes = solutions.GetTransformedShapes(s);
                // A moved index of -1 asks for the full cost.
                result.Cost[s] = _weight * Evaluate(shapes, -1, config);
                for (int i = 0; i < shapes.Count; i++)
                {
                    PackingShape shape = shapes[i];
                    // Only x and y are differenced, so the rotation slot keeps its zero.
                    for (int k = 0; k < 2; k++)
                    {
                        shapes[i] = Moved(shape, k, Step);
                        // A partial evaluation is enough here: the terms that ignore shape i are
                        // identical in plus and minus, so they cancel in the difference.
                        double plus = Evaluate(shapes, i, config);
                        shapes[i] = Moved(shape, k, -Step);
                        double minus = Evaluate(shapes, i, config);
                        // For example, plus = 10.004 and minus = 10.000 give 0.004 / 0.002 = 2
                        // before weighting.
                        result.GradXyt[s, i, k] = _weight * (plus - minus) / (2.0 * Step);
                    }
                    shapes[i] = shape;
                }
            }
            return result;
        }

        /// <summary>
        /// This returns a copy of the shape with its position shifted by the step along axis 0 (x)
        /// or 1 (y). Every other field is kept.
        /// </summary>
        private static PackingShape Moved(PackingShape shape, int axis, double step)
        {
            return new PackingShape
            {
                Id = shape.Id,
                Boundary = shape.Boundary,
                Holes = shape.Holes,
                Spacing = shape.Spacing,
                IsFlipped = shape.IsFlipped,
                Position = new Point2d(shape.Position.X + (axis == 0 ? step : 0.0), shape.Position.Y + (axis == 1 ? step : 0.0)),
                Rotation = shape.Rotation,
            };
        }
    }
}
