using System.Collections.Generic;
using Flattening;

namespace Relief
{
    /// <summary>
    /// The relief planned for one corner: its cuts per face, the bend edges it
    /// consumes and the seams it opens, or the problem that stops it.
    /// </summary>
    internal sealed class CornerRelief : CornerInfo
    {
        public double AngleDegrees { get; set; }

        public bool IsClosed { get; set; }

        public double SeamOffset { get; set; }

        /// <summary>
        /// These lists are get-only and start empty, so they are never null; callers fill them in
        /// place.
        /// </summary>
        public List<ReliefEdge> Edges { get; } = new List<ReliefEdge>();

        public List<CornerGeometry> Geometries { get; } = new List<CornerGeometry>();

        public List<CornerSegment> Segments { get; } = new List<CornerSegment>();

        /// <summary>Records a problem: the first summary stays, the details add up.</summary>
        public void AppendText(string summary, string details)
        {
            // Only the first summary is kept; any later one is dropped.
            Summary ??= summary;
            // Details are joined with one space: "a" then "b" gives "a b". A null after "a" gives
            // "a " with a trailing space.
            Details = Details == null ? details : Details + " " + details;
        }
    }

    /// <summary>
    /// The accessor-method reads of the corner relief types.
    /// </summary>
    internal static class CornerReliefReads
    {
        /// <summary>
        /// Each read returns the stored value itself. Geometries hands back the live list, so
        /// adding to the result changes the relief.
        /// </summary>
        public static List<CornerGeometry> Geometries(this CornerRelief relief) => relief.Geometries;

        public static Rhino.Geometry.Point3d Apex(this CornerRelief relief) => relief.Apex;

        public static int Ordinal(this CornerGeometry corner) => corner.Ordinal;

        public static Rhino.Geometry.Point3d Origin(this CornerGeometry corner) => corner.Origin;

        public static Rhino.Geometry.Point3d Anchor(this CornerGeometry corner) => corner.Anchor;

        public static CornerVertex StartVertex(this CornerGeometry corner) => corner.StartVertex;

        public static CornerVertex EndVertex(this CornerGeometry corner) => corner.EndVertex;

        public static GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner.CornerEdgeKind Kind(this CornerVertex vertex) => vertex.Kind;

        public static Rhino.Geometry.Vector3d Direction(this CornerVertex vertex) => vertex.Direction;

        public static Rhino.Geometry.Vector3d CrossDirection(this CornerVertex vertex) => vertex.CrossDirection;

        public static int EdgeIndex(this CornerVertex vertex) => vertex.EdgeIndex;

        public static double Offset(this CornerVertex vertex) => vertex.Offset;

        public static double Setback(this CornerVertex vertex) => vertex.Setback;

        public static double Extent(this CornerVertex vertex) => vertex.Extent;

        public static Rhino.Geometry.Point3d Position(this CornerVertex vertex) => vertex.Position;
    }
}
