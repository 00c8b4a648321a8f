/*
 * Marks a hole face as a countersink by reporting the CounterSinkHole face type.
 */
namespace GalneVio.Core.FaceNodes;

internal class CounterSinkHoleFace(FaceNode i) : HoleFace(i)
{
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.CounterSinkHole;
    }
}
