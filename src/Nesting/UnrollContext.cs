using System.Collections.Generic;
using Common;
using Rhino.Geometry;

namespace Nesting
{
    /// <summary>
    /// Common unroll parameter object.
    /// </summary>
    internal class UnrollContext
    {
        /// <summary>
        /// Unrolled (flattened) face geometry.
        /// </summary>
        public Brep FlatFace { get; set; }

        /// <summary>
        /// Boundary curves of the part.
        /// </summary>
        public Curve[] BoundaryCurves { get; set; }

        /// <summary>
        /// States of the bend segments.
        /// </summary>
        public List<BendSegmentState> FlangeEdges { get; set; }

        /// <summary>
        /// Map of edge indices.
        /// </summary>
        public Dictionary<int, int> EdgeIndexMap { get; set; }

        /// <summary>
        /// K-factor used for unrolling this face.
        /// </summary>
        public double KFactor { get; set; }

        /// <summary>
        /// Whether unrolling succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if unrolling failed.
        /// </summary>
        public string ErrorMessage { set; get; }

        /// <summary>
        /// Analytic fallback of the unroll.
        /// </summary>
        public AnalyticFallback FallbackEvent { get; set; }

        /// <summary>
        /// Bend context of the unroll.
        /// </summary>
        internal BendContext Metrics { get; set; }
    }
}
