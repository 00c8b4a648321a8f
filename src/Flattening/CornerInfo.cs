using Rhino.Geometry;

namespace Flattening
{
    /// <summary>
    /// What a corner preview shows of a corner: its point, class, problem and seam.
    /// </summary>
    internal class CornerInfo
    {
        public Point3d Apex { get; set; }

        public CornerClass Classification { get; set; }

        public string Summary { get; set; }

        public string Details { get; set; }

        public Line? Axis { get; set; }

        /// <summary>
        /// These accessors only return the matching properties, so the property and method forms
        /// always agree.
        /// </summary>
        public Point3d Point() => Apex;

        public CornerClass Class() => Classification;

        public string Problem() => Summary;

        public string ProblemDetail() => Details;

        public Line? SeamLine() => Axis;
    }
}
