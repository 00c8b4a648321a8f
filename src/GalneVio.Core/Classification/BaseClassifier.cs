using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Geometry;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils.Extensions;

namespace GalneVio.Core.Classification;

/// <summary>
/// Performs base classification of topology graph nodes.
/// Sets initial FaceType (Flange[Cyl/Flat] or Thickness) based on surface planarity
/// and shared edge characteristics. Also handles isolated hole detection.
/// </summary>
/// <remarks>
/// <para>
/// <b>Topological roles:</b> Entry point for the inference pipeline.
/// Iterates over the faces of the <see cref="TopologyGraph"/>,
/// collects face types via flood-fill along soft edges, then converts every
/// <see cref="FaceNode"/> to its specialized variant (<see cref="ThicknessFace"/>,
/// <see cref="FlangeCylFace"/>, <see cref="FlangeFlatFace"/>, or <see cref="IsolatedHoleFace"/>).
/// </para>
/// <para>
/// <b>Metal-physics note:</b> A "flange" is a developed (flat) portion of the bent sheet.
/// A "thickness" face is an edge profile of the sheet — its depth equals sheet
/// thickness and it is a narrow strip connecting the two sides of the sheet.
/// An "isolated hole" is a punched aperture or cutout that does not follow the sheet bend pattern.
/// </para>
/// </remarks>
public class BaseClassifier : IClassifier, IClassifierDependencies
{
    /// <summary>
    /// Every pass of this classifier reads and writes this graph; the graph argument to Classify is
    /// not read.
    /// </summary>
    private readonly TopologyGraph _graph;
    /// <summary>
    /// One result per instance. Faces already recorded here are skipped by CollectFaceType, so a
    /// second Classify call keeps the earlier types.
    /// </summary>
    private readonly ClassificationCollectionResult _collectionResult = new();

    public BaseClassifier(TopologyGraph graph)
    {
        _graph = graph;
    }

    public string Name => "Base";

    public void Classify(TopologyGraph graph, Sheet sheet)
    {
        // Collection must complete before conversion, because faces left unreached are only marked
        // Thickness at the end of CollectFaceTypes.
        CollectFaceTypes();
        ApplyClassificationResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<Type> RequiredPredecessors => Array.Empty<Type>();

    /// <inheritdoc />
    public IReadOnlyList<string> RequiredFaceProperties => new[] { "Face", "FaceIndex", "FaceType", "AdjacentFaces" };

    /// <inheritdoc />
    public IReadOnlyList<string> ProducedFaceProperties => new[] { "FaceType (specialized: Flange/Bend/IsolatedHole/Thickness)" };

    /// <summary>
    /// Applies the collected classification results to the topology graph,
    /// converting base FaceNodes to specialized subtypes.
    /// </summary>
    private void ApplyClassificationResult()
    {
        Dictionary<int, FaceType> faceTypes = _collectionResult.FaceTypes;
        _graph.ConvertToSpecializedNodes(faceTypes);
    }

    /// <summary>
    /// Gets shared edge between two faces with caching to avoid redundant calculations.
    /// </summary>
    private EdgeNode GetSharedEdgeCached(FaceNode faceA, FaceNode faceB)
    {
        // Try graph's cached edge first
        EdgeNode? cachedEdge = _graph.GetEdgeNodeBetweenFaces(faceA.FaceIndex, faceB.FaceIndex);
        // The graph's edge node is preferred. Computing the shared edge from the faces is only the
        // fallback when the graph has none for this pair.
        if (cachedEdge != null)
            return cachedEdge;

        // Fallback to direct calculation
        return faceA.GetSharedEdge(faceB);
    }

    /// <summary>
    /// Collects classification results for all faces in the topology graph.
    /// Implements domain rules for determining face types based on geometry and connectivity.
    /// </summary>
    /// <remarks>
    /// Algorithm steps:
    /// <list type="number">
    ///   <item><description>Start from the root face and traverse BFS along soft-edge adjacencies — this finds all bend-region faces (cylindrical and planar).</description></item>
    ///   <item><description>For solid sheets, also start from the opposite face of the root to ensure both sides of the sheet are covered.</description></item>
    ///   <item><description>Any faces left unclassified after traversal are classified as <see cref="FaceType.Thickness"/> — these are the narrow edge-profile strips.</description></item>
    ///   <item><description>Faces with inner loops have their hole boundary faces checked for isolated holes.</description></item>
    /// </list>
    /// </remarks>
    private void CollectFaceTypes()
    {
        Dictionary<int, FaceNode> nodes = _graph.Faces;
        int rootFaceIndex = _graph.RootFaceIndex;
        // One visited set is shared by both traversals, so the opposite-side fill never re-enters
        // faces already reached from the root.
        HashSet<int> processedFaces = new();

        // Process root face and follow soft edges
        if (rootFaceIndex >= 0 && nodes.ContainsKey(rootFaceIndex))
        {
            TraverseFacesAlongSoftEdges(nodes[rootFaceIndex], processedFaces);
        }

        // For solid sheets, process opposite face only if it hasn't been processed yet
        if (_graph.Brep.IsSolid)
        {
            // On a solid Brep this indexer needs RootFaceIndex to be a key of Faces, or it throws
            // KeyNotFoundException.
            FaceNode rootNode = _graph.Faces[rootFaceIndex];
            FaceNode opposite = _graph.FindOppositeFace(rootNode, processedFaces);
            if (opposite != null && nodes.ContainsKey(opposite.FaceIndex))
            {
                TraverseFacesAlongSoftEdges(nodes[opposite.FaceIndex], processedFaces);
            }
        }

        // Any face not classified during traversal is a thickness (edge-profile) face
        foreach (var kvp in nodes)
        {
            // Faces already recorded keep their type, including IsolatedHole entries written
            // during traversal.
            if (!_collectionResult.FaceTypes.ContainsKey(kvp.Key))
            {
                _collectionResult.FaceTypes[kvp.Key] = FaceType.Thickness;
            }
        }
    }

    /// <summary>
    /// Traverses faces along soft edges and collects their classification.
    /// </summary>
    /// <remarks>
    /// BFS flood-fill over face adjacency restricted to soft edges (tangent angle ≤ threshold).
    /// This groups together all faces that form one continuous connected "bend region" —
    /// e.g., a flange face, its cylindrical bend transition, and the next flange face.
    /// </remarks>
    private void TraverseFacesAlongSoftEdges(FaceNode startNode, HashSet<int> processedFaces)
    {
        Queue<FaceNode> toProcess = new();
        toProcess.Enqueue(startNode);
        // Faces are marked visited when enqueued, not when dequeued, so a face bordering several
        // visited faces enters the queue once.
        processedFaces.Add(startNode.FaceIndex);

        while (toProcess.Count > 0)
        {
            FaceNode current = toProcess.Dequeue();
            CollectFaceType(current, _collectionResult);

            foreach (FaceNode adjacent in current.AdjacentFaces)
            {
                if (processedFaces.Contains(adjacent.FaceIndex))
                    continue;

                EdgeNode edge = GetSharedEdgeCached(current, adjacent);
                // Only soft edges extend the fill. A face reachable only across hard edges stays
                // unrecorded and later becomes Thickness.
                if (edge.IsSoftEdge(Utils.Tolerances.SoftEdgeMaxTangentAngleRadians))
                {
                    processedFaces.Add(adjacent.FaceIndex);
                    toProcess.Enqueue(adjacent);
                }
            }
        }
    }

    /// <summary>
    /// Collects classification for a single face based on its geometric properties.
    /// </summary>
    /// <remarks>
    /// Planar faces are classified as <see cref="FaceType.FlangeFlat"/>,
    /// all non-planar (curved) faces as <see cref="FaceType.FlangeCyl"/>.
    /// </remarks>
    private void CollectFaceType(FaceNode node, ClassificationCollectionResult collectionResult)
    {
        // An existing entry wins. A face already marked IsolatedHole from a neighbouring face's
        // loop keeps that type when the fill reaches it.
        if (collectionResult.FaceTypes.ContainsKey(node.FaceIndex))
            return;

        bool isPlanar = SurfaceHelpers.IsEffectivelyPlanar(node.Face3D, _graph.NoiseFloor);
        BrepFace brepFace = _graph.Brep.Faces[node.FaceIndex];

        // A face has one outer loop, so more than one loop means at least one inner loop.
        if (brepFace.Loops.Count > 1)
        {
            // The bool result is ignored, and holeEdges is taken as non-null whenever the face has
            // inner loops.
            _ = BrepHelpers.FaceHasHoles(brepFace, out int _, out List<BrepEdge>? holeEdges);
            CollectHoleFaces(node, holeEdges!, collectionResult);
        }

        collectionResult.FaceTypes[node.FaceIndex] = isPlanar ? FaceType.FlangeFlat : FaceType.FlangeCyl;
    }

    /// <summary>
    /// Collects classification for isolated holes adjacent to a face.
    /// </summary>
    /// <remarks>
    /// An <see cref="FaceType.IsolatedHole"/> arises when a face has inner loops (holes or punched apertures)
    /// and the adjacent faces through those hole-boundary edges are NOT connected via soft edges.
    /// True bend-hole faces are connected via soft edges; punches (separate operation) are not.
    /// </remarks>
    private void CollectHoleFaces(FaceNode node, IEnumerable<BrepEdge> holeEdges, ClassificationCollectionResult collectionResult)
    {
        foreach (var edge in holeEdges)
        {
            // Only interior edges have a second face across the hole boundary; naked and
            // non-manifold edges are skipped.
            if (edge.Valence != EdgeAdjacency.Interior)
                continue;

            foreach (int adjacentFaceIdx in edge.AdjacentFaces())
            {
                // The edge's adjacent faces include this face itself.
                if (adjacentFaceIdx == node.FaceIndex)
                    continue;

                if (_graph.Faces.TryGetValue(adjacentFaceIdx, out FaceNode? adjacentFace))
                {
                    EdgeNode sharedEdge = GetSharedEdgeCached(node, adjacentFace);
                    if (!sharedEdge.IsSoftEdge(Utils.Tolerances.SoftEdgeMaxTangentAngleRadians))
                    {
                        // This overwrites unconditionally, so it replaces a flange type already
                        // set for that face by the traversal.
                        collectionResult.FaceTypes[adjacentFace.FaceIndex] = FaceType.IsolatedHole;
                    }
                }
            }
        }
    }
}
