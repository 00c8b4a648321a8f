using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms
{
    /// <summary>
    /// Cost function for packing optimization
    /// </summary>
    public static class PackingCost
    {
        /// <summary>
        /// Compute total cost for a packing configuration
        /// This is the objective function to minimize
        /// </summary>
        public static double ComputeTotalCost(List<PackingShape> shapes, PackingConfiguration config)
        {
            var cost = 0.0;
            
            // Primary: Minimize bounding area
            cost += BoundingBoxCost(shapes) * 1.0;
            
            // Penalty: Heavy penalty for overlaps
            cost += OverlapPenalty(shapes, config) * 1000.0;

            // Penalize if shape touches its rectangular container bounds
            if (config.ContainerMargin > 0)
            {
                cost += ContainerMarginPenalty(shapes, config.ContainerMargin, config.ContainerBounds) * 100.0; // High weight for boundary penalty
            }

            // Optional: Add spacing preference (slight preference for non-minimal spacing)
            cost += SpacingCost(shapes) * 0.1;
            
            return cost;
        }

        private static double BoundingBoxCost(List<PackingShape> shapes)
        {
            if (shapes.Count == 0) return 0;

            var bb = BoundingBox.Empty;
            foreach (var shape in shapes)
            {
                var transformed = shape.GetTransformedBoundary();
                bb.Union(transformed.BoundingBox);
            }

            double width = bb.Max.X - bb.Min.X;
            double height = bb.Max.Y - bb.Min.Y;
            return width * height;
        }

        private static double OverlapPenalty(List<PackingShape> shapes, PackingConfiguration config)
        {
            double penalty = 0;
            double minSpacing = config.MinimumSpacing;

            for (var i = 0; i < shapes.Count; i++)
            {
                for (var j = i + 1; j < shapes.Count; j++)
                {
                    double currentSpacing = minSpacing;
                    if (config.UsePerShapeSpacing)
                    {
                        currentSpacing = (shapes[i].Spacing + shapes[j].Spacing) / 2.0;
                    }

                    if (PackingMetric.HasOverlap(shapes[i], shapes[j], currentSpacing, config.UsePerShapeSpacing))
                    {
                        var distance = PackingMetric.MinimumDistance(
                            shapes[i].GetTransformedBoundary(),
                            shapes[j].GetTransformedBoundary());

                        // Linear penalty for overlap
                        penalty += Math.Max(0, currentSpacing - distance);
                    }
                }
            }

            return penalty;
        }

        private static double SpacingCost(List<PackingShape> shapes)
        {
            // Slight preference for maintaining spacing (not squeezing too tight)
            if (shapes.Count < 2) return 0;

            double avgDistance = 0;
            int count = 0;

            for (int i = 0; i < shapes.Count; i++)
            {
                for (int j = i + 1; j < shapes.Count; j++)
                {
                    var distance = PackingMetric.MinimumDistance(
                        shapes[i].GetTransformedBoundary(),
                        shapes[j].GetTransformedBoundary());
                    avgDistance += distance;
                    count++;
                }
            }

            avgDistance /= count;
            return avgDistance;
        }

        private static double ContainerMarginPenalty(List<PackingShape> shapes, double margin, Rectangle3d? container)
        {
            if (shapes.Count == 0 || !container.HasValue) return 0;

            double penalty = 0;

            // Get the container's bounding box
            BoundingBox overallBbox = container.Value.ToPolyline().BoundingBox;

            // Check each shape's boundary distance from the container
            foreach (var shape in shapes)
            {
                var shapeBbox = shape.GetTransformedBoundary().BoundingBox;

                // Distance from shape bbox to overall bbox edges
                double distLeft = shapeBbox.Min.X - overallBbox.Min.X;
                double distRight = overallBbox.Max.X - shapeBbox.Max.X;
                double distBottom = shapeBbox.Min.Y - overallBbox.Min.Y;
                double distTop = overallBbox.Max.Y - shapeBbox.Max.Y;

                // Penalty if distance is less than margin
                if (distLeft < margin) penalty += (margin - distLeft);
                if (distRight < margin) penalty += (margin - distRight);
                if (distBottom < margin) penalty += (margin - distBottom);
                if (distTop < margin) penalty += (margin - distTop);
            }

            return penalty;
        }

        /// <summary>
        /// Compute cost gradient via finite differences (for gradient descent)
        /// </summary>
        public static double[] ComputeCostGradient(List<PackingShape> shapes, 
            PackingConfiguration config, double epsilon = 1e-5)
        {
            var gradients = new double[shapes.Count * 2];
            double baseCost = ComputeTotalCost(shapes, config);

            for (var i = 0; i < shapes.Count; i++)
            {
                var originalPos = shapes[i].Position;

                // Gradient w.r.t. X position
                shapes[i].SetPosition(new Point2d(originalPos.X + epsilon, originalPos.Y));
                var costWithOffsetX = ComputeTotalCost(shapes, config);
                gradients[i * 2] = (costWithOffsetX - baseCost) / epsilon;

                // Gradient w.r.t. Y position
                shapes[i].SetPosition(new Point2d(originalPos.X, originalPos.Y + epsilon));
                var costWithOffsetY = ComputeTotalCost(shapes, config);
                gradients[i * 2 + 1] = (costWithOffsetY - baseCost) / epsilon;

                // Restore original position
                shapes[i].SetPosition(originalPos);
            }

            return gradients;
        }
    }
}
