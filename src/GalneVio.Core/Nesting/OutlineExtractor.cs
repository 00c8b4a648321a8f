using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Nesting.Model;
using GalneVio.Core.Unroller;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Nesting
{
    /// <summary>
    /// Derives a part's 2D nesting outline from the GalneVio unroller output.
    /// </summary>
    /// <remarks>
    /// The unrolled Brep's naked edges are joined into closed curves. The
    /// closed curve with the largest bounding-box area is the outer boundary;
    /// the other closed curves are holes.
    /// </remarks>
    public static class OutlineExtractor
    {
        /// <summary>
        /// Extracts a nesting part from a GalneVio <see cref="UnrollerResult"/>.
        /// </summary>
        /// <param name="result">An unroll result (its geometry and metadata).</param>
        /// <param name="id">Caller-chosen part identifier.</param>
        /// <param name="polygonTolerance">Maximum chord deviation, in sheet units,
        /// used when flattening an arc-bearing naked edge.</param>
        public static NestPart FromUnrollerResult(
            UnrollerResult result,
            string id,
            double polygonTolerance,
            double minHoleArea = 0.0)
        {
            if (result == null) throw new ArgumentNullException("result");

            Brep flat = result.GetOffsetOutcome(false).Brep;
            if (flat == null)
            {
                throw new InvalidOperationException(
                    "Part '" + id + "': unroll result has no flat geometry.");
            }

            // Both the outer boundary and any holes are naked edges of the flat Brep.
            Curve[] boundary = flat.DuplicateNakedEdgeCurves(true, true);
            if (boundary == null || boundary.Length == 0)
            {
                throw new InvalidOperationException(
                    "Part '" + id + "': flat geometry has no naked edges.");
            }

            // Joins at ten times the absolute tolerance. Curves that remain open are dropped
            // without an error; only an empty result throws.
            List<Curve> closed = Curve.JoinCurves(boundary, Tolerances.AbsoluteTolerance * 10.0)
                .Where(c => c != null && c.IsClosed)
                .ToList();
            if (closed.Count == 0)
            {
                throw new InvalidOperationException(
                    "Part '" + id + "': could not join the flat pattern's edges into a closed outline.");
            }

            NestPart part = FromClosedCurves(closed, id, polygonTolerance, minHoleArea);
            // Set after building, so the gauge always comes from the unroll result.
            part.Gauge = result.SheetThickness();

            SheetMetadata metadata = result.Spec?.Metadata;
            if (metadata != null)
            {
                part.Material = metadata.Material;
                // A quantity of zero or less keeps the NestPart's own default.
                if (metadata.Quantity > 0) part.Quantity = metadata.Quantity;
                if (!string.IsNullOrWhiteSpace(metadata.Name))
                {
                    // Id precedence is Name, then PartNumber, then the caller's id. Errors raised
                    // above always use the caller's id.
                    part.Id = metadata.Name;
                }
                else if (!string.IsNullOrWhiteSpace(metadata.PartNumber))
                {
                    part.Id = metadata.PartNumber;
                }
            }

            return part;
        }

        /// <summary>
        /// Builds a nesting part from an explicit set of closed curves: the
        /// outer boundary and its holes.
        /// </summary>
        public static NestPart FromClosedCurves(
            IReadOnlyList<Curve> closedCurves,
            string id,
            double polygonTolerance,
            double minHoleArea = 0.0)
        {
            if (closedCurves == null || closedCurves.Count == 0)
            {
                throw new ArgumentException("Part '" + id + "': no closed curves supplied.");
            }

            // Outer boundary = curve with the largest bounding-rect area.
            // Scan bounding boxes for that curve and every non-outer curve so
            // the hole-size filter below does not recompute them.
            int outerIndex = -1;
            // Starting at MinValue means even a zero-area box can be chosen. On ties the earliest
            // curve wins.
            double bestArea = double.MinValue;
            BoundingBox[] bboxes = new BoundingBox[closedCurves.Count];
            for (int i = 0; i < closedCurves.Count; i++)
            {
                Curve c = closedCurves[i];
                if (c == null || !c.IsClosed)
                {
                    throw new ArgumentException("Part '" + id + "': all outline curves must be closed.");
                }
                bboxes[i] = c.GetBoundingBox(false);
                // Uses the axis-aligned box area, not the polygon area, to pick the outer curve.
                double area = (bboxes[i].Max.X - bboxes[i].Min.X)
                            * (bboxes[i].Max.Y - bboxes[i].Min.Y);
                if (area > bestArea)
                {
                    bestArea = area;
                    outerIndex = i;
                }
            }

            Polyline outer = Polygonize(closedCurves[outerIndex], polygonTolerance);
            // A closed ring needs at least three points plus its repeated closing point.
            if (outer == null || outer.Count < 4)
            {
                throw new InvalidOperationException(
                    "Part '" + id + "': failed to polygonize the outline curve.");
            }

            NestPart part = new NestPart
            {
                Id = id,
                Outline = outer
            };
            // SourceCurves receives the outer curve first, then every other curve in input order,
            // including holes filtered out below.
            part.SourceCurves.Add(closedCurves[outerIndex]);

            for (int i = 0; i < closedCurves.Count; i++)
            {
                if (i == outerIndex) continue;

                part.SourceCurves.Add(closedCurves[i]);

                // Ignore sliver-small counters.
                if ((bboxes[i].Max.X - bboxes[i].Min.X) * (bboxes[i].Max.Y - bboxes[i].Min.Y) < minHoleArea)
                {
                    continue;
                }

                Polyline hole = Polygonize(closedCurves[i], polygonTolerance);
                if (hole == null || hole.Count < 4)
                {
                    throw new InvalidOperationException(
                        "Part '" + id + "': failed to polygonize a hole curve.");
                }
                // Drop holes whose polygon area is below the threshold.
                if (Math.Abs(SignedArea(hole)) < minHoleArea)
                {
                    continue;
                }

                part.Holes.Add(hole);
            }

            return part;
        }

        /// <summary>
        /// Converts any curve to a flat (Z=0) closed <see cref="Polyline"/>,
        /// flattening arcs and splines at <paramref name="tolerance"/>.
        /// </summary>
        public static Polyline Polygonize(Curve curve, double tolerance)
        {
            // Every input is flattened to Z=0: nesting geometry must be 2D.
            Polyline polyline;
            // Curves that are already polylines are taken exactly. Anything else is approximated
            // at the given tolerance.
            if (!curve.TryGetPolyline(out polyline))
            {
                PolylineCurve pc = curve.ToPolyline(tolerance,
                    Tolerances.AngleToleranceRadians, 0.0, 0.0);
                if (pc == null || !pc.TryGetPolyline(out polyline))
                {
                    return null;
                }
            }

            for (int i = 0; i < polyline.Count; i++)
            {
                Point3d p = polyline[i];
                // Z is simply zeroed, so a curve off the XY plane is projected onto it rather than
                // re-oriented.
                polyline[i] = new Point3d(p.X, p.Y, 0.0);
            }

            // Closure is tested after flattening, so endpoints that differed only in Z now count
            // as closed.
            if (!polyline.IsClosed)
            {
                // Close the ring if needed.
                polyline.Add(polyline[0]);
            }

            return polyline;
        }

        /// <summary>
        /// Signed area of a polyline in the XY plane (positive when counter-clockwise).
        /// </summary>
        private static double SignedArea(Polyline poly)
        {
            // Leaves out the repeated closing point. The modulo then wraps the last edge back to
            // the first point.
            int n = poly.IsClosed ? poly.Count - 1 : poly.Count;
            double twiceArea = 0.0;
            for (int i = 0; i < n; i++)
            {
                Point3d p = poly[i];
                Point3d q = poly[(i + 1) % n];
                twiceArea += p.X * q.Y - q.X * p.Y;
            }
            return twiceArea / 2.0;
        }

    }
}
