using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Building.State
{
    /// <summary>
    /// Immutable snapshot of a build in progress: the evolving surface plus the
    /// bookkeeping that lets later features attach to edges created by earlier
    /// features (by midpoint), not just to the original model's edges.
    /// </summary>
    public sealed class BuildState
    {
        // Midpoints of edges created when a given feature was applied.
        // The seed surface's edges are recorded under Guid.Empty.
        private readonly IReadOnlyDictionary<Guid, IReadOnlyList<Point3d>> _edgesByFeature;

        /// <summary>
        /// The map is never mutated after construction, because JoinFeature builds a new dictionary
        /// for each state.
        /// </summary>
        private BuildState(
            Brep workingBrep,
            int rootFaceIndex,
            IReadOnlyDictionary<Guid, IReadOnlyList<Point3d>> edgesByFeature)
        {
            WorkingBrep = workingBrep;
            RootFaceIndex = rootFaceIndex;
            _edgesByFeature = edgesByFeature;
        }

        /// <summary>The surface as built so far (seed before any joins).</summary>
        public Brep WorkingBrep { get; }

        /// <summary>Face treated as the root/base of the sheet. Informational.</summary>
        public int RootFaceIndex { get; }

        /// <summary>Seed state from a base surface (e.g. the BaseSurfaceFeature).</summary>
        public static BuildState Seed(Brep baseSurface, int rootFaceIndex)
        {
            if (baseSurface == null) throw new ArgumentNullException(nameof(baseSurface));
            // The state owns this duplicate, so later joins never alter the caller's input brep.
            Brep duplicate = baseSurface.DuplicateBrep();
            // Seed edges are recorded under Guid.Empty, so EdgeMidpointsCreatedBy(Guid.Empty)
            // returns the base surface's attachable edges.
            IReadOnlyList<Point3d> seedMidpoints = AttachableMidpoints(duplicate);
            return new BuildState(
                duplicate,
                rootFaceIndex,
                new Dictionary<Guid, IReadOnlyList<Point3d>> { [Guid.Empty] = seedMidpoints });
        }

        /// <summary>
        /// Joins a point-feature surface onto the working brep and records the
        /// midpoints of the edges the feature introduced against its id.
        /// </summary>
        public BuildState JoinFeature(Brep featureSurface, Guid featureId = default)
        {
            // Null signals failure to the caller, with no exception and no partial state.
            if (featureSurface == null) return null;

            // Capture edge midpoints on both sides so newly created edges can be
            // identified by midpoint after the join, independent of index shifts.
            IReadOnlyList<Point3d> before = AttachableMidpoints(WorkingBrep);

            // Anything but exactly one joined brep is failure. For example, a feature surface that
            // does not touch the working brep yields two pieces.
            Brep[] joined = Brep.JoinBreps(new[] { WorkingBrep, featureSurface }, Tolerances.AbsoluteTolerance);
            if (joined == null || joined.Length != 1) return null;

            Brep joinedBrep = joined[0];
            IReadOnlyList<Point3d> after = AttachableMidpoints(joinedBrep);

            var created = new List<Point3d>();
            foreach (Point3d p in after)
            {
                // Matching uses absolute tolerance. A split edge gets new midpoints and counts as
                // created: a 10-long edge split into 4 and 6 has midpoints at 2 and 7, not 5.
                if (!ContainsMidpoint(before, p)) created.Add(p);
            }

            var map = new Dictionary<Guid, IReadOnlyList<Point3d>>(_edgesByFeature);
            // With a default id the geometry is joined but nothing is recorded. A repeated id
            // overwrites its earlier entry.
            if (featureId != Guid.Empty) map[featureId] = created;

            return new BuildState(joinedBrep, RootFaceIndex, map);
        }

        /// <summary>Midpoints of edges created by the given feature, or empty.</summary>
        public IReadOnlyList<Point3d> EdgeMidpointsCreatedBy(Guid featureId)
        {
            // An unknown id gives a new empty list, never null.
            return _edgesByFeature.TryGetValue(featureId, out IReadOnlyList<Point3d> mids)
                ? mids
                : new List<Point3d>();
        }

        /// <summary>
        /// Resolves a structural edge reference against the working brep.
        /// Never silently guesses: missing or ambiguous matches are reported so
        /// the build layer can surface a clear diagnostic.
        /// </summary>
        public EdgeResolution ResolveEdge(EdgeRef reference)
        {
            if (reference == null) return EdgeResolution.MissingMatch();

            var matches = new List<int>();
            BrepEdge edge = null;

            // Every edge index is scanned, so reported indices are positions in WorkingBrep.Edges,
            // not in the attachable subset.
            for (int i = 0; i < WorkingBrep.Edges.Count; i++)
            {
                BrepEdge candidate = WorkingBrep.Edges[i];
                if (!IsAttachable(candidate)) continue;

                if (reference.Matches(candidate))
                {
                    matches.Add(i);
                    // The first match is kept but is returned only when it is the sole match.
                    if (edge == null) edge = candidate;
                }
            }

            if (matches.Count == 0) return EdgeResolution.MissingMatch();
            if (matches.Count > 1) return EdgeResolution.AmbiguousMatch(matches);
            return EdgeResolution.UniqueMatch(edge, matches[0]);
        }

        /// <summary>
        /// This test must match EdgeSelector's candidate filter.
        /// </summary>
        private static bool IsAttachable(BrepEdge edge) =>
            // Naked boundary edges of a sheet-metal surface are the attach points.
            edge.Valence == EdgeAdjacency.Naked && edge.TrimCount == 1 && edge.IsLinear(Tolerances.AngleToleranceRadians);

        private static IReadOnlyList<Point3d> AttachableMidpoints(Brep brep)
        {
            var list = new List<Point3d>();
            foreach (BrepEdge edge in brep.Edges)
            {
                if (IsAttachable(edge)) list.Add(edge.PointAtNormalizedLength(0.5));
            }
            return list;
        }

        private static bool ContainsMidpoint(IReadOnlyList<Point3d> midpoints, Point3d p)
        {
            foreach (Point3d m in midpoints)
            {
                if (m.DistanceTo(p) <= Tolerances.AbsoluteTolerance) return true;
            }
            return false;
        }
    }
}
