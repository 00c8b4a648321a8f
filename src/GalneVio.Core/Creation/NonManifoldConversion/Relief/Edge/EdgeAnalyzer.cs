/*
 * Answers two questions about Brep edges and caches each answer. One is whether an edge runs
 * parallel to a bend edge; the other is whether it lies on an inner trim loop, meaning a hole.
 * Results are keyed by edge index, so each analyzer must stay bound to the one Brep it was built
 * with.
 */
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

public sealed class EdgeAnalyzer(Brep brep) {
  private readonly Dictionary<(int, int), (bool, bool)> _edgeAnalysisCache = new();
  private readonly Dictionary<int, bool> _innerEdgeCache = new();

  public (bool IsParallel, bool IsInner) AnalyzeEdge(BrepEdge edge, BrepEdge bendEdge) {
    var key = (edge.EdgeIndex, bendEdge.EdgeIndex);
    if (_edgeAnalysisCache.TryGetValue(key, out var cached)) {
      return cached;
    }

    // IsParallelTo returns 1 for parallel, -1 for antiparallel and 0 otherwise, so reversed
    // tangents also count as parallel. Only start tangents are compared.
    var isParallel = edge.TangentAtStart.IsParallelTo(bendEdge.TangentAtStart, Tolerances.AngleToleranceRadians) !=
                     0;
    
    var isInner = IsInnerEdge(edge);

    var result = (isParallel, isInner);
    _edgeAnalysisCache[key] = result;
    return result;
  }
  
  public bool IsInnerEdge(BrepEdge edge) {
    if (_innerEdgeCache.TryGetValue(edge.EdgeIndex, out var cached)) {
      return cached;
    }

    // An edge counts as inner if any one of its trims belongs to an inner loop.
    foreach (var ti in edge.TrimIndices()) {
      if (brep.Trims[ti].Loop?.LoopType == BrepLoopType.Inner) {
        _innerEdgeCache[edge.EdgeIndex] = true;
        return true;
      }
    }

    _innerEdgeCache[edge.EdgeIndex] = false;
    return false;
  }
}
