using System.Collections.Generic;
using Rhino.Geometry;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
/// <summary>
/// A mutable settings object shared by reference. The processor reads the shape on each Process
/// call rather than copying it when it is constructed.
/// </summary>
public sealed class CornerReliefOptions
{
    /// <summary>
    /// Shape and the CornerReliefShape alias read and write this same value. The processor switches
    /// on the alias.
    /// </summary>
    public CornerReliefShape Shape { get; set; }
    
    public double ReliefTrimLength { get; set; }
    public double ReliefAngle { get; set; }

    /// <summary>Cuts a relief at every corner where bends meet.</summary>
    public bool Automatic { get; set; }
    /// <summary>Picks a seam for every closed corner that has none.</summary>
    public bool AutoSeams { get; set; }
    /// <summary>Points on faces that lap over their seam.</summary>
    public List<Point3d> Overlaps { get; set; } = new List<Point3d>();
    /// <summary>Lines where closed corners are cut open.</summary>
    public List<Line> Seams { get; set; } = new List<Line>();
    /// <summary>Reach of a relief past the bend zone; null for half the thickness, at least 0.5 mm.</summary>
    public double? Margin { get; set; }
    /// <summary>Gap between the two sides of a seam; null for half the thickness, at least 0.4 mm.</summary>
    public double? SeamGap { get; set; }
    /// <summary>Radius on the relief's inside corners; null for half the margin.</summary>
    public double? CornerRadius { get; set; }

    // Older name of the same setting.
    public CornerReliefShape CornerReliefShape { get => Shape; set => Shape = value; }
}
