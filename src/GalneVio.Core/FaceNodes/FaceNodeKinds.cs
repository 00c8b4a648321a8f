/*
 * Concrete face node kinds, each of which only reports its FaceType. All but UnknownFace are built
 * from an existing node; UnknownFace is built from an id and a BrepFace.
 */
using Rhino.Geometry;

namespace GalneVio.Core.FaceNodes;

/// <summary>
/// A hem is a BendableFace, so it shows up in the bend records, labelled with the HB prefix.
/// </summary>
internal class HemFace(FaceNode i) : BendableFace(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.Hem;
    }
}

internal class ThicknessFace(FaceNode i) : FaceNode(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.Thickness;
    }
}

/// <summary>
/// Both hole kinds derive from HoleFace, which keeps the hole group id when the source node is
/// already a hole face.
/// </summary>
internal class IsolatedHoleFace(FaceNode i) : HoleFace(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.IsolatedHole;
    }
}

internal class NonIsolatedHoleFace(FaceNode i) : HoleFace(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.NoneIsolatedHole;
    }
}

internal class UnknownFace(int id, BrepFace face) : FaceNode(id, face)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.Unknown;
    }
}
