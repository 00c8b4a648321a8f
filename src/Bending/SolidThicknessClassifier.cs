/*
 * Assigns a face type to every face of the topology and then applies the whole map in one
 * ConvertFaces call. A breadth-first flood starts at the root face and crosses only edges whose
 * valence is below the angle-step limit, tagging each reached face Hole or HoleEnd. If the brep is
 * solid, a second flood starts from the face opposing the root and shares the same visited set.
 * Every face left untyped then becomes Thickness. The registry is a field, so types from an
 * earlier Execute survive, because the first assignment always wins.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Nesting;
using Common;
using Relief;
using Model;
using Flattening;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Bending
{
    internal class SolidThicknessClassifier : FeatureBase, IBendFeature
    {
        private readonly FaceTopology _graph;
        private readonly FaceRegistry result = new FaceRegistry();

        public SolidThicknessClassifier(FaceTopology g)
        {
            _graph = g;
        }

        public string Name => StringTable.GetCachedString608();
        public void Execute(FaceTopology g, Sheet sheet)
        {
            AssignInitialFaceTypes();
            PropagateThicknessFaces();
        }
        public IReadOnlyList<Type> DependencyTypes => Array.Empty<Type>();
        public IReadOnlyList<string> FeatureNames => new[]
        {
            StringTable.GetString871(),
            StringTable.GetString872(),
            StringTable.GetString873(),
            StringTable.GetString874()
        };

        public IReadOnlyList<string> ExtraFeatureNames => new[] { StringTable.GetString875() };

        private void PropagateThicknessFaces()
        {
            var faceTypes = result.Faces;
            _graph.ConvertFaces(faceTypes);
        }

        /// <summary>
        /// The edge found by index lookup on the graph is preferred, and the node's own edge is
        /// used only when that lookup returns null. The cast throws InvalidCastException if the
        /// topology is not a FaceGraph.
        /// </summary>
        private EdgeLink GetValence(FaceNode faceNode, FaceNode adjacentFaceNode)
        {
            return ((FaceGraph)_graph).FindEdgeBetween(faceNode.GetIndex(), adjacentFaceNode.GetIndex()) ?? faceNode.GetEdge(adjacentFaceNode);
        }
        private void AssignInitialFaceTypes()
        {
            var faces = _graph.GetFaceNodes();
            int startFaceIndex = _graph.GetRootFace();
            var visited = new HashSet<int>();

            // A negative or unknown root index skips both floods, so every face ends up Thickness.
            if (startFaceIndex >= 0 && faces.ContainsKey(startFaceIndex))
            {
                FloodFillFaceType(faces[startFaceIndex], visited);
            }


            if (_graph.GetBrep().IsSolid && startFaceIndex >= 0 && faces.ContainsKey(startFaceIndex))
            {
                FaceNode startFace = _graph.GetFaceNodes()[startFaceIndex];
                // The opposing face may already be in visited. It is still enqueued, but
                // AssignFaceType returns early for it, and its neighbours are only added if they
                // are unvisited.
                var oppositeFace = _graph.FindOpposingFace(startFace, visited);
                if (oppositeFace != null && faces.ContainsKey(oppositeFace.GetIndex()))
                {
                    FloodFillFaceType(faces[oppositeFace.GetIndex()], visited);
                }
            }


            // Faces cut off by sharp edges default to Thickness. Types already present, including
            // IsolatedHole, are left as they are.
            foreach (var kvp in faces)
            {
                if (!result.Faces.ContainsKey(kvp.Key))
                {
                    result.Faces[kvp.Key] = FaceType.Thickness;
                }
            }
        }

        private void FloodFillFaceType(FaceNode startFace, HashSet<int> visited)
        {
            var queue = new Queue<FaceNode>();
            queue.Enqueue(startFace);
            // The start face is marked before the loop so its neighbours cannot enqueue it again.
            visited.Add(startFace.GetIndex());

            while (queue.Count > 0)
            {
                var face = queue.Dequeue();
                AssignFaceType(face, result);

                foreach (var adj in face.GetAdjacentFaces())
                {
                    // visited.Add is evaluated last, so a face reached over a sharp edge stays
                    // unmarked and can still be reached later through a smoother neighbour.
                    if (GetValence(face, adj).IsBelowLimit(UnitSettings.AngleStep()) && visited.Add(adj.GetIndex()))
                    {
                        queue.Enqueue(adj);
                    }
                }
            }
        }
        private void AssignFaceType(FaceNode face, FaceRegistry results)
        {
            // First assignment wins, so an IsolatedHole set earlier by a neighbour's scan is not
            // replaced by Hole.
            if (results.Faces.ContainsKey(face.GetIndex()))
            {
                return;
            }


            // Planarity alone decides between HoleEnd for planar faces and Hole for others.
            bool isChamberedEdge = FaceShape.IsPlanarFace(face.GetBrepFace(), ((FaceGraph)_graph).GetMetric());
            var brepFace = _graph.GetBrep().Faces[face.GetIndex()];

            // Only faces with inner loops scan their neighbours, and only the edges of the outer
            // loop are used.
            if (brepFace.Loops.Count > 1)
            {
                FilletRepair.CollectBoundaryEdges(brepFace, out _, out var outerLoopEdges);
                AssignIsolatedHoles(face, outerLoopEdges, results);
            }

            results.Faces[face.GetIndex()] = isChamberedEdge ? FaceType.HoleEnd : FaceType.Hole;
        }

        private void AssignIsolatedHoles(FaceNode face, IEnumerable<BrepEdge> edges, FaceRegistry results)
        {
            foreach (var edge in edges)
            {
                // Only edges shared by two faces can lead to a neighbour.
                if (edge.Valence != EdgeAdjacency.Interior)
                {
                    continue;
                }

                foreach (var adj in edge.AdjacentFaces())
                {
                    if (adj == face.GetIndex())
                    {
                        continue;
                    }

                    // This is the reverse of the flood test: a neighbour across a sharp edge is
                    // tagged IsolatedHole, and that overwrites any type the neighbour already had.
                    if (_graph.GetFaceNodes().TryGetValue(adj, out var adjFace) &&
                        !GetValence(face, adjFace).IsBelowLimit(UnitSettings.AngleStep()))
                    {
                        results.Faces[adjFace.GetIndex()] = FaceType.IsolatedHole;
                    }
                }
            }
        }
    }
}
