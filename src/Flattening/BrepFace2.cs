using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino.Geometry;

namespace Flattening
{
    /// <summary>
    /// A flat-pattern Brep together with the midpoints of the open linear edges that each
    /// feature added to it.
    /// </summary>
    public sealed class BrepFace2
    {
        private readonly IReadOnlyDictionary<System.Guid, IReadOnlyList<Point3d>> _edgePoints;
        private readonly Brep _brep;
        private readonly int _rootFaceIndex;

        private BrepFace2(Brep brep, int rootFaceIndex, IReadOnlyDictionary<System.Guid, IReadOnlyList<Point3d>> edgePoints)
        {
            _brep = brep;
            _rootFaceIndex = rootFaceIndex;
            _edgePoints = edgePoints;
        }

        /// <summary>The current Brep.</summary>
        public Brep Brep => _brep;

        /// <summary>Index of the root face.</summary>
        public int RootFaceIndex => _rootFaceIndex;

        /// <summary>
        /// Creates a face from a copy of the given Brep; its open linear edges are recorded
        /// under the empty identity.
        /// </summary>
        public static BrepFace2 Create(Brep brep, int rootFaceIndex)
        {
            if (brep == null)
            {
                throw new System.ArgumentNullException(StringTable.GetCachedString670());
            }

            // Joins work on this duplicate, so the caller's Brep is never changed by this face or
            // by later merges.
            var copy = brep.DuplicateBrep();
            var points = CollectMidpoints(copy);
            // The starting edges sit under Guid.Empty. MergeWith never writes that key, because it
            // skips an empty feature id.
            var edgePoints = new Dictionary<System.Guid, IReadOnlyList<Point3d>>
            {
                [System.Guid.Empty] = points
            };
            return new BrepFace2(copy, rootFaceIndex, edgePoints);
        }

        /// <summary>
        /// Joins the given Brep onto this one. The open linear edges that are new after the
        /// join are recorded under <paramref name="featureId"/> unless it is empty.
        /// Returns null when the join does not give exactly one Brep.
        /// </summary>
        public BrepFace2 MergeWith(Brep other, System.Guid featureId = default)
        {
            if (other == null)
            {
                return null;
            }

            // The midpoints must be taken before the join. The joined result is compared against
            // them to find which edges are new.
            var before = CollectMidpoints(Brep);
            var joined = Brep.JoinBreps(new[] { Brep, other }, UnitSettings.AbsoluteTolerance);
            // Two or more pieces mean the Brep did not attach as one body. Null then tells the
            // caller nothing was merged, and this instance stays as it was.
            if (joined == null || joined.Length != 1)
            {
                return null;
            }

            var merged = joined[0];
            var after = CollectMidpoints(merged);
            var added = new List<Point3d>();
            foreach (var point in after)
            {
                // An edge counts as new only when no earlier midpoint lies within absolute
                // tolerance. Each check scans every earlier point, so cost grows with before ×
                // after.
                if (!ContainsPoint(before, point))
                {
                    added.Add(point);
                }
            }

            // The map is copied so this instance and the result never share it. The point lists
            // inside are shared, and nothing here mutates them.
            var edgePoints = _edgePoints.ToDictionary(pair => pair.Key, pair => pair.Value);
            if (featureId != System.Guid.Empty)
            {
                // Merging again with the same feature id replaces its earlier points.
                edgePoints[featureId] = added;
            }
            return new BrepFace2(merged, RootFaceIndex, edgePoints);
        }

        /// <summary>The edge midpoints recorded for a feature; empty when none are known.</summary>
        public IReadOnlyList<Point3d> GetEdgePoints(System.Guid featureId)
        {
            IReadOnlyList<Point3d> points;
            if (!_edgePoints.TryGetValue(featureId, out points))
            {
                return new List<Point3d>();
            }
            return points;
        }

        /// <summary>Resolves a signature against the open linear edges of the current Brep.</summary>
        public EdgeResolution ResolveEdge(EdgeSignature signature)
        {
            if (signature == null)
            {
                return EdgeResolution.CreateMissing();
            }

            var matches = new List<int>();
            BrepEdge first = null;
            // Every edge is scanned rather than stopping at the first hit, so more than one match
            // can be reported as Ambiguous.
            for (var i = 0; i < Brep.Edges.Count; i++)
            {
                var edge = Brep.Edges[i];
                if (IsOpenLinearEdge(edge) && signature.IsSameEdge(edge))
                {
                    matches.Add(i);
                    if (first == null)
                    {
                        first = edge;
                    }
                }
            }

            if (matches.Count == 0)
            {
                return EdgeResolution.CreateMissing();
            }
            if (matches.Count > 1)
            {
                return EdgeResolution.CreateAmbiguous(matches);
            }
            return EdgeResolution.CreateUnique(first, matches[0]);
        }

        private static bool IsOpenLinearEdge(BrepEdge edge)
        {
            // Naked with a single trim means the edge bounds only one face. It must also be
            // straight within the angle tolerance.
            return edge.Valence == EdgeAdjacency.Naked
                && edge.TrimCount == 1
                && edge.IsLinear(UnitSettings.AngleTolerance);
        }

        private static IReadOnlyList<Point3d> CollectMidpoints(Brep brep)
        {
            var points = new List<Point3d>();
            foreach (var edge in brep.Edges)
            {
                if (IsOpenLinearEdge(edge))
                {
                    // The midpoint is measured by arc length, so it does not depend on how the
                    // edge curve is parameterized.
                    points.Add(edge.PointAtNormalizedLength(0.5));
                }
            }
            return points;
        }

        private static bool ContainsPoint(IReadOnlyList<Point3d> points, Point3d point)
        {
            foreach (var candidate in points)
            {
                if (candidate.DistanceTo(point) <= UnitSettings.AbsoluteTolerance)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
