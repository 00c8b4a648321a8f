namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

/// <summary>
/// Kind of an edge that meets at a corner.
/// </summary>
public enum CornerEdgeKind
{
    Seam,
    /// <summary>
    /// Naked shares this value, so a switch cannot list both.
    /// </summary>
    Free,
    Bend,
    /// <summary>An edge with one face, the same as <see cref="Free"/>.</summary>
    Naked = Free
}
