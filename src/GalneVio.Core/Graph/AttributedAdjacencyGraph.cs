using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Geometry;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Represents a topological graph of a Brep's faces and their adjacencies.
    /// Provides a resilient web of connections between faces with comprehensive error tracking.
    /// </summary>
    public class AttributedAdjacencyGraph
    {
        /// <summary>
        /// Private copy of the input Brep made in the constructor. Every face and edge index stored
        /// in the graph refers to this copy.
        /// </summary>
        protected readonly Brep _brep;
        /// <summary>
        /// Filled on the first read of UnreachableFaces and reused after that.
        /// </summary>
        private IReadOnlyList<int> _unreachableFacesCache;
        /// <summary>
        /// Filled on the first GetAllSoftEdges call. Edges added to Edges later are not picked up.
        /// </summary>
        private EdgeNode[] _softEdgesCache;

        /// <summary>
        /// All face nodes in the graph, indexed by their face index.
        /// </summary>
        public Dictionary<int, FaceNode> Faces { get; } = new Dictionary<int, FaceNode>();
        /// <summary>
        /// All unique unbent edge connections between adjacent faces.
        /// </summary>
        public List<EdgeNode> Edges { get; } = new List<EdgeNode>();

        /// <summary>
        /// Maps BREP edge indices to EdgeNode objects for direct lookup.
        /// </summary>
        protected readonly Dictionary<int, EdgeNode> _edgeByBrepId = new Dictionary<int, EdgeNode>();

        /// <summary>
        /// Maps normalized face index pairs to EdgeNode for fast adjacency lookup.
        /// Key is created from min/max of face indices to ensure consistency.
        /// </summary>
        protected readonly Dictionary<EdgeIdentifier, EdgeNode> _edgeLookup = new Dictionary<EdgeIdentifier, EdgeNode>();

        /// <summary>
        /// Tracks faces that are reachable from the root face.
        /// Used to identify disconnected components in the graph.
        /// </summary>
        private readonly HashSet<int> _reachableFaces = new HashSet<int>();

        /// <summary>
        /// Tracks edges that were skipped during graph construction and why.
        /// Key is edge index, value is the reason and details for skipping.
        /// </summary>
        private readonly Dictionary<int, (SkippedEdgeReason Reason, string Details)> _skippedEdges = new Dictionary<int, (SkippedEdgeReason, string)>();

        /// <summary>
        /// Tracks faces that were skipped during graph construction and why.
        /// Key is face index, value is the reason for skipping.
        /// </summary>
        private readonly Dictionary<int, SkippedFaceReason> _skippedFaces = new Dictionary<int, SkippedFaceReason>();

        /// <summary>
        /// Gets read-only access to faces that were skipped during construction.
        /// </summary>
        public IReadOnlyDictionary<int, SkippedFaceReason> SkippedFaces => _skippedFaces;

        /// <summary>
        /// Gets read-only access to edges that were skipped during construction.
        /// </summary>
        public IReadOnlyDictionary<int, (SkippedEdgeReason Reason, string Details)> SkippedEdges => _skippedEdges;

        /// <summary>
        /// Gets whether any faces or edges were skipped during construction.
        /// </summary>
        public bool HasConstructionWarnings => _skippedFaces.Count > 0 || _skippedEdges.Count > 0;

        /// <summary>
        /// Gets the set of face indices that are reachable from the root face.
        /// </summary>
        public IReadOnlyCollection<int> ReachableFaces => _reachableFaces;

        /// <summary>
        /// Gets faces that are NOT reachable from the root but exist in the graph.
        /// These form disconnected components.
        /// </summary>
        public IReadOnlyList<int> UnreachableFaces => _unreachableFacesCache ??= Faces.Keys
            .Where(f => !_reachableFaces.Contains(f))
            .ToList();

        /// <summary>
        /// Gets the estimated noise floor for this geometry.
        /// Elements smaller than this may be geometric noise, not features.
        /// </summary>
        public double NoiseFloor { get; }

        /// <summary>
        /// Gets whether the given face is reachable from the root face.
        /// </summary>
        public bool IsFaceReachable(int faceIndex)
        {
            return _reachableFaces.Contains(faceIndex);
        }

        /// <summary>
        /// Gets the root face index specified during construction, or -1 if none was specified.
        /// </summary>
        public int ProvidedRootFaceIndex { get; }

        /// <summary>
        /// Gets the actual root face index used in construction (may differ from provided if auto-selected).
        /// </summary>
        public int RootFaceIndex { get; private set; }

        /// <summary>
        /// Constructs the Attributed Adjacency Graph for a given Brep.
        /// </summary>
        /// <param name="brep">Brep to process</param>
        /// <param name="rootFaceIndex">Optional root face index. Auto-selects largest face if -1.</param>
        /// <exception cref="ArgumentNullException">Thrown when brep is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when rootFaceIndex is out of range</exception>
        /// <exception cref="InvalidOperationException">Thrown when graph construction fails</exception>
        public AttributedAdjacencyGraph(Brep brep, int rootFaceIndex = -1)
        {
            if (brep == null || !brep.IsValid)
                throw new ArgumentNullException(nameof(brep), "The input Brep cannot be null or invalid.");

            // Duplicating keeps later edits to the caller's Brep from changing the indices and
            // geometry this graph relies on.
            _brep = brep.DuplicateBrep();
            // Estimated from the copy, so it matches the geometry the graph is built on.
            NoiseFloor = BrepHelpers.EstimateNoiseFloor(_brep);
            ProvidedRootFaceIndex = rootFaceIndex;

            // Every construction exception reaches callers as the InnerException of an
            // InvalidOperationException. This includes the ArgumentOutOfRangeException for a bad
            // root index.
            try
            {
                BuildGraphTopology();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"An error occurred while processing the topology graph: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds the complete graph topology: faces, edges, and adjacencies.
        /// </summary>
        private void BuildGraphTopology()
        {
            if (_brep == null)
                throw new InvalidOperationException("Cannot build topology on null brep.");

            if (_brep.Faces == null || _brep.Faces.Count == 0)
                throw new InvalidOperationException("Brep has no faces.");

            // Order matters. The root index must be known before face nodes are created so the
            // root node can be flagged. Nodes must exist before edges can link them. Reachability
            // needs the finished adjacency.
            DetermineRootFace();
            CreateAllFaceNodes();
            BuildAdjacenciesFromBrepEdges();
            ValidateGraph();
        }

        /// <summary>
        /// Determines which face should be the root face for traversal.
        /// </summary>
        private void DetermineRootFace()
        {
            // Any negative index, not only -1, triggers automatic selection.
            if (ProvidedRootFaceIndex < 0)
            {
                RootFaceIndex = FindLargestFaceByArea();
            }
            else if (ProvidedRootFaceIndex >= _brep.Faces.Count)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ProvidedRootFaceIndex),
                    $"Invalid face index {ProvidedRootFaceIndex}. Valid range: 0-{_brep.Faces.Count - 1}");
            }
            else
            {
                RootFaceIndex = ProvidedRootFaceIndex;
            }
        }

        /// <summary>
        /// Finds the face with the largest surface area.
        /// </summary>
        private int FindLargestFaceByArea()
        {
            // Starting below zero lets a zero-area face win when every face reports zero. Ties
            // keep the lowest index, and with no usable areas the result is face 0.
            double maxArea = -1;
            int largestFaceIdx = 0;

            for (int i = 0; i < _brep.Faces.Count; i++)
            {
                try
                {
                    var props = AreaMassProperties.Compute(_brep.Faces[i], true, false, false, false);
                    // A null result counts as zero area instead of failing.
                    var area = props?.Area ?? 0;

                    if (area > maxArea)
                    {
                        maxArea = area;
                        largestFaceIdx = i;
                    }
                }
                catch (Exception ex)
                {
                    // One failing face aborts root selection, and the constructor wraps this
                    // again.
                    throw new Exception($"Failed to compute area for face {i}: {ex.Message}");
                }
            }

            return largestFaceIdx;
        }

        /// <summary>
        /// Creates FaceNode objects for all faces in the Brep.
        /// </summary>
        private void CreateAllFaceNodes()
        {
            foreach (var face in _brep.Faces)
            {
                try
                {
                    var faceIdx = face.FaceIndex;

                    if (face == null)
                    {
                        _skippedFaces[faceIdx] = SkippedFaceReason.NullFace;
                        continue;
                    }

                    // Each node gets its own single-face Brep, so FaceNode geometry is not shared
                    // with the graph's Brep. The node keeps the original face index, not index 0
                    // of the copy.
                    var faceCopy = face.DuplicateFace(duplicateMeshes: false);
                    if (faceCopy == null || faceCopy.Faces.Count == 0)
                    {
                        _skippedFaces[faceIdx] = SkippedFaceReason.DuplicateFaceFailed;
                        continue;
                    }

                    var singleFace = faceCopy.Faces[0];

                    // Create UnknownFace - classification happens later
                    var unknownFace = new UnknownFace(faceIdx, singleFace);

                    // Only the node whose index matches the resolved root gets the flag.
                    if (faceIdx == RootFaceIndex)
                    {
                        unknownFace.IsRootFace = true;
                    }

                    // Add throws on a repeated index, and the catch below turns that into an
                    // InvalidOperationException.
                    Faces.Add(faceIdx, unknownFace);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to process face {face.FaceIndex}", ex);
                }
            }
        }

        /// <summary>
        /// Builds adjacency relationships between faces using Brep edges directly.
        /// Uses brep.Edges, which includes ALL edges (outer + holes), so graph
        /// edges stay consistent with BrepEdgeId indices.
        /// </summary>
        private void BuildAdjacenciesFromBrepEdges()
        {
            // Iterating every Brep edge, including hole loops, keeps BrepEdgeId aligned with Brep
            // edge indices. Each rejected edge is recorded with a reason and the loop continues.
            foreach (var brepEdge in _brep.Edges)
            {
                int brepEdgeIndex = brepEdge.EdgeIndex;

                var adjacentFaceIndices = brepEdge.AdjacentFaces();

                // A naked edge has one face and a non-manifold edge has three or more. Only edges
                // joining exactly two faces become graph edges.
                if (adjacentFaceIndices == null || adjacentFaceIndices.Length != 2)
                {
                    int adjacentCount = adjacentFaceIndices?.Length ?? 0;
                    _skippedEdges[brepEdgeIndex] = (
                        SkippedEdgeReason.NotTwoAdjacentFaces,
                        $"Edge has {adjacentCount} adjacent faces (naked edge or non-manifold)"
                    );
                    continue;
                }

                int faceAIndex = adjacentFaceIndices[0];
                int faceBIndex = adjacentFaceIndices[1];

                // Seam edges of closed surfaces touch the same face on both sides. Without this
                // check a face would become adjacent to itself.
                if (faceAIndex == faceBIndex)
                {
                    _skippedEdges[brepEdgeIndex] = (
                        SkippedEdgeReason.SelfReferencingEdge,
                        $"Edge references face {faceAIndex} on both sides"
                    );
                    continue;
                }

                // Faces skipped during node creation leave edges pointing at indices that have no
                // node.
                if (!Faces.ContainsKey(faceAIndex) || !Faces.ContainsKey(faceBIndex))
                {
                    var missingFaces = new List<int>();
                    if (!Faces.ContainsKey(faceAIndex)) missingFaces.Add(faceAIndex);
                    if (!Faces.ContainsKey(faceBIndex)) missingFaces.Add(faceBIndex);

                    _skippedEdges[brepEdgeIndex] = (
                        SkippedEdgeReason.MissingFaceInGraph,
                        $"Missing face(s) in graph: {string.Join(", ", missingFaces)}"
                    );
                    continue;
                }

                var faceA = Faces[faceAIndex];
                var faceB = Faces[faceBIndex];
                var edgeKey = new EdgeIdentifier(faceAIndex, faceBIndex);
                // This is checked before the node is created. When several Brep edges join the
                // same pair of faces, only the first is stored in _edgeLookup, and each adjacency
                // list gets one entry per neighbour.
                bool isNewAdjacency = !_edgeLookup.ContainsKey(edgeKey);

                try
                {
                    // The BrepEdge is passed as a Curve, and EdgeNode keeps a duplicate of it.
                    var edgeNode = new EdgeNode(faceA, faceB, brepEdge, brepEdgeIndex);
                    // The anchor is the midpoint of the parameter domain, which need not be the
                    // arc-length midpoint.
                    var domain = edgeNode.EdgeCurve.Domain;
                    if (domain.IsValid)
                        edgeNode.AnchorPoint = edgeNode.EdgeCurve.PointAt(domain.Mid);

                    if (isNewAdjacency)
                    {
                        faceA.AdjacentFaces.Add(faceB);
                        faceB.AdjacentFaces.Add(faceA);
                        _edgeLookup[edgeKey] = edgeNode;
                    }

                    // Track edge for BOTH faces (even if adjacency already tracked)
                    // This captures outer edge AND hole edges in sharedEdges
                    faceA.SharedEdges.Add(edgeNode);
                    faceB.SharedEdges.Add(edgeNode);

                    // Edges and _edgeByBrepId hold one node per Brep edge, so one face pair can
                    // appear here several times.
                    Edges.Add(edgeNode);
                    _edgeByBrepId[brepEdgeIndex] = edgeNode;
                }
                catch (Exception ex)
                {
                    // A failed node is recorded and the loop moves on, so one bad edge does not
                    // fail the whole graph.
                    _skippedEdges[brepEdgeIndex] = (
                        SkippedEdgeReason.EdgeNodeCreationFailed,
                        $"Exception: {ex.Message}"
                    );
                }
            }
        }

        /// <summary>
        /// Validates the constructed graph to ensure it's usable.
        /// </summary>
        private void ValidateGraph()
        {
            // Only a graph with no face nodes at all is rejected. Skipped faces and edges show up
            // only as warnings.
            if (Faces.Count == 0)
                throw new InvalidOperationException("Failed to create any valid faces in the topology graph.");

            ComputeReachability();
        }

        /// <summary>
        /// Performs BFS from the root face to identify all reachable faces.
        /// Disconnected components will NOT be in _reachableFaces.
        /// </summary>
        private void ComputeReachability()
        {
            _reachableFaces.Clear();

            // If the root face was skipped, nothing is reachable and every face is reported as
            // unreachable.
            if (!Faces.ContainsKey(RootFaceIndex))
                return;

            var queue = new Queue<int>();
            queue.Enqueue(RootFaceIndex);
            _reachableFaces.Add(RootFaceIndex);

            while (queue.Count > 0)
            {
                int currentFace = queue.Dequeue();
                foreach (var adj in Faces[currentFace].AdjacentFaces)
                {
                    if (_reachableFaces.Add(adj.FaceIndex)) // Add returns true if the item was new (not already present)
                    {
                        queue.Enqueue(adj.FaceIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Generates a diagnostic summary of construction issues.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            var issues = new List<string>();

            if (_skippedFaces.Count > 0)
            {
                issues.Add($"Skipped {_skippedFaces.Count} face(s):");
                foreach (var kvp in _skippedFaces)
                {
                    issues.Add($"  - Face {kvp.Key}: {kvp.Value}");
                }
            }

            var unreachable = UnreachableFaces;
            if (unreachable.Count > 0)
            {
                issues.Add($"Unreachable from root: {unreachable.Count} face(s): [{string.Join(", ", unreachable)}]");
            }

            // Skipped edges are summarised per reason. Only creation failures and missing faces
            // list individual edges, at most five each. For example, eight missing-face edges
            // print five lines and "... and 3 more".
            var groupedEdgeReasons = _skippedEdges
                .GroupBy(kvp => kvp.Value.Reason)
                .ToDictionary(g => g.Key, g => g.ToList());

            if (groupedEdgeReasons.Count > 0)
            {
                issues.Add($"Skipped {_skippedEdges.Count} edge(s):");
                foreach (var group in groupedEdgeReasons)
                {
                    issues.Add($"  - {group.Key}: {group.Value.Count} edge(s)");

                    if (group.Key == SkippedEdgeReason.EdgeNodeCreationFailed ||
                        group.Key == SkippedEdgeReason.MissingFaceInGraph)
                    {
                        foreach (var kvp in group.Value.Take(5))
                        {
                            issues.Add($"      Edge {kvp.Key}: {kvp.Value.Details}");
                        }
                        if (group.Value.Count > 5)
                        {
                            issues.Add($"      ... and {group.Value.Count - 5} more");
                        }
                    }
                }
            }

            // The OK message appears only when nothing was skipped and no face is unreachable.
            return issues.Count == 0
                ? $"Graph OK: {Faces.Count} faces, {Edges.Count} edges, all reachable from root."
                : string.Join(Environment.NewLine, issues);
        }

        /// <summary>
        /// Gets the EdgeNode corresponding to a BrepEdge.
        /// </summary>
        public EdgeNode GetEdgeNodeFromBrepEdge(BrepEdge edge)
        {
            return edge == null ? null : _edgeByBrepId.TryGetValue(edge.EdgeIndex, out var node) ? node : null;
        }

        /// <summary>
        /// Gets the EdgeNode corresponding to a BrepEdge index directly.
        /// </summary>
        public EdgeNode GetEdgeNodeFromEdgeIndex(int edgeIndex)
        {
            // The range is checked against the graph's own Brep copy. Indices of skipped edges
            // also return null.
            if (edgeIndex < 0 || edgeIndex >= _brep.Edges.Count)
                return null;
            return _edgeByBrepId.TryGetValue(edgeIndex, out var node) ? node : null;
        }

        /// <summary>
        /// Gets the EdgeNode between two adjacent faces.
        /// </summary>
        public EdgeNode GetEdgeNodeBetweenFaces(int faceIndex1, int faceIndex2)
        {
            var key = new EdgeIdentifier(faceIndex1, faceIndex2);
            return _edgeLookup.TryGetValue(key, out var node) ? node : null;
        }

        /// <summary>
        /// Gets all "soft" edges in the model that are suitable for bending.
        /// A soft edge is a connection between two flanges that are tangent to each other.
        /// </summary>
        public EdgeNode[] GetAllSoftEdges()
        {
            if (_softEdgesCache != null)
                return _softEdgesCache;

            var softEdges = new List<EdgeNode>();
            // IsSoftEdge throws when an edge has no valid anchor. That exception propagates and
            // leaves the cache unset.
            double maxAngle = Utils.Tolerances.SoftEdgeMaxTangentAngleRadians;

            foreach (var edge in Edges)
            {
                if (edge.IsSoftEdge(maxTangentAngleRad: maxAngle))
                {
                    softEdges.Add(edge);
                }
            }

            _softEdgesCache = softEdges.ToArray();
            return _softEdgesCache;
        }
    }
}
