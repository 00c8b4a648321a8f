using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Hem;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Geometry;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief
{
    #region ReliefCollector
    /// <summary>
    /// Collects and creates all relief geometries for the non-manifold conversion operation.
    /// Consolidates relief creation logic that was previously duplicated across multiple methods.
    /// </summary>
    public sealed class ReliefCollector
    {
        #region Private Fields
        private readonly AttributedAdjacencyGraph _aag;
        private readonly Brep _brep;
        private readonly EdgeReliefCreator _edgeReliefCreator;
        private readonly List<(int VertexIndex, string Reason)> _reliefFailures = new List<(int, string)>();
        private readonly HemDetector _hemDetector;
        private readonly EdgeAnalyzer _edgeAnalyzer;
        private readonly double _tolerance;
        private readonly Dictionary<int, List<(BrepEdge edge, int vertexIndex)>> _connectedEdgesCache;
        private readonly Dictionary<int, Plane> _facePlaneCache;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the ReliefCollector class.
        /// </summary>
        /// <param name="aag">The attributed adjacency graph</param>
        /// <param name="brep">The B-Rep geometry</param>
        /// <param name="edgeReliefCreator">The edge relief creator</param>
        /// <param name="hemDetectionWidth">The hem detection width array</param>
        public ReliefCollector(AttributedAdjacencyGraph aag, Brep brep, EdgeReliefCreator edgeReliefCreator, List<double> hemDetectionWidth)
        {
            _aag = aag ?? throw new ArgumentNullException(nameof(aag));
            _brep = brep ?? throw new ArgumentNullException(nameof(brep));
            _edgeReliefCreator = edgeReliefCreator ?? throw new ArgumentNullException(nameof(edgeReliefCreator));
            _hemDetector = new HemDetector(aag, hemDetectionWidth);
            _edgeAnalyzer = new EdgeAnalyzer(brep);
            // Tolerance is read once at construction and used for every later planarity and
            // on-face test.
            _tolerance = Tolerances.AbsoluteTolerance;
            _connectedEdgesCache = new Dictionary<int, List<(BrepEdge edge, int vertexIndex)>>();
            _facePlaneCache = new Dictionary<int, Plane>();
        }
        #endregion

        #region Main Method
        /// <summary>
        /// Creates all relief slot surfaces for all edges corresponding to the original bend edges in the model.
        /// </summary>
        /// <returns>Two dictionaries: Outer Reliefs, Inner Reliefs. Key=int (Face Index), Value=List&lt;Curve&gt; (Relief Slot)</returns>
        /// <remarks>
        /// Iterates through each edge in the Attributed Adjacency Graph (AAG) which represents an original bend edge.
        /// For each edge, it identifies all edges connected to it at its end vertices.
        /// The edges are then grouped by vertex to determine boundary conditions.
        ///
        /// For outer boundaries (vertices with exactly two connected edges):
        /// - Creates reliefs for short edges perpendicular to the bend.
        /// - Creates reliefs for linear parallel edges that are not inner edges.
        ///
        /// For inner boundaries (concave vertices):
        /// - Handles inner edges that are not parallel to the bend.
        /// - Special handling for parallel edges at concave vertices.
        ///
        /// All created relief slot surfaces are returned in two dictionaries, one for outer reliefs and one for inner reliefs.
        /// </remarks>
        public (Dictionary<int, List<Curve>> OuterReliefs, Dictionary<int, List<Curve>> InnerReliefs) CreateReliefSlotSurfaces()
        {
            var allOuterReliefs = new Dictionary<int, List<Curve>>();
            var allInnerReliefs = new Dictionary<int, List<Curve>>();
            // Failures are reset per call so that a repeated call does not report failures from an
            // earlier call. Both caches are kept across calls.
            _reliefFailures.Clear();

            foreach (var edgeNode in _aag.Edges)
            {
                var currentBendEdge = _brep.Edges[edgeNode.BrepEdgeId];
                // A null edge is skipped without recording a failure.
                if (currentBendEdge is null) continue;
                // Find all edges that belong to this bend sequence
                var connectedEdges = FindAllBendConnectedEdges(edgeNode.BrepEdgeId);
                // Group edges by vertex to determine boundary conditions
                var vertexGroupDict = GroupEdgesByVertex(connectedEdges);

                // Create relief slots for each boundary type
                var outerReliefs = CreateOuterBoundaryReliefs(vertexGroupDict, currentBendEdge);
                // Both passes see the same vertex groups. A vertex with exactly two edges can
                // receive both an outer and an inner relief.
                var innerReliefs = CreateInnerBoundaryReliefs(vertexGroupDict, currentBendEdge);

                // Merge outer relief results
                MergeDictionaries(allOuterReliefs, outerReliefs);

                // Merge inner relief results
                MergeDictionaries(allInnerReliefs, innerReliefs);
            }

            // Failures are checked only after every bend edge has been processed, so the exception
            // reports all failed vertices together rather than only the first.
            if (_reliefFailures.Count > 0)
            {
                // This is an invariant violation (see ADR-002). Throwing the typed
                // conversion exception rather than WarnAndContinue keeps the public
                // diagnostic code and its documentation catalog truthful.
                var details = string.Join("; ", _reliefFailures.Select(f => $"vertex {f.VertexIndex}: {f.Reason}"));
                throw new ConversionException(
                    "RELIEF_001",
                    $"Failed to create {_reliefFailures.Count} relief slot(s). " +
                    "A missing relief produces an invalid sheet, so the operation cannot continue. " +
                    $"Details: {details}");
            }

            return (allOuterReliefs, allInnerReliefs);
        }
        #endregion

        #region Outer Boundary Relief
        /// <summary>
        /// Determines if a vertex is an outer boundary and creates relief slot surfaces for all edges at that vertex.
        /// This method handles vertices where exactly two edges meet (outer boundary conditions).
        /// </summary>
        /// <param name="vertexGroupDict">Dictionary mapping vertex indices to their connected edges</param>
        /// <param name="currentBendEdge">The current bend edge being processed</param>
        /// <returns>Dictionary mapping face indices to relief curves created at the outer boundary</returns>
        private Dictionary<int, List<Curve>> CreateOuterBoundaryReliefs(Dictionary<int, List<BrepEdge>> vertexGroupDict, BrepEdge currentBendEdge)
        {
            var outerBoundaryFaceToSurfaces = new Dictionary<int, List<Curve>>();
            // Get current bend edge node for DetermineBendDirection
            var currentBendEdgeNode = _aag.GetEdgeNodeFromBrepEdge(currentBendEdge);

            foreach (var kvp in vertexGroupDict)
            {
                var (vertexIndex, connectedEdges) = (kvp.Key, kvp.Value);

                // Only handle vertices with exactly two edges (outer boundary condition)
                if (connectedEdges.Count != 2) continue;

                var currentVertex = _brep.Vertices[vertexIndex].Location;
                var (edge1, edge2) = (connectedEdges[0], connectedEdges[1]);

                // First: Process short edges bypass
                ProcessShortEdges(currentBendEdge, currentBendEdgeNode, edge1, edge2, currentVertex, outerBoundaryFaceToSurfaces);

                // Second: Handle tangent-parallel edges (edges that are parallel but not inner)
                var edge1Result = _edgeAnalyzer.AnalyzeEdge(edge1, currentBendEdge);
                var edge2Result = _edgeAnalyzer.AnalyzeEdge(edge2, currentBendEdge);
                // Exceptions in this outer pass are not caught, so they leave
                // CreateReliefSlotSurfaces directly instead of being collected in _reliefFailures.
                if (edge1Result.isParallel || edge2Result.isParallel)
                {
                    var hasInnerEdge = edge1Result.isInnerEdge || edge2Result.isInnerEdge;
                    if (!hasInnerEdge)
                    {
                        // If both edges are parallel, edge1 is used and edge2 gets no relief here.
                        var tangentEdge = edge1Result.isParallel ? edge1 : edge2;
                        // Additional check: only process linear edges, skip curves to avoid LWPolyline issues
                        if (tangentEdge.IsLinear(Tolerances.AbsoluteTolerance))
                        {
                            ProcessParallelNonInnerEdge(currentBendEdgeNode, tangentEdge, currentVertex, outerBoundaryFaceToSurfaces);
                        }
                    }
                }
            }

            return outerBoundaryFaceToSurfaces;
        }

        /// <summary>
        /// Handles short edges by creating bridging reliefs on their faces if they are shorter than the compensated bend length.
        /// </summary>
        /// <param name="bendEdge">The original manifold bend edge</param>
        /// <param name="bendEdgeNode">The corresponding EdgeNode with bend direction information</param>
        /// <param name="edge1">First edge at the vertex</param>
        /// <param name="edge2">Second edge at the vertex</param>
        /// <param name="currentVertex">The vertex point</param>
        /// <param name="faceToSurfaces">Dictionary to store created relief slots</param>
        private void ProcessShortEdges(BrepEdge bendEdge, EdgeNode bendEdgeNode, BrepEdge edge1, BrepEdge edge2, Point3d currentVertex, Dictionary<int, List<Curve>> faceToSurfaces)
        {
            // 1. Get DetermineBendDirection
            var bendDirection = bendEdgeNode.DetermineBendDirection(out double angle);

            // 2. Calculate Reliefdepth based on Downward or Upward
            double reliefDepth = bendDirection == BendDirection.Down
                ? _edgeReliefCreator.BendRadius
                : _edgeReliefCreator.BendRadius + _edgeReliefCreator.Thickness;

            // 3. Calculate Compensated bend length (L_half)
            var L_half = Math.Abs(Math.Tan(RhinoMath.ToRadians(angle) / 2.0) * reliefDepth);

            // 4. Check if connected edges are short (< compensation length) and perpendicular to the bend
            // Relief is only needed if the edge is perpendicular to the bend (tangent dot product is near 0)
            // If it's parallel, ProcessParallelNonInnerEdge will handle it
            var edge1TangentDot = Math.Abs(edge1.TangentAtStart * bendEdge.TangentAtStart);
            var edge2TangentDot = Math.Abs(edge2.TangentAtStart * bendEdge.TangentAtStart);

            var edge1Length = ((Curve)edge1).GetLength();
            var edge2Length = ((Curve)edge2).GetLength();

            // The comparison is inclusive, so an edge exactly L_half long qualifies. Both tangents
            // are unit vectors, so the dot product is the cosine of the angle between them.
            if (edge1Length <= L_half && edge1TangentDot < Tolerances.EdgeDirectionDotProductThreshold)
            {
                CreateReliefForShortEdge(edge1, bendEdgeNode, currentVertex, faceToSurfaces, edge1Length);
            }

            if (edge2Length <= L_half && edge2TangentDot < Tolerances.EdgeDirectionDotProductThreshold)
            {
                CreateReliefForShortEdge(edge2, bendEdgeNode, currentVertex, faceToSurfaces, edge2Length);
            }
        }

        /// <summary>
        /// Processes a parallel tangent edge that is not an inner edge.
        /// </summary>
        /// <param name="bendEdgeNode">The current bend edge node being processed.</param>
        /// <param name="tangentEdge">The parallel tangent edge to process.</param>
        /// <param name="vertex">The current vertex point.</param>
        /// <param name="faceToSurfaces">Dictionary to store created relief slots.</param>
        private void ProcessParallelNonInnerEdge(EdgeNode bendEdgeNode, BrepEdge tangentEdge, Point3d vertex, Dictionary<int, List<Curve>> faceToSurfaces)
        {
            // Calculate relief vectors and plane
            var adjacentFaceIndex = tangentEdge.AdjacentFaces()[0];
            var adjacentFace = _brep.Faces[adjacentFaceIndex];
            var (edgeDirection, reliefVector) = CalculateReliefVectors(adjacentFace, tangentEdge, vertex);

            // Create plane and relief slot
            var plane = new Plane(vertex, edgeDirection, reliefVector);
            var relief = CreateReliefSlot(plane, false, bendEdgeNode);

            // Add to dictionary
            AddReliefToFaceDictionary(faceToSurfaces, adjacentFaceIndex, relief);
        }
        #endregion

        #region Inner Boundary Relief
        /// <summary>
        /// Determines if a vertex is an inner boundary and creates relief slot surfaces for all edges at that vertex.
        /// This method handles vertices where at least two edges meet (inner boundary conditions).
        /// </summary>
        /// <param name="vertexGroupDict">Dictionary mapping vertex indices to their connected edges</param>
        /// <param name="currentBendEdge">The current bend edge being processed</param>
        /// <returns>Dictionary mapping face indices to relief curves created at the inner boundary</returns>
        private Dictionary<int, List<Curve>> CreateInnerBoundaryReliefs(Dictionary<int, List<BrepEdge>> vertexGroupDict, BrepEdge bendEdge)
        {
            var innerBoundaryFaceToSurfaces = new Dictionary<int, List<Curve>>();

            // Input parameter validation
            if (vertexGroupDict == null || bendEdge == null)
                return innerBoundaryFaceToSurfaces;

            // Get current bend edge node for DetermineBendDirection
            var currentBendEdgeNode = _aag.GetEdgeNodeFromBrepEdge(bendEdge);
            foreach (var kvp in vertexGroupDict)
            {
                var (vertexIndex, connectedEdges) = (kvp.Key, kvp.Value);
                try
                {
                    // Input validation
                    if (connectedEdges == null || connectedEdges.Count < 2)
                        continue;
                    if (vertexIndex < 0 || vertexIndex >= _brep.Vertices.Count)
                        continue;

                    var currentVertex = _brep.Vertices[vertexIndex].Location;
                    var (edge1, edge2) = (connectedEdges[0], connectedEdges[1]);
                    if (edge1 is null || edge2 is null)
                        continue;

                    // Only create relief slots for non-hem edges
                    if (_hemDetector.IsEdgePartOfHem(edge1) || _hemDetector.IsEdgePartOfHem(edge2)) continue;

                    var edge1Result = _edgeAnalyzer.AnalyzeEdge(edge1, bendEdge);
                    var edge2Result = _edgeAnalyzer.AnalyzeEdge(edge2, bendEdge);
                    var hasInnerEdge = edge1Result.isInnerEdge || edge2Result.isInnerEdge;
                    var hasParallelEdge = edge1Result.isParallel || edge2Result.isParallel;

                    // Only two combinations produce an inner relief. A vertex where both edges are
                    // parallel, or where neither is inner, gets nothing here.
                    if (hasInnerEdge && !hasParallelEdge)
                    {
                        // Case 1: innerEdge & nonParallelEdge
                        var nonParallelEdge = edge1Result.isInnerEdge ? edge1 : edge2;
                        // hasInnerEdge guarantees that the chosen edge is an inner edge. edge1
                        // wins if both are inner.
                        ProcessInnerNonParallelEdge(nonParallelEdge, bendEdge, currentBendEdgeNode, currentVertex, innerBoundaryFaceToSurfaces);
                    }
                    else if (hasInnerEdge && edge1Result.isParallel != edge2Result.isParallel)
                    {
                        // Case 2: innerEdge & parallelEdge
                        var parallelEdge = edge1Result.isParallel ? edge1 : edge2;
                        // The edge used is the parallel one, which need not be the inner edge.
                        ProcessInnerWithParallelEdge(parallelEdge, currentBendEdgeNode, currentVertex, innerBoundaryFaceToSurfaces);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is recorded and the loop continues with the next vertex.
                    // CreateReliefSlotSurfaces throws once all bend edges have been processed.
                    _reliefFailures.Add((vertexIndex, ex.Message));
                }
            }

            return innerBoundaryFaceToSurfaces;
        }

        /// <summary>
        /// Processes an inner edge that is not parallel to the current bend.
        /// Creates relief with specific normal direction reversal and direction adjustment logic.
        /// </summary>
        /// <param name="edge">The inner edge to process</param>
        /// <param name="bendEdge">The current bend edge being processed</param>
        /// <param name="vertex">The vertex point where the edge connects</param>
        /// <param name="faceToSurfaces">Dictionary to store created relief surfaces</param>
        private void ProcessInnerNonParallelEdge(BrepEdge edge, BrepEdge bendEdge, EdgeNode bendEdgeNode, Point3d vertex, Dictionary<int, List<Curve>> faceToSurfaces)
        {
            // Calculate relief vectors
            var adjacentFaceIndex = edge.AdjacentFaces()[0];
            var adjacentFace = _brep.Faces[adjacentFaceIndex];
            var (originalEdgeDir, reliefDir) = CalculateReliefVectors(adjacentFace, edge, vertex);

            // Reverse normal direction
            originalEdgeDir.Reverse();

            // Calculate direction adjust vector using curve midpoint
            var directionAdjust = bendEdge.PointAtNormalizedLength(0.5) - vertex;
            // Flips reliefDir when it has a positive component toward the bend edge's midpoint.
            // This overrides the face-interior orientation chosen in CalculateReliefVectors. A
            // zero dot product leaves it unchanged.
            if (Vector3d.Multiply(reliefDir, directionAdjust) > 0)
            {
                // bendEdgeDir & directionAdjust same direction, reverse reliefDir
                reliefDir.Reverse();
            }

            // Create plane and relief slot
            var plane = new Plane(vertex, reliefDir, originalEdgeDir);
            // The axes are swapped relative to ProcessInnerWithParallelEdge: X is the relief
            // direction and Y runs back along the edge toward the vertex. Changing either order
            // changes the slot's orientation.
            var relief = CreateReliefSlot(plane, true, bendEdgeNode);

            // Add to dictionary
            AddReliefToFaceDictionary(faceToSurfaces, adjacentFaceIndex, relief);
        }

        /// <summary>
        /// Processes a parallel edge in the context of inner edge handling.
        /// Creates relief with standard normal direction (no reversal).
        /// </summary>
        /// <param name="edge">The parallel edge to process</param>
        /// <param name="vertex">The vertex point where the edge connects</param>
        /// <param name="faceToSurfaces">Dictionary to store created relief surfaces</param>
        private void ProcessInnerWithParallelEdge(BrepEdge edge, EdgeNode bendEdgeNode, Point3d vertex, Dictionary<int, List<Curve>> faceToSurfaces)
        {
            // Calculate relief vectors
            var adjacentFaceIndex = edge.AdjacentFaces()[0];
            var adjacentFace = _brep.Faces[adjacentFaceIndex];
            var (edgeDirection, reliefVector) = CalculateReliefVectors(adjacentFace, edge, vertex);

            // Create plane and relief slot
            var plane = new Plane(vertex, edgeDirection, reliefVector);
            var relief = CreateReliefSlot(plane, true, bendEdgeNode);

            // Add to dictionary
            AddReliefToFaceDictionary(faceToSurfaces, adjacentFaceIndex, relief);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Creates relief slot with specified parameters. This is the consolidated relief creation method
        /// that eliminates duplicate neededArcLength calculations and relief boundary creation logic.
        /// </summary>
        /// <param name="plane">The plane for the relief</param>
        /// <param name="isInnerRelief">Whether this is an inner relief</param>
        /// <param name="edgeNode">The edge node used to determine the dihedral angle</param>
        /// <returns>The created relief boundary curve</returns>
        private Curve CreateReliefSlot(Plane plane, bool isInnerRelief, EdgeNode edgeNode)
        {
            // Determine additional compensation for hem edges
            var compensation = 0.0;

            // Face A's hem sets compensation to half its width. Face B's hem replaces it when B's
            // full width exceeds the current compensation. For example, A = 4 and B = 6 give 3,
            // and no hem on either face leaves 0.
            if (_hemDetector.TryGetHemWidth(edgeNode.FaceA.FaceIndex, out double hemWidthA))
                compensation = hemWidthA / 2.0;
            if (_hemDetector.TryGetHemWidth(edgeNode.FaceB.FaceIndex, out double hemWidthB) && hemWidthB > compensation)
                compensation = hemWidthB / 2.0;

            // Determine if this is an inner corner (convex) or outer corner (flat/concave)
            var isInnerCorner = BrepHelpers.IsDihedralAngleConvex(edgeNode, out double dihedralAngle);

            // Use consolidated relief creation method from EdgeReliefCreator
            var reliefResult = _edgeReliefCreator.Create(plane, isInnerRelief, isInnerCorner, dihedralAngle, compensation);
            return reliefResult;
        }

        /// <summary>
        /// Creates relief for a short edge that is perpendicular to the bend.
        /// </summary>
        /// <param name="edge">The edge to create relief for</param>
        /// <param name="bendEdgeNode">The bend edge node to create relief for</param>
        /// <param name="currentVertex">The current vertex being processed</param>
        /// <param name="faceToSurfaces">Dictionary to store created relief slots</param>
        /// <param name="reliefDepthCompensation">Compensation value to add to reliefSlotDepth, different meanings for upward and downward bends</param>
        private void CreateReliefForShortEdge(BrepEdge edge, EdgeNode bendEdgeNode, Point3d currentVertex, Dictionary<int, List<Curve>> faceToSurfaces, double reliefDepthCompensation)
        {
            // Find the adjacent vertex of the short edge (not the currentVertex)
            var startVertexDist = ((Curve)edge).PointAtStart.DistanceTo(currentVertex);
            var endVertexDist = ((Curve)edge).PointAtEnd.DistanceTo(currentVertex);
            // True when the start point is the farther end, so the "adjacent" vertex is the short
            // edge's other end, away from currentVertex. On a tie the end point is taken.
            var isStartVertex = startVertexDist > endVertexDist;
            var adjacentVertex = isStartVertex ? ((Curve)edge).PointAtStart : ((Curve)edge).PointAtEnd;
            var adjacentBrepVertex = isStartVertex ? edge.StartVertex : edge.EndVertex;

            // Find the other edge connected to this adjacent vertex
            if (adjacentBrepVertex is null) return;
            var connectedAdjacentEdges = adjacentBrepVertex.EdgeIndices();
            // Only a far vertex joining this edge and exactly one other gets a relief. Any other
            // count returns silently and is not recorded as a failure.
            if (connectedAdjacentEdges.Length != 2) return;

            int otherEdgeIndex = -1;
            foreach (var edgeIdx in connectedAdjacentEdges)
            {
                if (_brep.Edges[edgeIdx].EdgeIndex != edge.EdgeIndex)
                {
                    if (otherEdgeIndex != -1) return; // More than 2 connected edges found
                    otherEdgeIndex = edgeIdx;
                }
            }
            if (otherEdgeIndex == -1) return;

            // Create relief on the adjacent face of the following edge
            var followingTensionEdge = _brep.Edges[otherEdgeIndex];

            // Determine the new point to create plane
            // Calculate the tangent direction pointing away from the adjacent vertex
            var tensionTangentDir = DetermineTangentDirection(followingTensionEdge, adjacentVertex);
            var edgeTangentDir = ((Curve)edge).TangentAtStart;
            // After this, edgeTangentDir points from currentVertex toward the far (adjacent)
            // vertex, whichever end of the edge that is.
            if (isStartVertex) edgeTangentDir.Reverse();

            // TangentAtStart is a unit vector and the caller passes the edge length here, so the
            // origin moves back from the far vertex toward currentVertex by that length. On a
            // straight edge this lands on currentVertex. For example, a 1.5-long edge moves the
            // origin 1.5 back along itself.
            adjacentVertex.Transform(Transform.Translation(-edgeTangentDir * reliefDepthCompensation));

            // X follows the following edge away from the far vertex, and Y follows the short edge
            // toward it.
            var relatedPointPlane = new Plane(adjacentVertex, tensionTangentDir, edgeTangentDir);

            // The relief goes on the following edge's first adjacent face, not on the short edge's
            // face.
            var shortEdgeAdjacentFace = followingTensionEdge.AdjacentFaces()[0];
            var shortEdgeRelief = CreateReliefSlot(relatedPointPlane, false, bendEdgeNode);

            AddReliefToFaceDictionary(faceToSurfaces, shortEdgeAdjacentFace, shortEdgeRelief);
        }

        /// <summary>
        /// Finds all edges that form a continuous bend sequence starting from the given edge.
        /// Excludes the initial edge and follows topological connections between vertices.
        /// </summary>
        private List<(BrepEdge edge, int vertexIndex)> FindAllBendConnectedEdges(int edgeIndex)
        {
            // Check cache first
            if (_connectedEdgesCache.TryGetValue(edgeIndex, out var cachedResult))
                return cachedResult;

            var connectedEdges = new List<(BrepEdge, int)>();
            if (edgeIndex < 0 || edgeIndex >= _brep.Edges.Count)
                return connectedEdges;

            var currentEdge = _brep.Edges[edgeIndex];
            // Seeding the set with the bend edge excludes it. Because the set is shared across
            // both vertices, an edge touching both ends is listed once, under the start vertex.
            var seenEdges = new HashSet<int> { edgeIndex };

            // Only edges directly incident to the bend edge's two vertices are collected; the
            // search does not continue past them.
            CollectConnectedEdges(currentEdge.StartVertex, edgeIndex, connectedEdges, seenEdges);
            CollectConnectedEdges(currentEdge.EndVertex, edgeIndex, connectedEdges, seenEdges);

            // Cache the result
            _connectedEdgesCache[edgeIndex] = connectedEdges;
            return connectedEdges;
        }

        private void CollectConnectedEdges(BrepVertex vertex, int currentEdgeIndex, List<(BrepEdge, int)> connectedEdges, HashSet<int> seenEdges)
        {
            foreach (var edgeIndex in vertex.EdgeIndices())
            {
                if (edgeIndex == currentEdgeIndex || !seenEdges.Add(edgeIndex)) continue;
                connectedEdges.Add((_brep.Edges[edgeIndex], vertex.VertexIndex));
            }
        }

        /// <summary>
        /// Groups connected edges by their connection vertex using a single dictionary construction.
        /// </summary>
        private Dictionary<int, List<BrepEdge>> GroupEdgesByVertex(List<(BrepEdge edge, int vertexIndex)> connectedEdges)
        {
            // Single-pass assignment to avoid ToList().ForEach()
            var grouped = new Dictionary<int, List<BrepEdge>>(connectedEdges.Count);
            // Insertion order is kept, so edge1 and edge2 downstream are the first two edges in
            // the vertex's EdgeIndices order.
            foreach (var (edge, vertexIndex) in connectedEdges)
            {
                if (!grouped.TryGetValue(vertexIndex, out var list))
                {
                    list = new List<BrepEdge>(4);
                    grouped[vertexIndex] = list;
                }
                list.Add(edge);
            }
            return grouped;
        }

        /// <summary>
        /// Calculates relief direction vectors for a given edge and face.
        /// </summary>
        private (Vector3d edgeDirection, Vector3d reliefVector) CalculateReliefVectors(BrepFace face, BrepEdge edge, Point3d vertex)
        {
            // Get face normal using cache to avoid repeated expensive TryGetPlane calls
            if (!_facePlaneCache.TryGetValue(face.FaceIndex, out var plane))
            {
                // Only planar faces are supported. A non-planar face throws, which the inner pass
                // records as a failure and the outer pass lets propagate.
                if (!face.TryGetPlane(out plane, _tolerance))
                    throw new InvalidOperationException($"Face {face.FaceIndex} is not planar");

                _facePlaneCache[face.FaceIndex] = plane;
            }

            var faceNormal = plane.ZAxis;

            // Calculate edge direction pointing away from vertex
            var startDist = ((Curve)edge).PointAtStart.DistanceTo(vertex);
            var endDist = ((Curve)edge).PointAtEnd.DistanceTo(vertex);
            // On a tie the end point is treated as the vertex.
            var startIsVertex = startDist < endDist;

            var edgeTangent = startIsVertex
                ? ((Curve)edge).TangentAt(((Curve)edge).Domain.Min)
                : ((Curve)edge).TangentAt(((Curve)edge).Domain.Max);
            // The result points along the edge away from the vertex.
            var edgeDirection = startIsVertex ? edgeTangent : -edgeTangent;
            edgeDirection.Unitize();

            // Calculate perpendicular relief vector
            var reliefVector = Vector3d.CrossProduct(faceNormal, edgeDirection);
            reliefVector.Unitize();

            // Use precise tolerance-based test point and check if it's on the face
            var testPoint = vertex + reliefVector * Math.Min(((Curve)edge).GetLength() * 0.1, _tolerance * 100.0);
            if (((Surface)face).ClosestPoint(testPoint, out double u, out double v))
            {
                // If tested ReliefVector points inward, reverse it
                var pointOnFace = face.IsPointOnFace(u, v, _tolerance);
                // The vector is kept only when the test point projects to the face interior. A
                // boundary or exterior result reverses it.
                if (pointOnFace != PointFaceRelation.Interior) reliefVector.Reverse();
            }
            else
            {
                // Simplified fallback using cached plane origin
                var centroid = AreaMassProperties.Compute(face)?.Centroid ?? plane.Origin;
                var toCentroid = centroid - vertex;
                if (Vector3d.Multiply(reliefVector, toCentroid) < 0) reliefVector.Reverse();
            }

            return (edgeDirection, reliefVector);
        }

        /// <summary>
        /// Determines the appropriate tangent direction for an edge relative to a reference point.
        /// </summary>
        private Vector3d DetermineTangentDirection(BrepEdge edge, Point3d referencePoint)
        {
            // Check if start point is closer to the reference point
            var startIsCloserToReference = ((Curve)edge).PointAtStart.DistanceTo(referencePoint) < ((Curve)edge).PointAtEnd.DistanceTo(referencePoint);

            // Get tangent at the closer endpoint
            var tangentDir = startIsCloserToReference
                ? ((Curve)edge).TangentAt(((Curve)edge).Domain.ParameterAt(0.1))  // Near start
                : ((Curve)edge).TangentAt(((Curve)edge).Domain.ParameterAt(0.9));  // Near end

            // Reverse if the end point is closer
            if (!startIsCloserToReference) tangentDir.Reverse();

            // Ensure tangent direction points away from reference
            var edgeMidpoint = ((Curve)edge).PointAtNormalizedLength(0.5);
            var directionToMidpoint = edgeMidpoint - referencePoint;
            // The final direction never has a negative component toward the edge midpoint,
            // whatever the earlier reversal produced.
            if (Vector3d.Multiply(tangentDir, directionToMidpoint) < 0)
                tangentDir.Reverse();

            return tangentDir;
        }
        #endregion

        #region Static Helper Methods
        private void MergeDictionaries(Dictionary<int, List<Curve>> target, Dictionary<int, List<Curve>> source)
        {
            foreach (var kvp in source)
            {
                var (faceIndex, reliefCurves) = (kvp.Key, kvp.Value);
                if (target.ContainsKey(faceIndex))
                {
                    target[faceIndex].AddRange(reliefCurves);
                }
                else
                {
                    // A new list is created so that target never shares a list instance with
                    // source. AddRange does not remove duplicate curves.
                    target[faceIndex] = new List<Curve>(reliefCurves);
                }
            }
        }
        private void AddReliefToFaceDictionary(Dictionary<int, List<Curve>> dictionary, int faceIndex, Curve relief)
        {
            // A null result from EdgeReliefCreator.Create is dropped without being recorded as a
            // failure.
            if (relief == null) return;

            if (dictionary.ContainsKey(faceIndex))
            {
                dictionary[faceIndex].Add(relief);
            }
            else
            {
                dictionary[faceIndex] = new List<Curve> { relief };
            }
        }
        #endregion
    }
    #endregion
}
