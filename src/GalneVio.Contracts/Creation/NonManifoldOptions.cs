using System.Collections.Generic;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

namespace GalneVio.Contracts.Creation
{
    /// <summary>
    /// Options of the non-manifold (surface model) to sheet conversion.
    /// </summary>
    public class NonManifoldOptions
    {
        /// <summary>Index of the face the sheet is built from; -1 picks the largest face.</summary>
        public int RootFace { get; set; }

        /// <summary>Puts the thickness on the other side of the surfaces.</summary>
        public bool FlipOffset { get; set; }

        /// <summary>Reverses which way the bends count as bent.</summary>
        public bool FlipBendDirection { get; set; }

        /// <summary>Distances between parallel edges that make a hem; empty makes none.</summary>
        public List<double> HemDetectionWidths { get; set; } = new List<double>();

        /// <summary>Edge relief policy; Basic reliefs with automatic sizes by default.</summary>
        public EdgeReliefOptions EdgeReliefOptions { get; set; } = new EdgeReliefOptions();

        /// <summary>Corner relief policy; no corner relief by default.</summary>
        public CornerReliefOptions CornerReliefOptions { get; set; } = new CornerReliefOptions();
    }
}
