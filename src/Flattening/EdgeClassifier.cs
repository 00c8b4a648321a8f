using System.Collections.Generic;
using Common;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Flattening
{
    /// <summary>
    /// Classifies Brep edges by tangency and by membership of inner trim loops.
    /// </summary>
    internal sealed class EdgeClassifier
    {
        private readonly Brep _brep;
        /// <summary>
        /// Both caches are keyed by edge index and never cleared, so they hold only while the Brep
        /// keeps its edge and trim indices.
        /// </summary>
        private readonly Dictionary<(int EdgeId1, int EdgeId2), (bool IsTangentParallel, bool IsNonManifoldAtFace)> _edgeRelationCache;
        private readonly Dictionary<int, bool> _nonManifoldEdgeCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="EdgeClassifier"/> class.
        /// </summary>
        /// <param name="brep">The Brep to analyze.</param>
        public EdgeClassifier(Brep brep)
        {
            _brep = brep;
            _edgeRelationCache = new Dictionary<(int, int), (bool, bool)>();
            _nonManifoldEdgeCache = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Analyzes the relationship between two edges, considering tangency and inner loop membership.
        /// </summary>
        /// <param name="edgeA">The first edge.</param>
        /// <param name="edgeB">The second edge.</param>
        /// <returns>Tuple indicating if tangents are parallel and if the first edge lies on an inner loop.</returns>
        public (bool IsTangentParallel, bool IsNonManifoldAtFace) GetPairInfo(BrepEdge edgeA, BrepEdge edgeB)
        {
            // The key is ordered, so (A, B) and (B, A) are cached separately; this matters because
            // the second flag depends on edgeA alone.
            var key = (EdgeId1: edgeA.EdgeIndex, EdgeId2: edgeB.EdgeIndex);
            if (_edgeRelationCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // IsParallelTo returns 1 or -1 for parallel or antiparallel, so opposite start
            // tangents also count as parallel.
            bool isParallel = edgeA.TangentAtStart.IsParallelTo(edgeB.TangentAtStart, UnitSettings.AngleTolerance()) != 0;
            bool isNonManifold = IsOnInnerLoop(edgeA);
            var result = (isParallel, isNonManifold);
            _edgeRelationCache[key] = result;
            return result;
        }

        /// <summary>
        /// Checks if an edge lies on an inner trim loop.
        /// </summary>
        /// <param name="edge">The edge to check.</param>
        /// <returns>True if any trim of the edge belongs to an inner loop.</returns>
        public bool IsOnInnerLoop(BrepEdge edge)
        {
            if (_nonManifoldEdgeCache.TryGetValue(edge.EdgeIndex, out var cached))
            {
                return cached;
            }

            // An edge with no trims gets false, which is cached too.
            foreach (var trimIndex in edge.TrimIndices())
            {
                var loop = _brep.Trims[trimIndex].Loop;
                // Trims without a loop are skipped.
                if (loop != null && loop.LoopType == BrepLoopType.Inner)
                {
                    _nonManifoldEdgeCache[edge.EdgeIndex] = true;
                    return true;
                }
            }

            _nonManifoldEdgeCache[edge.EdgeIndex] = false;
            return false;
        }
    }
}
