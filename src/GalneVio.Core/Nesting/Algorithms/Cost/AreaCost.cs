/*
 * Costs a layout by the area of the axis-aligned box around every shape's transformed outline. The
 * moved index is ignored, so each gradient probe evaluates the whole layout again.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>The area of the box around all shapes: pulls the layout together.</summary>
    public class AreaCost : ShapeCost
    {
        public AreaCost(double weight) : base(weight)
        {
        }

        protected override double Evaluate(List<PackingShape> shapes, int moved, PackingConfiguration config)
        {
            var box = BoundingBox.Empty;
            foreach (PackingShape shape in shapes)
            {
                box.Union(shape.GetTransformedBoundary().BoundingBox);
            }
            // With no shapes the box stays empty and invalid, so the cost is zero.
            return box.IsValid ? (box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y) : 0.0;
        }
    }
}
