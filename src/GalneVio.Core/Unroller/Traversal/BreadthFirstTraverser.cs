/*
 * Lazily yields a breadth-first spanning order from the root face. Each face reached for the first
 * time is yielded once, with the face it was reached from and their shared edge. The root itself
 * is never yielded, and neighbours outside the given set or of thickness, isolated-hole or
 * countersink type are never reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller.Abstractions;

namespace GalneVio.Core.Unroller.Traversal
{
    public class BreadthFirstTraverser : IGraphTraverser
    {
        public IEnumerable<TraversalStep> GetTraversalOrder(FaceNode rootFace, IEnumerable<FaceNode> allFaces)
        {
            var facesList = allFaces.ToList();
            var queue = new Queue<FaceNode>();
            queue.Enqueue(rootFace);
            
            var visited = new HashSet<FaceNode> { rootFace };
            // Neighbour lists are filtered once up front. Duplicate faces in allFaces make
            // ToDictionary throw, and a root missing from allFaces makes the lookup below throw.
            var validNeighborMap = facesList.ToDictionary(
                f => f,
                f => f.AdjacentFaces.Where(n => 
                        facesList.Contains(n) && 
                        n.FaceType != FaceType.Thickness && 
                        n.FaceType != FaceType.IsolatedHole && 
                        n.FaceType != FaceType.CounterSinkHole).ToList()
            );

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                foreach (var neighbor in validNeighborMap[current])
                {
                    if (!visited.Contains(neighbor))
                    {
                        // Marking on discovery rather than dequeue means a face reachable from two
                        // parents is yielded once, under whichever parent is dequeued first.
                        visited.Add(neighbor);
                        var sharedEdge = current.GetSharedEdge(neighbor);
                        yield return new TraversalStep
                        {
                            CurrentFace = neighbor,
                            ParentFace = current,
                            SharedEdge = sharedEdge
                        };
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }
    }
}
