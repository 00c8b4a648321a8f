/*
 * For each corner point with at least two edges, intersects a sphere centred on the point with
 * every face bordering those edges. The longest intersection curve on each face becomes a closed
 * profile once lines are added from its two ends to the corner. Profiles are kept per face index
 * and merged across corners, so a face touched by several corners collects several profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner
{
    /// <summary>
    /// Creates corner relief profiles: closed curves built from the intersection of a
    /// sphere around each corner point with the involved faces, closed by lines to the corner.
    /// </summary>
    public sealed class CornerReliefCreator
    {
        private readonly AttributedAdjacencyGraph _aag;
        private readonly double _bendRadius;
        private readonly Brep _brep;
        private readonly Dictionary<Point3d, List<EdgeNode>> _cornerCandidates;
        private readonly CornerReliefOptions _options;
        private readonly double _thickness;

        public CornerReliefCreator(double thickness, double bendRadius, CornerReliefOptions options,
            AttributedAdjacencyGraph aag, Brep brep, Dictionary<Point3d, List<EdgeNode>> cornerCandidates)
        {
            _thickness = thickness;
            _bendRadius = bendRadius;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _aag = aag ?? throw new ArgumentNullException(nameof(aag));
            _brep = brep ?? throw new ArgumentNullException(nameof(brep));
            _cornerCandidates = cornerCandidates ?? throw new ArgumentNullException(nameof(cornerCandidates));
        }

        /// <summary>
        /// Creates corner relief profiles for all corners.
        /// Returns cutting profile curves keyed by face index.
        /// Each profile is a closed Rhino.Geometry.Curve.
        /// </summary>
        public Dictionary<int, List<Curve>> Create()
        {
            var cuttingProfilesByFaceIndex = new Dictionary<int, List<Curve>>();

            foreach (var kv in _cornerCandidates)
            {
                Point3d point = kv.Key;
                var edges = kv.Value;

                // Corners with fewer than two edges produce no profile.
                if (edges == null || edges.Count < 2)
                    continue;

                var profiles = CreateCornerReliefForPoint(point, edges);
                MergeDictionaries(cuttingProfilesByFaceIndex, profiles);
            }

            return cuttingProfilesByFaceIndex;
        }

        private Dictionary<int, List<Curve>> CreateCornerReliefForPoint(
            Point3d cornerPoint, List<EdgeNode> edges)
        {
            double tolerance = Tolerances.AbsoluteTolerance;

            // Faces on both sides of every edge, with nulls dropped, are taken once each, so a
            // face shared by two edges is intersected once per corner.
            var involvedFaceIndices = edges
                .SelectMany(e => new[] { e.FaceA, e.FaceB })
                .Where(f => f != null)
                .Select(f => f.GetIndex())
                .Distinct()
                .ToList();

            if (involvedFaceIndices.Count == 0)
                return new Dictionary<int, List<Curve>>();

            // For example, bend radius 2 and thickness 1 give radius 2 + 1 × 4 = 6.
            double sphereRadius = CalculateSphereRadius();
            var sphere = new Sphere(cornerPoint, sphereRadius);
            Brep sphereBrep = sphere.ToBrep();

            var result = new Dictionary<int, List<Curve>>();

            foreach (int faceIndex in involvedFaceIndices)
            {
                // The face is copied into its own single-face Brep so the sphere is intersected
                // with that face alone.
                Brep faceBrep = _brep.Faces[faceIndex].DuplicateFace(false);

                bool success = Intersection.BrepBrep(sphereBrep, faceBrep, tolerance,
                    out Curve[] intersections, out Point3d[] _);

                if (!success || intersections == null || intersections.Length == 0)
                    continue;

                // Only the longest intersection curve is used; any shorter pieces on the same face
                // are ignored.
                Curve intersectionCurve = intersections
                    .Where(c => c != null)
                    .OrderByDescending(c => c.GetLength())
                    .FirstOrDefault();

                if (intersectionCurve == null)
                    continue;

                Curve profile = BuildClosedProfile(intersectionCurve, cornerPoint, tolerance);
                if (profile == null)
                    continue;

                if (!result.TryGetValue(faceIndex, out var list))
                {
                    list = new List<Curve>();
                    result[faceIndex] = list;
                }
                list.Add(profile);
            }

            return result;
        }

        private double CalculateSphereRadius()
        {
            return _bendRadius + _thickness * 4.0;
        }

        private Curve BuildClosedProfile(Curve intersectionCurve, Point3d cornerPoint, double tolerance)
        {
            Point3d pointA = intersectionCurve.PointAtStart;
            Point3d pointB = intersectionCurve.PointAtEnd;

            // Lines from each end to the corner close the sphere-face curve into a wedge-shaped
            // loop.
            var lineToA = new Line(pointA, cornerPoint).ToNurbsCurve();
            var lineToB = new Line(pointB, cornerPoint).ToNurbsCurve();

            var joined = Curve.JoinCurves(
                new Curve[] { intersectionCurve, lineToA, lineToB },
                tolerance);

            if (joined == null || joined.Length == 0 || joined[0] == null)
                return null;

            Curve closed = joined[0];
            // MakeClosed bridges a remaining gap. If the curve is still open, the face gets no
            // profile for this corner.
            if (!closed.IsClosed)
                closed.MakeClosed(tolerance);
            if (!closed.IsClosed)
                return null;

            return closed;
        }

        private void MergeDictionaries(
            Dictionary<int, List<Curve>> target,
            Dictionary<int, List<Curve>> source)
        {
            foreach (var kv in source)
            {
                int faceIndex = kv.Key;
                var profiles = kv.Value;
                // Empty lists are skipped so they never create an empty entry in the target.
                if (profiles == null || profiles.Count == 0)
                    continue;

                if (!target.TryGetValue(faceIndex, out var list))
                {
                    list = new List<Curve>();
                    target[faceIndex] = list;
                }

                // Appends to existing profiles, so profiles from earlier corners are kept.
                list.AddRange(profiles);
            }
        }
    }
}
