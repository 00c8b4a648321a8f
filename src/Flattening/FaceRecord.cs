/*
 * One face's wedge at a corner, sweeping AngleSpan radians about Normal from edge slot StartEdge
 * to EndEdge.
 */
using Rhino.Geometry;

namespace Flattening
{
    internal sealed class FaceRecord
    {
        public int FaceIndex { get; set; }

        public Vector3d Normal { get; set; }

        public int StartEdge { get; set; }

        public int EndEdge { get; set; }

        public double AngleSpan { get; set; }

        /// <summary>
        /// Turns the direction a quarter turn about Normal toward the wedge's interior.
        /// </summary>
        public Vector3d ComputeCrossDirection(int edgeSlot, Vector3d direction)
        {
            Vector3d cross = edgeSlot == StartEdge ? Vector3d.CrossProduct(Normal, direction) : Vector3d.CrossProduct(direction, Normal);
            cross.Unitize();
            return cross;
        }
    }
}
