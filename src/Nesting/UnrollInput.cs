using Common;
using GalneVio.Core.FaceNodes;
using System.Collections.Generic;

namespace Nesting
{
    /// <summary>
    /// Holds utilization-related information during unroll. Little to no more than <see cref="FaceNodePartition"/>.
    /// </summary>
    internal class UnrollInput
    {
        /// <summary>
        /// Curve records by edge link.
        /// </summary>
        public Dictionary<EdgeLink, CurveRecord> FacesByKey { get; set; } = new Dictionary<EdgeLink, CurveRecord>();

        /// <summary>
        /// Edge links in traversal order.
        /// </summary>
        public List<EdgeLink> FaceKeys { get; set; } = new List<EdgeLink>();

        /// <summary>
        /// Curves collected during unroll.
        /// </summary>
        public List<Rhino.Geometry.Curve> Curves { get; set; } = new List<Rhino.Geometry.Curve>();
    }

    /// <summary>
    /// Common tracked unroll information acquired during unroll that might not be useful for building geometry.
    /// </summary>
    internal class FaceNodePair
    {
        /// <summary>
        /// Context face node.
        /// </summary>
        public GalneVio.Core.FaceNodes.FaceNode FirstNode { get; set; }
        /// <summary>
        /// Target face node.
        /// </summary>
        public GalneVio.Core.FaceNodes.FaceNode SecondNode { get; set; }
        /// <summary>
        /// Intermediate junction that conencts two nodes.
        /// </summary>
        public EdgeLink Key { get; set; }
    }
}
