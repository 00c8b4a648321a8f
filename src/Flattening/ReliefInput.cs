/*
 * Pairs a CornerInfo with a list of curves, both kept as passed without copying, so callers can
 * still change the list's contents.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Flattening
{
    internal sealed class ReliefInput
    {
        private readonly CornerInfo context;

        private readonly List<Curve> curves;

        internal ReliefInput(CornerInfo context, List<Curve> curves)
        {
            this.context = context;
            this.curves = curves;
        }

        public CornerInfo Context
        {
            get { return context; }
        }

        public List<Curve> Curves
        {
            get { return curves; }
        }
    }
}
