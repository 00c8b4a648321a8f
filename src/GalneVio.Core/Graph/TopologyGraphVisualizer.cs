using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;
using System.Drawing;
using System.Linq;
namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Handles visualization of graph topology including nodes and connections
    /// </summary>
    public class TopologyGraphVisualizer
    {
        // Strategy enums for different coloring/visualization approaches
        public enum EdgeColoringStrategy
        {
            ByType,
            ByLength,
            ByAngle,
            Random
        }

        public enum FaceColoringStrategy
        {
            ByType,
            BySideIndex,
            ByConnectivity,
            ByDepthFromRoot
        }

        // Configuration class for all visualization options
        public class VisualizationConfig
        {
            public bool ShowFaceLabels { get; set; } = false;
            public bool ShowEdges { get; set; } = true;
            public bool UseEdgeWeights { get; set; } = false;
            public EdgeColoringStrategy EdgeColoringStrategy { get; set; } = EdgeColoringStrategy.ByType;
            public FaceColoringStrategy FaceColoringStrategy { get; set; } = FaceColoringStrategy.ByType;
            public double EdgeThickness { get; set; } = 1.0;
            public double NodeSize { get; set; } = 8.0;

            // Root face specific options
            public Color RootFaceColor { get; set; } = Color.FromArgb(255, 215, 0); // Gold
            /// <summary>
            /// Root face color and scale apply whatever FaceColoringStrategy is chosen.
            /// </summary>
            public double RootFaceScale { get; set; } = 1.8;    // Make root face prominent
            public bool AlwaysShowRootLabel { get; set; } = true; // Always show root's face type
        }

        private readonly TopologyGraph _graph;
        private readonly Dictionary<Type, Color> _faceTypeColorMap;
        private readonly Dictionary<EdgeRelationshipType, Color> _edgeTypeColorMap;
        private readonly ColorProvider _colorProvider;

        public TopologyGraphVisualizer(TopologyGraph graph)
        {
            // The color maps are built per instance, so changing one visualizer's map does not
            // affect another.
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));

            // Initialize color maps with default values
            _faceTypeColorMap = InitializeDefaultFaceColorMap();
            _edgeTypeColorMap = InitializeDefaultEdgeColorMap();
            _colorProvider = new ColorProvider();
        }

        /// <summary>
        /// Generates geometric representation of the graph for Grasshopper visualization
        /// </summary>
        /// <param name="config">Visualization configuration</param>
        /// <returns>Complete visualization data</returns>
        public GraphVisualizationData GenerateVisualizationData(VisualizationConfig config = null)
        {
            if (config == null)
                config = new VisualizationConfig();

            var data = new GraphVisualizationData();

            // Process faces with root face emphasis
            foreach (var faceNode in _graph.Faces.Values)
            {
                // Determine face color
                Color faceColor = GetFaceColor(faceNode, config);

                // Add face geometry
                var faceBrep = faceNode.Face3D.ToBrep();
                // FaceGeometry and FaceColors are always appended together, so index i in one
                // matches index i in the other.
                data.FaceGeometry.Add(faceBrep);
                data.FaceColors.Add(faceColor);

                // Add face label when requested or for the root face
                if (config.ShowFaceLabels || (faceNode.IsRootFace && config.AlwaysShowRootLabel))
                {
                    // FaceCenters and FaceLabels are appended in pairs, but only for labelled
                    // faces, so their indices do not line up with FaceGeometry.
                    data.FaceCenters.Add(faceNode.Center);
                    string label = GenerateFaceLabel(faceNode, config);
                    data.FaceLabels.Add(label);
                }
            }

            // Process edges as curves
            if (config.ShowEdges)
            {
                GenerateSimplifiedEdgeVisualization(data, config);
            }

            return data;
        }


        /// <summary>
        /// Generates a hierarchical layout visualization for the faces reachable from the root
        /// </summary>
        public GraphVisualizationData GenerateHierarchicalLayout(
            FaceNode rootNode = null,
            double levelSpacing = 80.0,
            double siblingSpacing = 50.0,
            VisualizationConfig config = null)
        {
            // Use provided config or create default
            if (config == null)
                config = new VisualizationConfig();

            // Find root node if not specified - look for RootFace type first
            if (rootNode == null)
                rootNode = _graph.Faces.Values.FirstOrDefault(f => f.IsRootFace) ??
                           _graph.Faces.Values.First();

            // Use BFS to determine levels
            var nodesByLevel = new Dictionary<int, List<FaceNode>>();
            // Only faces reachable from the root get a position, so unreachable faces and their
            // edges are left out of this layout. With no root given and an empty graph, First()
            // throws InvalidOperationException.
            var nodePositions = new Dictionary<int, Point3d>();

            // BFS to assign levels
            var queue = new Queue<(FaceNode node, int level)>();
            var visited = new HashSet<int>();

            // Start with root node
            queue.Enqueue((rootNode, 0));
            // Faces are marked visited when enqueued (root here, neighbours in the Where filter
            // below), not when dequeued. This keeps each face in the queue at most once, so it
            // lands in exactly one level, the shallowest one.
            visited.Add(rootNode.FaceIndex);

            while (queue.Count > 0)
            {
                var (node, level) = queue.Dequeue();

                // Add to appropriate level collection
                if (!nodesByLevel.ContainsKey(level))
                    nodesByLevel[level] = new List<FaceNode>();

                nodesByLevel[level].Add(node);

                // Enqueue adjacent nodes with incremented level
                foreach (var adjacentNode in node.AdjacentFaces.Where(n => visited.Add(n.FaceIndex)))
                {
                    queue.Enqueue((adjacentNode, level + 1));
                }
            }

            // Calculate positions based on hierarchy (no edge length constraints)
            foreach (var level in nodesByLevel.Keys.OrderBy(k => k))
            {
                var nodesInLevel = nodesByLevel[level];
                // Each level is centred on x = 0. Three faces with siblingSpacing 50 give
                // levelWidth 100 and startX -50, so x = -50, 0, 50. Deeper levels go down: level 2
                // sits at y = -160 with the default levelSpacing.
                double levelWidth = (nodesInLevel.Count - 1) * siblingSpacing;
                double startX = -levelWidth / 2;

                for (int i = 0; i < nodesInLevel.Count; i++)
                {
                    // Position directly based on hierarchy:
                    // Y-axis represents level (depth)
                    // X-axis represents position within level
                    nodePositions[nodesInLevel[i].FaceIndex] = new Point3d(
                        startX + (i * siblingSpacing),
                        -level * levelSpacing,
                        0);
                }
            }

            // Create visualization using the node positions
            return GenerateLayoutVisualization(nodePositions, config);
        }


        /// <summary>
        /// Generates a circular layout visualization for the graph
        /// </summary>
        public GraphVisualizationData GenerateCircularLayout(
            double radius = 100.0,
            VisualizationConfig config = null)
        {
            // Use provided config or create default
            if (config == null)
                config = new VisualizationConfig();

            var nodePositions = new Dictionary<int, Point3d>();
            // With no faces angleStep is not finite, but the loop body never runs, so the result
            // is empty.
            var nodeList = _graph.Faces.Values.ToList();

            // Ensure root node is positioned first if one exists
            var rootNode = _graph.Faces.Values.FirstOrDefault(f => f.IsRootFace);
            if (rootNode != null)
            {
                // Moving the root to index 0 puts it at angle 0, which is (radius, 0).
                nodeList.Remove(rootNode);
                nodeList.Insert(0, rootNode);
            }
            else
            {
                // If no root node, sort by connectivity
                nodeList.Sort((a, b) => b.AdjacentFaces.Count.CompareTo(a.AdjacentFaces.Count));
            }

            // Calculate angle step
            double angleStep = 2 * Math.PI / nodeList.Count;

            // Position nodes in a circle
            for (int i = 0; i < nodeList.Count; i++)
            {
                // Four faces at radius 100 land at about (100,0), (0,100), (-100,0) and (0,-100).
                double angle = i * angleStep;
                double x = radius * Math.Cos(angle);
                double y = radius * Math.Sin(angle);

                nodePositions[nodeList[i].FaceIndex] = new Point3d(x, y, 0);
            }

            return GenerateLayoutVisualization(nodePositions, config);
        }


        /// <summary>
        /// Generates a layered layout (bottom-to-top) for the graph with all faces
        /// </summary>
        public GraphVisualizationData GenerateLayeredLayout(
            double layerSpacing = 80.0,
            double nodeSpacing = 50.0,
            VisualizationConfig config = null)
        {
            // Use provided config or create default
            if (config == null)
                config = new VisualizationConfig();

            // Calculate node positions without edge length constraints
            var nodePositions = new Dictionary<int, Point3d>();

            // Create layers based on face relationships
            var rootNode = _graph.Faces.Values.FirstOrDefault(f => f.IsRootFace);

            // Create layers for other face types - make sure we don't assign the root node twice
            var layeredNodes = _graph.Faces.Values
                .Where(f => !f.IsRootFace)
                .ToList()
                .GroupBy(f => f.GetType())
                .ToList();

            // Position root node in the first layer if it exists
            int layerIndex = 0;
            if (rootNode != null)
            {
                nodePositions[rootNode.FaceIndex] = new Point3d(0, 0, 0);
                // When there is no root face the first type group takes layer 0 at the origin row.
                layerIndex = 1;
            }

            // Position other nodes in subsequent layers
            foreach (var layer in layeredNodes)
            {
                var nodesInLayer = layer.ToList();
                // Layers stack upward: root at y = 0, then 80, 160, … with the default spacing.
                // Group order follows the first appearance of each face type in the graph.
                double y = layerIndex * layerSpacing;

                // Four faces with nodeSpacing 50 give startX -75, so x = -75, -25, 25, 75.
                double startX = -(nodesInLayer.Count - 1) * nodeSpacing / 2;

                for (int i = 0; i < nodesInLayer.Count; i++)
                {
                    double x = startX + (i * nodeSpacing);
                    nodePositions[nodesInLayer[i].FaceIndex] = new Point3d(x, y, 0);
                }

                layerIndex++;
            }

            return GenerateLayoutVisualization(nodePositions, config);
        }

        /// <summary>
        /// Generates a force-directed layout visualization
        /// </summary>
        public GraphVisualizationData GenerateForceDirectedLayout(
            int iterations = 200,
            BoundingBox? bounds = null,
            VisualizationConfig config = null)
        {
            // Use provided config or create default
            if (config == null)
                config = new VisualizationConfig();

            // Initialize positions
            var boundsBox = bounds ?? new BoundingBox(-150, -150, -150, 150, 150, 150);

            var nodePositions = InitializeRandomPositions(boundsBox);

            // Run force-directed algorithm
            for (int i = 0; i < iterations; i++)
            {
                // Forces are recomputed from scratch every pass from the current positions.
                // Nothing carries over between iterations except the positions themselves.
                var forces = CalculateEnhancedForces(nodePositions);

                // Apply forces with damping
                double damping = 1.0 - (double)i / iterations;
                // Step size falls linearly as the loop runs. With 200 iterations the first pass
                // moves by 0.05 × force and the last by 0.05 × 1/200 = 0.00025 × force, so the
                // layout settles instead of oscillating.
                ApplyForces(nodePositions, forces, 0.05 * damping);

                // Keep nodes within bounds
                ConstrainToBounds(nodePositions, boundsBox);
            }

            return GenerateLayoutVisualization(nodePositions, config);
        }

        /// <summary>
        /// Creates an optimized visualization with isolated focus view
        /// </summary>
        public GraphVisualizationData GenerateFocusedView(
            int focusFaceId,
            int depth = 1,
            VisualizationConfig config = null)
        {
            // Use provided config or create default
            if (config == null)
                config = new VisualizationConfig();

            // Get faces within specified depth
            var faceIds = GetFacesWithinDepth(focusFaceId, depth);

            // Create visualization data for focused subset
            var visualizationData = new GraphVisualizationData();

            // Process faces with focus styling
            foreach (var faceNode in _graph.Faces.Values)
            {
                bool isInFocus = faceIds.Contains(faceNode.FaceIndex);

                // Color based on focus status
                Color faceColor = GetFaceColor(faceNode, config);

                // Dim non-focus faces
                if (!isInFocus)
                {
                    // Faces outside the focus keep their color but drop to alpha 80 of 255. All
                    // faces are still drawn.
                    faceColor = Color.FromArgb(80, faceColor.R, faceColor.G, faceColor.B);
                }

                // Add the face geometry with proper coloring
                var faceBrep = faceNode.Face3D.ToBrep();
                visualizationData.FaceGeometry.Add(faceBrep);
                visualizationData.FaceColors.Add(faceColor);

                // Add center and label for focused faces
                if (isInFocus)
                {
                    if (config.ShowFaceLabels || (faceNode.IsRootFace && config.AlwaysShowRootLabel))
                    {
                        visualizationData.FaceCenters.Add(faceNode.Center);
                        visualizationData.FaceLabels.Add(GenerateFaceLabel(faceNode, config));
                    }
                }
            }

            // Process edges with focus styling
            if (config.ShowEdges)
            {
                foreach (var edge in _graph.Edges)
                {
                    // An edge is drawn only when both of its faces are in the focus set.
                    if (faceIds.Contains(edge.FaceA.FaceIndex) &&
                        faceIds.Contains(edge.FaceB.FaceIndex))
                    {
                        Color edgeColor = GetEdgeColor(edge, config.EdgeColoringStrategy);
                        double thickness = GetEdgeThickness(edge, config);

                        if (edge.EdgeCurve != null)
                        {
                            visualizationData.EdgeCurves.Add(edge.EdgeCurve);
                            visualizationData.EdgeColors.Add(edgeColor);
                            visualizationData.EdgeThicknesses.Add(thickness);
                        }
                        else
                        {
                            // Fallback to connection line
                            var line = new Line(edge.FaceA.Center, edge.FaceB.Center);
                            visualizationData.ConnectionLines.Add(line.ToNurbsCurve());
                            visualizationData.ConnectionColors.Add(edgeColor);
                            visualizationData.ConnectionThicknesses.Add(thickness);
                        }
                    }
                }
            }

            return visualizationData;
        }
        /// <summary>
        /// DRY helper method to generate visualization for layouts that ignore edge lengths
        /// </summary>
        private GraphVisualizationData GenerateLayoutVisualization(
    Dictionary<int, Point3d> nodePositions,
    VisualizationConfig config)
        {
            var visualizationData = new GraphVisualizationData();

            // Create face visualization at calculated positions
            foreach (var entry in nodePositions)
            {
                int faceIndex = entry.Key;
                Point3d position = entry.Value;
                // Positions are keyed by graph face index, so this lookup assumes every key came
                // from _graph.Faces.
                var faceNode = _graph.Faces[faceIndex];

                // Make root face larger for emphasis
                double size = faceNode.IsRootFace ?
                    config.NodeSize * config.RootFaceScale :
                    config.NodeSize;

                // Create sphere for the node
                var sphere = new Sphere(position, size);
                // Sphere radius is NodeSize, or NodeSize × RootFaceScale for the root face: 8 ×
                // 1.8 = 14.4 with the defaults.
                var nodeBrep = sphere.ToBrep();

                visualizationData.FaceGeometry.Add(nodeBrep);
                visualizationData.FaceColors.Add(GetFaceColor(faceNode, config));

                // Add label when requested or for the root face
                if (config.ShowFaceLabels || faceNode.IsRootFace && config.AlwaysShowRootLabel)
                {
                    visualizationData.FaceCenters.Add(position);
                    visualizationData.FaceLabels.Add(GenerateFaceLabel(faceNode, config));
                }
            }

            // Generate edges between the positioned nodes
            GenerateLayoutEdgeVisualization(visualizationData, nodePositions, config);

            return visualizationData;
        }


        /// <summary>
        /// Generates a simplified edge visualization that just shows connecting curves
        /// </summary>
        private void GenerateSimplifiedEdgeVisualization(GraphVisualizationData visualizationData, VisualizationConfig config)
        {
            foreach (var edge in _graph.Edges)
            {
                // Get edge color and thickness
                Color edgeColor = GetEdgeColor(edge, config.EdgeColoringStrategy);
                double thickness = GetEdgeThickness(edge, config);

                // Edges without a topology curve fall back to a straight line between face
                // centers. These go into the Connection lists, not the Edge lists.
                if (edge.EdgeCurve != null)
                {
                    // Use the actual topology curve
                    visualizationData.EdgeCurves.Add(edge.EdgeCurve);
                    visualizationData.EdgeColors.Add(edgeColor);
                    visualizationData.EdgeThicknesses.Add(thickness);
                }
                else
                {
                    // Fallback to connection line
                    var line = new Line(edge.FaceA.Center, edge.FaceB.Center);
                    visualizationData.ConnectionLines.Add(line.ToNurbsCurve());
                    visualizationData.ConnectionColors.Add(edgeColor);
                    visualizationData.ConnectionThicknesses.Add(thickness);
                }
            }
        }

        /// <summary>
        /// Generates graph visualization data with positioned nodes for layout methods
        /// </summary>
        private void GenerateLayoutEdgeVisualization(
            GraphVisualizationData visualizationData,
            Dictionary<int, Point3d> nodePositions,
            VisualizationConfig config)
        {
            // ShowEdges is checked here, whereas GenerateVisualizationData checks it before
            // calling its edge helper.
            if (!config.ShowEdges)
                return;

            // Add edges as connection lines between the specified positions
            foreach (var edge in _graph.Edges)
            {
                // Make sure we have positions for both faces
                if (nodePositions.ContainsKey(edge.FaceA.FaceIndex) &&
                    nodePositions.ContainsKey(edge.FaceB.FaceIndex))
                {
                    // Layout edges are always straight connection lines between layout positions,
                    // even when an EdgeCurve exists, because that curve lies on the real geometry
                    // and not at the layout points. Edges with either end unpositioned are
                    // skipped.
                    Line connectionLine = new Line(
                        nodePositions[edge.FaceA.FaceIndex],
                        nodePositions[edge.FaceB.FaceIndex]);

                    Color edgeColor = GetEdgeColor(edge, config.EdgeColoringStrategy);
                    double thickness = GetEdgeThickness(edge, config);

                    visualizationData.ConnectionLines.Add(connectionLine.ToNurbsCurve());
                    visualizationData.ConnectionColors.Add(edgeColor);
                    visualizationData.ConnectionThicknesses.Add(thickness);
                }
            }
        }

        private Color GetFaceColor(FaceNode faceNode, VisualizationConfig config)
        {
            // Always make the root face stand out
            if (faceNode.IsRootFace)
                return config.RootFaceColor;

            // Otherwise use the selected coloring strategy
            switch (config.FaceColoringStrategy)
            {
                case FaceColoringStrategy.ByType:
                    return GetFaceColorByType(faceNode);

                case FaceColoringStrategy.BySideIndex:
                    return GetFaceColorBySideIndex(faceNode);

                case FaceColoringStrategy.ByConnectivity:
                    return GetFaceColorByConnectivity(faceNode);

                case FaceColoringStrategy.ByDepthFromRoot:
                    return GetFaceColorByDepth(faceNode);

                default:
                    return GetFaceColorByType(faceNode);
            }
        }

        private Color GetFaceColorByType(FaceNode faceNode)
        {
            var type = faceNode.GetType();

            // Try direct type match
            if (_faceTypeColorMap.TryGetValue(type, out Color color))
                return color;

            // Try base type match
            foreach (var entry in _faceTypeColorMap)
            {
                // The FaceNode entry matches every face type, so for a subtype not listed
                // directly, the result depends on which assignable entry the map yields first.
                if (entry.Key.IsAssignableFrom(type))
                    return entry.Value;
            }

            // Default color
            return Color.Gray;
        }

        private Color GetFaceColorBySideIndex(FaceNode faceNode)
        {
            if (faceNode is ISideIndexed sideIndexed)
                return _colorProvider.GetColorForIndex(sideIndexed.SideIndex);

            return Color.Gray;
        }

        private Color GetFaceColorByConnectivity(FaceNode faceNode)
        {
            int connections = faceNode.AdjacentFaces.Count;
            return _colorProvider.GetColorForConnectivity(connections);
        }

        private Color GetFaceColorByDepth(FaceNode faceNode)
        {
            // Every call runs a fresh BFS from the root, so coloring all faces this way costs one
            // traversal per face. Unreachable faces get depth -1, which is passed on unchanged.
            int depth = CalculateDepthFromRoot(faceNode);
            return _colorProvider.GetColorForDepth(depth);
        }

        private Color GetEdgeColor(EdgeNode edge, EdgeColoringStrategy strategy)
        {
            switch (strategy)
            {
                case EdgeColoringStrategy.ByType:
                    return GetEdgeColorByType(edge);

                case EdgeColoringStrategy.ByLength:
                    return GetEdgeColorByLength(edge);

                case EdgeColoringStrategy.ByAngle:
                    return GetEdgeColorByAngle(edge);

                case EdgeColoringStrategy.Random:
                    // The hash is used as a seed, so an edge keeps one color for as long as the
                    // same EdgeNode object is drawn.
                    return _colorProvider.GetRandomColor(edge.GetHashCode());

                default:
                    return Color.Black;
            }
        }

        private Color GetEdgeColorByType(EdgeNode edge)
        {
            // Relationship types missing from the map are drawn black.
            return _edgeTypeColorMap.TryGetValue(edge.Relationship, out Color color)
                ? color
                : Color.Black;
        }

        private Color GetEdgeColorByLength(EdgeNode edge)
        {
            if (edge.EdgeCurve != null)
            {
                double length = edge.EdgeCurve.GetLength();
                return _colorProvider.GetColorForLength(length);
            }

            // Edges without a curve have no length to measure and are drawn black.
            return Color.Black;
        }

        private Color GetEdgeColorByAngle(EdgeNode edge)
        {
            double angle = CalculateDihedralAngle(edge);
            return _colorProvider.GetColorForAngle(angle);
        }

        /// <summary>
        /// Gets all faces within specified depth from a starting face
        /// </summary>
        private HashSet<int> GetFacesWithinDepth(int startFaceId, int maxDepth)
        {
            var result = new HashSet<int>();
            var queue = new Queue<(int faceId, int depth)>();

            queue.Enqueue((startFaceId, 0));

            while (queue.Count > 0)
            {
                var (faceId, depth) = queue.Dequeue();

                // A face at maxDepth is included but not expanded, and Add skips ids already seen.
                // Depth 0 yields only the start face, and depth 1 adds its direct neighbours. The
                // start id is added even when it is not a key in the graph.
                if (result.Add(faceId) && depth < maxDepth)
                {
                    if (_graph.Faces.TryGetValue(faceId, out var node))
                    {
                        foreach (var adjacent in node.AdjacentFaces)
                        {
                            queue.Enqueue((adjacent.FaceIndex, depth + 1));
                        }
                    }
                }
            }

            return result;
        }

        private double GetEdgeThickness(EdgeNode edge, VisualizationConfig config)
        {
            if (!config.UseEdgeWeights)
                return config.EdgeThickness;

            double angle = Math.Abs(CalculateDihedralAngle(edge));
            // Angle is in radians, 0 to π. Thickness scales by 1 at 0, by 2 at 90° and by 3 at
            // 180°, so with EdgeThickness 1.0 the range is 1 to 3.
            return config.EdgeThickness * (1.0 + angle / (Math.PI / 2));
        }

        private string GenerateFaceLabel(FaceNode faceNode, VisualizationConfig config)
        {
            string label = faceNode.IsRootFace
            ? $"ROOT_{faceNode.FaceType}_{faceNode.FaceIndex}"
            : $"{faceNode.FaceType}_{faceNode.FaceIndex}";

            // Side-indexed faces get a suffix, giving "ROOT_{FaceType}_{FaceIndex}_S{SideIndex}"
            // for a root face.
            if (faceNode is ISideIndexed sideIndexed)
                label += $"_S{sideIndexed.SideIndex}";

            return label;
        }

        private double CalculateDihedralAngle(EdgeNode edge)
        {
            if (edge.FaceA?.Face3D != null && edge.FaceB?.Face3D != null)
            {
                // Face3D must convert to Surface, or this cast throws. The normal is taken at
                // surface parameters (0.5, 0.5).
                var normalA = ((Surface)edge.FaceA.Face3D).NormalAt(0.5, 0.5);
                var normalB = ((Surface)edge.FaceB.Face3D).NormalAt(0.5, 0.5);

                return Vector3d.VectorAngle(normalA, normalB);
            }

            // An edge missing either face geometry counts as angle 0, so it gets the base
            // thickness and the lowest angle color.
            return 0;
        }

        private int CalculateDepthFromRoot(FaceNode faceNode)
        {
            // Find root face or just use the first face as root
            var rootNode = _graph.Faces.Values.FirstOrDefault(f => f.IsRootFace) ?? _graph.Faces.Values.First();
            return BFS_CalculateDepth(rootNode, faceNode);
        }


        private int BFS_CalculateDepth(FaceNode root, FaceNode target)
        {
            // The target is checked when discovered, not when dequeued, so the returned depth is
            // the shortest hop count from the root.
            if (root.FaceIndex == target.FaceIndex)
                return 0;

            var queue = new Queue<(FaceNode node, int depth)>();
            var visited = new HashSet<int> { root.FaceIndex };

            queue.Enqueue((root, 0));

            while (queue.Count > 0)
            {
                var (node, depth) = queue.Dequeue();

                foreach (var adjacent in node.AdjacentFaces)
                {
                    if (adjacent.FaceIndex == target.FaceIndex)
                        return depth + 1;

                    if (visited.Add(adjacent.FaceIndex))
                    {
                        queue.Enqueue((adjacent, depth + 1));
                    }
                }
            }

            return -1; // Target not found
        }


        private Dictionary<int, Vector3d> CalculateEnhancedForces(Dictionary<int, Point3d> positions)
        {
            var forces = new Dictionary<int, Vector3d>();

            // Initialize forces
            foreach (var faceId in _graph.Faces.Keys)
            {
                // Every graph face gets a zero entry first, so the += below never misses a key.
                // ApplyForces also relies on this when it reads forces for every positioned face.
                forces[faceId] = Vector3d.Zero;
            }

            // Repulsion between all faces
            foreach (var entryA in positions)
            {
                // Calculate repulsion from all other faces
                foreach (var entryB in positions)
                {
                    if (entryA.Key == entryB.Key)
                        continue;

                    Vector3d diff = entryA.Value - entryB.Value;
                    // Distance is floored at 0.1 so the inverse-square term stays finite for very
                    // close faces. At that floor the factor is 200 / 0.01 = 20000.
                    double distance = Math.Max(diff.Length, 0.1);

                    // Repulsion falls with the square of distance: 200 / 10² = 2 at distance 10,
                    // and 200 / 50² = 0.08 at distance 50.
                    double repulsionFactor = 200.0 / (distance * distance);

                    // Normalize direction and apply force
                    diff.Unitize();
                    Vector3d repulsion = diff * repulsionFactor;

                    forces[entryA.Key] += repulsion;
                }
            }

            
            foreach (var edge in _graph.Edges)
            {
                if (!positions.ContainsKey(edge.FaceA.FaceIndex) ||
                    !positions.ContainsKey(edge.FaceB.FaceIndex))
                    continue;

                Point3d posA = positions[edge.FaceA.FaceIndex];
                Vector3d diff = positions[edge.FaceB.FaceIndex] - posA;
                double distance = Math.Max(diff.Length, 0.1);

                double desiredLength = 50.0;        // Target edge length
                double springK = Tolerances.GraphLayoutSpringConstant;  // Spring constant from Tolerances

                diff.Unitize();
                // Spring is zero at length 50, pulls A towards B when the edge is longer and
                // pushes it away when shorter. At distance 80 the force on A is springK × 30 along
                // A→B.
                Vector3d springForce = diff * springK * (distance - desiredLength);

                // Apply force to both nodes
                forces[edge.FaceA.FaceIndex] += springForce;
                // B gets the opposite force, so each spring adds no net push to the pair.
                forces[edge.FaceB.FaceIndex] -= springForce;
            }

            return forces;
        }

        private Dictionary<int, Point3d> InitializeRandomPositions(BoundingBox bounds)
        {
            var positions = new Dictionary<int, Point3d>();

            // Initialize positions based on face centers (rather than random positions)
            foreach (var entry in _graph.Faces)
            {
                int id = entry.Key;
                Point3d center = _graph.Faces[id].Center;
                // Start positions are the actual face centers, not random points, so the same
                // graph always gives the same layout.
                positions[id] = center;  // Use actual geometric centers as initial positions
            }

            // Ensure initial positions are within bounds
            ConstrainToBounds(positions, bounds);
            return positions;
        }

        private void ApplyForces(Dictionary<int, Point3d> positions, Dictionary<int, Vector3d> forces, double damping)
        {
            // Apply forces to positions
            foreach (var id in positions.Keys.ToList())
            {
                Vector3d moveAmount = forces[id] * damping;
                positions[id] = positions[id] + moveAmount;
            }
        }

        private void ConstrainToBounds(Dictionary<int, Point3d> positions, BoundingBox bounds)
        {
            // Keys are copied first so the dictionary is not enumerated while it is being written
            // to.
            foreach (var id in positions.Keys.ToList())
            {
                var pos = positions[id];
                pos.X = Math.Max(bounds.Min.X, Math.Min(bounds.Max.X, pos.X));
                pos.Y = Math.Max(bounds.Min.Y, Math.Min(bounds.Max.Y, pos.Y));
                pos.Z = Math.Max(bounds.Min.Z, Math.Min(bounds.Max.Z, pos.Z));
                // Point3d is a struct, so the clamped copy has to be written back into the
                // dictionary.
                positions[id] = pos;
            }
        }

        private Dictionary<Type, Color> InitializeDefaultFaceColorMap()
        {
            return new Dictionary<Type, Color>
            {
                { typeof(FlangeFace), Color.FromArgb(70, 130, 180) },    // Steel Blue
                { typeof(BendFace), Color.FromArgb(255, 140, 0) },       // Dark Orange
                { typeof(HemFace), Color.FromArgb(60, 179, 113) },      // Medium Sea Green
                { typeof(ThicknessFace), Color.FromArgb(220, 20, 60) },  // Crimson
                { typeof(IsolatedHoleFace), Color.FromArgb(138, 43, 226) },     // Blue Violet
                { typeof(CounterSinkHoleFace), Color.FromArgb(255, 20, 147) },  // Deep Pink
                { typeof(NonIsolatedHoleFace), Color.FromArgb(0, 206, 209) },   // Dark Turquoise
                { typeof(UnknownFace), Color.FromArgb(128, 128, 128) },             // Gray
                { typeof(FaceNode), Color.FromArgb(169, 169, 169) }     // Dark Gray (base type)
            };
        }


        private Dictionary<EdgeRelationshipType, Color> InitializeDefaultEdgeColorMap()
        {
            return new Dictionary<EdgeRelationshipType, Color>
            {
                { EdgeRelationshipType.BendHole, Color.FromArgb(50, 205, 50) },           // LimeGreen
                { EdgeRelationshipType.HoleHole, Color.FromArgb(64, 224, 208) },          // Turquoise
                { EdgeRelationshipType.FlangeFlange, Color.FromArgb(218, 165, 32) },      // Goldenrod
                { EdgeRelationshipType.FlangeThickness, Color.FromArgb(255, 69, 0) },     // OrangeRed
                { EdgeRelationshipType.BendThickness, Color.FromArgb(199, 21, 133) },     // MediumVioletRed
                { EdgeRelationshipType.FlangeBend, Color.FromArgb(186, 85, 211) },        // MediumOrchid
                { EdgeRelationshipType.FlangeHole, Color.FromArgb(154, 205, 50) },        // YellowGreen
                { EdgeRelationshipType.HoleBorder, Color.FromArgb(135, 206, 250) },       // LightSkyBlue
                { EdgeRelationshipType.ThicknessThickness, Color.FromArgb(178, 34, 34) }, // Firebrick
                { EdgeRelationshipType.Undefined, Color.FromArgb(105, 105, 105) }         // DimGray
            };
        }
    }
}
