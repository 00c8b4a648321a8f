namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

/// <summary>
/// Controls the generated geometry's shape.
/// </summary>
public enum EdgeReliefShape
{
    /// <summary>
    /// The aliases share these four values, so a switch only needs to handle the four primary
    /// members.
    /// </summary>
    None,
    Basic,
    Filleted,
    Circular,
    // Older names of the same shapes.
    Rectangle = Basic,
    Flat = Basic,
    Obround = Filleted,
    Circle = Circular,
    Rounded = Circular
}
