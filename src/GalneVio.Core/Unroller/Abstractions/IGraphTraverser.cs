/*
 * Declares producing an ordered sequence of traversal steps over faces, starting from a given root
 * face.
 */
using System.Collections.Generic;
using GalneVio.Core.FaceNodes;

namespace GalneVio.Core.Unroller.Abstractions {
    public interface IGraphTraverser {

        IEnumerable<TraversalStep> GetTraversalOrder(
            FaceNode rootFace,
            IEnumerable<FaceNode> allFaces);
    }

}
