namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// How an unrolled flat is placed (the Unroller's Orient input).
    /// </summary>
    public enum FlatOrientation
    {
        None = 0,
        BendAxes = 1,
        MinBoundingBox = 2,
        LongestEdge = 3,
        Reference = 4
    }

    /// <summary>
    /// What an unroll does when a face fails.
    /// </summary>
    public enum UnrollErrorHandling
    {
        /// <summary>Reports every failing face after the walk, then aborts.</summary>
        Strict = 0,

        /// <summary>Aborts at the first failing face.</summary>
        FailFast = 1
    }
}
