namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

/// <summary>
/// Controls non-manifold edge effect
/// </summary>
public class EdgeReliefOptions
{
    /// <summary>
    /// The shape of the relief geometry to be used at each non-manifold edge
    /// </summary>
    public EdgeReliefShape Shape { get; set; } = EdgeReliefShape.Basic;
    /// <summary>
    /// Length of the relief geometry from the edge
    /// </summary>
    public double? ReliefLength { get; set; }
    /// <summary>
    /// Angle of each fillet/bevel to each of the adjacent faces
    /// </summary>
    public double? ReliefAngle { get; set; }
    /// <summary>
    /// Radius of each fillet from tangent point to tangent point
    /// </summary>
    public double? FilletRadius { get; set; }
    /// <summary>
    /// The clear extension to be added at the edge of the relief geometry to the height of the gap.
    /// <br/> E.g. If the gap is 0.1mm, the extension can be up to 0.1.
    /// </summary>
    public double? ClearExtension { get; set; }
    /// <summary>
    /// The seam extension to be added at the edge of the relief geometry to the height of the gap.
    /// <br/> E.g. If the gap is 0.1mm, the extension can be up to 0.1.
    /// </summary>
    public double? SeamExtension { get; set; }
    public bool DuplicateEdgePointToClear { get; set; } = false;
    /// <summary>Width of the relief slot; null for half the thickness.</summary>
    public double? Width { get; set; }
    /// <summary>How far the relief reaches past the bend zone; null for half the thickness.</summary>
    public double? Setback { get; set; }
    /// <summary>Extra length where the flange borders a hole; null for the thickness.</summary>
    public double? InnerExtension { get; set; }
    /// <summary>Radius of the relief circle; null for 1.2 times the slot width.</summary>
    public double? CircleRadius { get; set; }
    /// <summary>How far the slot cuts in; null to derive it.</summary>
    public double? Depth { get; set; }
    /// <summary>Centres the slot on the end of the bend line.</summary>
    public bool CenterSlot { get; set; }

    // Older names of the same settings.
    public EdgeReliefShape EdgeReliefShape { get => Shape; set => Shape = value; }
    /// <summary>
    /// EdgeReliefCreator reads only these older names. Each reads and writes the same value as its
    /// newer counterpart, so setting either name changes both.
    /// </summary>
    public double? ReliefWidthOverride { get => Width; set => Width = value; }
    public double? BendReliefSetback { get => Setback; set => Setback = value; }
    public double? InnerReliefExtensionOverride { get => InnerExtension; set => InnerExtension = value; }
    /// <summary>
    /// CircleRadius only affects Circular. Filleted always uses half the slot width.
    /// </summary>
    public double? CircleRadiusOverride { get => CircleRadius; set => CircleRadius = value; }
    /// <summary>
    /// A set Depth is used exactly, skipping the derived depth and its cache. For Circular, Create
    /// still adds the circle radius on top.
    /// </summary>
    public double? ReliefDepthOverride { get => Depth; set => Depth = value; }
}
