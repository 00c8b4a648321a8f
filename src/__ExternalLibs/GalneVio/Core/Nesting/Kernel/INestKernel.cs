using Clipper2Lib;

namespace GalneVio.Core.Nesting.Kernel
{
    /// <summary>
    /// Clipper2 operations needed by No-Fit-Polygon placement, kept behind an
    /// interface so another no-fit core can be dropped in without rewriting
    /// the rest of the nester.
    /// </summary>
    public interface INestKernel
    {
        /// <summary>
        /// The No-Fit Polygon: the set of positions of the
        /// <paramref name="moving"/> path's reference point at which the
        /// moving part's filled area intersects <paramref name="fixedPart"/>'s
        /// filled area.
        /// </summary>
        Paths64 NoFitPolygon(Path64 fixedPart, Path64 moving);

        /// <summary>
        /// Grows (positive <paramref name="delta"/>) or shrinks (negative) every
        /// closed path by <paramref name="delta"/> grid units with miter joins.
        /// The input path is not modified.
        /// </summary>
        Paths64 Offset(Path64 path, long delta);

        /// <summary>
        /// In the Clipper2 kernel, the area of subject not covered by clip, using the non-zero fill
        /// rule.
        /// </summary>
        Paths64 Difference(Paths64 subject, Paths64 clip);
        /// <summary>
        /// In the Clipper2 kernel, merges overlapping paths into outer rings and holes, using the
        /// non-zero fill rule.
        /// </summary>
        Paths64 Union(Paths64 paths);
    }
}
