using Rhino.Geometry;

namespace Relief
{
    /// <summary>
    /// A bend edge at a corner and the length of it the corner relief consumes.
    /// </summary>
    internal sealed class ReliefEdge
    {
        public int EdgeIndex { get; set; }

        public double EdgeLength { get; set; }

        public Line Segment { get; set; }

        public double AngleDegrees { get; set; }

        public double Radius { get; set; }

        public double Setback { get; set; }

        public double Depth { get; set; }

        public double Length { get; set; }
    }
}
