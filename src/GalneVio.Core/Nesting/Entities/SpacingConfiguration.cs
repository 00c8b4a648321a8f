namespace GalneVio.Core.Nesting.Entities;

/// <summary>
/// Configuration for per-shape spacing and container margins
/// </summary>
public class SpacingConfiguration
{
    /// <summary>
    /// Create a uniform spacing configuration (same gap for all shapes)
    /// </summary>
    public static PackingConfiguration CreateUniform(double gap)
    {
        // Each factory sets only the named fields. Everything else keeps the PackingConfiguration
        // defaults, such as MinimumHoleArea 100, MaxIterations 1000 and RotationSteps 8.
        return new PackingConfiguration
        {
            MinimumSpacing = gap,
            UsePerShapeSpacing = false
        };
    }
    
    /// <summary>
    /// Create a configuration with separate container margins and shape gaps
    /// </summary>
    public static PackingConfiguration CreateWithMargins(
        double shapeGap, 
        double containerMargin)
    {
        // The container margin is separate from the shape-to-shape gap.
        return new PackingConfiguration
        {
            MinimumSpacing = shapeGap,
            ContainerMargin = containerMargin,
            UsePerShapeSpacing = false
        };
    }
    
    /// <summary>
    /// Create per-shape spacing configuration (individual gaps for each shape)
    /// Use with ApplyCustomSpacing() to customize individual shapes
    /// </summary>
    public static PackingConfiguration CreatePerShape(double defaultGap = 1.0)
    {
        // Only raises the flag. The actual per-shape gaps are read from each PackingShape.Spacing.
        return new PackingConfiguration
        {
            MinimumSpacing = defaultGap,
            UsePerShapeSpacing = true
        };
    }
    
    /// <summary>
    /// Apply custom spacing values to shapes
    /// </summary>
    public static void ApplyCustomSpacing(List<PackingShape> shapes, 
        List<double> spacingValues)
    {
        // Stops at the shorter list. Extra shapes keep their current Spacing, and extra values are
        // ignored.
        for (int i = 0; i < shapes.Count && i < spacingValues.Count; i++)
        {
            shapes[i].Spacing = spacingValues[i];
        }
    }
    
    /// <summary>
    /// Apply uniform spacing to all shapes
    /// </summary>
    public static void ApplyUniformSpacing(List<PackingShape> shapes, double spacing)
    {
        // Mutates the given shapes in place.
        foreach (var shape in shapes)
        {
            shape.Spacing = spacing;
        }
    }
}
