using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Creation.NonManifoldConversion.Hem;

/// <summary>
/// Represents a potential hem formation site in the AAG structure.
/// A hem candidate consists of a connecting face between two parallel faces with specific geometric properties.
/// </summary>
public class HemCandidate
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HemCandidate"/> class.
    /// </summary>
    /// <param name="connectingFace">The small face connecting the two main faces that defines the hem width.</param>
    /// <param name="face1">The first adjacent face that forms part of the hem structure.</param>
    /// <param name="face2">The second adjacent face that forms part of the hem structure.</param>
    /// <param name="edge1">The shared edge between the connecting face and the first adjacent face.</param>
    /// <param name="edge2">The shared edge between the connecting face and the second adjacent face.</param>
    /// <param name="hemWidth">The measured distance between the opposite edges, representing the hem width.</param>
    public HemCandidate(FaceNode connectingFace, FaceNode face1, FaceNode face2, EdgeNode edge1, EdgeNode edge2, double hemWidth)
    {
        // Arguments are stored exactly as given. Nothing rejects null faces or edges, or a zero or
        // negative width, so callers must pass a consistent set.
        ConnectingFace = connectingFace;
        Face1 = face1;
        Face2 = face2;
        Edge1 = edge1;
        Edge2 = edge2;
        // The width is stored as passed and is never re-derived from Edge1 and Edge2, so it only
        // agrees with them if the caller measured it from these same edges.
        HemWidth = hemWidth;
    }

    /// <summary>
    /// Gets the small face connecting the two main faces that defines the hem width.
    /// </summary>
    public FaceNode ConnectingFace { get; }

    /// <summary>
    /// Gets the first adjacent face that forms part of the hem structure.
    /// </summary>
    public FaceNode Face1 { get; }

    /// <summary>
    /// Gets the second adjacent face that forms part of the hem structure.
    /// </summary>
    public FaceNode Face2 { get; }

    /// <summary>
    /// Gets the shared edge between the connecting face and the first adjacent face.
    /// </summary>
    public EdgeNode Edge1 { get; }

    /// <summary>
    /// Gets the shared edge between the connecting face and the second adjacent face.
    /// </summary>
    public EdgeNode Edge2 { get; }

    /// <summary>
    /// Gets the measured distance between the opposite edges, representing the hem width.
    /// </summary>
    public double HemWidth { get; }
}
