/*
 * Static geometry helpers built on RhinoCommon, with tolerances taken from UnitSettings unless
 * passed in. GetCornerAngles turns a chain of straight segments into signed turn angles, and
 * FilletCurves uses those angles, index for index, to pick one of two radii at each corner.
 * FilletCurves writes trimmed segments back into the caller's array as it walks forward.
 * CurvesMatch compares two curves by length and by sampled points. LineClosestDistance measures
 * the gap between two segments, and OffsetPolyline offsets a polyline by a mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino;
using Rhino.Geometry;

namespace Nesting
{
    /// <summary>
    /// Provides utility functions for comparing, filleting and offsetting curves.
    /// </summary>
    internal static class CurveUtilities
    {
        /// <summary>
        /// Determines whether two curves are spatially equivalent within a given tolerance,
        /// by comparing their lengths and evaluated points along their domains.
        /// </summary>
        public static bool CurvesMatch(Curve first, Curve second, double tolerance, bool coarse = false)
        {
            // Comparing lengths first is a cheap rejection before any point is evaluated.
            if (!RhinoMath.EpsilonEquals(first.GetLength(), second.GetLength(), tolerance))
                return false;

            // Points are sampled at evenly spaced normalized parameters, so coarse checks 3 points
            // (0, 0.5, 1) and fine checks 11. Because samples are paired by normalized parameter,
            // the two curves must run in the same direction to match.
            int steps = coarse ? 2 : 10;

            for (int step = 0; step <= steps; step++)
            {
                double firstParameter = first.Domain.ParameterAt((double)step / steps);
                double secondParameter = second.Domain.ParameterAt((double)step / steps);

                Point3d firstPoint = first.PointAt(firstParameter);
                Point3d secondPoint = second.PointAt(secondParameter);

                if (!firstPoint.EpsilonEquals(secondPoint, tolerance))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Calculates the minimum distance between two 3D lines using vector projection.
        /// </summary>
        public static double LineClosestDistance
            (Line first, Line second, out double firstParameter, out double secondParameter)
        {
            Vector3d firstDirection = first.Direction;
            Vector3d secondDirection = second.Direction;
            Vector3d offset = first.From - second.From;

            // Dot products for the closest-point equations; Line.PointAt(t) is From + t*Direction,
            // so t = 0..1 spans the segment.
            double firstSquared = firstDirection * firstDirection;
            double directionsDot = firstDirection * secondDirection;
            double secondSquared = secondDirection * secondDirection;
            double firstOffsetDot = firstDirection * offset;
            double secondOffsetDot = secondDirection * offset;

            double denominator = firstSquared * secondSquared - directionsDot * directionsDot;

            // A near-zero denominator means the directions are parallel, and the general solution
            // would divide by it.
            if (Math.Abs(denominator) < UnitSettings.AbsoluteTolerance())
            {
                firstParameter = 0;
                // Projects first.From onto the second line. For parallel directions d1 = k*d2,
                // this equals d2·offset/|d2|², and the result is not clamped to the segment.
                secondParameter = firstOffsetDot / directionsDot;
                Point3d parallelFirst = first.PointAt(firstParameter);
                Point3d parallelSecond = second.PointAt(secondParameter);
                return parallelFirst.DistanceTo(parallelSecond);
            }

            firstParameter = (directionsDot * secondOffsetDot - secondSquared * firstOffsetDot) / denominator;
            secondParameter = (firstSquared * secondOffsetDot - directionsDot * firstOffsetDot) / denominator;

            // Each parameter is clamped to its own segment independently, e.g. a raw 1.4 becomes
            // 1.0, the end point.
            firstParameter = Math.Max(0.0, Math.Min(1.0, firstParameter));
            secondParameter = Math.Max(0.0, Math.Min(1.0, secondParameter));

            Point3d firstPoint = first.PointAt(firstParameter);
            Point3d secondPoint = second.PointAt(secondParameter);
            return firstPoint.DistanceTo(secondPoint);
        }

        /// <summary>
        /// Fillets all intersecting corners of a polycurve.
        /// </summary>
        public static List<Curve> FilletCurves(Curve[] curves, List<double> cornerAngles, double negativeRadius, double positiveRadius)
        {
            List<Curve> result = new List<Curve>();
            double tolerance = UnitSettings.AbsoluteTolerance();

            // Each adjacent pair (index, index+1) forms one corner, so cornerAngles needs at least
            // Length-1 entries. A single curve or an empty array skips the loop and returns an
            // empty list. No corner is made between the last and first curves.
            for (int index = 0; index < curves.Length - 1; index++)
            {
                Curve current = curves[index];
                Curve next = curves[index + 1];
                // Angles come from GetCornerAngles, where a negative value is a turn the other
                // way, e.g. -π/2 selects negativeRadius.
                double radius = cornerAngles[index] < 0 ? negativeRadius : positiveRadius;
                Arc filletArc = Curve.CreateFillet(current, next, radius, current.Domain.Max, next.Domain.Min);
                // No fillet fits here, so the current segment is kept as is. The last pair must
                // still append next, or the final segment would be lost.
                if (!filletArc.IsValid)
                {
                    result.Add(current);
                    if (index == curves.Length - 2)
                        result.Add(next);
                    continue;
                }
                NurbsCurve fillet = filletArc.ToNurbsCurve();
                global::Rhino.Geometry.Intersect.CurveIntersections currentHits = global::Rhino.Geometry.Intersect.Intersection.CurveCurve(current, fillet, tolerance, tolerance);

                // Without a hit on the current curve, the fillet is still added, but current is
                // left untrimmed.
                if (currentHits.Count == 0)
                {
                    result.Add(current);
                    result.Add(fillet);
                    if (index == curves.Length - 2)
                        result.Add(next);
                    continue;
                }

                double currentTrim = currentHits[0].ParameterA;
                currentTrim = Math.Max(current.Domain.Min, Math.Min(current.Domain.Max, currentTrim));
                // Keeps the part of current from its start up to where the fillet meets it.
                current = current.Trim(current.Domain.Min, currentTrim);

                global::Rhino.Geometry.Intersect.CurveIntersections nextHits = global::Rhino.Geometry.Intersect.Intersection.CurveCurve(next, fillet, tolerance, tolerance);
                if (nextHits.Count == 0)
                {
                    result.Add(current);
                    result.Add(fillet);
                    if (index == curves.Length - 2)
                        result.Add(next);
                    continue;
                }

                double nextTrim = nextHits[0].ParameterA;
                nextTrim = Math.Max(next.Domain.Min, Math.Min(next.Domain.Max, nextTrim));
                // Keeps the part of next after the fillet. Writing it back into the array means
                // the next iteration starts from the trimmed curve, so both fillets on one segment
                // shorten it.
                next = next.Trim(nextTrim, next.Domain.Max);

                result.Add(current);
                result.Add(fillet);
                curves[index + 1] = next;
                if (index == curves.Length - 2)
                    result.Add(next);
            }

            return result;
        }

        /// <summary>
        /// Calculates the corner angle of the polycurve.
        /// </summary>
        public static List<double> GetCornerAngles(Curve[] curves, Plane plane)
        {
            List<double> angles = new List<double>();

            // Only straight segments are accepted; any curved segment throws before any angle is
            // computed.
            if (curves.Any(curve => !curve.IsLinear()))
                throw new ArgumentException(StringTable.GetCachedString365());
            for (int index = 0; index < curves.Length - 1; index++)
            {
                Vector3d endTangent = curves[index].TangentAtEnd;
                Vector3d startTangent = curves[index + 1].TangentAtStart;

                // VectorAngle measured in the plane gives a value in [0, 2π).
                double angle = Vector3d.VectorAngle(endTangent, startTangent, plane);

                // Maps the angle into (-π, π], so turns the other way become negative, e.g. 3π/2
                // (270°) becomes -π/2.
                if (angle > Math.PI)
                    angle -= 2.0 * Math.PI;

                angles.Add(angle);
            }

            return angles;
        }

        /// <summary>
        /// Offsets a Polyline by a given distance according to the specified offset mode.
        /// </summary>
        public static Curve OffsetPolyline(Polyline polyline, double distance, OffsetMode mode, Plane plane, double tolerance = -1.0)
        {
            // A negative tolerance marks "not given" and falls back to the unit zero tolerance.
            if (tolerance < 0)
            {
                tolerance = UnitSettings.ZeroTolerance();
            }

            switch (mode)
            {
                case OffsetMode.Centered:
                    // Centered passes -distance, and the helper halves it, so the path shifts by
                    // half the distance to that side.
                    Polyline centered = OffsetHalfDistance(polyline, -distance, plane, tolerance);
                    return centered?.ToNurbsCurve();

                case OffsetMode.Outside:
                    // The offset result can be null, in which case ?[0] returns null; only the
                    // first offset piece is returned.
                    return polyline.ToNurbsCurve().Offset(plane, -distance, tolerance, CurveOffsetCornerStyle.Sharp)?[0];

                case OffsetMode.Inside:
                    // Inside returns the polyline unchanged, only converted to NURBS.
                    return polyline.ToNurbsCurve();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Selects the branch in OffsetPolyline; any other cast value makes it return null.
        /// </summary>
        public enum OffsetMode
        {
            Centered = 0,
            Outside = 1,
            Inside = 2
        }

        private static Polyline OffsetHalfDistance
            (Polyline polyline, double distance, Plane plane, double tolerance)
        {
            Curve[] offsets = polyline.ToNurbsCurve().Offset(plane, distance / 2.0, tolerance, CurveOffsetCornerStyle.Sharp);
            // Returns null if the offset fails, yields nothing, or its first piece cannot be read
            // back as a polyline; any further pieces are ignored.
            if (offsets == null || offsets.Length == 0 || !offsets[0].TryGetPolyline(out Polyline result))
                return null;
            return result;
        }
    }
}
