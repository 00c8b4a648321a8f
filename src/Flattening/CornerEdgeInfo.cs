namespace Flattening
{
    using Rhino.Geometry;
    using GalneVio.Core;
    using GalneVio.Core.Creation.NonManifoldConversion.Relief;

    /// <summary>
    /// Holds the data of a corner edge used for relief operations.
    /// </summary>
    internal sealed class CornerEdgeInfo
    {
        /// <summary>Kind of corner edge.</summary>
        public GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner.CornerEdgeKind Kind { get; set; }

        /// <summary>Direction vector of the corner edge.</summary>
        public Vector3d Direction { get; set; }

        /// <summary>Index of the edge, or -1 if unspecified.</summary>
        public int Index { get; set; } = -1;

        /// <summary>Corner point.</summary>
        public Point3d Point { get; set; }

        /// <summary>Length of the corner edge.</summary>
        public double Length { get; set; }

        /// <summary>Angle (radians) between the normals of the two faces at the corner edge.</summary>
        public double Angle { get; set; }

        /// <summary>Bend radius at the corner edge.</summary>
        public double Radius { get; set; }

        /// <summary>Line segment of the corner edge.</summary>
        public Line Segment { get; set; }

        /// <summary>Indicates whether the corner edge is flipped.</summary>
        public bool IsFlipped { get; set; }
    }
}
