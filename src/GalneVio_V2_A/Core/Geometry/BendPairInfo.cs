using Nesting;
using GalneVio.Core.FaceNodes;

namespace Flattening
{
    /// <summary>
    /// Drei aufeinanderfolgende Faces mit ihren beiden Biegekanten und dem Winkel.
    /// </summary>
    internal class BendPairInfo
    {
        public FaceNode FirstNode { get; }
        public FaceNode SecondNode { get; }
        public FaceNode ThirdNode { get; }
        public EdgeLink FirstSurface { get; }
        public EdgeLink SecondSurface { get; }
        public double Angle { get; }

        public BendPairInfo(FaceNode firstNode, FaceNode secondNode, FaceNode thirdNode, EdgeLink firstSurface, EdgeLink secondSurface, double angle)
        {
            FirstNode = firstNode;
            SecondNode = secondNode;
            ThirdNode = thirdNode;
            FirstSurface = firstSurface;
            SecondSurface = secondSurface;
            Angle = angle;
        }
    }
}
