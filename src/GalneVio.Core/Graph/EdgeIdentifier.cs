using System;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Immutable struct representing a normalized face pair identifier.
    /// Ensures consistent lookup regardless of face order: EdgeIdentifier(1,2) == EdgeIdentifier(2,1)
    /// </summary>
    public readonly struct EdgeIdentifier : IEquatable<EdgeIdentifier>
    {
        public readonly int FaceAIndex;
        public readonly int FaceBIndex;

        /// <summary>
        /// Creates a normalized edge identifier where FaceAIndex <= FaceBIndex.
        /// </summary>
        public EdgeIdentifier(int faceAIndex, int faceBIndex)
        {
            // Sorting the pair makes (2,1) equal to (1,2) with the same hash, so callers need not
            // care which face is A.
            if (faceAIndex <= faceBIndex)
            {
                FaceAIndex = faceAIndex;
                FaceBIndex = faceBIndex;
            }
            else
            {
                FaceAIndex = faceBIndex;
                FaceBIndex = faceAIndex;
            }
        }

        public bool Equals(EdgeIdentifier other)
        {
            return FaceAIndex == other.FaceAIndex && FaceBIndex == other.FaceBIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is EdgeIdentifier other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing. For (1,2): 17*31+1 = 528, then 528*31+2 = 16370.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + FaceAIndex.GetHashCode();
                hash = hash * 31 + FaceBIndex.GetHashCode();
                return hash;
            }
        }
    }
}
