/*
 * Finds the edges that one flange feature added to the shared build state, so that later features
 * can attach to them. NewEdges scans the current working brep on every call and keeps naked,
 * single-trim, linear edges whose midpoints match midpoints the state recorded for this feature.
 * Free ranks those edges against the parent fold edge, and Side(...) orders the non-parallel ones
 * along the fold direction. Each returns an EdgeQuery that is Resolved, Failed or Ambiguous, with
 * a message naming the flange.
 */
using Rhino.Geometry;
using GalneVio.Core.Building.Selectors;
using GalneVio.Core.Building.State;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Building;

public sealed class FlangeHandle
{
    private readonly BuildState _state;
    private readonly EdgeRef _parentEdge;
    private readonly Guid _featureId;

    internal FlangeHandle(Guid featureId, string name, BuildState state, EdgeRef parentEdge)
    {
        _featureId = featureId;
        Name = name ?? string.Empty;
        _state = state;
        _parentEdge = parentEdge;
    }

    public string Name { get; }
    public Guid FeatureId => _featureId;

    public FeatureHandle AsFeatureHandle() => new(_featureId, SheetFeatureKind.Flange, Name);

    // declarative usage - implict returns on first Resolved, or throws with result description.
    public EdgeQuery Free => SelectFree();
    public EdgeQuery Side(Side side) => SelectSide(side);

    private List<EdgeInfo> NewEdges()
    {
        var created = _state.EdgeMidpointsCreatedBy(_featureId);
        var result = new List<EdgeInfo>();
        foreach (var edge in _state.WorkingBrep.Edges)
        {
            if (edge.Valence != EdgeAdjacency.Naked) continue;
            if (edge.TrimCount != 1) continue;  // no offset holes / woodflange cutoffs hack detection
            if (!edge.IsLinear(Tolerances.AngleToleranceRadians)) continue;
            var mid = edge.PointAtNormalizedLength(0.5);
            // Edges are matched by midpoint within the absolute tolerance. If an edge is later
            // split or trimmed, its midpoint moves and it drops out of the result.
            if (created.Any(m => m.DistanceTo(mid) <= Tolerances.AbsoluteTolerance))
                result.Add(EdgeInfo.From(edge));
        }
        return result;
    }

    private EdgeQuery SelectFree()
    {
        var edges = NewEdges();
        // This check guards ranked[0] below, which would throw on an empty list.
        if (edges.Count == 0)
            return EdgeQuery.Failed($"{Name}: no free edge is available (the flange produced no attachable edge).");

        var parentDir = _parentEdge.Direction;
        var parentMid = _parentEdge.Midpoint;

        // parallel edges: |cos| near 1, so Math.Abs of the dot product is sufficient
        var ranked = edges
            .Select(e => new
            {
                edge = e,
                parallelism = Math.Abs(e.Direction * parentDir),
                distance = e.Midpoint.DistanceTo(parentMid),
            })
            .OrderByDescending(x => x.parallelism > 0.95)   // cos(~18°) threshold;
                                                            // parallel edges first, the one farthest from the fold wins.
            .ThenByDescending(x => x.distance)
            .ToList();

        var first = ranked[0];
        // Parallel edges sort first, so a non-parallel edge in first place means none is parallel.
        // For example, an edge at 30° to the fold has |cos| = 0.866 and fails the 0.95 threshold.
        if (first.parallelism <= 0.95)
            return EdgeQuery.Ambiguous($"{Name}: free edge is ambiguous (no clear outer edge parallel to the fold). Use .Side(...) or an explicit selector.");

        // Two parallel edges whose distances from the fold differ by no more than the tolerance,
        // such as opposite sides at the same offset, count as a tie.
        if (ranked.Count > 1 && ranked[1].parallelism > 0.95 && Math.Abs(ranked[1].distance - first.distance) <= Tolerances.AbsoluteTolerance)
            return EdgeQuery.Ambiguous($"{Name}: free edge is ambiguous (multiple equal outer edges). Use .Side(...).");

        return EdgeQuery.Resolved(first.edge.ToEdgeRef());
    }

    private EdgeQuery SelectSide(Side side)
    {
        var edges = NewEdges();
        var parentDir = _parentEdge.Direction;
        var candidates = edges
            .Where(e => Math.Abs(e.Direction * parentDir) <= 0.95)
            .ToList();

        if (candidates.Count == 0) return EdgeQuery.Failed($"{Name}: no side edge available.");

        // Each midpoint offset is projected onto the parent direction, so Left is the candidate
        // lying farthest against that direction. Reversing the parent edge therefore swaps Left
        // and Right.
        var ordered = candidates.OrderBy(e => (e.Midpoint - _parentEdge.Midpoint) * parentDir).ToList();
        var chosen = side == GalneVio.Core.Building.Side.Left ? ordered.First() : ordered.Last();
        return EdgeQuery.Resolved(chosen.ToEdgeRef());
    }

    private sealed class EdgeInfo
    {
        private EdgeInfo(Rhino.Geometry.Point3d midpoint, Rhino.Geometry.Vector3d direction, double length)
        {
            Midpoint = midpoint;
            Direction = direction;
            Length = length;
        }

        public Rhino.Geometry.Point3d Midpoint { get; }
        public Rhino.Geometry.Vector3d Direction { get; }
        public double Length { get; }

        public static EdgeInfo From(Rhino.Geometry.BrepEdge edge)
        {
            // The direction runs from start to end, so its sign follows the edge's orientation.
            // Free takes the absolute value of the dot product, which cancels that sign.
            var dir = edge.PointAtEnd - edge.PointAtStart;
            dir.Unitize();
            return new EdgeInfo(edge.PointAtNormalizedLength(0.5), dir, edge.GetLength());
        }

        public EdgeRef ToEdgeRef() => new(Midpoint, Direction, Length);
    }
}
