/*
 * Provides geometric tests on BRep faces: planarity, a face plane, a cylinder fit, a cylinder from
 * a circle through an iso curve, and the parameter direction of strongest curvature. IsPlanarFace
 * and TryGetFacePlane fall back to sampling the face on a grid of parameter points limited to the
 * trimmed region, then fitting a plane to them. TryFitCylinder and TryGetIsoCylinder are also used
 * by bend faces to find a bend radius.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Common;
using Rhino.Geometry;

namespace Nesting
{
    internal static class FaceShape
    {
        /// <summary>
        /// Serves both as the minimum sample count for a plane fit and, minus one, as the grid
        /// size: 7 by 7 first, then 15 by 15.
        /// </summary>
        private const int DefaultSamplingGridSize = 8;
        /// <summary>
        /// A cylinder beats the fitted plane only when its worst deviation is below half of the
        /// plane's.
        /// </summary>
        private const double PlanarityFallbackRatio = 0.5;

        /// <summary>
        /// Returns true at once if the face is planar at a tenth of the absolute tolerance, and
        /// false for an untrimmed surface that is not planar at tolerance. Otherwise a plane is
        /// fitted to samples. A deviation up to that tenth counts as planar, and one beyond
        /// tolerance does not. In between, the face is non-planar only if a cylinder fits clearly
        /// better: a plane at 0.004 loses to a cylinder at 0.001, since 0.001 &lt; 0.002.
        /// </summary>
        public static bool IsPlanarFace(BrepFace face, double tolerance)
        {
            var palloc = UnitSettings.AbsoluteTolerance() / 10d;
            if (face.IsPlanar(palloc)) { return true; }

            if (face.IsSurface && !face.IsPlanar(tolerance)) { return false; }

            var pts = SampleFacePoints(face);
            // Too few samples lie on the face for a fit, so the face's own test decides.
            if (pts.Count < DefaultSamplingGridSize) { return face.IsPlanar(tolerance); }

            var fit = Plane.FitPlaneToPoints(pts, out _, out var maxDev);
            if (fit != PlaneFitResult.Success) { return false; }
            if (maxDev <= palloc) { return true; }
            if (maxDev > tolerance) { return false; }

            if (TryFitCylinder(face, tolerance, out var cylAbsolute)
                && MaxCylinderDeviation(pts, cylAbsolute) < maxDev * PlanarityFallbackRatio)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries an exact plane first; otherwise it fits one to samples. If the fitted Z axis
        /// opposes the surface normal at the domain midpoint, Y is negated, which reverses Z while
        /// keeping X.
        /// </summary>
        public static bool TryGetFacePlane(BrepFace face, out Plane plane)
        {
            plane = Plane.Unset;
            if (face is null) { return false; }

            var srf = face.UnderlyingSurface();
            if (srf is null) { return false; }

            if (srf.TryGetPlane(out plane, UnitSettings.AbsoluteTolerance())) { return true; }

            var pts = SampleFacePoints(face);
            if (pts.Count < DefaultSamplingGridSize) { return false; }

            var fit = Plane.FitPlaneToPoints(pts, out plane, out var _);
            if (fit != PlaneFitResult.Success) { return false; }

            var dom0 = srf.Domain(0);
            var dom1 = srf.Domain(1);
            var n = srf.NormalAt(dom0.Mid, dom1.Mid);
            if (n.IsValid && plane.ZAxis * n < 0.0) { plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis); }

            return plane.IsValid;
        }

        /// <summary>
        /// Tries tolerance times 1, 10 and 100; a fitted cylinder whose radius lies outside the
        /// degenerate range counts as a failure. On failure the cylinder is default.
        /// </summary>
        public static bool TryFitCylinder(BrepFace face, double tolerance, out Cylinder cylinder)
        {
            foreach (var scale in new[] { 1.0, 10.0, 100.0 })
            {
                if (face.TryGetFiniteCylinder(out cylinder, tolerance * scale)
                    && UnitSettings.IsWithinDegenerateRange(cylinder.Radius))
                {
                    return true;
                }
            }
            cylinder = default;
            return false;
        }

        /// <summary>
        /// Direction 0 takes the iso curve at the v-domain midpoint and direction 1 the one at the
        /// u-domain midpoint. A circle is fitted through its start, middle and end, and an invalid
        /// circle gives false. The radius is rounded to two decimals only for the range check,
        /// which throws ArgumentException rather than returning false. The cylinder itself uses the
        /// unrounded circle and a fixed height of 10.
        /// </summary>
        public static bool TryGetIsoCylinder(Surface surface, int direction, out Cylinder cylinder)
        {
            cylinder = default;
            if (surface is null || (direction != 0 && direction != 1)) { return false; }

            var constant = direction == 0 ? surface.Domain(1).Mid : surface.Domain(0).Mid;
            var iso = surface.IsoCurve(direction, constant);
            if (iso is null || !iso.IsValid) { return false; }

            var start = iso.PointAtStart;
            var mid = iso.PointAt(iso.Domain.Mid);
            var end = iso.PointAtEnd;
            var circle = new Circle(start, mid, end);
            if (!circle.IsValid) { return false; }

            var radius = Math.Round(circle.Radius, 2);
            if (!UnitSettings.IsWithinDegenerateRange(radius))
            {
                throw new ArgumentException(string.Format(
                    StringTable.GetCachedString367(),
                    radius,
                    UnitSettings.DegenerateTolerance(),
                    UnitSettings.MaximumCoordinate()));
            }

            cylinder = new Cylinder(circle, 10d);
            return true;
        }

        /// <summary>
        /// Compares curvature magnitudes at the middle of the two mid-domain iso curves; 0 means
        /// the first iso curve bends more. Equal values, as on a plane where both are 0, give null.
        /// </summary>
        public static int? GetCurvatureDirection(Surface surface)
        {
            if (surface is null) { return null; }

            var uMid = surface.Domain(0).Mid;
            var vMid = surface.Domain(1).Mid;
            var uIso = surface.IsoCurve(0, vMid);
            var vIso = surface.IsoCurve(1, uMid);
            if (uIso is null || vIso is null || !uIso.IsValid || !vIso.IsValid) { return null; }

            var uCurvature = uIso.CurvatureAt(uIso.Domain.Mid).Length;
            var vCurvature = vIso.CurvatureAt(vIso.Domain.Mid).Length;

            if (uCurvature > vCurvature) { return 0; }
            if (vCurvature > uCurvature) { return 1; }
            return null;
        }

        /// <summary>
        /// Retries with the finer grid when fewer than eight of the 49 cell centres lie on the
        /// face, as on narrow trimmed faces.
        /// </summary>
        private static List<Point3d> SampleFacePoints(BrepFace face)
        {
            var (u, v) = GetSamplingDomains(face);

            var pts = SampleFacePolygonPoints(face, u, v, DefaultSamplingGridSize - 1);
            if (pts.Count < DefaultSamplingGridSize) { pts = SampleFacePolygonPoints(face, u, v, (DefaultSamplingGridSize * 2) - 1); }

            return pts;
        }

        /// <summary>
        /// Narrows sampling to the parameter-space bounding box of the outer loop's trims, clipped
        /// to the face domain, so more samples land on the face. A missing loop, an invalid box or
        /// a zero-length overlap falls back to the full domain.
        /// </summary>
        private static (Interval U, Interval V) GetSamplingDomains(BrepFace face)
        {
            var loop = face.OuterLoop;
            if (loop is null) { return (face.Domain(0), face.Domain(1)); }

            var bbox = BoundingBox.Empty;
            foreach (var trim in loop.Trims) { bbox.Union(trim.GetBoundingBox(false)); }

            if (!bbox.IsValid)
            {
                return (face.Domain(0), face.Domain(1));
            }

            var u = Interval.FromIntersection(face.Domain(0), new Interval(bbox.Min.X, bbox.Max.X));
            var v = Interval.FromIntersection(face.Domain(1), new Interval(bbox.Min.Y, bbox.Max.Y));

            return (
                u.IsValid && u.Length > 0 ? u : face.Domain(0),
                v.IsValid && v.Length > 0 ? v : face.Domain(1));
        }

        /// <summary>
        /// Samples cell centres, not corners: with 7 subdivisions the first parameter is 0.5/7,
        /// about 0.071, along the interval. Points on the boundary are kept; only exterior ones are
        /// dropped.
        /// </summary>
        private static List<Point3d> SampleFacePolygonPoints(
            BrepFace face,
            Interval u,
            Interval v,
            int subdivisions)
        {
            var points = new List<Point3d>(subdivisions * subdivisions);

            for (var i = 0; i < subdivisions; i++)
            {
                var ui = u.ParameterAt((i + 0.5) / subdivisions);
                for (var j = 0; j < subdivisions; j++)
                {
                    var vj = v.ParameterAt((j + 0.5) / subdivisions);
                    if (face.IsPointOnFace(ui, vj) != PointFaceRelation.Exterior) { points.Add(face.PointAt(ui, vj)); }
                }
            }

            return points;
        }

        /// <summary>
        /// Measures each point's distance from the axis line minus the radius. The axis is unitized
        /// so the projection removes the whole axial part. An empty list gives 0.
        /// </summary>
        private static double MaxCylinderDeviation(List<Point3d> points, Cylinder cylinder)
        {
            var axisPoint = cylinder.BasePlane.Origin;
            var axisDir = cylinder.Axis;
            axisDir.Unitize();
            var max = 0.0;

            foreach (var point in points)
            {
                var rel = point - axisPoint;
                var radial = rel - (rel * axisDir * axisDir);
                var deviation = Math.Abs(radial.Length - cylinder.Radius);
                if (deviation > max) { max = deviation; }
            }

            return max;
        }
    }
}
