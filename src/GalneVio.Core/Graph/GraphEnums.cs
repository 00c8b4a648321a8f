namespace GalneVio.Core.Graph
{
    /// <summary>Kinds of the two faces that meet at an edge.</summary>
    public enum EdgeRelationshipType
    {
        /// <summary>
        /// The default value, used before both faces are classified.
        /// </summary>
        Undefined,
        FlangeFlange,
        FlangeBend,
        FlangeThickness,
        FlangeHole,
        BendThickness,
        BendHole,
        HoleHole,
        HoleBorder,
        ThicknessThickness
    }

    /// <summary>Why a B-rep edge was left out of the face graph.</summary>
    public enum SkippedEdgeReason
    {
        /// <summary>
        /// Set when the edge does not border exactly two faces.
        /// </summary>
        NotTwoAdjacentFaces,
        SelfReferencingEdge,
        MissingFaceInGraph,
        EdgeNodeCreationFailed
    }

    /// <summary>Why a B-rep face was left out of the face graph.</summary>
    public enum SkippedFaceReason
    {
        NullFace,
        DuplicateFaceFailed
    }
}
