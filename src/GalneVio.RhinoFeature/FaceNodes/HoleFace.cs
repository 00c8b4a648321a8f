namespace GalneVio.Core.FaceNodes;

/// <summary>Inner wall of a hole; holes cut through the same flange share a HoleGroupId.</summary>
internal abstract class HoleFace(FaceNode i) : FaceNode(i)
{
    public int HoleGroupId { get; set; } = (i as HoleFace)?.HoleGroupId ?? -1;

    public void SetHoleId(int id)
    {
        HoleGroupId = id;
    }
}
