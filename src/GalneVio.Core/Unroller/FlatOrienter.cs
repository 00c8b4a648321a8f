using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Re-orients an already unrolled flat pattern into its natural flat
    /// position: the outer flat outline becomes axis-aligned with the chosen
    /// direction along +X, and the pattern is translated so the minimum of its
    /// outline bounding box lies on the world origin.
    /// </summary>
    public static class FlatOrienter
    {
        /// <summary>
        /// Acts both as the minimum usable vector length and as a relative factor on the pattern
        /// extent in Canonicalize.
        /// </summary>
        private const double MinDirectionLength = 1e-6;

        /// <summary>
        /// Orients <paramref name="result"/> and returns the transformed
        /// result. <see cref="FlatOrientation.Reference"/> returns the
        /// result untouched.
        /// </summary>
        public static UnrollerResult Orient(
            UnrollerResult result, FlatOrientation orientation)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            // These modes return before the flat BREP is read, so they work even when it is
            // missing.
            if (orientation == FlatOrientation.None
                || orientation == FlatOrientation.Reference)
            {
                return result;
            }

            // Throws when the flat BREP is missing or its edges cannot form a closed outline.
            Curve outline = GetOuterOutline(result);

            Vector3d direction = ResolveDirection(result, outline, orientation);

            // Align the direction with the sheet +X axis.
            var align = Transform.Rotation(
                -Math.Atan2(direction.Y, direction.X), Vector3d.ZAxis, Point3d.Origin);
            // The offset is measured on the rotated outline, and offset * align applies the
            // rotation first, then the translation.
            Transform offset = OriginOffset(outline, align);
            return result.ApplyTransform(offset * align);
        }

        /// <summary>
        /// Resolves the outline direction the orientation mode asks for, falling
        /// back to the deterministic minimum-area bounding box when the requested
        /// source is unavailable.
        /// </summary>
        private static Vector3d ResolveDirection(
            UnrollerResult result, Curve outline, FlatOrientation orientation)
        {
            Vector3d direction;
            switch (orientation)
            {
                case FlatOrientation.BendAxes:
                    direction = DominantBendAxisDirection(result);
                    // A zero direction means no bend axis was readable, so the minimum-area box is
                    // used instead.
                    if (direction.Length < MinDirectionLength)
                        direction = MinAreaBoxDirection(outline);
                    break;

                case FlatOrientation.MinBoundingBox:
                    direction = MinAreaBoxDirection(outline);
                    break;

                case FlatOrientation.LongestEdge:
                    direction = LongestSegmentDirection(outline);
                    // A zero direction means the outline has no straight segment long enough.
                    if (direction.Length < MinDirectionLength)
                        direction = MinAreaBoxDirection(outline);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null);
            }

            // Final guard: a direction that is still zero leaves the pattern unrotated and skips
            // Canonicalize.
            if (direction.Length < MinDirectionLength)
                return Vector3d.XAxis;

            // Canonicalize and the rotation angle both expect a unit vector here.
            direction.Unitize();
            return Canonicalize(direction, outline);
        }

        /// <summary>
        /// A direction and its exact opposite describe the same flat axis.
        /// Picks the sign that puts the flat pattern's centre of area toward +X.
        /// </summary>
        private static Vector3d Canonicalize(Vector3d direction, Curve outline)
        {
            // The outline is rotated so the candidate direction lies along +X, which makes the X
            // offset below meaningful.
            Transform toAxes = Transform.Rotation(
                direction, Vector3d.XAxis, Point3d.Origin);
            Curve aligned = outline.DuplicateCurve();
            aligned.Transform(toAxes);

            Point3d? centroid = CentroidOf(aligned);
            if (!centroid.HasValue)
                return direction;

            BoundingBox box = aligned.GetBoundingBox(true);
            Point3d boxCenter = box.Center;
            double offset = centroid.Value.X - boxCenter.X;
            double offsetY = centroid.Value.Y - boxCenter.Y;
            // The Y offset is weighted by 1e-3 only to break ties: an X offset of 0 and a Y offset
            // of 2 score 0.002.
            double score = offset + offsetY * 1e-3;
            double extent = Math.Max(
                box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
            // The tolerance grows with size: for an extent of 1000 it is at least 0.001.
            double scoreTolerance = Math.Max(
                Tolerances.AbsoluteTolerance, extent * MinDirectionLength);
            // For a shape whose centroid sits on its box centre, the incoming sign is kept.
            if (Math.Abs(score) <= scoreTolerance)
                return direction;

            // A negative score flips the direction, which turns the pattern half a turn and moves
            // the centroid to the +X side.
            return score > 0.0 ? direction : -direction;
        }

        /// <summary>
        /// Wraps an angle into the half-turn range [0, π) so a
        /// direction and its 180°-rotation compare as the same angle.
        /// </summary>
        private static double NormalizeToHalfTurn(double angleRad)
        {
            // The % operator keeps the sign of the dividend, so negative angles are shifted up:
            // −π/4 becomes 3π/4.
            double wrapped = angleRad % Math.PI;
            if (wrapped < 0.0) wrapped += Math.PI;
            // Values within 1e-9 below π snap to 0, so nearly opposite directions get the same
            // angle.
            if (Math.PI - wrapped < 1e-9) wrapped = 0.0;
            return wrapped;
        }

        /// <summary>Centre of area of a closed outline, or null if it is not closed or has no area.</summary>
        private static Point3d? CentroidOf(Curve curve)
        {
            // An open curve yields null, and Canonicalize then keeps the direction unchanged.
            if (curve == null || !curve.IsClosed)
                return null;
            AreaMassProperties amp = AreaMassProperties.Compute(curve);
            return amp?.Centroid;
        }

        /// <summary>
        /// Total flat length of every bend axis, folded onto [0, π) so a
        /// direction and its 180°-rotation vote together. Axes within the angle
        /// tolerance of each other are merged into one bin, including across the
        /// 0/π wrap-around. The most-weighted bin wins; ties break toward the
        /// lowest angle so the result is deterministic.
        /// Returns the zero vector when no bend axis could be read.
        /// </summary>
        private static Vector3d DominantBendAxisDirection(UnrollerResult result)
        {
            var lines = new List<(double Angle, double Length)>();
            foreach (Common.UnrolledFace fr in result.Faces.Values)
            {
                if (fr == null || !fr.EdgeLine.IsValid) continue;

                Line axis = fr.EdgeLine;
                var dir = axis.To - axis.From;
                // Axes are projected onto XY; a nearly vertical axis falls below the length floor
                // and is dropped.
                dir.Z = 0.0;
                double axisLength = dir.Length;
                if (axisLength < MinDirectionLength)
                    continue;

                lines.Add((NormalizeToHalfTurn(Math.Atan2(dir.Y, dir.X)), axisLength));
            }

            // Merge near-parallel axes; opposite directions fold together.
            lines.Sort((a, b) => a.Angle.CompareTo(b.Angle));
            var binned = new List<(double Angle, double Length)>();
            foreach ((double angle, double length) in lines)
            {
                if (binned.Count > 0)
                {
                    var current = binned[binned.Count - 1];
                    double diff = Math.Abs(current.Angle - angle);
                    // The π − diff term treats angles on either side of the 0/π wrap as close.
                    diff = Math.Min(diff, Math.PI - diff);
                    if (diff <= Tolerances.AngleToleranceRadians)
                    {
                        binned[binned.Count - 1] = (current.Angle, current.Length + length);
                        continue;
                    }
                }
                binned.Add((angle, length));
            }

            // Wrap-around: 0 and π are the same axis after folding.
            if (binned.Count > 1)
            {
                // After sorting, the first and last bins are the only ones that can meet across
                // the wrap.
                var first = binned[0];
                var last = binned[binned.Count - 1];
                if (Math.Min(
                        Math.Abs(last.Angle - first.Angle),
                        Math.PI - Math.Abs(last.Angle - first.Angle))
                    <= Tolerances.AngleToleranceRadians)
                {
                    binned[0] = (first.Angle, first.Length + last.Length);
                    binned.RemoveAt(binned.Count - 1);
                }
            }

            if (binned.Count == 0)
                return Vector3d.Zero;

            // The heaviest bin wins; equal weights break toward the lowest angle.
            double heaviest = binned.Max(b => b.Item2);
            // A relative tolerance treats sums that differ only by rounding as ties.
            double weightTolerance = Math.Max(heaviest * 1e-9, MinDirectionLength);
            // Example: bins of length 100 at 0 and at π/2 tie, and 0 is chosen, giving the X axis.
            double chosenAngle = binned
                .Where(b => b.Item2 >= heaviest - weightTolerance)
                .Min(b => b.Angle);

            return new Vector3d(
                Math.Cos(chosenAngle), Math.Sin(chosenAngle), 0.0);
        }

        /// <summary>
        /// Direction of the long side of the minimum-area oriented bounding
        /// rectangle, measured on the flat outline points. The optimal rectangle
        /// has a side collinear with one of the convex hull's edges, so each hull
        /// edge direction is tested.
        /// </summary>
        private static Vector3d MinAreaBoxDirection(Curve outline)
        {
            var pts = SampleOutline(outline);
            // Fewer than three points cannot form an area, so the X axis is used.
            if (pts.Count < 3)
                return Vector3d.XAxis;

            var hull = ConvexHull(pts);
            if (hull.Count < 3)
                return Vector3d.XAxis;

            double bestArea = double.MaxValue;
            double bestAngle = 0.0;

            // Each hull edge is tried as one side of the rectangle.
            for (int i = 0; i < hull.Count; i++)
            {
                Point2d p0 = hull[i];
                Point2d p1 = hull[(i + 1) % hull.Count];

                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                if (Math.Sqrt(dx * dx + dy * dy) < MinDirectionLength)
                    continue;

                double angle = Math.Atan2(dy, dx);
                // Rotating by −angle lays the current edge along the u axis.
                double cosP = Math.Cos(-angle);
                double sinP = Math.Sin(-angle);

                double minU = double.MaxValue;
                double maxU = double.MinValue;
                double minV = double.MaxValue;
                double maxV = double.MinValue;
                foreach (Point2d p in hull)
                {
                    double u = p.X * cosP - p.Y * sinP;
                    double v = p.X * sinP + p.Y * cosP;
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }

                double width = maxU - minU;
                double height = maxV - minV;
                double area = width * height;
                // With equal width and height the edge itself is chosen, because the test is >=.
                bool longSideX = width >= height;
                double sideAngle = NormalizeToHalfTurn(
                    longSideX ? angle : angle + Math.PI / 2.0);

                // A relative tolerance treats areas that differ only by rounding as equal.
                double areaTolerance = Math.Max(bestArea, area) * 1e-9;
                if (area < bestArea - areaTolerance)
                {
                    bestArea = area;
                    bestAngle = sideAngle;
                }
                else if (area <= bestArea + areaTolerance && sideAngle < bestAngle)
                {
                    // Equal area: prefer the lowest angle so the result is deterministic.
                    bestArea = Math.Min(bestArea, area);
                    // The equal-area branch only ever lowers the angle, so the result is
                    // independent of the order of hull edges.
                    bestAngle = sideAngle;
                }
            }

            return new Vector3d(Math.Cos(bestAngle), Math.Sin(bestAngle), 0.0);
        }

        /// <summary>
        /// Direction of the single longest linear segment in the outline. Curved
        /// segments are skipped.
        /// </summary>
        private static Vector3d LongestSegmentDirection(Curve outline)
        {
            double bestLength = 0.0;
            double bestAngle = 0.0;
            bool hasSegment = false;

            foreach (Curve seg in Explode(outline))
            {
                // An outline made only of curves yields no segment and so a zero direction.
                if (!seg.IsLinear(Tolerances.AbsoluteTolerance))
                    continue;

                var delta = seg.PointAtEnd - seg.PointAtStart;
                delta.Z = 0.0;
                double len = delta.Length;
                if (len < MinDirectionLength)
                    continue;

                double angle = NormalizeToHalfTurn(Math.Atan2(delta.Y, delta.X));
                // The relative 1e-9 tolerance turns near-equal lengths into ties, which break
                // toward the lower angle.
                double areaTolerance = Math.Max(bestLength, len) * 1e-9;
                if (!hasSegment || len > bestLength + areaTolerance)
                {
                    bestLength = len;
                    bestAngle = angle;
                    hasSegment = true;
                }
                else if (len >= bestLength - areaTolerance && angle < bestAngle)
                {
                    bestLength = Math.Max(bestLength, len);
                    bestAngle = angle;
                }
            }

            if (!hasSegment)
                return Vector3d.Zero;

            return new Vector3d(Math.Cos(bestAngle), Math.Sin(bestAngle), 0.0);
        }

        /// <summary>
        /// Yields the sub-curves of <paramref name="curve"/>: the segments of a
        /// polycurve, the straight spans of a polyline, or otherwise the curve
        /// itself.
        /// </summary>
        private static IEnumerable<Curve> Explode(Curve curve)
        {
            if (curve == null)
                yield break;

            if (curve is PolyCurve poly)
            {
                // If the polycurve cannot be exploded, the polyline attempt below is tried next.
                Curve[] segments = poly.Explode();
                if (segments != null)
                {
                    foreach (Curve seg in segments)
                        yield return seg;
                    yield break;
                }
            }

            if (curve.TryGetPolyline(out Polyline polyline))
            {
                // A polyline of n points gives n − 1 spans; a closed one repeats its first point,
                // so the closing span is included.
                for (int i = 0; i < polyline.Count - 1; i++)
                    yield return new LineCurve(polyline[i], polyline[i + 1]);
                yield break;
            }

            yield return curve;
        }

        /// <summary>
        /// Joins the naked edges of the flat BREP into closed outlines and takes
        /// the one with the largest bounding box as the outer outline.
        /// </summary>
        private static Curve GetOuterOutline(UnrollerResult result)
        {
            Brep brep = result.FlatResult?.Brep;
            if (brep == null)
                throw new InvalidOperationException(
                    "Automatic flat orientation needs the combined flat BREP, which is missing.");

            // Both outer and inner naked edges are returned, so hole outlines are among the
            // candidates.
            Curve[] edges = brep.DuplicateNakedEdgeCurves(true, true);
            if (edges == null || edges.Length == 0)
                throw new InvalidOperationException(
                    "Automatic flat orientation could not read the flat pattern " +
                    "outline: the flat BREP has no naked edges.");

            // Joining uses ten times the absolute tolerance so that small gaps between edges still
            // close.
            Curve[] joined = Curve.JoinCurves(edges, Tolerances.AbsoluteTolerance * 10.0);
            List<Curve> candidates = joined?.Where(c => c != null && c.IsClosed).ToList();
            if (candidates == null || candidates.Count == 0)
                throw new InvalidOperationException(
                    "Automatic flat orientation could not join the flat pattern " +
                    "edges into a closed outline.");

            // The outer outline encloses any holes, so it has the largest bounding box.
            return candidates
                .OrderByDescending(c => c.GetBoundingBox(true).Diagonal.SquareLength)
                .First();
        }

        /// <summary>
        /// Translation that moves the rotated pattern so its bounding-box
        /// minimum lands on the world origin.
        /// </summary>
        private static Transform OriginOffset(Curve outline, Transform rotation)
        {
            Curve rotated = outline.DuplicateCurve();
            rotated.Transform(rotation);
            BoundingBox box = rotated.GetBoundingBox(true);
            // Z is also moved, so the pattern's lowest point lands on Z = 0.
            return Transform.Translation(-box.Min.X, -box.Min.Y, -box.Min.Z);
        }

        /// <summary>
        /// Flat points of the outline. Straight sub-curves contribute their two
        /// endpoints only. Curved sub-curves are polyline-sampled; if that fails
        /// they contribute their endpoints.
        /// </summary>
        private static List<Point2d> SampleOutline(Curve outline)
        {
            var pts = new List<Point2d>();
            if (outline == null)
                return pts;

            foreach (Curve seg in Explode(outline))
            {
                // A straight span is fully described by its two endpoints.
                if (seg.IsLinear(Tolerances.AbsoluteTolerance))
                {
                    pts.Add(new Point2d(seg.PointAtStart.X, seg.PointAtStart.Y));
                    pts.Add(new Point2d(seg.PointAtEnd.X, seg.PointAtEnd.Y));
                    continue;
                }

                var polyCurve = seg.ToPolyline(
                    Tolerances.AbsoluteTolerance,
                    Tolerances.AngleToleranceRadians,
                    0.0, 0.0);
                if (polyCurve != null
                    && polyCurve.TryGetPolyline(out Polyline polyline))
                {
                    foreach (Point3d p in polyline)
                        pts.Add(new Point2d(p.X, p.Y));
                    continue;
                }

                pts.Add(new Point2d(seg.PointAtStart.X, seg.PointAtStart.Y));
                pts.Add(new Point2d(seg.PointAtEnd.X, seg.PointAtEnd.Y));
            }

            return pts;
        }

        /// <summary>Andrew's monotone-chain convex hull (counter-clockwise, open).</summary>
        private static List<Point2d> ConvexHull(List<Point2d> points)
        {
            // Duplicate points are kept here; the cross test below removes them.
            var pts = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3)
                return pts;

            var hull = new List<Point2d>();
            for (int pass = 0; pass < 2; pass++)
            {
                // On the second pass this protects the lower chain already in the hull from being
                // popped.
                int lowerCount = hull.Count + 1;
                foreach (Point2d p in (pass == 0 ? (IEnumerable<Point2d>)pts : pts.AsEnumerable().Reverse()))
                {
                    // The <= 0 test drops collinear and duplicate points, so the hull keeps only
                    // corners, counter-clockwise.
                    while (hull.Count >= lowerCount + 1
                        && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0.0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // The last point of each chain is the first point of the next, so it is removed to
                // avoid repeating it.
                hull.RemoveAt(hull.Count - 1);
            }

            return hull;
        }

        private static double Cross(Point2d o, Point2d a, Point2d b)
        {
            // Positive when the path o → a → b turns counter-clockwise, zero when the three points
            // are collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
