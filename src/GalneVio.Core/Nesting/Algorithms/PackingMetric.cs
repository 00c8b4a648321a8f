/*
 * Geometric tests for the packing cost. Shape outlines are compared edge by edge: the distance
 * between two shapes is the smallest segment-to-segment distance. The overlap test first rejects
 * pairs whose bounding boxes, widened by the spacing, are apart. It then compares edge distance
 * and vertex containment, and finally lets a shape sitting inside a hole of the other count as not
 * overlapping. A symmetric pairwise distance matrix reuses the same distance routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Core.Nesting.Entities;

namespace GalneVio.Core.Nesting.Algorithms
{
    /// <summary>
    /// Core packing metrics and geometry calculations
    /// </summary>
    public static class PackingMetric
    {
        /// <summary>
        /// Calculate minimum distance between two shapes
        /// </summary>
        public static double MinimumDistance(Polyline a, Polyline b)
        {
            // Segments join consecutive points, so a closing edge counts only if the polyline
            // repeats its first point at the end. With fewer than two points in either polyline no
            // pair is tested and double.MaxValue is returned.
            double minDist = double.MaxValue;

            for (int i = 0; i < a.Count - 1; i++)
            {
                for (int j = 0; j < b.Count - 1; j++)
                {
                    var dist = SegmentToSegmentDistance(
                        a[i], a[i + 1],
                        b[j], b[j + 1]);

                    minDist = Math.Min(minDist, dist);
                }
            }

            return minDist;
        }

        /// <summary>
        /// Check if two shapes overlap (within minimum spacing)
        /// </summary>
        public static bool HasOverlap(PackingShape a, PackingShape b, double spacing = 0, bool usePerShapeSpacing = false)
        {
            double currentSpacing = spacing;
            // Per-shape spacing replaces the argument with the average of the two shapes'
            // spacings, e.g. 2 and 4 give 3.
            if (usePerShapeSpacing)
            {
                currentSpacing = (a.Spacing + b.Spacing) / 2.0;
            }

            // Fast boundary check first
            var bboxA = a.GetTransformedBoundary().BoundingBox;
            var bboxB = b.GetTransformedBoundary().BoundingBox;
            
            // Boxes further apart than the spacing on either axis cannot have outlines within that
            // spacing.
            if (!BoundingBoxesOverlap(bboxA, bboxB, currentSpacing))
                return false;

            // Detailed geometry check
            var distance = MinimumDistance(a.GetTransformedBoundary(), b.GetTransformedBoundary());
            // Edges alone miss full containment, where one outline lies inside the other far from
            // its edges, so the first vertex of each is also tested against the other.
            if (distance >= currentSpacing
                && !IsPointInsidePolyline(a.GetTransformedBoundary()[0], b.GetTransformedBoundary())
                && !IsPointInsidePolyline(b.GetTransformedBoundary()[0], a.GetTransformedBoundary()))
                return false;

            // Check for containment
            if (IsShapeInsideHole(b, a, currentSpacing))
                return false;
                
            // Both directions are checked, because either shape may be the one holding a hole.
            if (IsShapeInsideHole(a, b, currentSpacing))
                return false;

            return true;
        }

        /// <summary>
        /// Check if an inner shape fits inside any hole of the outer shape
        /// </summary>
        public static bool IsShapeInsideHole(PackingShape inner, PackingShape outer, double spacing)
        {
            var holes = outer.GetTransformedHoles();
            if (holes == null || holes.Count == 0) return false;

            var innerPoly = inner.GetTransformedBoundary();
            
            foreach (var hole in holes)
            {
                // Check if ALL points of inner shape are inside the hole
                bool inside = true;
                // The first vertex outside the hole rejects that hole and moves on to the next.
                foreach (var pt in innerPoly)
                {
                    if (!IsPointInsidePolyline(pt, hole))
                    {
                        inside = false;
                        break;
                    }
                }
                
                // Being inside is not enough; the inner outline must also keep the spacing from
                // the hole's edges, otherwise the next hole is tried.
                if (inside)
                {
                    // Even if contained, must respect spacing from hole boundary
                    // MinimumDistance checks segment-segment distance
                    if (MinimumDistance(innerPoly, hole) >= spacing)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsPointInsidePolyline(Point3d point, Polyline polygon)
        {
            int crossingNumber = 0;
            // The polygon is read as closed with its last point repeating the first, so n distinct
            // vertices are used and j starts at the last one. This is ray casting towards +X: an
            // odd number of edge crossings means inside.
            int n = polygon.Count - 1;

            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];

                if ((pi.Y > point.Y) != (pj.Y > point.Y))
                {
                    // The straddle test above guarantees pi.Y and pj.Y differ, so this division
                    // never divides by zero.
                    if (point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    {
                        crossingNumber++;
                    }
                }
            }

            return (crossingNumber % 2 == 1);
        }

        private static bool BoundingBoxesOverlap(BoundingBox a, BoundingBox b, double margin)
        {
            // The margin widens the test, e.g. a.Max.X = 10, b.Min.X = 12 and margin 3 gives 13 ≥
            // 12, so the pair is kept.
            if (a.Max.X + margin < b.Min.X) return false;
            if (b.Max.X + margin < a.Min.X) return false;
            if (a.Max.Y + margin < b.Min.Y) return false;
            if (b.Max.Y + margin < a.Min.Y) return false;
            return true;
        }

        private static double SegmentToSegmentDistance(Point3d a1, Point3d a2, Point3d b1, Point3d b2)
        {
            var segA = new Line(a1, a2);
            var segB = new Line(b1, b2);

            // With the finite-segment flag, only crossings within both segments count. For
            // segments that do not cross, the closest pair of points includes an endpoint, so the
            // four endpoint distances below suffice.
            if (Intersection.LineLine(segA, segB, out double t, out double u, 1e-9, true))
            {
                return 0; // Segments intersect
            }

            // Otherwise, find minimum distance between endpoints
            var distances = new[]
            {
                PointToSegmentDistance(a1, segB),
                PointToSegmentDistance(a2, segB),
                PointToSegmentDistance(b1, segA),
                PointToSegmentDistance(b2, segA)
            };

            return MinValue(distances);
        }

        private static double PointToSegmentDistance(Point3d point, Line segment)
        {
            var t = segment.ClosestParameter(point);
            // Line.ClosestParameter works on the infinite line; clamping to [0,1] keeps the
            // closest point on the segment.
            t = Math.Max(0, Math.Min(1, t));

            var closestPt = segment.PointAt(t);
            return point.DistanceTo(closestPt);
        }

        private static double MinValue(double[] values)
        {
            double min = double.MaxValue;
            foreach (var value in values)
            {
                min = Math.Min(min, value);
            }
            return min;
        }

        /// <summary>
        /// Compute distance matrix between all shape pairs
        /// </summary>
        public static double[,] ComputeDistanceMatrix(List<PackingShape> shapes)
        {
            var n = shapes.Count;
            // The diagonal stays 0, and each pair is measured once and mirrored, giving n(n-1)/2
            // distance calls.
            var matrix = new double[n, n];

            for (var i = 0; i < n; i++)
            {
                for (var j = i + 1; j < n; j++)
                {
                    var dist = MinimumDistance(
                        shapes[i].GetTransformedBoundary(),
                        shapes[j].GetTransformedBoundary());

                    matrix[i, j] = dist;
                    matrix[j, i] = dist;
                }
            }

            return matrix;
        }
    }
}
