// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
// Brep intersections with a plane, a Brep and a curve, worked in each face's chart (see BrepSplit.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            double tol = Math.Max(tolerance, Brep.Tol);
            intersectionCurves = Brep.Curves3d(brep.F.SelectMany(f => f.Chart.PlaneSection(plane, tol)), tol);
            // Always an empty array in this stub, so isolated touching points are never reported,
            // unlike RhinoCommon.
            intersectionPoints = new Point3d[0];
            return true;
        }

        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            double tol = Math.Max(tolerance, Brep.Tol);
            intersectionCurves = Brep.Curves3d(brepA.F.SelectMany(f => brepB.F.SelectMany(g => Brep.FaceFace(f, g, tol)).Select(s => f.Chart.To3d(s))), tol);
            intersectionPoints = new Point3d[0];
            return true;
        }

        /// <summary>Crossings of a line with a plane or a cylinder (the untrimmed surface, like RhinoCommon's).</summary>
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            var result = new CurveIntersections();
            if (curve == null || surface == null) return result;
            var face = Brep.CreateFromSurface(surface is BrepFace f ? f.S : surface).F[0];
            face.S = surface is BrepFace g ? g.S : surface;
            foreach (var x in curve.P)
            {
                // Any piece that is not a line throws here, unlike RhinoCommon, which intersects
                // any curve with a surface.
                if (!(x.G is LineSeg l)) throw new NotSupportedException("Intersection of a curve that is not a line with a surface");
                Vector3d d = l.B - l.A;
                double len = d.Length;
                if (len == 0) continue;
                foreach (var hit in RayAll(face, l.A, d / len))
                {
                    double t = (hit - l.A) * d / (len * len);
                    if (t < -tolerance / len || t > 1 + tolerance / len) continue;
                    surface.ClosestPoint(hit, out double u, out double v);
                    if (surface.PointAt(u, v).DistanceTo(hit) > Math.Max(tolerance, 1e-9)) continue;
                    // Only point events are added and overlapTolerance is ignored, so overlaps
                    // never appear, unlike RhinoCommon.
                    result.Events.Add(new IntersectionEvent { IsPoint = true, ParameterA = x.Param(Math.Max(0, Math.Min(1, t))), PointA = hit, PointB = hit });
                }
            }
            return result;
        }

        // Where the whole line through a along d meets the plane or cylinder of the face.
        static IEnumerable<Point3d> RayAll(BrepFace f, Point3d a, Vector3d d)
        {
            Chart ch = f.Chart;
            if (ch.Kind == 0)
            {
                double den = d * ch.Fr.ZAxis;
                if (Math.Abs(den) > 1e-12) yield return a - (ch.Fr.DistanceTo(a) / den) * d;
                yield break;
            }
            if (ch.Kind != 1) throw new NotSupportedException("Intersection of a line with a surface that is neither a plane nor a cylinder");
            Vector3d w = a - ch.Fr.Origin, z = ch.Fr.ZAxis, wp = w - (w * z) * z, dp = d - (d * z) * z;
            double qa = dp * dp, qb = wp * dp, qc = wp * wp - ch.R * ch.R, disc = qb * qb - qa * qc;
            if (qa <= 1e-12 || disc < 0) yield break;
            yield return a + ((-qb - Math.Sqrt(disc)) / qa) * d;
            if (disc > 0) yield return a + ((-qb + Math.Sqrt(disc)) / qa) * d;
        }
    }
}
