using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Geometry
{
    /// <summary>
    /// Provides utilities for analyzing and manipulating surface geometry,
    /// including plane detection, cylinder generation, and circular edge handling.
    /// </summary>
    public static class SurfaceHelpers
    {
        /// <summary>
        /// Below this count the point fit is skipped, and sampling first retries on a finer grid.
        /// </summary>
        private const int MinimumFitSamples = 8;
        /// <summary>
        /// A cylinder vetoes planarity only when its worst deviation is under half the plane's
        /// worst deviation.
        /// </summary>
        private const double CylinderResidualAdvantage = 0.5;

        /// <summary>
        /// Determines if a BrepFace is planar using Rhino's actual detection logic.
        /// </summary>
        /// <param name="face">The face to check.</param>
        /// <param name="noiseFloor">The caller's active topology noise floor.</param>
        /// <returns>True if the face is considered planar.</returns>
        public static bool IsEffectivelyPlanar(BrepFace face, double noiseFloor)
        {
            // A strict tolerance that accepts at once. It sits a tenth below the absolute
            // tolerance, e.g. 0.001 for 0.01.
            double planarTolerance = Utils.Tolerances.AbsoluteTolerance / 10.0;

            // Cheap certificate for useful CAD surfaces. Real Brep face extraction
            // often falls outside RhinoCommon's stricter Surface.IsPlanar() gate.
            if (face.IsPlanar(planarTolerance))
                return true;

            // For an untrimmed face its own check against noiseFloor is final, so no sampling
            // happens.
            if (face.IsSurface && !face.IsPlanar(noiseFloor))
                return false;

            var points = SampleFacePoints(face);
            if (points.Count < MinimumFitSamples)
                return face.IsPlanar(noiseFloor);

            PlaneFitResult fitResult = Plane.FitPlaneToPoints(points, out Plane _, out double maxDeviation);
            if (fitResult != PlaneFitResult.Success)
                return false;

            if (maxDeviation <= planarTolerance)
                return true;

            // This policy owns the higher SOLIDWORKS-equivalent residual authority.
            // It may certify a finite plane that Surface.IsPlanar() rejects because
            // Brep face extraction loses the original surface primitive knowledge.
            if (maxDeviation > noiseFloor)
                return false;

            // Example: plane deviation 0.004 and cylinder deviation 0.0015. Since 0.0015 < 0.002,
            // the face counts as curved.
            if (TryGetCylinderCandidate(face, noiseFloor, out Cylinder cylinder) &&
                MaxCylinderDeviation(points, cylinder) < maxDeviation * CylinderResidualAdvantage)
                return false;

            return true;
        }

        /// <summary>
        /// Tries to create a finite cylinder from a surface with progressive tolerance retry.
        /// </summary>
        /// <param name="face">The BrepFace to evaluate.</param>
        /// <param name="baseTolerance">The base tolerance to use for cylinder detection.</param>
        /// <param name="cylinder">Output cylinder if successful.</param>
        /// <returns>True if a valid cylinder was created.</returns>
        public static bool TryGetCylinderCandidate(BrepFace face, double baseTolerance, out Cylinder cylinder)
        {
            // Progressive tolerance retry for robust cylinder detection.
            double[] tolerances = { 1.0, 10.0, 100.0 };
            // The first tolerance whose cylinder has a valid radius wins. For example, base 0.001
            // tries 0.001, then 0.01, then 0.1.
            foreach (var mult in tolerances)
            {
                if (face.TryGetFiniteCylinder(out cylinder, baseTolerance * mult)
                    && Utils.Tolerances.IsValidRadius(cylinder.Radius))
                    return true;
            }

            cylinder = default;
            return false;
        }

        private static List<Point3d> SampleFacePoints(BrepFace face)
        {
            // Samples 7×7 = 49 cell centres, then 15×15 = 225 if fewer than 8 fall on the face.
            var (domainU, domainV) = TrimmedUvBounds(face);
            var points = SampleFacePoints(face, domainU, domainV, 7);

            if (points.Count < MinimumFitSamples)
                return SampleFacePoints(face, domainU, domainV, 15);

            return points;
        }

        /// <summary>
        /// Trim bounding boxes are in UV space (X is u, Y is v). The full face domain is used when
        /// there is no outer loop, the box is empty, or an interval has zero length.
        /// </summary>
        private static (Interval domainU, Interval domainV) TrimmedUvBounds(BrepFace face)
        {
            BrepLoop loop = face.OuterLoop;
            if (loop == null)
                return (face.Domain(0), face.Domain(1));

            BoundingBox loopBounds = BoundingBox.Empty;
            foreach (BrepTrim trim in loop.Trims)
                loopBounds.Union(trim.GetBoundingBox(false));

            if (!loopBounds.IsValid)
                return (face.Domain(0), face.Domain(1));

            Interval trimmedU = Interval.FromIntersection(face.Domain(0),
                new Interval(loopBounds.Min.X, loopBounds.Max.X));
            Interval trimmedV = Interval.FromIntersection(face.Domain(1),
                new Interval(loopBounds.Min.Y, loopBounds.Max.Y));

            return ((trimmedU.IsValid && trimmedU.Length > 0.0) ? trimmedU : face.Domain(0),
                (trimmedV.IsValid && trimmedV.Length > 0.0) ? trimmedV : face.Domain(1));
        }

        private static List<Point3d> SampleFacePoints(BrepFace face, Interval domainU, Interval domainV, int gridCount)
        {
            var points = new List<Point3d>(gridCount * gridCount);
            for (int ui = 0; ui < gridCount; ui++)
            {
                // Cell centres never touch the domain edges. For example, a grid of 7 samples from
                // 1/14 to 13/14.
                double u = domainU.ParameterAt((ui + 0.5) / gridCount);
                for (int vi = 0; vi < gridCount; vi++)
                {
                    double v = domainV.ParameterAt((vi + 0.5) / gridCount);
                    // Only sample points that are actually inside the trimmed boundary.
                    if (face.IsPointOnFace(u, v) != PointFaceRelation.Exterior)
                        points.Add(face.PointAt(u, v));
                }
            }

            return points;
        }

        private static double MaxCylinderDeviation(List<Point3d> points, Cylinder cylinder)
        {
            Point3d origin = cylinder.BasePlane.Origin;
            Vector3d axis = cylinder.Axis;
            axis.Unitize();

            double maxDeviation = 0.0;
            foreach (Point3d point in points)
            {
                Vector3d relative = point - origin;
                // Removing the axial part leaves the distance from the axis. Deviation is how far
                // that is from the radius.
                Vector3d radial = relative - (relative * axis) * axis;
                double deviation = Math.Abs(radial.Length - cylinder.Radius);
                if (deviation > maxDeviation)
                    maxDeviation = deviation;
            }

            return maxDeviation;
        }

        /// <summary>
        /// Generates a cylinder from a surface's circular isocurve.
        /// </summary>
        /// <param name="surface">The surface to analyze.</param>
        /// <param name="direction">Direction index (0 or 1).</param>
        /// <param name="cylinder">Output cylinder.</param>
        /// <returns>True if a valid cylinder was generated.</returns>
        public static bool GenerateCylinderFromSurface(Surface surface, int direction, out Cylinder cylinder)
        {
            cylinder = default;
            if (surface == null || (direction != 0 && direction != 1))
                return false;

            double parameter = direction == 0 ? surface.Domain(1).Mid : surface.Domain(0).Mid;
            Curve curve = surface.IsoCurve(direction, parameter);
            if (curve == null || !curve.IsValid) return false;

            Point3d startPoint = curve.PointAtStart;
            Point3d centerPoint = curve.PointAt(curve.Domain.Mid);
            // On a closed isocurve the start and end coincide, so the 3/4 point is used instead to
            // keep the three points distinct.
            Point3d endPoint = curve.IsClosed ? curve.PointAt(curve.Domain.ParameterAt(0.75)) : curve.PointAtEnd;

            Circle circle = new Circle(startPoint, centerPoint, endPoint);
            // Rounded to two decimals before validation, e.g. 4.996 becomes 5.
            double radius = Math.Round(circle.Radius, 2);
            
            // Validate radius against extreme values
            if (!Utils.Tolerances.IsValidRadius(radius))
            {
                // An extreme radius throws instead of returning false.
                throw new System.ArgumentException(
                    $"Radius value {radius} is too extreme. Must be between {Utils.Tolerances.MinimumValidRadius} and {Utils.Tolerances.MaximumValidRadius}.");
            }

            // The height is a fixed 10, not taken from the surface.
            cylinder = new Cylinder(circle, 10.0);
            return true;
        }

        /// <summary>
        /// Determines which isocurve is circular for a cylindrical surface.
        /// </summary>
        /// <param name="surface">The surface to analyze.</param>
        /// <returns>Direction index (0 or 1) for the circular isocurve, or null if no circular dimension.</returns>
        public static int? GetCircularIsoDirection(Surface surface)
        {
            if (surface == null)
                return null;

            double uMid = surface.Domain(0).Mid;
            double vMid = surface.Domain(1).Mid;

            Curve isoVAtUMid = surface.IsoCurve(0, vMid);
            Curve isoUAtVMid = surface.IsoCurve(1, uMid);

            if (isoVAtUMid == null || isoUAtVMid == null || 
                !isoVAtUMid.IsValid || !isoUAtVMid.IsValid)
                return null;

            Vector3d curvatureVAtUMid = isoVAtUMid.CurvatureAt(isoVAtUMid.Domain.Mid);
            Vector3d curvatureUAtVMid = isoUAtVMid.CurvatureAt(isoUAtVMid.Domain.Mid);

            double curvatureLenU = curvatureVAtUMid.Length;
            double curvatureLenV = curvatureUAtVMid.Length;

            if (curvatureLenU > curvatureLenV)
                return 0; // U is circular
            else if (curvatureLenV > curvatureLenU)
                return 1; // V is circular

            return null;
        }
    }
}
