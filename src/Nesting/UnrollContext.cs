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
        /// Original, unmodified brep representing the 3D part to be unrolled.
        /// </summary>
        public Brep SourceBrep { get; set; }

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
        /// Sheet thickness.
        /// </summary>
        public double Thickness { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the part has hems.
        /// </summary>
        public bool HasHems { get; set; }

        /// <summary>
        /// Label of the unroll.
        /// </summary>
        public string Label { set; get; }

        /// <summary>
        /// Analytic fallback of the unroll.
        /// </summary>
        public AnalyticFallback Model { get; set; }

        /// <summary>
        /// Bend context of the unroll.
        /// </summary>
        internal BendContext Metrics { get; set; }
    }
}
