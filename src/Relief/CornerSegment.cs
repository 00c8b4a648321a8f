using Rhino.Geometry;

namespace Relief
{
    /// <summary>
    /// A seam a corner relief opens in one face, and how far it is cut back.
    /// </summary>
    internal sealed class CornerSegment
    {
        public int Number { get; set; }

        public Line Edge { get; set; }

        public double Width { get; set; }
    }
}
