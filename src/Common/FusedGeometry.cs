using System.Collections.Generic;
using Rhino.Geometry;

namespace Common
{
    /// <summary>
    /// Edge lines of all unrolled faces as individual curves.
    /// </summary>
    public class EdgeLineCurves
    {
        private readonly IReadOnlyList<Curve> _curves;

        /// <summary>
        /// The given list is stored by reference, so later changes made by the caller show through
        /// Curves.
        /// </summary>
        public EdgeLineCurves(List<Curve> curves)
        {
            // A null list becomes an empty one, so Curves is never null.
            _curves = curves ?? new List<Curve>();
        }

        public IReadOnlyList<Curve> Curves => _curves;
    }

    /// <summary>
    /// Flat outline curves of all unrolled faces as individual curves.
    /// </summary>
    public class OutlineCurves
    {
        private readonly IReadOnlyList<Curve> _curves;

        public OutlineCurves(List<Curve> curves)
        {
            // Same null-to-empty rule as EdgeLineCurves.
            _curves = curves ?? new List<Curve>();
        }

        public IReadOnlyList<Curve> Curves => _curves;
    }
}
