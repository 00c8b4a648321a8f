namespace GalneVio.Core.Diagnostics
{
    /// <summary>
    /// Issue codes of the unroll diagnostics.
    /// </summary>
    internal static class ErrorCollector
    {
        /// <summary>Codes that several unroll steps report.</summary>
        internal static class CommonIssue
        {
            /// <summary>
            /// The value matches the constant's name, so a reported code reads the same as it does
            /// in source.
            /// </summary>
            public const string FLATTENING_FAILURE = "FLATTENING_FAILURE";
        }
    }
}
