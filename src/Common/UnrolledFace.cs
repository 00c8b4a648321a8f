/*
 * Holds the mutable unroll state of one face, whose transform starts as identity and is composed
 * with later placements.
 */
using System.Collections.Generic;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Common
{
    #region Data Classes

    /// <summary>
    /// Unrolled state of one face.
    /// </summary>
    public class UnrolledFace
    {
        private readonly FaceNode _face;
        /// <summary>
        /// Created once and never replaced, so copies must fill it entry by entry.
        /// </summary>
        private readonly Dictionary<EdgeLink, CurveRecord> _edges = new Dictionary<EdgeLink, CurveRecord>();

        public UnrolledFace(FaceNode face)
        {
            _face = face;
            // Identity keeps the first composed placement, xform times Transform, equal to xform
            // itself.
            Transform = Transform.Identity;
        }

        public double KFactor { get; set; }

        public Line EdgeLine { get; set; }

        public List<Curve> Curves { get; set; }

        public FaceNode Face => _face;

        public Brep Brep { get; set; }

        public Dictionary<EdgeLink, CurveRecord> Edges => _edges;

        public Transform Transform { get; set; }
    }

    #endregion
}
