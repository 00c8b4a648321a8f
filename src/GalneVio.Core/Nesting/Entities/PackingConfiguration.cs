using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Entities;

/// <summary>
/// Configuration parameters for packing optimization
/// </summary>
public class PackingConfiguration
{
    /// <summary>
    /// Minimum spacing between shapes in units (default: 1.0)
    /// </summary>
    public double MinimumSpacing { get; set; } = 1.0;
    
    /// <summary>
    /// Minimum hole area to consider for nesting in square units (default: 100.0)
    /// Only holes larger than this threshold will be considered as nesting spaces
    /// </summary>
    public double MinimumHoleArea { get; set; } = 100.0;
    
    /// <summary>
    /// Maximum optimization iterations (default: 1000)
    /// </summary>
    public int MaxIterations { get; set; } = 1000;
    
    /// <summary>
    /// Number of rotation steps to try for each shape (default: 8)
    /// 8 = 45° increments (0°, 45°, 90°, 135°, 180°, 225°, 270°, 315°)
    /// </summary>
    public int RotationSteps { get; set; } = 8;
    
    /// <summary>
    /// Whether to allow shape flipping (default: false)
    /// </summary>
    public bool AllowFlipping { get; set; } = false;
    
    /// <summary>
    /// Container boundary (null = unconstrained)
    /// </summary>
    public Rectangle3d? ContainerBounds { get; set; } = null;
    
    /// <summary>
    /// Container margin from edges
    /// </summary>
    public double ContainerMargin { get; set; } = 0.0;
    
    /// <summary>
    /// Convergence tolerance
    /// </summary>
    public double Tolerance { get; set; } = 1e-6;
    
    /// <summary>
    /// Whether to use per-shape custom spacing
    /// </summary>
    public bool UsePerShapeSpacing { get; set; } = false;

    /// <summary>
    /// Whether to allow placing parts inside closed holes
    /// </summary>
    public bool EnableInsideNesting { get; set; } = false;

    /// <summary>
    /// Whether to use GPU acceleration (default: false)
    /// </summary>
    public bool UseGPU { get; set; } = false;
}
