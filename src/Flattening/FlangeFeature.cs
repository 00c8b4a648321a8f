/*
 * Picks a boundary edge of one placed flange so a later feature can be attached to it.
 * GetCandidates scans the stored sheet state for naked, single-trim, straight edges whose
 * midpoints match points the state reports for this flange's id. SelectDefaultEdge ranks those
 * edges against the anchor edge the flange was built on, while SelectEdgeForSide keeps the ones
 * not nearly parallel to the anchor and takes the extreme on one side. Both return an
 * EdgeMatchResult holding either one edge or a failure message prefixed with the flange name, and
 * neither changes any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Building;

namespace Flattening
{
    /// <summary>
    /// Handle to a flange already placed on the sheet, used to select boundary edges of that flange for follow-up features.
    /// </summary>
    internal sealed class FlangeFeature
    {
        private readonly Guid _id;
        private readonly string _name;
        /// <summary>
        /// Sheet state that SheetBuilder captures right after this flange was applied; every edge
        /// search runs against it, not against later states.
        /// </summary>
        private readonly BrepFace2 _base;
        /// <summary>
        /// Edge the flange was built on; its direction and midpoint are the reference for both
        /// selection methods.
        /// </summary>
        private readonly EdgeSignature _anchor;

        internal FlangeFeature(Guid id, string name, BrepFace2 baseState, EdgeSignature anchor)
        {
            _id = id;
            _name = name ?? string.Empty;
            _base = baseState;
            _anchor = anchor;
        }

        public string Name => _name;

        public Guid Id => _id;

        /// <summary>Resolve the default boundary edge of this flange.</summary>
        public EdgeMatchResult Result
        {
            // Recomputed on every read; nothing is cached.
            get { return this.SelectDefaultEdge(); }
        }

        /// <summary>
        /// Return the feature key that identifies this flange.
        /// </summary>
        public SheetFeatureKey CreateSpec()
        {
            return new SheetFeatureKey(this.Id, SheetFeatureKind.Flange, this.Name);
        }

        /// <summary>Resolve the boundary edge of this flange on the given side of its bend line.</summary>
        public EdgeMatchResult ResultForSide(Side side)
        {
            return this.SelectEdgeForSide(side);
        }

        private List<EdgeSample> GetCandidates()
        {
            // Points the state reports for this flange; an edge counts only if its midpoint lies
            // within absolute tolerance of one of them.
            IReadOnlyList<Point3d> trimMidpointKeys = _base.GetEdgePoints(_id);

            List<EdgeSample> edges = new List<EdgeSample>();
            foreach (BrepEdge rhEdge in _base.Brep.Edges)
            {
                // Keeps only open boundary edges used by one trim that are straight within the
                // angle tolerance; interior, curved and multi-trim edges are skipped.
                if (rhEdge.Valence != EdgeAdjacency.Naked || rhEdge.TrimCount != 1 || !rhEdge.IsLinear(UnitSettings.AngleTolerance))
                {
                    continue;
                }

                // Midpoint by arc length, the same point EdgeSample stores, so matching and
                // ranking use one point per edge.
                Point3d midpointKey = rhEdge.PointAtNormalizedLength(0.5);
                if (trimMidpointKeys.Any(key => key.DistanceTo(midpointKey) <= UnitSettings.AbsoluteTolerance))
                {
                    edges.Add(EdgeSample.FromEdge(rhEdge));
                }
            }

            return edges;
        }

        private EdgeMatchResult SelectDefaultEdge()
        {
            List<EdgeSample> candidates = GetCandidates();

            if (candidates.Count == 0)
            {
                return EdgeMatchResult.NoMatch(string.Concat(Name, StringTable.GetCachedString631()));
            }

            Vector3d anchorDirection = _anchor.Direction;
            Point3d anchorMidpoint = _anchor.Midpoint;

            // Each entry pairs the sample with the absolute dot product of its unit direction and
            // the anchor direction (1 when parallel either way, 0 when perpendicular) and with its
            // midpoint distance to the anchor midpoint; entries passing the 0.95 test on a() come
            // first, then higher B() values.
            List<D<EdgeSample, double, double>> considered = candidates
                .Select(c => new D<EdgeSample, double, double>(c, Math.Abs(c.Direction * anchorDirection), c.Point.DistanceTo(anchorMidpoint)))
                .OrderByDescending(c => c.a() > 0.95)
                .ThenByDescending(c => c.B())
                .ToList();

            D<EdgeSample, double, double> topCandidate = considered[0];
            // If even the first entry fails the 0.95 test, no candidate qualifies, and an error
            // rather than a no-match is returned.
            if (topCandidate.a() <= 0.95)
            {
                return EdgeMatchResult.Error(string.Concat(Name, StringTable.GetCachedString632()));
            }

            // Two qualifying entries whose B() values lie within absolute tolerance cannot be told
            // apart, so the choice is reported as ambiguous.
            if (considered.Count > 1 && considered[1].a() > 0.95 && Math.Abs(considered[1].B() - topCandidate.B()) <= UnitSettings.AbsoluteTolerance)
            {
                return EdgeMatchResult.Error(string.Concat(Name, StringTable.GetCachedString633()));
            }

            return EdgeMatchResult.FromMatch(topCandidate.A().ToBendEdge());
        }

        private EdgeMatchResult SelectEdgeForSide(Side side)
        {
            List<EdgeSample> candidates = GetCandidates();

            Vector3d sideNormal = _anchor.Direction;

            // Keeps edges that are not nearly parallel to the anchor. With unit vectors, 0.95 is
            // about 18 degrees, so a perpendicular edge (dot 0) stays and one at 10 degrees (dot
            // about 0.985) is dropped.
            List<EdgeSample> alongLine = candidates.Where(c => Math.Abs(c.Direction * sideNormal) <= 0.95).ToList();
            if (alongLine.Count == 0)
            {
                return EdgeMatchResult.NoMatch(string.Concat(Name, StringTable.GetCachedString634()));
            }

            // Sort by signed distance to the bend line; the extremes are the two sides.
            List<EdgeSample> bySignedDistance = alongLine.OrderBy(c => (c.Point - _anchor.Midpoint) * sideNormal).ToList();
            // Left takes the lowest signed distance and every other side value takes the highest;
            // with one candidate, both sides return the same edge.
            EdgeSample chosen = side == Side.Left ? bySignedDistance.First() : bySignedDistance.Last();
            return EdgeMatchResult.FromMatch(chosen.ToBendEdge());
        }

        /// <summary>Midpoint, direction and length of one boundary edge.</summary>
        private sealed class EdgeSample
        {
            private readonly Point3d _midpoint;
            private readonly Vector3d _tangent;
            private readonly double _length;

            private EdgeSample(Point3d midpoint, Vector3d tangent, double length)
            {
                _midpoint = midpoint;
                _tangent = tangent;
                _length = length;
            }

            public Point3d Point => _midpoint;
            public Vector3d Direction => _tangent;
            public double Length => _length;

            public static EdgeSample FromEdge(BrepEdge edge)
            {
                // Chord from start to end, so its sign follows the edge's orientation; callers
                // take absolute dot products wherever that sign must not matter.
                Vector3d tangent = edge.PointAtEnd - edge.PointAtStart;
                tangent.Unitize();

                return new EdgeSample(edge.PointAtNormalizedLength(0.5), tangent, edge.GetLength());
            }

            public EdgeSignature ToBendEdge()
            {
                return new EdgeSignature(_midpoint, _tangent, _length, default);
            }
        }
    }
}
