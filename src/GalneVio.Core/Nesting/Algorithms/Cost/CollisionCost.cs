/*
 * Scores overlap between pairs of shapes. Each outline is inflated by half its spacing with
 * Clipper, each pair of grown paths is intersected, and the squared overlap areas are summed.
 * Bounding boxes skip distant pairs cheaply, and grown paths are built lazily and reused within
 * one evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms.Cost
{
    /// <summary>
    /// How much the shapes, each grown by half the spacing, overlap (area squared, summed over
    /// the pairs). With inside nesting on, a shape's holes are free room.
    /// </summary>
    public class CollisionCost : ShapeCost
    {
        /// <summary>
        /// Decimal places Clipper keeps in its double-coordinate operations.
        /// </summary>
        private const int Precision = 6;

        public CollisionCost(double weight) : base(weight)
        {
        }

        protected override double Evaluate(List<PackingShape> shapes, int moved, PackingConfiguration config)
        {
            var grown = new PathsD[shapes.Count];
            var boxes = shapes.Select(s => s.GetTransformedBoundary().BoundingBox).ToArray();
            double cost = 0.0;
            for (int i = 0; i < shapes.Count; i++)
            {
                for (int j = i + 1; j < shapes.Count; j++)
                {
                    // When a shape is probed, pairs that do not include it cannot change, so they
                    // are skipped.
                    if (moved >= 0 && i != moved && j != moved)
                    {
                        continue;
                    }

                    // Two grown shapes can only touch when their boxes lie within the sum of their
                    // half spacings. The extra 1 % keeps pairs at exactly that distance in the
                    // test. For example, half spacings 1 and 1.5 give a reach of 2.525.
                    double reach = (HalfSpacing(shapes[i], config) + HalfSpacing(shapes[j], config)) * 1.01;
                    if (boxes[i].Min.X > boxes[j].Max.X + reach || boxes[j].Min.X > boxes[i].Max.X + reach ||
                        boxes[i].Min.Y > boxes[j].Max.Y + reach || boxes[j].Min.Y > boxes[i].Max.Y + reach)
                    {
                        continue;
                    }

                    // Filled only on first need, so shapes whose pairs are all skipped are never
                    // inflated.
                    grown[i] ??= Grow(shapes[i], config);
                    grown[j] ??= Grow(shapes[j], config);
                    double overlap = Math.Abs(Clipper.Area(Clipper.Intersect(grown[i], grown[j], FillRule.NonZero, Precision)));
                    cost += overlap * overlap;
                }
            }
            return cost;
        }

        private static double HalfSpacing(PackingShape shape, PackingConfiguration config) =>
            (config.UsePerShapeSpacing ? shape.Spacing : config.MinimumSpacing) / 2.0;

        private static PathsD Grow(PackingShape shape, PackingConfiguration config)
        {
            var paths = new PathsD { Oriented(shape.GetTransformedBoundary(), true) };
            // Holes are oriented against the outline, so inflation shrinks them. Their room then
            // stays outside the grown shape, and overlap inside a hole does not count.
            if (config.EnableInsideNesting)
            {
                paths.AddRange(shape.GetTransformedHoles().Select(h => Oriented(h, false)));
            }
            return Clipper.InflatePaths(paths, HalfSpacing(shape, config), JoinType.Miter, EndType.Polygon, 2.0, Precision);
        }

        private static PathD Oriented(Polyline polyline, bool outer)
        {
            var path = new PathD(polyline.Select(p => new PointD(p.X, p.Y)));
            return Clipper.IsPositive(path) == outer ? path : Clipper.ReversePath(path);
        }
    }
}
