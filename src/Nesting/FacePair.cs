using System;

namespace Nesting;

/// <summary>
/// Order-independent key identifying a pair of adjacent faces.
/// </summary>
public readonly struct FacePair : IEquatable<FacePair>
{
    /// <summary>
    /// The smaller of the two face indices.
    /// </summary>
    public readonly int Low;

    /// <summary>
    /// The larger of the two face indices.
    /// </summary>
    public readonly int High;

    public FacePair(int faceIndexA, int faceIndexB)
    {
        // Sorting the two indices makes (a, b) and (b, a) equal with the same hash; equal indices
        // give Low == High.
        if (faceIndexA <= faceIndexB)
        {
            Low = faceIndexA;
            High = faceIndexB;
            return;
        }

        Low = faceIndexB;
        High = faceIndexA;
    }

    public bool Equals(FacePair other) => Low == other.Low && High == other.High;

    public override bool Equals(object obj) => obj is FacePair other && Equals(other);

    public override int GetHashCode()
    {
        // Unchecked so the hash wraps on overflow instead of throwing in checked builds.
        unchecked
        {
            return (17 * 31 + Low.GetHashCode()) * 31 + High.GetHashCode();
        }
    }
}
