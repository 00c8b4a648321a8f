using System.Collections.Generic;

namespace Relief
{
    /// <summary>
    /// Sizes the corner reliefs are planned with.
    /// </summary>
    internal sealed class CornerTolerances
    {
        public double Gap { get; set; }

        public double Overlap { get; set; }

        public double Margin { get; set; }

        /// <summary>Faces that lap over their seam.</summary>
        public HashSet<int> SelectedIds { get; set; } = new HashSet<int>();
    }
}
