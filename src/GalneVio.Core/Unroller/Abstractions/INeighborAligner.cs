/*
 * Declares computing a Rhino transform from two unrolled face results and the edge they share; the
 * options argument defaults to null.
 */
using GalneVio.Core.Graph;
using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Abstractions {
    
    public interface INeighborAligner {

        Transform CalculateAlignment(
            UnrollFaceResult currentFace,
            UnrollFaceResult neighborFace,
            EdgeNode sharedEdge,
            AlignmentOptions options = null
        );
    }

}
