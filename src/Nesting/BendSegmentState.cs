using Rhino.Geometry;

namespace Nesting
{
    /// <summary>
    /// State of a single bend segment: its centerline, owning edge link,
    /// index, direction and origin.
    /// </summary>
    internal class BendSegmentState
    {
        /// <summary>
        /// Centerline and Owner stay null until set; Direction and Origin default to zero-valued
        /// structs.
        /// </summary>
        public Curve Centerline { get; set; }

        public EdgeLink Owner { get; set; }

        public int Index { get; set; }

        public Vector3d Direction { get; set; }

        public Point3d Origin { get; set; }
    }
}
