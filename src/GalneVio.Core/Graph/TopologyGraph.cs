using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Geometry;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Graph
{
    public class TopologyGraph : AttributedAdjacencyGraph
    {
        private readonly Dictionary<int, BendableFace> _oppositeBendCache = new Dictionary<int, BendableFace>();

        public TopologyGraph(Brep brep, int rootFaceIndex)
            : base(brep, rootFaceIndex)
        {
        }

        public Brep Brep => _brep;

        /// <summary>
        /// Creates a deep clone of the TopologyGraph with new FaceNode instances and rebuilt edges.
        /// 
        /// The cloned graph has:
        /// - New FaceNode objects with the same topological structure
        /// - New EdgeNode objects connecting the cloned nodes
        /// - Same topological relationships (adjacency, indexing)
        /// - Shared reference to the underlying Brep
        /// </summary>
        /// <returns>A new TopologyGraph with cloned faces and edges</returns>
        public TopologyGraph DeepClone()
        {
            // Create a new empty graph with the same Brep and root face
            var cloned = new TopologyGraph(_brep, RootFaceIndex);

            // Clear the default collections from parent constructor
            cloned.Faces.Clear();
            cloned.Edges.Clear();
            cloned._edgeLookup.Clear();
            cloned._edgeByBrepId.Clear();

            // Clone all faces first (EdgeNodes reference faces, so faces must exist first)
            var faceMapping = new Dictionary<int, FaceNode>();

            foreach (var kvp in Faces)
            {
                var originalFace = kvp.Value;
                FaceNode clonedFace;

                // Use switch statement to create the appropriate type of cloned node
                switch (originalFace.FaceType)
                {
                    case FaceType.Flange:
                        clonedFace = new FlangeFace(originalFace);
                        break;
                    case FaceType.Bend:
                        clonedFace = new BendFace(originalFace);
                        break;
                    case FaceType.Hem:
                        clonedFace = new HemFace(originalFace);
                        break;
                    case FaceType.Thickness:
                        clonedFace = new ThicknessFace(originalFace);
                        break;
                    case FaceType.IsolatedHole:
                        clonedFace = new IsolatedHoleFace(originalFace);
                        break;
                    case FaceType.CounterSinkHole:
                        clonedFace = new CounterSinkHoleFace(originalFace);
                        break;
                    case FaceType.NoneIsolatedHole:
                        clonedFace = new NonIsolatedHoleFace(originalFace);
                        break;
                    default:
                        clonedFace = new UnknownFace(originalFace.FaceIndex, originalFace.Face3D);
                        break;
                }

                // Clear the AdjacentFaces and SharedEdges collections - they will be rebuilt from EdgeNodes
                clonedFace.AdjacentFaces.Clear();
                clonedFace.SharedEdges.Clear();

                faceMapping[kvp.Key] = clonedFace;
                cloned.Faces[kvp.Key] = clonedFace;
            }

            // Clone all edges and update face references
            foreach (var originalEdge in Edges)
            {
                var clonedFaceA = faceMapping[originalEdge.FaceA.FaceIndex];
                var clonedFaceB = faceMapping[originalEdge.FaceB.FaceIndex];

                var clonedEdge = new EdgeNode(clonedFaceA, clonedFaceB, originalEdge.EdgeCurve, originalEdge.BrepEdgeId);
                clonedEdge.Relationship = originalEdge.Relationship;
                clonedEdge.AnchorPoint = originalEdge.AnchorPoint; // Copy anchor point

                // Add to cloned graph collections
                cloned.Edges.Add(clonedEdge);

                var edgeId = new EdgeIdentifier(clonedFaceA.FaceIndex, clonedFaceB.FaceIndex);
                if (!cloned._edgeLookup.ContainsKey(edgeId))
                {
                    cloned._edgeLookup[edgeId] = clonedEdge;
                }

                cloned._edgeByBrepId[originalEdge.BrepEdgeId] = clonedEdge;

                // Rebuild SharedEdges on the cloned faces
                clonedFaceA.SharedEdges.Add(clonedEdge);
                clonedFaceB.SharedEdges.Add(clonedEdge);
            }

            // Rebuild face adjacency by copying from original graph using the cloned faces
            foreach (var kvp in Faces)
            {
                var originalFace = kvp.Value;
                var clonedFace = faceMapping[kvp.Key];

                // Copy AdjacentFaces references (but using cloned face references)
                foreach (var originalAdjacentFace in originalFace.AdjacentFaces)
                {
                    FaceNode clonedAdjacentFace;
                    if (faceMapping.TryGetValue(originalAdjacentFace.FaceIndex, out clonedAdjacentFace))
                    {
                        clonedFace.AdjacentFaces.Add(clonedAdjacentFace);
                    }
                }
            }

            return cloned;
        }

        /// <summary>
        /// Rebuilds the face-to-face adjacency of all faces from the current edges
        /// </summary>
        private void RebuildFaceAdjacency()
        {
            // Clear adjacency in FaceNodes (force rebuild)
            foreach (var face in Faces.Values)
            {
                face.AdjacentFaces.Clear();
            }

            // Rebuild face-to-face adjacency - track what's been added to avoid O(n²) Contains() calls
            var adjacencyTracking = new Dictionary<int, HashSet<int>>(Faces.Count);
            
            foreach (var edge in Edges)
            {
                var faceA = edge.FaceA;
                var faceB = edge.FaceB;

                // Verify faces exist in current face dictionary
                FaceNode actualFaceA, actualFaceB;
                if (Faces.TryGetValue(faceA.FaceIndex, out actualFaceA) &&
                    Faces.TryGetValue(faceB.FaceIndex, out actualFaceB))
                {
                    // Check and add A -> B
                    HashSet<int> aAdjacency;
                    if (!adjacencyTracking.TryGetValue(actualFaceA.FaceIndex, out aAdjacency))
                    {
                        aAdjacency = new HashSet<int>();
                        adjacencyTracking[actualFaceA.FaceIndex] = aAdjacency;
                    }
                    if (aAdjacency.Add(actualFaceB.FaceIndex))
                    {
                        actualFaceA.AdjacentFaces.Add(actualFaceB);
                    }

                    // Check and add B -> A
                    HashSet<int> bAdjacency;
                    if (!adjacencyTracking.TryGetValue(actualFaceB.FaceIndex, out bAdjacency))
                    {
                        bAdjacency = new HashSet<int>();
                        adjacencyTracking[actualFaceB.FaceIndex] = bAdjacency;
                    }
                    if (bAdjacency.Add(actualFaceA.FaceIndex))
                    {
                        actualFaceB.AdjacentFaces.Add(actualFaceA);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a subgraph containing only faces and edges that match specified filter criteria
        /// </summary>
        /// <param name="faceNodes">
        /// Filter by number of shared edges:
        /// 0 = include all faces regardless of edge count
        /// 1 = include only faces with more than 2 shared edges
        /// 2 = include only faces with at most 2 shared edges
        /// </param>
        /// <param name="faceTypes">List of FaceTypes to include (empty list means include all types)</param>
        /// <returns>New TopologyGraph containing filtered faces and their edges</returns>
        public TopologyGraph FilterGraph(int faceNodes, List<FaceType> faceTypes)
        {
            if (faceTypes == null)
                throw new ArgumentNullException(nameof(faceTypes));

            // Create a new empty graph with the same Brep and root face
            var filtered = new TopologyGraph(_brep, RootFaceIndex);

            // Clear the default collections from parent constructor
            filtered.Faces.Clear();
            filtered.Edges.Clear();
            filtered._edgeLookup.Clear();
            filtered._edgeByBrepId.Clear();

            // Filter faces based on criteria
            foreach (var kvp in Faces)
            {
                var faceIndex = kvp.Key;
                var face = kvp.Value;

                bool shouldInclude = true;

                // Filter by face complexity when faceNodes > 0
                if (faceNodes > 0)
                {
                    bool isComplexFace = face.SharedEdges.Count > 2; // Complex face has more than 2 edges
                    bool requiresComplexFace = (faceNodes == 1);     // faceNodes=1 requires complex faces
                    
                    shouldInclude = (requiresComplexFace && isComplexFace) || 
                                   (faceNodes == 2 && !isComplexFace);
                }

                // Filter by face type if specified
                if (faceTypes.Count > 0 && !faceTypes.Contains(face.FaceType))
                {
                    shouldInclude = false;
                }

                if (shouldInclude)
                {
                    filtered.Faces.Add(faceIndex, face);
                }
            }

            // Include edges that connect only included faces
            foreach (var edge in Edges)
            {
                if (filtered.Faces.ContainsKey(edge.FaceA.FaceIndex) && 
                    filtered.Faces.ContainsKey(edge.FaceB.FaceIndex))
                {
                    filtered.Edges.Add(edge);
                    
                    // Add to lookup structures
                    var edgeId = new EdgeIdentifier(edge.FaceA.FaceIndex, edge.FaceB.FaceIndex);
                    if (!filtered._edgeLookup.ContainsKey(edgeId))
                    {
                        filtered._edgeLookup[edgeId] = edge;
                    }
                    
                    filtered._edgeByBrepId[edge.BrepEdgeId] = edge;
                }
            }

            return filtered.DeepClone();
        }

        /// <summary>
        /// Finds all connected components in a topology graph (excluding ThicknessFaces and Holes).
        /// 
        /// Thickness faces are considered connectors between large components, not part of any component themselves.
        /// Holes are also excluded from graph processing.
        /// This method returns groups of faces that are connected to each other (excluding ThicknessFaces and Holes),
        /// which helps identify separate sheet metal parts.
        /// </summary>
        public static List<List<FaceNode>> GetAllConnectedComponents(TopologyGraph graph)
        {
            var visited = new HashSet<int>();
            var components = new List<List<FaceNode>>();
            
            foreach (var face in graph.Faces.Values)
            {
                // Skip ThicknessFaces and Holes - they don't participate in component formation
                // They serve as connectors between large components and are excluded from graph processing
                if (face is ThicknessFace || face is HoleFace || visited.Contains(face.FaceIndex))
                    continue;
                    
                var component = new List<FaceNode>();
                var queue = new Queue<FaceNode>();
                queue.Enqueue(face);
                visited.Add(face.FaceIndex);
                
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    component.Add(current);
                    
                    foreach (var adjacent in current.AdjacentFaces)
                    {
                        // Skip ThicknessFaces and Holes when traversing connections
                        // We don't want to follow through these connector faces or excluded holes
                        if (adjacent is ThicknessFace || adjacent is HoleFace)
                            continue;
                            
                        if (visited.Add(adjacent.FaceIndex))
                        {
                            queue.Enqueue(adjacent);
                        }
                    }
                }
                
                components.Add(component);
            }
            
            return components;
        }

        /// <summary>
        /// Converts a specific face node to a specialized type in one step
        /// </summary>
        /// <param name="faceIndex">Index of the face to convert</param>
        /// <param name="targetType">Target FaceType for conversion</param>
        /// <returns>The converted specialized node</returns>
        /// <exception cref="ArgumentException">If face with specified index is not found</exception>
        /// <exception cref="InvalidOperationException">If no valid specialized implementation is found</exception>
        public FaceNode ConvertToSpecializedNode(int faceIndex, FaceType targetType)
        {
            if (!Faces.TryGetValue(faceIndex, out FaceNode originalNode))
            {
                throw new ArgumentException($"Face with ID {faceIndex} not found in graph");
            }

            // Skip conversion if already the correct type
            if (IsAlreadyCorrectType(originalNode, targetType))
            {
                return originalNode;
            }

            try
            {
                FaceNode specializedNode = CreateSpecializedNode(originalNode, targetType);

                // Replace the node in the graph
                Faces[faceIndex] = specializedNode;
                
                // Update all references to point to the new specialized node
                EnsureConsistentReferences();

                return specializedNode;
            }
            catch (Exception ex) when (!(ex is ArgumentOutOfRangeException || ex is ArgumentException))
            {
                throw new InvalidOperationException($"Failed to convert node {faceIndex} to {targetType}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Converts multiple face nodes to specified types in a batch operation
        /// </summary>
        /// <param name="conversions">Dictionary of face indices to target FaceTypes</param>
        public void ConvertToSpecializedNodes(Dictionary<int, FaceType> conversions)
        {
            if (conversions == null || conversions.Count == 0)
                return;

            var convertedIndices = new List<int>();

            foreach (var conversion in conversions)
            {
                int faceIndex = conversion.Key;
                FaceType targetType = conversion.Value;

                if (Faces.TryGetValue(faceIndex, out FaceNode originalNode))
                {
                    // Skip conversion if already the correct type
                    if (IsAlreadyCorrectType(originalNode, targetType))
                    {
                        continue;
                    }

                    try
                    {
                        FaceNode specializedNode = CreateSpecializedNode(originalNode, targetType);

                        // Replace the node in the graph
                        Faces[faceIndex] = specializedNode;
                        
                        convertedIndices.Add(faceIndex);
                    }
                    catch (Exception ex) when (!(ex is ArgumentOutOfRangeException || ex is ArgumentException))
                    {
                        continue; // Skip this conversion and continue with others
                    }
                }
            }

            // Update references if any conversions occurred
            if (convertedIndices.Count > 0)
            {
                EnsureConsistentReferences();
            }
        }

        /// <summary>
        /// Checks if the current node is already the correct type
        /// </summary>
        private bool IsAlreadyCorrectType(FaceNode node, FaceType targetType)
        {
            return (node is FlangeFace && targetType == FaceType.Flange) ||
                   (node is BendFace && targetType == FaceType.Bend) ||
                   (node is HemFace && targetType == FaceType.Hem) ||
                   (node is ThicknessFace && targetType == FaceType.Thickness) ||
                   (node is IsolatedHoleFace && targetType == FaceType.IsolatedHole) ||
                   (node is CounterSinkHoleFace && targetType == FaceType.CounterSinkHole) ||
                   (node is NonIsolatedHoleFace && targetType == FaceType.NoneIsolatedHole);
        }

        /// <summary>
        /// Creates a specialized FaceNode based on the target type
        /// </summary>
        private FaceNode CreateSpecializedNode(FaceNode originalNode, FaceType targetType)
        {
            switch (targetType)
            {
                case FaceType.Flange:
                    return new FlangeFace(originalNode);
                    
                case FaceType.Bend:
                    return new BendFace(originalNode);
                    
                case FaceType.Hem:
                    return new HemFace(originalNode);
                    
                case FaceType.Thickness:
                    return new ThicknessFace(originalNode);
                    
                case FaceType.IsolatedHole:
                    return new IsolatedHoleFace(originalNode);
                    
                case FaceType.CounterSinkHole:
                    return new CounterSinkHoleFace(originalNode);
                    
                case FaceType.Unknown:
                    // Unknown type - return the original node unchanged
                    return originalNode;

                case FaceType.NoneIsolatedHole:
                    return new NonIsolatedHoleFace(originalNode);

                default:
                    throw new ArgumentOutOfRangeException(nameof(targetType), 
                        $"Conversion to {targetType} is not supported");
            }
        }

        /// <summary>
        /// Ensures all references point to the current specialized nodes after conversion.
        /// This is critical for maintaining graph consistency after node replacement.
        /// </summary>
        private void EnsureConsistentReferences()
        {
            // Update adjacency references in all faces
            foreach (var face in Faces.Values)
            {
                for (int i = 0; i < face.AdjacentFaces.Count; i++)
                {
                    var adjacentFace = face.AdjacentFaces[i];
                    if (Faces.TryGetValue(adjacentFace.FaceIndex, out FaceNode currentNode))
                    {
                        face.AdjacentFaces[i] = currentNode;
                    }
                }
            }

            // Update edge references
            foreach (var edge in Edges)
            {
                if (Faces.TryGetValue(edge.FaceA.FaceIndex, out FaceNode currentFaceA))
                {
                    edge.FaceA = currentFaceA;
                }
                
                if (Faces.TryGetValue(edge.FaceB.FaceIndex, out FaceNode currentFaceB))
                {
                    edge.FaceB = currentFaceB;
                }
            }
        }
        
        /// <summary>
        /// Creates a subgraph excluding ThicknessFace and HoleFace nodes.
        /// This is used for pairwise processing where ThicknessFace should not be part of the component graph.
        /// Also removes ThicknessFace references from edges.
        /// </summary>
        public TopologyGraph CreateGraphWithoutThicknessFaces()
        {
            // Create a new empty graph with the same Brep and root face
            var subGraph = new TopologyGraph(_brep, RootFaceIndex);
            
            // Clear the default collections from parent constructor
            subGraph.Faces.Clear();
            subGraph.Edges.Clear();
            subGraph._edgeLookup.Clear();
            subGraph._edgeByBrepId.Clear();
            
            // Add all non-ThicknessFace faces
            foreach (var kvp in Faces)
            {
                if (!(kvp.Value is ThicknessFace) && !(kvp.Value is HoleFace))
                {
                    subGraph.Faces.Add(kvp.Key, kvp.Value);
                }
            }
            
            // Add edges that don't involve ThicknessFace
            foreach (var edge in Edges)
            {
                if (!(edge.FaceA is ThicknessFace) && !(edge.FaceA is HoleFace) && !(edge.FaceB is ThicknessFace) && !(edge.FaceB is HoleFace))
                {
                    subGraph.Edges.Add(edge);
                    
                    // Add to lookup structures
                    var edgeId = new EdgeIdentifier(edge.FaceA.FaceIndex, edge.FaceB.FaceIndex);
                    if (!subGraph._edgeLookup.ContainsKey(edgeId))
                    {
                        subGraph._edgeLookup[edgeId] = edge;
                    }
                    
                    subGraph._edgeByBrepId[edge.BrepEdgeId] = edge;
                }
            }
            
            // Clean up face references - remove ThicknessFace from AdjacentFaces lists
            subGraph.RebuildFaceAdjacency();
            
            return subGraph;
        }

        /// <summary>
        /// Gets the opposite face node based on the face type.
        /// Routes to the appropriate method based on face type.
        /// </summary>
        /// <param name="face">The face to find the opposite of</param>
        /// <returns>The opposite face node, or null if none found</returns>
        public FaceNode GetOppositeNode(FaceNode face)
        {
            if (face == null)
                throw new ArgumentNullException(nameof(face), "Face cannot be null");

            if (face is BendableFace bend)
                return FindOppositeBendByTopology(bend);

            if (face is FlangeFace)
                return FindOppositeFlange(Faces.Values, face);

            return FindOppositeFace(face);
        }

        /// <summary>
        /// Topology-driven search for the opposite bend. End-cap faces (faces next to the
        /// bend that are neither flanges nor bends) vote for the other bends they touch.
        ///
        ///   - Direct: end-cap faces in <c>source.AdjacentFaces</c>.
        ///
        ///   - Expanded: direct ∪ the end-cap faces adjacent to each direct face.
        ///
        /// Every candidate bend on another side collects a direct or expanded vote per
        /// source face it touches. Candidates whose axis is coaxial with the source axis
        /// are ranked separately and preferred; otherwise all candidates are ranked.
        /// The highest direct count wins, then the highest expanded count, then the
        /// closest absolute bending angle.
        ///
        /// Results are cached in both directions. Returns null when no bend in the graph qualifies.
        /// </summary>
        private BendableFace FindOppositeBendByTopology(BendableFace source)
        {
            // Cache hit — instantly return if this bend was already processed
            if (_oppositeBendCache.TryGetValue(source.FaceIndex, out var cached))
                return cached;

            // Build direct + expanded source-face sets.
            var directSourceIndices   = new HashSet<int>();
            var expandedSourceIndices = new HashSet<int>();
            CollectEndCapRegion(source, directSourceIndices, expandedSourceIndices);

            if (expandedSourceIndices.Count == 0)
            {
                _oppositeBendCache[source.FaceIndex] = null;
                return null;
            }

            // Source axis for the coaxiality filter.
            bool hasAxis          = source.UnderlyingCylinder.IsValid && !source.UnderlyingCylinder.Axis.IsZero;
            Line sourceAxisLine   = hasAxis ? AxisLineThroughCenter(source.UnderlyingCylinder) : default;

            var directScores   = new Dictionary<int, (BendableFace Bend, int Direct, int Expanded)>();
            var expandedScores = new Dictionary<int, (BendableFace Bend, int Direct, int Expanded)>();

            foreach (int b in expandedSourceIndices)
            {
                if (!Faces.TryGetValue(b, out var sourceFace)) continue;
                bool isDirect = directSourceIndices.Contains(b);

                // Skip the source itself and any other bend on the same side as the source.
                foreach (var adj in sourceFace.AdjacentFaces)
                {
                    if (!(adj is BendableFace candidateBend)) continue;
                    if (candidateBend.FaceIndex == source.FaceIndex) continue;
                    if (candidateBend.SideIndex == source.SideIndex && source.SideIndex != -1) continue;

                    Accumulate(expandedScores, candidateBend, isDirect);

                    if (hasAxis && IsCoaxialWith(sourceAxisLine, candidateBend))
                        Accumulate(directScores, candidateBend, isDirect);
                }
            }

            // Prefer the ranking of coaxial candidates; if it produced nothing,
            // use the ranking of all candidates.
            var scores = directScores.Count > 0 ? directScores : expandedScores;

            // Highest score wins; ties broken by closest absolute bend angle.
            BendableFace result = null;
            int bestDirect = -1, bestExpanded = -1;
            double bestAngleDiff = double.MaxValue;
            double sourceAngle   = System.Math.Abs(source.BendingAngleRad);

            foreach (var v in scores.Values)
            {
                int  vDirect   = v.Direct;
                int  vExpanded = v.Expanded;
                double angleDiff = System.Math.Abs(sourceAngle - System.Math.Abs(v.Bend.BendingAngleRad));

                bool better =
                       vDirect   > bestDirect
                   || (vDirect   == bestDirect && vExpanded > bestExpanded)
                   || (vDirect   == bestDirect && vExpanded == bestExpanded && angleDiff < bestAngleDiff);

                if (better)
                {
                    result        = v.Bend;
                    bestDirect    = vDirect;
                    bestExpanded  = vExpanded;
                    bestAngleDiff = angleDiff;
                }
            }

            // Store in cache (both directions — A finds B, B finds A)
            _oppositeBendCache[source.FaceIndex] = result;
            if (result != null)
                _oppositeBendCache[result.FaceIndex] = source;

            return result;
        }

        /// <summary>
        /// Collects the source-face layers used by the topology search.
        /// Flanges and bends do not qualify as source/end-cap faces.
        /// </summary>
        private static void CollectEndCapRegion(
            BendableFace bend,
            HashSet<int> direct,
            HashSet<int> expanded)
        {
            foreach (var adj in bend.AdjacentFaces)
            {
                if (!IsBendEndCapNeighbor(adj)) continue;

                direct.Add(adj.FaceIndex);
                expanded.Add(adj.FaceIndex);

                foreach (var adjOf in adj.AdjacentFaces)
                {
                    if (IsBendEndCapNeighbor(adjOf))
                        expanded.Add(adjOf.FaceIndex);
                }
            }
        }

        private static bool IsBendEndCapNeighbor(FaceNode face)
        {
            return !(face is FlangeFace || face is BendableFace);
        }

        private static void Accumulate(
            Dictionary<int, (BendableFace Bend, int Direct, int Expanded)> scores,
            BendableFace candidate,
            bool isDirect)
        {
            scores.TryGetValue(candidate.FaceIndex, out var entry);
            if (entry.Bend == null) entry.Bend = candidate;
            if (isDirect) entry.Direct++; else entry.Expanded++;
            scores[candidate.FaceIndex] = entry;
        }

        /// <summary>
        /// Constructs a line through the cylinder's center along its axis. Used as input
        /// to the coaxial/collinear test. The line is realised as a finite segment reaching
        /// 1000 units to each side of the center.
        /// </summary>
        private static Line AxisLineThroughCenter(Cylinder cylinder)
        {
            var axis = cylinder.Axis;
            axis.Unitize();
            var point = cylinder.Center;
            return new Line(point - axis * 1000.0, point + axis * 1000.0);
        }

        /// <summary>
        /// True when the candidate bend's axis is collinear with the source axis — parallel
        /// or anti-parallel within the angular tolerance, and with a minimal distance between
        /// the axis lines below tolerance.
        /// Used to filter off-axis bends that vote via shared end-cap faces but describe
        /// a different bend turn.
        /// </summary>
        private static bool IsCoaxialWith(Line sourceAxisLine, BendableFace candidate)
        {
            var cyl = candidate.UnderlyingCylinder;
            if (!cyl.IsValid || cyl.Axis.IsZero) return false;

            var candidateAxisLine = AxisLineThroughCenter(cyl);

            // Direction test: parallel or anti-parallel within the angular tolerance.
            double angle = Vector3d.VectorAngle(sourceAxisLine.Direction, candidateAxisLine.Direction);
            bool sameDirection = angle < Tolerances.AngleToleranceRadians
                              || Math.Abs(angle - Math.PI) < Tolerances.AngleToleranceRadians;
            if (!sameDirection) return false;

            // Collinearity test: closest distance between the two axis lines says
            // whether the bends share an axis.
            double distance = CurveHelpers.GetMinimumDistanceBetweenLines(
                sourceAxisLine, candidateAxisLine,
                out double _, out double _);

            return distance < Tolerances.AbsoluteTolerance * 100.0;
        }

        /// <summary>
        /// Finds the opposite flange: skips faces on the same side and faces whose normal is not
        /// roughly opposite, then prefers the closest candidate with a matching area and
        /// falls back to the closest candidate overall.
        /// </summary>
        /// <param name="faces">Collection of faces to search through</param>
        /// <param name="referenceFace">Reference face to find opposite of</param>
        /// <returns>The opposite face, or null if none found</returns>
        private FaceNode FindOppositeFlange(System.Collections.Generic.IEnumerable<FaceNode> faces, FaceNode referenceFace)
        {
            // Get reference properties
            int refSideIndex = referenceFace.SideIndex;
            double refArea = referenceFace.GetAreaMassProperties()?.Area ?? 0.0;
            var refNormal = referenceFace.FaceNormal;
            refNormal.Unitize();
            var refCenter = referenceFace.Center;

            // Tolerances
            double areaTolerance = Tolerances.AreaToleranceOuter;
            const double directionTolerance = -0.9; // Dot product threshold for opposite direction

            bool isProcessingMassProperties = refArea > 0.0;

            // Track candidates
            FaceNode bestFaceByAreaAndDirection = null;
            double bestAreaDistance = double.MaxValue;

            FaceNode closestOppositeFace = null;
            double closestDistance = double.MaxValue;

            foreach (var face in faces)
            {
                // Only consider FlangeFace objects
                if (!(face is FlangeFace flange)) continue;
                
                // Skip the reference face itself
                if (face.FaceIndex == referenceFace.FaceIndex) continue;

                // FILTER 1: Side filtering
                if (refSideIndex != -1 && flange.SideIndex == refSideIndex) continue; // Skip same side

                // FILTER 2: Normal dot product filtering
                var faceNormal = face.FaceNormal;
                faceNormal.Unitize();
                
                double normalDot = refNormal * faceNormal;
                
                // Must be roughly opposite direction
                if (normalDot >= directionTolerance) continue; // Not opposite enough

                double distance = face.Center.DistanceTo(refCenter);
                if (distance < closestDistance)
                {
                    closestOppositeFace = face;
                    closestDistance = distance;
                }

                // FILTER 3: Area filtering
                if (isProcessingMassProperties)
                {
                    double faceArea = face.GetAreaMassProperties()?.Area ?? 0.0;
                    if (faceArea > 0.0 &&
                        Math.Abs(faceArea - refArea) / refArea <= areaTolerance &&
                        distance < bestAreaDistance)
                    {
                        bestFaceByAreaAndDirection = face;
                        bestAreaDistance = distance;
                    }
                }
            }

            return bestFaceByAreaAndDirection ?? closestOppositeFace;
        }

        /// <summary>
        /// Finds the planar face opposite to a planar reference face: candidates must have a nearly
        /// opposite normal, are narrowed by matching area when possible, and the closest one wins.
        /// </summary>
        /// <param name="refFace">Reference face to find opposite of</param>
        /// <param name="processedFaces">Face indices to skip, or null</param>
        /// <returns>The opposite face, or null if none found</returns>
        /// <exception cref="InvalidDataException">If the reference face is not planar</exception>
        public FaceNode FindOppositeFace(FaceNode refFace, HashSet<int> processedFaces = null)
        {
            var refNormal = refFace.FaceNormal;
            refNormal.Unitize();

            if (!refFace.Face3D.IsPlanar(NoiseFloor))
            {
                throw new InvalidDataException(
                    $"Cannot find an opposite face: Reference face (ID: {refFace.FaceIndex}, Type: {refFace.FaceType}) is not planar. " +
                    "Ensure the root face is planar before attempting this operation.");
            }

            // Collect planar faces with a nearly opposite normal
            var candidates = new List<FaceNode>();
            foreach (var face in Faces.Values)
            {
                if (face.FaceIndex == refFace.FaceIndex) continue;
                if (processedFaces != null && processedFaces.Contains(face.FaceIndex)) continue;
                if (!face.Face3D.IsPlanar(NoiseFloor)) continue;

                var faceNormal = face.FaceNormal;
                faceNormal.Unitize();

                if (refNormal * faceNormal < -0.96)
                    candidates.Add(face);
            }

            if (candidates.Count == 0)
                return null;

            if (candidates.Count == 1)
                return candidates[0];

            // Narrow down by matching area when the reference has an area
            double refArea = refFace.GetAreaMassProperties()?.Area ?? 0.0;
            if (refArea > 0.0)
            {
                double areaTolerance = Tolerances.AreaToleranceOuter;
                var areaMatches = candidates
                    .Where(face =>
                    {
                        double faceArea = face.GetAreaMassProperties()?.Area ?? 0.0;
                        return faceArea > 0.0 && Math.Abs(faceArea - refArea) / refArea <= areaTolerance;
                    })
                    .ToList();

                if (areaMatches.Count >= 1)
                    candidates = areaMatches;
            }

            if (candidates.Count == 1)
                return candidates[0];

            // Closest centroid wins
            candidates.Sort((a, b) =>
                a.Center.DistanceTo(refFace.Center).CompareTo(b.Center.DistanceTo(refFace.Center)));

            return candidates[0];
        }
    }
}
