/*
 * Holds the settings for the non-manifold preprocessing step, with defaults for every field so
 * that a new instance needs no setup.
 */
using System.Collections.Generic;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

namespace GalneVio.Core.Creation.NonManifoldConversion;
public class NonManifoldPreprocessorOptions
{
    public EdgeReliefOptions EdgeRelief { get; set; } = new EdgeReliefOptions()
    { Shape = EdgeReliefShape.Basic };
    /// <summary>
    /// Corner reliefs start switched off, while edge reliefs start with the Basic shape.
    /// </summary>
    public CornerReliefOptions CornerRelief { get; set; } = new CornerReliefOptions()
    { Shape = CornerReliefShape.None };
    /// <summary>
    /// The lists start empty rather than null, so callers can add items without a null check.
    /// </summary>
    public List<double> TargetThicknesses { get; set; } = new();
    public List<int> SkipCornerIndices { get; set; } = new List<int>();
}
