namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

/// <summary>
/// Shape of the relief cut at a corner.
/// </summary>
public enum CornerReliefShape
{
    /// <summary>
    /// None cuts nothing; Process then only reports miter midpoints.
    /// </summary>
    None,
    Round,
    Square,
    ConstantWidth
}
