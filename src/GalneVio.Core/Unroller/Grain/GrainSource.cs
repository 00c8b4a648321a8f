namespace GalneVio.Core.Unroller.Grain
{
    /// <summary>
    /// Where the grain direction of a flat pattern comes from.
    /// </summary>
    public enum GrainSource
    {
        /// <summary>Set on the sheet's properties.</summary>
        Declared,

        /// <summary>Across the bend lines.</summary>
        AcrossBends,

        /// <summary>Along the long side of the flat.</summary>
        LongSide
    }
}
