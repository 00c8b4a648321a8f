using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using Rhino.Geometry;

namespace Relief
{
    /// <summary>
    /// One edge flanking a corner cut, as seen from one face.
    /// </summary>
    internal sealed class CornerVertex
    {
        public CornerEdgeKind Kind { get; set; }

        /// <summary>Direction of the edge away from the corner.</summary>
        public Vector3d Direction { get; set; }

        /// <summary>Index of the Brep edge, or -1 for a seam through a face.</summary>
        public int EdgeIndex { get; set; }

        /// <summary>Direction across the edge into the face.</summary>
        public Vector3d CrossDirection { get; set; }

        public double Offset { get; set; }

        public double Setback { get; set; }

        public double Extent { get; set; }

        public Point3d Position { get; set; }
    }
}
