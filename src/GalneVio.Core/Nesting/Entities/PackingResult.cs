namespace GalneVio.Core.Nesting.Entities;

/// <summary>
/// Result of a packing optimization
/// </summary>
public class PackingResult
{
    public PackingResult()
    {
        // Starts as an empty list rather than null, so callers can read Count and iterate even
        // when nothing was packed.
        PackedShapes = new();
    }
    
    /// <summary>
    /// List of packed shapes with transformations applied
    /// </summary>
    public List<PackingShape> PackedShapes { get; set; }
    
    /// <summary>
    /// Total cost metric (lower is better)
    /// </summary>
    public double TotalCost { get; set; }
    
    /// <summary>
    /// Bounding box area of the packed result
    /// </summary>
    public double BoundingBoxArea { get; set; }
    
    /// <summary>
    /// Packing efficiency (0.0 to 1.0)
    /// </summary>
    public double Efficiency { get; set; }
    
    /// <summary>
    /// Number of iterations performed
    /// </summary>
    public int Iterations { get; set; }
    
    /// <summary>
    /// Computation time in milliseconds
    /// </summary>
    public double ComputeTimeMs { get; set; }
}
