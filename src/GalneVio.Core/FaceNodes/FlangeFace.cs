/*
 * Flange face that carries a name and a lazily computed plane. The plane comes from
 * FaceShape.TryGetFacePlane on first request and is cleared by ResetCache when the face is
 * replaced. Building from another FlangeFace copies its name and cached plane, while any other
 * node starts unnamed with no plane.
 */
using Nesting;
using Rhino.Geometry;

namespace GalneVio.Core.FaceNodes;

internal class FlangeFace : UnrollableFace
{
    private bool _hasSamplePlane;

    private Plane _samplePlane = Plane.Unset;

    private string _name = string.Empty;
    public override global::GalneVio.Core.FaceNodes.Enums.FaceType GetFaceType()
    {
        return global::GalneVio.Core.FaceNodes.Enums.FaceType.Flange;
    }

    public FlangeFace(FaceNode i) : base(i)
    {
        if (i is FlangeFace faceNode)
        {
            SetFlangeName(faceNode.GetFlangeName());
            _samplePlane = faceNode._samplePlane;
            _hasSamplePlane = faceNode._hasSamplePlane;
        }
    }

    public string GetFlangeName()
    {
        return _name;
    }

    public void SetFlangeName(string name)
    {
        _name = name;
    }

    public Plane GetPlane()
    {
        if (!_hasSamplePlane)
        {
            // A failed fit stores Plane.Unset and still sets the flag, so it is not retried until
            // ResetCache and callers must check the plane's validity.
            _samplePlane = (FaceShape.TryGetFacePlane(GetBrepFace(), out var plane) ? plane : Plane.Unset);
            _hasSamplePlane = true;
        }

        return _samplePlane;
    }

    protected override void ResetCache()
    {
        // Base caches are cleared first, then the plane, so the next GetPlane refits against the
        // new face.
        base.ResetCache();
        _samplePlane = Plane.Unset;
        _hasSamplePlane = false;
    }
}
