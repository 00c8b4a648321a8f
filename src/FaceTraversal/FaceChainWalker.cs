/*
 * Breadth-first walk that starts from start and yields one pair for each newly reached face. The
 * pair holds that face, the face it was reached from, and their shared edge. Neighbors are limited
 * to faces in the given collection and exclude thickness, isolated-hole and countersink-hole
 * faces. The method is a lazy iterator, so nothing, not even the neighbor table, is built until
 * enumeration begins.
 */
namespace FaceTraversal
{
    internal class FaceChainWalker : Nesting.AdjacencyFinder
    {
        public System.Collections.Generic.IEnumerable<Nesting.FaceNodePair> GetLinks(GalneVio.Core.FaceNodes.FaceNode start, System.Collections.Generic.IEnumerable<GalneVio.Core.FaceNodes.FaceNode> faces)
        {
            var faceList = System.Linq.Enumerable.ToList(faces);
            var queue = new System.Collections.Generic.Queue<GalneVio.Core.FaceNodes.FaceNode>();
            queue.Enqueue(start);
            var visited = new System.Collections.Generic.HashSet<GalneVio.Core.FaceNodes.FaceNode> { start };
            var neighbors = System.Linq.Enumerable.ToDictionary(faceList, face => face, face => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(face.GetAdjacentFaces(), neighbor => faceList.Contains(neighbor) && neighbor.GetFaceType() != GalneVio.Core.FaceNodes.Enums.FaceType.Thickness && neighbor.GetFaceType() != GalneVio.Core.FaceNodes.Enums.FaceType.IsolatedHole && !(neighbor.GetFaceType() == GalneVio.Core.FaceNodes.Enums.FaceType.CounterSinkHole))));
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // start must be in faces, since the table only has keys for that collection. Each
                // face is yielded at most once because it is marked visited when first reached.
                foreach (var next in neighbors[current])
                {
                    if (visited.Contains(next)) continue;
                    visited.Add(next);
                    var edge = current.GetEdge(next);
                    yield return new Nesting.FaceNodePair { FirstNode = next, SecondNode = current, Key = edge };
                    queue.Enqueue(next);
                }
            }
        }
    }
}
