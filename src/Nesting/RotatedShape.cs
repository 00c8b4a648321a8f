/*
 * Holds one part outline after a fixed rotation and optional mirroring, along with the path used
 * for no-fit work, the part index, the net area and the normalizing orientation. Every field is
 * set in the constructor and never changes afterwards.
 */
using Clipper2Lib;

namespace Nesting;

internal sealed class RotatedShape
{
    private readonly int _index;
    private readonly double _rotation;
    private readonly bool _isMirrored;
    private readonly double _orientation;
    private readonly Path64 _outline;
    private readonly Path64 _innerOutline;
    private readonly Rect64 _bounds;
    private readonly double _netArea;

    public RotatedShape(
        int index,
        double rotation,
        bool isMirrored,
        Path64 outline,
        Path64 innerOutline,
        double netArea,
        double orientation)
    {
        _index = index;
        _rotation = rotation;
        _isMirrored = isMirrored;
        _outline = outline;
        _innerOutline = innerOutline;
        // Bounds are taken from Outline alone, not from InnerOutline.
        _bounds = Clipper.GetBounds(new Paths64 { outline });
        _orientation = orientation;
        _netArea = netArea;
    }

    public int Index() => _index;

    public double Rotation() => _rotation;

    public bool IsMirrored() => _isMirrored;

    public double Orientation() => _orientation;

    public Path64 Outline() => _outline;

    public Path64 InnerOutline() => _innerOutline;

    public Rect64 Bounds() => _bounds;

    public double NetArea() => _netArea;
}
