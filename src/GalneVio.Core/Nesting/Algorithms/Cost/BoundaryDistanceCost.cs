/*
 * Penalizes shapes whose bounding boxes cross the container's inset edges. The overshoot on each
 * side is squared and summed. When one shape is probed, only that shape is evaluated, since no
 * other shape's term changes.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>
    /// How far the shapes reach outside the container less its margin (squared, summed);
    /// nothing when there is no container.
    /// </summary>
    public class BoundaryDistanceCost : ShapeCost
    {
        public BoundaryDistanceCost(double weight) : base(weight)
        {
        }

        protected override double Evaluate(List<PackingShape> shapes, int moved, PackingConfiguration config)
        {
            if (!config.ContainerBounds.HasValue)
            {
                return 0.0;
            }

            // The container is reduced to its axis-aligned box, and the margin insets each of its
            // four sides.
            BoundingBox container = config.ContainerBounds.Value.ToPolyline().BoundingBox;
            double margin = config.ContainerMargin;
            double cost = 0.0;
            for (int i = 0; i < shapes.Count; i++)
            {
                // Only the moved shape's term changes during a probe, so the other shapes are
                // skipped.
                if (moved >= 0 && i != moved)
                {
                    continue;
                }

                BoundingBox box = shapes[i].GetTransformedBoundary().BoundingBox;
                cost += Square(container.Min.X + margin - box.Min.X) + Square(box.Max.X - (container.Max.X - margin))
                      + Square(container.Min.Y + margin - box.Min.Y) + Square(box.Max.Y - (container.Max.Y - margin));
            }
            return cost;
        }

        /// <summary>
        /// Inside the inset the difference is negative and adds nothing. For example, a box
        /// reaching 2 past the inset edge adds 4.
        /// </summary>
        private static double Square(double excess) => excess > 0.0 ? excess * excess : 0.0;
    }
}
