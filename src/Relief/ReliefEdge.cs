using Rhino.Geometry;

namespace Relief
{
    /// <summary>
    /// A bend edge at a corner and the length of it the corner relief consumes.
    /// </summary>
    internal sealed class ReliefEdge
    {
        public int EdgeIndex { get; set; }

        public double StartOffset { get; set; }

        public Line Segment { get; set; }

        public double EndOffset { get; set; }

        public double Angle { get; set; }

        public double Thickness { get; set; }

        public double Depth { get; set; }

        public double Length { get; set; }
    }
}
