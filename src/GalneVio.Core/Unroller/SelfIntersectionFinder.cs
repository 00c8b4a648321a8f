using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Finds where the outline and hole loops of a flat pattern cross each other or themselves.
    /// </summary>
    internal static class SelfIntersectionFinder
    {
        /// <summary>
        /// Crossings of the naked edges of <paramref name="brep"/>; points where two edges merely meet end to end are left out.
        /// </summary>
        public static IReadOnlyList<Point3d> GetLoopIntersectionPoints(Brep brep, double tolerance)
        {
            var points = new List<Point3d>();
            Curve[] edges = brep.DuplicateNakedEdgeCurves(true, true) ?? new Curve[0];
            for (int i = 0; i < edges.Length; i++)
            {
                for (int j = i + 1; j < edges.Length; j++)
                {
                    CurveIntersections events = Intersection.CurveCurve(edges[i], edges[j], tolerance, tolerance);
                    if (events == null) continue;
                    foreach (IntersectionEvent e in events)
                    {
                        if (!IsEnd(edges[i], e.PointA, tolerance) || !IsEnd(edges[j], e.PointA, tolerance))
                            points.Add(e.PointA);
                    }
                }
            }
            return points;
        }

        private static bool IsEnd(Curve curve, Point3d point, double tolerance) =>
            curve.PointAtStart.DistanceTo(point) <= tolerance || curve.PointAtEnd.DistanceTo(point) <= tolerance;
    }
}
