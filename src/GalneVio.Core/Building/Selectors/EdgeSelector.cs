using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.Building.State;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Building.Selectors
{
    /// <summary>
    /// A query builder over a build state's attachable (naked, linear) edges:
    /// compose a filter chain ("longest naked edge", "inner omni edge",
    /// "flange_3 straight edge") and Evaluate it into an <see cref="EdgeQuery"/>.
    /// Every call returns a NEW selector sharing the same candidate set, so shared
    /// stages are reusable and per-feature filters immutable. Candidate edges are
    /// captured once, in a deterministic (midpoint) order shared across queries.
    /// </summary>
    public sealed class EdgeSelector
    {
        /// <summary>
        /// Facts are computed once at construction. Later changes to the state's brep are not seen
        /// by this selector.
        /// </summary>
        private readonly IReadOnlyList<AttachableEdge> _edges;
        private readonly Point3d? _lastUsedMidpoint;
        private readonly Vector3d? _lastUsedDirection;
        private readonly bool _tieBreak;

        /// <summary>
        /// lastUsed may be null, in which case Opposite() fails. With tieBreak true, ranking takes
        /// the first tied edge instead of reporting ambiguity.
        /// </summary>
        internal EdgeSelector(BuildState state, EdgeRef lastUsed, bool tieBreak = false)
        {
            // Sorting by midpoint X, then Y, then Z keeps AtIndex(i) and tie order independent of
            // the brep's edge numbering. Comparison is exact, so round-off differences still give
            // a strict order.
            _edges = CollectAttachable(state.WorkingBrep)
                .OrderBy(e => e.Midpoint.X)
                .ThenBy(e => e.Midpoint.Y)
                .ThenBy(e => e.Midpoint.Z)
                .ToList();
            // Only the last-used edge's midpoint and direction are kept. Its length and provenance
            // play no part in Opposite().
            _lastUsedMidpoint = lastUsed?.Midpoint;
            _lastUsedDirection = lastUsed?.Direction;
            _tieBreak = tieBreak;
        }

        /// <summary>Number of attachable edges currently available.</summary>
        public int AttachableCount => _edges.Count;

        /// <summary>The edge at a specific index (of the deterministic candidate set).</summary>
        public EdgeQuery AtIndex(int index)
        {
            if (_edges.Count == 0)
                return EdgeQuery.Failed("No attachable (naked, linear) edge is available.");
            // Indices refer to this sorted candidate set, not to brep edge indices. For example,
            // with 4 edges the valid range is 0..3.
            if (index < 0 || index >= _edges.Count)
                return EdgeQuery.Failed(
                    $"AtIndex({index}) is out of range; there are {_edges.Count} attachable edges (0..{_edges.Count - 1}).");
            return EdgeQuery.Resolved(_edges[index].ToEdgeRef());
        }

        /// <summary>Every attachable edge, resolved as a multi-edge query (one or more).</summary>
        public EdgeQuery All()
        {
            if (_edges.Count == 0)
                return EdgeQuery.Failed("No attachable (naked, linear) edge is available.");
            // Each call builds new references, in the same midpoint order as AtIndex.
            return EdgeQuery.ResolvedMany(_edges.Select(e => e.ToEdgeRef()));
        }

        /// <summary>The longest naked edge.</summary>
        public EdgeQuery LongestNaked()
            => Rank("longest naked edge", e => -e.Length);

        /// <summary>The shortest naked edge.</summary>
        public EdgeQuery ShortestNaked()
            => Rank("shortest naked edge", e => e.Length);

        /// <summary>The edge facing a flange direction (its face outward normal best aligned).</summary>
        public EdgeQuery Facing(Vector3d direction)
        {
            Vector3d dir = direction;
            // Unitize works on a local copy and fails for a zero vector. Scores are then dot
            // products of unit vectors, in the range -1..1.
            if (!dir.Unitize())
                return EdgeQuery.Failed("Facing() requires a non-zero direction.");
            // The score is negated because the lowest score wins. An outward normal equal to dir
            // scores -1 and an opposing one scores +1.
            return Rank($"edge facing {Fmt(dir)}", e => -(e.Outward * dir));
        }

        /// <summary>The edge most parallel to an axis (sign-agnostic).</summary>
        public EdgeQuery ParallelTo(Vector3d axis)
        {
            Vector3d a = axis;
            if (!a.Unitize())
                return EdgeQuery.Failed("ParallelTo() requires a non-zero axis.");
            // The absolute dot ignores edge orientation, so an edge along -axis scores -1 just
            // like one along +axis.
            return Rank($"edge parallel to {Fmt(a)}", e => -Math.Abs(e.Direction * a));
        }

        /// <summary>The edge nearest a point (by edge midpoint).</summary>
        public EdgeQuery NearestTo(Point3d point)
            => Rank($"edge nearest {Fmt(point)}", e => e.Midpoint.DistanceTo(point));

        /// <summary>The topmost edge (highest midpoint Z).</summary>
        public EdgeQuery Top()
            => Rank("topmost edge", e => -e.Midpoint.Z);

        /// <summary>The bottommost edge (lowest midpoint Z).</summary>
        public EdgeQuery Bottom()
            => Rank("bottommost edge", e => e.Midpoint.Z);

        /// <summary>
        /// The edge most opposite to the last-used edge: prefers an anti-parallel
        /// direction, breaking ties by the greatest midpoint separation.
        /// </summary>
        public EdgeQuery Opposite()
        {
            if (_lastUsedMidpoint == null || _lastUsedDirection == null)
                return EdgeQuery.Failed("Opposite() needs a previously-used edge; none has been set yet.");
            Point3d lastMid = _lastUsedMidpoint.Value;
            Vector3d lastDir = _lastUsedDirection.Value;
            return Rank("edge opposite the last-used edge", e =>
            {
                double absDot = Math.Abs(e.Direction * lastDir); // direction-only, sign-agnostic
                double separation = e.Midpoint.DistanceTo(lastMid);
                // The 1000 weight makes parallelism dominate. For example, absDot 1 with
                // separation 25 scores -1025, while absDot 0 with separation 500 scores -500.
                // Parallel edges in either sense win, and the farthest of them wins among equals.
                return -(absDot * 1000.0 + separation);
            });
        }

        /// <summary>
        /// Accepts a feature as a provenance hint. Selection itself is by
        /// topology/geometry, so the candidate set is unchanged; returns this
        /// selector so calls chain.
        /// </summary>
        public EdgeSelector CreatedBy(FeatureHandle feature)
            => this;

        // --- ranking ---

        private EdgeQuery Rank(string description, Func<AttachableEdge, double> score)
        {
            // An empty set fails here, so ranked[0] below always exists.
            if (_edges.Count == 0)
                return EdgeQuery.Failed($"No attachable (naked, linear) edge available for: {description}.");

            // OrderBy is stable, so equal scores keep the midpoint order from construction. That
            // makes the tie-break pick deterministic.
            List<(AttachableEdge Edge, double Score)> ranked = _edges
                .Select(e => (Edge: e, Score: score(e)))
                .OrderBy(t => t.Score)
                .ToList();

            (AttachableEdge best, double bestScore) = ranked[0];
            // Ties are scores within an absolute 1e-6 of the best. Because the list is sorted
            // ascending, the tied edges are exactly the first tieCount entries.
            int tieCount = ranked.Count(t => Math.Abs(t.Score - bestScore) <= 1e-6);
            if (tieCount > 1 && !_tieBreak)
            {
                // Only the tied edges appear in the message, so it lists the real choices.
                List<AttachableEdge> tied = ranked.Take(tieCount).Select(t => t.Edge).ToList();
                string positions = string.Join(", ", tied.Select(e => Fmt(e.Midpoint)));
                return EdgeQuery.Ambiguous(
                    $"Selection '{description}' is ambiguous: {tieCount} edges tie (midpoints {positions}). " +
                    "Disambiguate with NearestTo(point)/AtIndex(i), use All() for every edge, or enable tie-breaking with .PreferFirstOnTie().");
            }

            return EdgeQuery.Resolved(best.ToEdgeRef());
        }

        private static IReadOnlyList<AttachableEdge> CollectAttachable(Brep brep)
        {
            var list = new List<AttachableEdge>();
            foreach (BrepEdge edge in brep.Edges)
            {
                // Naked, used by a single trim, and straight within the angle tolerance. This must
                // stay the same test as BuildState.IsAttachable, or selected edges will fail to
                // resolve.
                if (edge.Valence == EdgeAdjacency.Naked && edge.TrimCount == 1
                    && edge.IsLinear(Tolerances.AngleToleranceRadians))
                {
                    list.Add(AttachableEdge.From(edge));
                }
            }
            return list;
        }

        private static string Fmt(Vector3d v) => $"({v.X:F2},{v.Y:F2},{v.Z:F2})";
        private static string Fmt(Point3d p) => $"({p.X:F2},{p.Y:F2},{p.Z:F2})";

        /// <summary>Per-edge facts every filter scores against.</summary>
        private sealed class AttachableEdge
        {
            private AttachableEdge(Point3d midpoint, Vector3d direction, double length, Vector3d outward)
            {
                Midpoint = midpoint;
                Direction = direction;
                Length = length;
                Outward = outward;
            }

            public Point3d Midpoint { get; }
            public Vector3d Direction { get; }
            public double Length { get; }
            /// <summary>Outward-facing normal in the plane of an adjacent face (perpendicular to the edge).</summary>
            public Vector3d Outward { get; }

            public static AttachableEdge From(BrepEdge edge)
            {
                // The midpoint is taken by arc length, the same way BuildState and EdgeRef.Matches
                // compute it, so references round-trip.
                Point3d mid = edge.PointAtNormalizedLength(0.5);
                // The direction is the start-to-end chord. For a linear edge it matches the
                // tangent.
                Vector3d dir = edge.PointAtEnd - edge.PointAtStart;
                dir.Unitize();
                double length = edge.GetLength();
                Vector3d outward = ComputeOutward(edge, mid, dir);
                return new AttachableEdge(mid, dir, length, outward);
            }

            /// <summary>
            /// No provenance is set, so the reference carries the default CreatedByFeature.
            /// </summary>
            public EdgeRef ToEdgeRef() => new EdgeRef(Midpoint, Direction, Length);

            private static Vector3d ComputeOutward(BrepEdge edge, Point3d midpoint, Vector3d chord)
            {
                int[] trimIndices = edge.TrimIndices();
                // Without a trim, or when the midpoint cannot be projected onto the face, Outward
                // is Vector3d.Unset.
                if (trimIndices == null || trimIndices.Length == 0) return Vector3d.Unset;
                BrepFace face = edge.Brep.Trims[trimIndices[0]].Face;
                if (face == null || !face.ClosestPoint(midpoint, out double u, out double v)) return Vector3d.Unset;

                Vector3d normal = face.NormalAt(u, v);
                Vector3d c = chord; c.Unitize();
                // normal x chord lies in the face's tangent plane, perpendicular to the edge. Its
                // sign depends on orientation, and the probe below settles it.
                Vector3d toward = Vector3d.CrossProduct(normal, c);
                toward.Unitize();
                // Step off the midpoint along `toward`; if still inside the face,
                // flip so `toward` points outward. Gives a consistent orientation
                // within the in-plane perpendicular cycle.
                Point3d probe = midpoint + toward * Tolerances.FeatureTestPointOffset;
                face.ClosestPoint(probe, out double pu, out double pv);
                // A probe landing on the boundary or outside keeps the current sign.
                if (face.IsPointOnFace(pu, pv, Tolerances.AbsoluteTolerance) == PointFaceRelation.Interior)
                    toward.Reverse();
                return toward;
            }
        }
    }
}
