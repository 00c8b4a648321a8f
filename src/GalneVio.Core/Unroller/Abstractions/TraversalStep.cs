using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Unroller.Abstractions;

/// <summary>
/// Represents a single step in the unrolling traversal sequence.
/// </summary>
public class TraversalStep
{
    /// <summary>
    /// The child face currently being unrolled.
    /// </summary>
    public FaceNode CurrentFace { get; set; }

    /// <summary>
    /// The parent face to which the current face connects.
    /// </summary>
    public FaceNode ParentFace { get; set; }

    /// <summary>
    /// The shared edge between the parent and current faces, used for alignment.
    /// </summary>
    public EdgeNode SharedEdge { get; set; }
}
