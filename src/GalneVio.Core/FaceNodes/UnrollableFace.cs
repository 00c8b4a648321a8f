namespace GalneVio.Core.FaceNodes;

/// <summary>A face that lies flat in the unrolled part (flanges, bends, hems).</summary>
internal abstract class UnrollableFace(FaceNode i) : FaceNode(i);
