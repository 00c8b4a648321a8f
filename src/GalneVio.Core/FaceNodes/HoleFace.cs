namespace GalneVio.Core.FaceNodes;

/// <summary>Inner wall of a hole; holes cut through the same flange share a HoleGroupId.</summary>
internal abstract class HoleFace(FaceNode i) : FaceNode(i)
{
    /// <summary>
    /// The group is carried over when one hole kind is rewrapped as another. Guid.Empty means no
    /// group has been assigned.
    /// </summary>
    public Guid HoleGroupId { get; set; } = (i as HoleFace)?.HoleGroupId ?? Guid.Empty;

    /// <summary>The hole this face belongs to (shared by the faces of one hole).</summary>
    public Guid GetHoleGroupId() => HoleGroupId;

    public void SetHoleId(Guid id)
    {
        HoleGroupId = id;
    }
}
