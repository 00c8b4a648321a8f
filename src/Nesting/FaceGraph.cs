using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace Nesting

{
    /// <summary>
    /// A complete graph representation of a B-Rep's faces and their adjacency relationships.
    /// </summary>
    public class FaceGraph
    {
        protected readonly Brep SourceBrep;
        private EdgeLink[] _cachedBends;

        // Lazy-initialized cache for disjoint face queries
        private IReadOnlyList<int> _cachedDisjointed;
        private readonly double _cachedToleranceAbs;
        private readonly int _requestedSeedFaceIndex;
        private int _actualSeedFaceIndex;

        protected readonly Dictionary<int, EdgeLink> EdgesByIndex = new();

        protected readonly Dictionary<FacePair, EdgeLink> EdgesByFacePair = new();
        private readonly HashSet<int> _connectedFaceIndices = new();
        private readonly Dictionary<int, (SkippedEdgeReason Reason, string Details)> _skippedEdges = new();
        private readonly Dictionary<int, SkippedFaceReason> _skippedFaces = new();

        private readonly Dictionary<int, FaceNode> _allFaces = new();
        private readonly List<EdgeLink> _allConnections = new();

        public FaceGraph(Brep brep, int seedFaceIndex = -1)
        {
            if (brep is null || !brep.IsValid)
                throw new ArgumentNullException(nameof(brep));

            // The graph works on a copy, so later edits to the caller's brep don't reach it. The
            // tolerance is read from that copy.
            SourceBrep = brep.DuplicateBrep();
            _cachedToleranceAbs = FilletRepair.MaxEdgeTolerance(SourceBrep);
            _requestedSeedFaceIndex = seedFaceIndex;

            try
            {
                // Any failure in Build reaches the caller as InvalidOperationException, with the
                // cause as inner exception.
                Build();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to build B-Rep face graph: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets all face nodes in the graph, keyed by face index.
        /// </summary>
        public Dictionary<int, FaceNode> GetFaceNodes() => _allFaces;

        /// <summary>
        /// Gets all edge links identified in the graph.
        /// </summary>
        public List<EdgeLink> GetEdges() => _allConnections;

        /// <summary>
        /// Gets the absolute tolerance of this graph.
        /// This value is calculated from the edge tolerances of the B-Rep and can be accessed
        /// for consistency when performing related calculations.
        /// </summary>
        public double GetMetric() => _cachedToleranceAbs;

        /// <summary>
        /// Gets the requested seed face index passed to the constructor.
        /// -1 indicates auto-detect behavior.
        /// </summary>
        public int GetRequestedRootFace() => _requestedSeedFaceIndex;

        /// <summary>
        /// Gets the actual seed face index used in graph construction.
        /// </summary>
        public int GetRootFace() => _actualSeedFaceIndex;

        public IReadOnlyDictionary<int, SkippedFaceReason> GetSkippedFaces() => _skippedFaces;
        public IReadOnlyDictionary<int, (SkippedEdgeReason Reason, string Details)> SkippedEdges => _skippedEdges;
        public bool HasSkipped() => _skippedFaces.Count > 0 || _skippedEdges.Count > 0;

        /// <summary>
        /// Gets all face indices that are graph-connected (part of the main component).
        /// Faces not in this set are disjoint from the seed face.
        /// </summary>
        public IReadOnlyCollection<int> GetConnectedFaces() => _connectedFaceIndices;

        /// <summary>
        /// Gets the disjoint face indices (faces not graph-connected to the seed face).
        /// Lazy loaded and cached.
        /// </summary>
        public IReadOnlyList<int> GetDisconnectedFaces()
        {
            if (_cachedDisjointed != null)
                return _cachedDisjointed;

            // Computed once, on the first call. Faces added later through the dictionary returned
            // by GetFaceNodes are not reflected.
            _cachedDisjointed = _allFaces.Keys
                .Where(IsNotInConnectedComponent)
                .ToList();
            return _cachedDisjointed;
        }

        /// <summary>
        /// Checks whether a face index is graph-connected to the seed face.
        /// </summary>
        public bool IsConnected(int faceIndex) => _connectedFaceIndices.Contains(faceIndex);

        /// <summary>
        /// Constructs the graph by processing faces and bends.
        /// </summary>
        private void Build()
        {
            if (SourceBrep == null)
                throw new InvalidOperationException("Input B-Rep is null");

            if (SourceBrep.Faces == null || SourceBrep.Faces.Count == 0)
                throw new InvalidOperationException("No faces found in B-Rep");

            // Order matters. The seed must be known before nodes are created, because node
            // creation flags the root. Edges need the nodes, and the connected component needs the
            // adjacency built from the edges.
            DetermineSeedFace();
            CreateFaceNodes();
            ProcessBends();
            ValidateGraphIntegrity();
        }

        /// <summary>
        /// Determines and validates the seed face.
        /// If seedFaceIndex is -1, automatically selects the largest face by area.
        /// </summary>
        private void DetermineSeedFace()
        {
            // Any negative index, not only -1, selects the largest face.
            if (_requestedSeedFaceIndex < 0)
            {
                _actualSeedFaceIndex = GetLargestFaceIndex();
            }
            else
            {
                // Only the upper bound is checked here, since negative indices took the branch
                // above.
                if (_requestedSeedFaceIndex >= SourceBrep.Faces.Count)
                    throw new ArgumentOutOfRangeException(null,
                        $"Seed face index {_requestedSeedFaceIndex} is out of bounds. " +
                        $"Valid range: 0-{SourceBrep.Faces.Count - 1}");

                _actualSeedFaceIndex = _requestedSeedFaceIndex;
            }
        }

        /// <summary>
        /// Finds the index of the largest face of the B-Rep by area.
        /// </summary>
        private int GetLargestFaceIndex() => LargestFaceFinder.FindLargestFaceIndex(SourceBrep);

        #region Graph Construction

        /// <summary>
        /// Creates FaceNode wrappers for all B-Rep faces.
        /// </summary>
        private void CreateFaceNodes()
        {
            foreach (var face in SourceBrep.Faces)
            {
                try
                {
                    var index = face.FaceIndex;
                    if (face == null)
                    {
                        _skippedFaces[index] = SkippedFaceReason.NullFace;
                        continue;
                    }

                    // Each node wraps the only face of its own one-face duplicate, not a face of
                    // SourceBrep. It keeps the original FaceIndex so edge adjacency indices still
                    // resolve.
                    Brep brep = face.DuplicateFace(false);

                    if (brep == null || brep.Faces.Count == 0)
                    {
                        _skippedFaces[index] = SkippedFaceReason.DuplicateFaceFailed;
                        continue;
                    }

                    BrepFace brepFace = brep.Faces[0];

                    UnknownFace newFace = new UnknownFace(index, brepFace);

                    // Only the node whose index equals the seed is flagged. If that face is
                    // skipped, no node is marked as root.
                    if (index == _actualSeedFaceIndex) newFace.SetRootFace(true);

                    // Add throws on a repeated index, and the catch turns that into a build
                    // failure.
                    _allFaces.Add(index, newFace);
                }
                catch (Exception faceEx)
                {
                    throw new InvalidOperationException(
                        $"Failed to create node for face {face.FaceIndex}", faceEx);
                }
            }
        }

        /// <summary>
        /// Processes all B-Rep edges as potential bends and creates adjacency relationships.
        /// </summary>
        private void ProcessBends()
        {
            foreach (var edge in SourceBrep.Edges)
            {
                var edgeId = edge.EdgeIndex;

                var adjacent = edge.AdjacentFaces();

                // Naked edges with one face and edges with three or more faces are recorded as
                // skipped and create no link.
                if (adjacent == null || adjacent.Length != 2)
                {
                    _skippedEdges[edgeId] = (SkippedEdgeReason.NotTwoAdjacentFaces,
                        $"Had {adjacent?.Length ?? 0} adjacent faces.");
                    continue;
                }

                int idA = adjacent[0];
                int idB = adjacent[1];

                // Both sides on the same face means a seam. Linking it would make the face its own
                // neighbour.
                if (idA == idB)
                {
                    _skippedEdges[edgeId] = (SkippedEdgeReason.SelfReferencingEdge,
                        $"Seam edge on face {idA}.");
                    continue;
                }

                // Faces skipped in CreateFaceNodes show up here as skipped edges that list the
                // missing indices.
                if (!_allFaces.ContainsKey(idA) || !_allFaces.ContainsKey(idB))
                {
                    var missingIds = new List<int>();
                    if (!_allFaces.ContainsKey(idA))
                        missingIds.Add(idA);
                    if (!_allFaces.ContainsKey(idB))
                        missingIds.Add(idB);

                    _skippedEdges[edgeId] = (SkippedEdgeReason.MissingFaceInGraph,
                        "Referenced face(s) was not added to graph: " + string.Join(", ", missingIds));
                    continue;
                }

                var faceA = _allFaces[idA];
                var faceB = _allFaces[idB];
                var key = new FacePair(idA, idB);

                // The first edge of a pair defines the adjacency and the pair lookup entry. Later
                // edges between the same faces only add links.
                bool isNewRelationship = !EdgesByFacePair.ContainsKey(key);
                try
                {
                    EdgeLink connection = new(faceA, faceB, edge, edgeId);
                    var d = connection.GetCurve().Domain;
                    // The midpoint stays unset when the edge curve's domain is invalid.
                    if (d.IsValid) connection.SetMidpoint(connection.GetCurve().PointAt(d.Mid));

                    if (isNewRelationship)
                    {
                        // Adjacency is added once per face pair, so faces joined by several edges
                        // appear once in each other's list and are visited once.
                        faceA.GetAdjacentFaces().Add(faceB);
                        faceB.GetAdjacentFaces().Add(faceA);

                        // Store relationship for future transitions
                        EdgesByFacePair[key] = connection;
                    }

                    // New connection for every edge
                    faceA.GetEdges().Add(connection);
                    // Every edge gets its own link in both faces, in the full list and in the
                    // index map, even when the pair already has one.
                    faceB.GetEdges().Add(connection);
                    _allConnections.Add(connection);
                    EdgesByIndex[edgeId] = connection;
                }
                catch (Exception edgeEx)
                {
                    // The failing edge is recorded as skipped instead of failing the whole build.
                    _skippedEdges[edgeId] = (
                        SkippedEdgeReason.EdgeNodeCreationFailed,
                        "Failed to create a bend between faces. " + edgeEx.Message);
                }
            }
        }

        /// <summary>
        /// Validates graph integrity after construction and computes the connected component.
        /// Fails the build if no faces were added.
        /// </summary>
        private void ValidateGraphIntegrity()
        {
            // Faces skipped as null or failed duplicates don't count. The build fails only when no
            // face was added at all.
            if (_allFaces.Count == 0)
                throw new InvalidOperationException("Graph construction failed: no faces found");

            CalculateConnectedComponent();
        }

        #endregion

        #region Graph Analysis Methods

        /// <summary>
        /// Computes all faces reachable from the seed face via breadth-first traversal.
        /// Faces in this set belong to the main component and are graph-connected.
        /// </summary>
        private void CalculateConnectedComponent()
        {
            _connectedFaceIndices.Clear();

            // If the seed face was skipped, the connected set stays empty and every face is
            // reported as disconnected.
            if (!_allFaces.ContainsKey(_actualSeedFaceIndex))
                return; // Seed face not found, nothing to traverse

            // The queue holds faces still to expand. _connectedFaceIndices doubles as the visited
            // set: its Add returns false for a known face, so no face is queued twice.
            var visited = new Queue<int>();
            visited.Enqueue(_actualSeedFaceIndex);
            _connectedFaceIndices.Add(_actualSeedFaceIndex);

            while (visited.Count > 0)
            {
                int currentIndex = visited.Dequeue();
                FaceNode currentFace = _allFaces[currentIndex];

                foreach (var connectedFace in currentFace.GetAdjacentFaces())
                {
                    int connectedIndex = connectedFace.GetIndex();
                    if (_connectedFaceIndices.Add(connectedIndex))
                    {
                        visited.Enqueue(connectedIndex);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns a human-readable diagnostic summary of the graph construction.
        /// Includes skipped faces, disjoint faces and skipped edges grouped by reason.
        /// </summary>
        public string BuildSummary()
        {
            List<string> diagnostics = new();

            // Report face issues
            if (_skippedFaces.Count > 0)
            {
                diagnostics.Add($"Skipped {_skippedFaces.Count} face(s) during construction:");
                foreach (KeyValuePair<int, SkippedFaceReason> pair in _skippedFaces)
                    diagnostics.Add($"  Face {pair.Key}: {pair.Value}");
            }

            // Disjoint faces are listed even when nothing was skipped, so any one of them replaces
            // the valid message.
            IReadOnlyList<int> disjoint = GetDisconnectedFaces();
            if (disjoint.Count > 0)
            {
                diagnostics.Add($"Graph has {disjoint.Count} disjoint face(s): " +
                                string.Join(", ", disjoint));
            }

            // Report edge/bend issues
            if (_skippedEdges.Count > 0)
            {
                diagnostics.Add($"Skipped {_skippedEdges.Count} edge(s) during construction:");
                
                var reasonGroups = _skippedEdges
                    .GroupBy(kvp => kvp.Value.Reason)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var group in reasonGroups)
                {
                    var reason = group.Key;
                    var edges = group.Value;

                    diagnostics.Add($"  {reason}: {edges.Count}");

                    // Show details if these are critical failures
                    if (reason is SkippedEdgeReason.EdgeNodeCreationFailed or SkippedEdgeReason.MissingFaceInGraph)
                    {
                        foreach (var skipped in edges.Take(5))
                        {
                            diagnostics.Add($"    Edge {skipped.Key}: {skipped.Value.Details}");
                        }

                        if (edges.Count > 5)
                        {
                            diagnostics.Add($"    ... and {edges.Count - 5} more");
                        }
                    }
                }
            }

            // The valid message appears only with no skipped faces or edges and no disjoint faces.
            // The bend count covers every link, not only fold edges.
            if (diagnostics.Count == 0)
                return $"Graph valid: {_allFaces.Count} faces, {_allConnections.Count} bends";

            return string.Join(Environment.NewLine, diagnostics);
        }

        /// <summary>
        /// Finds the edge link created for a B-Rep edge, if it exists.
        /// </summary>
        /// <param name="edge">The B-Rep edge connecting two faces.</param>
        /// <returns>The EdgeLink found, or null if not found.</returns>
        public EdgeLink FindEdge(BrepEdge edge)
        {
            if (edge == null)
                return null;

            if (!EdgesByIndex.TryGetValue(edge.EdgeIndex, out var conn))
                return null;

            return conn;
        }

        /// <summary>
        /// Finds the edge link for a B-Rep edge index, or null if the index is out of range or unknown.
        /// </summary>
        public EdgeLink FindEdgeByIndex(int idx)
        {
            // Indices outside the copy's edge range return null without a lookup. In-range edges
            // that were skipped also return null.
            if (idx < 0 || idx >= SourceBrep.Edges.Count)
                return null;

            if (!EdgesByIndex.TryGetValue(idx, out var bend))
                return null;

            return bend;
        }

        /// <summary>
        /// Finds the edge link between two faces by their indices.
        /// </summary>
        /// <param name="faceIndexA">Index of the first face.</param>
        /// <param name="faceIndexB">Index of the second face.</param>
        /// <returns>The EdgeLink if one exists, or null otherwise.</returns>
        public EdgeLink FindEdgeBetween(int faceIndexA, int faceIndexB)
        {
            var relationship = new FacePair(faceIndexA, faceIndexB);
            // Returns the link of the first edge processed for that pair, even when several edges
            // join the two faces.
            if (!EdgesByFacePair.TryGetValue(relationship, out var bend))
                return null;

            return bend;
        }

        /// <summary>
        /// Gets all edge links whose angle between the adjacent faces lies below the configured angle step.
        /// The result is cached after the first call.
        /// </summary>
        /// <returns>Array of EdgeLinks that qualify as folds.</returns>
        public EdgeLink[] GetFoldEdges()
        {
            if (_cachedBends is not null)
                return _cachedBends;

            List<EdgeLink> bends = new List<EdgeLink>();
            // The limit is read only on the first call. Later changes to AngleStep are not seen
            // once the result is cached.
            var limit = UnitSettings.AngleStep();

            foreach (var bend in _allConnections)
            {
                if (bend.IsBelowLimit(limit))
                    bends.Add(bend);
            }

            _cachedBends = bends.ToArray();

            return _cachedBends;
        }

        /// <summary>
        /// Checks whether a face index represents a disjoint face (not graph-connected).
        /// </summary>
        /// <param name="faceIndex">The face index to check.</param>
        /// <returns>True if the face is not graph-connected; false if it is part of the main component.</returns>
        private bool IsNotInConnectedComponent(int faceIndex) => !_connectedFaceIndices.Contains(faceIndex);
    }
}
