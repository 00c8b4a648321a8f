/*
 * Builds a NestItem from an unrolled flat pattern. It takes the brep's naked edges, joins them
 * into closed loops and picks the loop with the largest bounding-box area as the outline. That
 * loop becomes an XY polyline, and the remaining loops become hole polylines once small ones are
 * filtered out. Metadata from the unroller spec is copied on afterwards, so the spec's name,
 * quantity and material override the defaults passed in.
 */
using Common;
using GalneVio.Core.Unroller;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Nesting
{
    internal static class PartFactory
    {
        public static NestItem FromUnrollerResult(UnrollerResult unrollerResult, string partName, double tolerance, double minHoleArea = 0.0)
        {
            if (unrollerResult == null) throw new ArgumentNullException(nameof(unrollerResult));

            var brep = unrollerResult.GetOffsetOutcome(false).Brep;
            if (brep == null)
            {
                throw new InvalidOperationException($"No flat pattern brep found for {partName}. The unroller may not have succeeded.");
            }

            // The two flags request both outer and inner naked edges, so cutouts come back along
            // with the boundary.
            var edges = brep.DuplicateNakedEdgeCurves(true, true);
            if (edges == null || edges.Length == 0)
            {
                throw new InvalidOperationException($"No edges found in flat pattern for {partName}.");
            }

            // Joining uses ten times the absolute tolerance, and loops that stay open after
            // joining are discarded.
            var joined = Curve.JoinCurves(edges, UnitSettings.AbsoluteTolerance() * 10.0).Where(c => c != null && c.IsClosed).ToList();
            if (joined.Count == 0)
            {
                throw new InvalidOperationException($"Could not reconstruct part '{partName}' boundary from flat pattern edges.");
            }

            var part = FromOuterCurves(joined, partName, tolerance, minHoleArea);
            // Thickness is set from the unroller after FromOuterCurves, which leaves it unset.
            part.Thickness = unrollerResult.SheetThickness();
            part.ItemId = unrollerResult.Spec?.Id;
            var src = unrollerResult.Spec?.Metadata;
            if (src != null)
            {
                part.Material = src.Material;
                // Non-positive quantities in the metadata leave the NestItem's own default in
                // place.
                if (src.Quantity > 0) part.Quantity = src.Quantity;
                // Name precedence: metadata Name, then PartNumber, otherwise the partName argument
                // stays.
                if (!string.IsNullOrWhiteSpace(src.Name)) part.Name = src.Name;
                else if (!string.IsNullOrWhiteSpace(src.PartNumber)) part.Name = src.PartNumber;
                // Side finish is set only when the part has a finish and its two sides differ.
                part.HasSideFinish = src.HasSideFinish && src.SidesDiffer;
                if (src.SpacingOverride.HasValue) part.SpacingOverride = src.SpacingOverride;
            }
            return part;
        }

        public static NestItem FromOuterCurves(IReadOnlyList<Curve> contourCurves, string partName, double tolerance, double minHoleArea = 0.0)
        {
            if (contourCurves == null || contourCurves.Count == 0)
                throw new ArgumentException($"No closed curves for part {partName}");

            // Every contour either throws or has an area greater than MinValue, so bigIdx is
            // always set before use. Because the comparison is strict, the first of two equal
            // areas wins.
            int bigIdx = -1;
            double maxArea = double.MinValue;
            var boxes = new BoundingBox[contourCurves.Count];

            for (int i = 0; i < contourCurves.Count; i++)
            {
                var c = contourCurves[i];
                if (c == null || !c.IsClosed) throw new ArgumentException($"Non-closed contour in part {partName}");

                boxes[i] = c.GetBoundingBox(false);
                // A contour whose world bounding box spans more than ten times the absolute
                // tolerance in Z is rejected as not lying flat in a horizontal plane.
                var z = boxes[i].Max.Z - boxes[i].Min.Z;
                if (z > UnitSettings.AbsoluteTolerance() * 10.0) throw new ArgumentException($"Non-planar contour in part {partName}");

                // Bounding-box area only ranks the contours. A thin diagonal contour can outrank a
                // compact one with more real area.
                var area = (boxes[i].Max.X - boxes[i].Min.X) * (boxes[i].Max.Y - boxes[i].Min.Y);
                if (area > maxArea)
                {
                    maxArea = area;
                    bigIdx = i;
                }
            }

            var outer = ToPlanarPolyline(contourCurves[bigIdx], tolerance);

            // A usable closed outline needs at least four points
            bool outerValid = outer != null && outer.Count >= 4;

            if (!outerValid)
            {
                throw new InvalidOperationException($"Failed to convert outer contour to polyline for part {partName}.");
            }

            var part = new NestItem();
            part.Name = partName;
            part.Outline = outer;

            // The outer curve goes first, and consumers read index 0 as the outline.
            part.Curves.Add(contourCurves[bigIdx]);

            for (int i = 0; i < contourCurves.Count; i++)
            {
                if (i == bigIdx) continue;
                // Every inner curve is kept in Curves even when it is too small to count as a
                // hole. Only the Holes list is filtered.
                part.Curves.Add(contourCurves[i]);

                var hbox = boxes[i];
                var harea = (hbox.Max.X - hbox.Min.X) * (hbox.Max.Y - hbox.Min.Y);
                // A box area is never smaller than the contour area inside it, so a box below the
                // threshold rules out the hole without building a polyline.
                if (harea < minHoleArea) continue;

                var hole = ToPlanarPolyline(contourCurves[i], tolerance);
                if (hole == null || hole.Count < 4)
                {
                    throw new InvalidOperationException($"Failed to convert inner contour to polyline for part {partName}.");
                }

                // The shoelace sign depends on winding direction, so the absolute value is
                // compared.
                if (Math.Abs(CalculateArea(hole)) >= minHoleArea) part.Holes.Add(hole);
            }

            return part;
        }

        /// <summary>
        /// Returns the curve's own vertices when it already is a polyline, otherwise a
        /// tolerance-based approximation. Either way Z is dropped and the result is explicitly
        /// closed. Returns null when approximation fails.
        /// </summary>
        public static Polyline ToPlanarPolyline(Curve crv, double tol)
        {
            Polyline pl;
            if (crv.TryGetPolyline(out pl))
            {
                // flatten to XY
                for (int i = 0; i < pl.Count; i++)
                {
                    var p = pl[i];
                    pl[i] = new Point3d(p.X, p.Y, 0.0);
                }
            }
            else
            {
                var tmp = crv.ToPolyline(tol, UnitSettings.AngleTolerance(), 0.0, 0.0);
                if (tmp == null || !tmp.TryGetPolyline(out pl))
                    return null;

                // flatten to XY
                for (int i = 0; i < pl.Count; i++)
                {
                    var p = pl[i];
                    pl[i] = new Point3d(p.X, p.Y, 0.0);
                }
            }

            if (!pl.IsClosed)
                pl.Add(pl[0]); // force explicit closure

            return pl;
        }

        private static double CalculateArea(Polyline polyline)
        {
            // Shoelace formula to calculate polyline area
            double area = 0.0;
            // A closed polyline repeats its first point at the end, so that point is left out and
            // the modulo wraps back to index 0. Example: the square (0,0),(1,0),(1,1),(0,1),(0,0)
            // gives count 4 and terms 0, 1, 1, 0, so the area is 2/2 = 1. Counter-clockwise order
            // is positive.
            int count = polyline.IsClosed ? polyline.Count - 1 : polyline.Count;

            for (int i = 0; i < count; i++)
            {
                var p1 = polyline[i];
                var p2 = polyline[(i + 1) % count];
                area += (p1.X * p2.Y - p2.X * p1.Y);
            }

            return area / 2.0;
        }
    }
}
