namespace Flattening
{
    /// <summary>
    /// Class of a corner; the first three can be relieved.
    /// </summary>
    internal enum CornerClass
    {
        Open,
        Seam,
        Flat,
        Overlap,
        /// <summary>
        /// Any recorded problem or note ends here, and such corners get no relief geometry.
        /// </summary>
        Unsupported
    }
}
