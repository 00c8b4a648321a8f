/*
 * Holds one vertex's analysis: incident edges, whose list positions are the slot numbers
 * FaceRecord.StartEdge and EndEdge use, the face wedges in walk order, their summed Angle, and the
 * resulting class with its text.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

namespace Flattening
{
    internal sealed class BrepCorner
    {
        /// <summary>
        /// Readonly, so slots stay stable while seams are appended; FaceLoop, by contrast, is
        /// replaced wholesale.
        /// </summary>
        private readonly List<CornerEdgeInfo> edges = new List<CornerEdgeInfo>();

        private List<FaceRecord> faceLoop = new List<FaceRecord>();

        public int VertexIndex { get; set; }

        public Point3d Position { get; set; }

        public List<CornerEdgeInfo> Edges
        {
            get { return edges; }
        }

        public List<FaceRecord> FaceLoop
        {
            get { return faceLoop; }
            set { faceLoop = value; }
        }

        public bool IsClosed { get; set; }

        public double Angle { get; set; }

        public CornerClass Classification { get; set; }

        public string Description { get; set; }

        public string Details { get; set; }
    }
}
