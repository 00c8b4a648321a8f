namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public partial class OBSOLETE_NonManifoldToSheet_UntilV0_5
    {
        public partial class SolveResults
        {
            /// <summary>
            /// Gets or sets the resulting sheet, or <see langword="null"/> on failure.
            /// </summary>
            public global::Nesting.Sheet Sheet { get; set; }
        }
    }
}
