/*
 * Holds three consecutive face nodes, the two edge links between them and an angle, all set once
 * in the constructor and read-only afterwards. BendPairInfoReads mirrors five of these properties
 * as extension methods for method-call syntax; the angle has no such reader.
 */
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

        /// <summary>
        /// No argument is checked; nulls are stored as given.
        /// </summary>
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

    /// <summary>
    /// The accessor-method reads of <see cref="BendPairInfo"/>.
    /// </summary>
    internal static class BendPairInfoReads
    {
        public static FaceNode FirstNode(this BendPairInfo pair) => pair.FirstNode;
        public static FaceNode SecondNode(this BendPairInfo pair) => pair.SecondNode;
        public static FaceNode ThirdNode(this BendPairInfo pair) => pair.ThirdNode;
        public static EdgeLink FirstSurface(this BendPairInfo pair) => pair.FirstSurface;
        public static EdgeLink SecondSurface(this BendPairInfo pair) => pair.SecondSurface;
    }
}
