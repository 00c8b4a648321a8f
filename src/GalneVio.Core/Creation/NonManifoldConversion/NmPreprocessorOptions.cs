/*
 * Bundles settings for non-manifold preprocessing: hem detection widths, edge and corner relief
 * choices, and the indices of edges to unjoin.
 */
using GalneVio.Core.Creation.NonManifoldConversion.Relief;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using System.Collections.Generic;

namespace GalneVio.Core.Creation.NonManifoldConversion;

public class NmPreprocessorOptions
{
    // Detection parameters
    public List<double> HemDetectionWidth { get; set; }

    // Relief parameters
    public EdgeReliefOptions EdgeReliefOptions { get; set; } = new() { EdgeReliefShape = EdgeReliefShape.Basic };

    /// <summary>
    /// Corner relief is off by default, while edge relief defaults to the basic shape.
    /// </summary>
    public CornerReliefOptions CornerReliefOptions { get; set; } = new() { CornerReliefShape = CornerReliefShape.None };

    public List<int> EdgesToUnjoin { get; set; } = new List<int>();
}
