using Clipper2Lib;

namespace Nesting;

/// <summary>
/// The Clipper2 operations the nester places parts with (no-fit polygon, offset,
/// difference, union); <see cref="Model.NfpCalculator"/> does them.
/// </summary>
internal interface IClipperOperations
{
    Paths64 ComputeNoFitPolygon(Path64 stationary, Path64 orbiting);

    /// <summary>
    /// Delta is in the same integer units as the path; a negative delta shrinks it.
    /// </summary>
    Paths64 InflatePath(Path64 path, long delta);

    Paths64 SubtractPaths(Paths64 subject, Paths64 clip);

    Paths64 UnionPaths(Paths64 paths);
}
