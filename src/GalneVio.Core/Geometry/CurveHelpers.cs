/*
 * Static geometry helpers for comparing curves, measuring how close two line segments come,
 * turning a chain of segments into a filleted path, measuring signed turn angles and offsetting
 * polylines. GetAllSegmentAngles yields one signed angle per joint, and CreateFilletedPolyline
 * reads the sign of each to pick its fillet radius, so both need the same segment array in the
 * same order. OffsetPolyline picks an offset by mode and sends the centered case through
 * OffsetCentered. Default tolerances come from the shared Tolerances class.
 */
namespace GalneVio.Core.Geometry
{
    using Rhino;
    using Rhino.Geometry;
    using Rhino.Geometry.Intersect;
    using GalneVio.Core.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class CurveHelpers
    {
        /// <summary>
        /// Both curves are sampled at the same normalized parameters, not at equal arc length, so
        /// two curves with matching shape but opposite direction fail the check.
        /// </summary>
        public static bool IsAlmostEqualTo(Curve curveA, Curve curveB, double tolerance, bool fastCheck = false)
        {
            // Unequal lengths reject the pair early, before any points are sampled.
            if (!RhinoMath.EpsilonEquals(curveA.GetLength(), curveB.GetLength(), tolerance))
                return false;

            // The loop runs to n inclusive, so fastCheck tests 3 points (0, 0.5, 1) and the full
            // check tests 11.
            int n = fastCheck ? 2 : 10;
            for (int i = 0; i <= n; i++)
            {
                double ta = curveA.Domain.ParameterAt((double)i / n);
                double tb = curveB.Domain.ParameterAt((double)i / n);
                Point3d a = curveA.PointAt(ta);
                Point3d b = curveB.PointAt(tb);
                if (!a.EpsilonEquals(b, tolerance))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Line parameters run from 0 at From to 1 at To, and the out values t1 and t2 are given in
        /// that scale.
        /// </summary>
        public static double GetMinimumDistanceBetweenLines(Line line1, Line line2, out double t1, out double t2)
        {
            Vector3d d1 = line1.Direction;
            Vector3d d2 = line2.Direction;
            Vector3d w0 = line1.From - line2.From;

            double a = d1 * d1;
            double b = d1 * d2;
            double c = d2 * d2;
            double d = d1 * w0;
            double e = d2 * w0;

            // This is |d1|²|d2|² − (d1·d2)², which is zero when the directions are parallel; for
            // perpendicular unit directions a=c=1 and b=0, giving 1.
            double denom = a * c - b * b;

            // A value near zero is treated as the parallel case, with t1 pinned to the start of
            // line1.
            if (Math.Abs(denom) < Tolerances.AbsoluteTolerance)
            {
                t1 = 0;
                t2 = d / (b);
                var p1 = line1.PointAt(t1);
                var p2 = line2.PointAt(t2);
                return p1.DistanceTo(p2);
            }

            t1 = (b * e - c * d) / denom;
            t2 = (a * e - b * d) / denom;

            // Clamp parameters
            t1 = Math.Max(0, Math.Min(1, t1));
            t2 = Math.Max(0, Math.Min(1, t2));

            var pt1 = line1.PointAt(t1);
            var pt2 = line2.PointAt(t2);
            return pt1.DistanceTo(pt2);
        }
        /// <summary>
        /// Expects at least segments.Length−1 angles and writes trimmed segments back into the
        /// caller's array; a single segment yields an empty list.
        /// </summary>
        public static List<Curve> CreateFilletedPolyline(Curve[] segments, List<double> angles,
            double outerRadius, double bendRadius)
        {
            var allSegments = new List<Curve>();
            double tol = Tolerances.AbsoluteTolerance;

            for (int i = 0; i < segments.Length - 1; i++)
            {
                Curve currentSegment = segments[i];
                Curve nextSegment = segments[i + 1];
                // A negative angle (for example −π/2 from GetAllSegmentAngles) selects outerRadius
                // and a positive one selects bendRadius.
                double filletRadius = angles[i] < 0 ? outerRadius : bendRadius;

                // Create fillet
                var fillet = Curve.CreateFillet(currentSegment, nextSegment, filletRadius,
                    currentSegment.Domain.Max, nextSegment.Domain.Min);
                var filletAsCurve = fillet.ToNurbsCurve();

                // Trim current segment
                CurveIntersections intersections = Intersection.CurveCurve(currentSegment, filletAsCurve, tol, tol);
                if (intersections.Count == 0)
                {
                    allSegments.Add(currentSegment);
                    allSegments.Add(filletAsCurve);

                    // Only the final joint appends the next segment, because at every earlier
                    // joint that segment is appended as the current one on the following pass.
                    if (i == segments.Length - 2)
                    {
                        allSegments.Add(nextSegment);
                    }
                    continue;
                }

                // ParameterA belongs to currentSegment, the first curve passed, and it is clamped
                // into the domain before Trim.
                double t = intersections[0].ParameterA;
                t = Math.Max(currentSegment.Domain.Min, Math.Min(currentSegment.Domain.Max, t));
                currentSegment = currentSegment.Trim(currentSegment.Domain.Min, t);

                // Trim next segment
                var intersections2 = Intersection.CurveCurve(nextSegment, filletAsCurve, tol, tol);
                if (intersections2.Count == 0)
                {
                    allSegments.Add(currentSegment);
                    allSegments.Add(filletAsCurve);

                    if (i == segments.Length - 2)
                    {
                        allSegments.Add(nextSegment);
                    }
                    continue;
                }

                double t2 = intersections2[0].ParameterA;
                t2 = Math.Max(nextSegment.Domain.Min, Math.Min(nextSegment.Domain.Max, t2));
                nextSegment = nextSegment.Trim(t2, nextSegment.Domain.Max);

                // Add segments in correct order
                allSegments.Add(currentSegment);
                allSegments.Add(filletAsCurve);

                // Storing the trimmed curve means the next pass fillets from the already shortened
                // start.
                segments[i + 1] = nextSegment;

                if (i == segments.Length - 2)
                {
                    allSegments.Add(nextSegment);
                }
            }

            return allSegments;
        }
      
        public static List<double> GetAllSegmentAngles(Curve[] segments, Plane referencePlane)
        {
            List<double> angles = new List<double>();
            // Any non-linear segment throws before any angles are computed.
            if (segments.Any(s => !s.IsLinear()))
            {
                throw new ArgumentException("All segments must be linear.");
            }

            for (int i = 0; i < segments.Length - 1; i++)
            {
                var t1 = segments[i].TangentAtEnd;
                var t2 = segments[i + 1].TangentAtStart;

                var angle = Vector3d.VectorAngle(t1, t2, referencePlane);

                // VectorAngle with a plane returns 0 to 2π, so this maps results to (−π, π]; for
                // example 3π/2 becomes −π/2.
                angle = angle > RhinoMath.Pi ? angle - 2 * RhinoMath.Pi : angle;
                angles.Add(angle);
            }

            return angles;
        }

        public enum OffsetMode
        {
            Centered,
            Outside,
            Inside
        }

        /// <summary>
        /// A negative tol, the default, is replaced by MicroTolerance. Centered offsets by −t/2,
        /// Outside by −t with sharp corners, and Inside returns the input unchanged as NURBS.
        /// </summary>
        public static Curve OffsetPolyline(Polyline input, double t, OffsetMode mode, Plane plane,
       double tol = -1)
        {
            tol = tol < 0 ? Tolerances.MicroTolerance : tol;

            switch (mode)
            {
                case OffsetMode.Centered:
                    return OffsetCentered(input, -t, plane, tol)?.ToNurbsCurve();

                case OffsetMode.Outside:
                    var outerOffset = input.ToNurbsCurve().Offset( plane, -t, tol, CurveOffsetCornerStyle.Sharp);
                    var result = outerOffset?[0];
                    return result;

                case OffsetMode.Inside:
                    return input.ToNurbsCurve();
                default: return null;
                
            }
        }
        

        /// <summary>
        /// The distance is halved here and the first offset result is converted back to a polyline;
        /// a failed offset returns null.
        /// </summary>
        private static Polyline OffsetCentered(Polyline input, double t, Plane plane, double tol)
        {
            var centerOffset = t / 2.0;
            var l = input.ToNurbsCurve().Offset(plane, centerOffset, tol, CurveOffsetCornerStyle.Sharp)?[0];
            if (l == null) return null;
            l.TryGetPolyline(out Polyline lPoly);
            return lPoly;
        }
    }
}
