using Rhino.Geometry;

namespace Relief
{
    /// <summary>
    /// The relief cut of one corner in one face: the corner point, the outside
    /// point and the two edges that flank the cut.
    /// </summary>
    internal sealed class CornerGeometry
    {
        public int Ordinal { get; set; }

        public Point3d Origin { get; set; }

        public Point3d Anchor { get; set; }

        /// <summary>
        /// Start and end are the two flanking edges from the summary, each described from this
        /// face.
        /// </summary>
        public CornerVertex StartVertex { get; set; }

        public CornerVertex EndVertex { get; set; }

        public Polyline Outline { get; set; }
    }
}
