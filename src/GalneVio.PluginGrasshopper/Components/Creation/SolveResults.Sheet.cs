using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    // The sheet that each creation component's worker hands to its collect pass.
    public partial class GH_PolylineToSheet
    {
        public partial class SolveResults
        {
            /// <summary>
            /// Set only when the build succeeds. SolveInstance outputs nothing while it is null.
            /// </summary>
            public Sheet Sheet { get; set; }
        }
    }

    public partial class GH_ManifoldToSheet
    {
        public partial class SolveResults
        {
            public Sheet Sheet { get; set; }
        }
    }

    public partial class GH_NonManifoldToSheet
    {
        public partial class SolveResults
        {
            /// <summary>
            /// Stays null when Compute catches an exception, and in that case Error holds the
            /// message.
            /// </summary>
            public Sheet Sheet { get; set; }
        }
    }
}
