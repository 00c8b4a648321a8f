using GalneVio.Core.Creation.NonManifoldConversion;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

namespace GalneVio.Core.Building;

/// <summary>
/// Build-wide parameters shared by every feature. Part defines basis; a features setting can override.
/// </summary>
public sealed class BuildGlobals
{
    public BuildGlobals(double thickness, double bendRadius)
    {
        Thickness = thickness;
        BendRadius = bendRadius;
    }

    /// <summary>Material thickness (mm). Normal evolution distance.</summary>
    public double Thickness { get; set; }
    /// <summary>Global bend radius (mm).</summary>
    public double BendRadius { get; set; }
    /// <summary>Flip material offset (default: outside the sheet).</summary>
    public bool FlipOffset { get; set; }
    /// <summary>Negates every bend's signed angle.</summary>
    public bool FlipBendDirection { get; set; }
    /// <summary>Edge-relief policy for the preprocessor.</summary>
    public EdgeReliefOptions? EdgeReliefOptions { get; set; }
    /// <summary>Corner-relief policy for the preprocessor.</summary>
    public CornerReliefOptions? CornerReliefOptions { get; set; }
    /// <summary>
    /// Not set by the constructor, so it stays null until assigned; ToPreprocessorOptions hands it
    /// on as it is.
    /// </summary>
    public List<double> HemDetectionWidths { get; set; }

    /// <summary>Projects the creation policies into the preprocessor's wire options.</summary>
    public NonManifoldPreprocessorOptions ToPreprocessorOptions()
    {
        // A new options object is built on every call, and EdgesToUnjoin always starts as an empty
        // list here.
        var options = new NonManifoldPreprocessorOptions
        {
            HemDetectionWidth = HemDetectionWidths,
            EdgesToUnjoin = new List<int>(),
        };
        // A null policy leaves the preprocessor options' own value for that property in place
        // rather than writing null into it.
        if (EdgeReliefOptions is not null) options.EdgeReliefOptions = EdgeReliefOptions;
        if (CornerReliefOptions is not null) options.CornerReliefOptions = CornerReliefOptions;
        return options;
    }

}
