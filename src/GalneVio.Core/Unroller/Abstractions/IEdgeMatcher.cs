/*
 * Declares matching an array of flat curves against tracked curves, using an int-to-int curve
 * mapping, into one result.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Abstractions {
    public interface IEdgeMatcher {

        EdgeMatchResult MatchEdges(
            Curve[] flatCurves,
            IEnumerable<TrackedCurve> trackedCurves,
            Dictionary<int, int> curveMapping);
    }

}
