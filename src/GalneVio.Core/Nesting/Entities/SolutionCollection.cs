using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Entities;

/// <summary>
/// Manages a collection of N candidate solutions in a 3D tensor
/// Based on SparroW's approach for parallel optimization
/// </summary>
public class SolutionCollection
{
    /// <summary>
    /// Xyt and BoundaryParams stay null here, so NSolutions, NShapes and NBoundaryDOF report 0
    /// until they are assigned.
    /// </summary>
    public SolutionCollection()
    {
        // Initialize empty; callers should set these.
        ShapeTemplates = new List<PackingShape>();
    }
    /// <summary>
    /// 3D tensor storing all solutions: [NSolutions, NShapes, 3]
    /// Dimension 3: [x, y, rotation]
    /// </summary>
    public double[,,] Xyt { get; set; } = null!;
    
    /// <summary>
    /// Boundary parameters for each solution: [NSolutions, NBoundaryDOF]
    /// For rectangle: [width, height]
    /// </summary>
    public double[,] BoundaryParams { get; set; } = null!;
    
    /// <summary>
    /// Whether boundary is fixed (true) or variable (false)
    /// </summary>
    public bool UseFixedBoundary { get; set; }
    
    /// <summary>
    /// Template shapes defining base geometry (Boundary, Holes, Spacing)
    /// Position and Rotation will be applied from Xyt during materialization
    /// </summary>
    public List<PackingShape> ShapeTemplates { get; set; } = null!;
    
    /// <summary>
    /// Number of solutions in collection
    /// </summary>
    public int NSolutions => Xyt?.GetLength(0) ?? 0;
    
    /// <summary>
    /// Number of shapes per solution
    /// </summary>
    public int NShapes => Xyt?.GetLength(1) ?? 0;
    
    /// <summary>
    /// Number of boundary degrees of freedom
    /// </summary>
    public int NBoundaryDOF => BoundaryParams?.GetLength(1) ?? 0;
    
    /// <summary>
    /// Create a new solution collection
    /// </summary>
    public static SolutionCollection Create(List<PackingShape> shapes, int nSolutions, 
        bool useFixedBoundary = false)
    {
        // Only the list is copied, not the shapes. Templates stay the caller's PackingShape
        // objects. Xyt starts zero-filled, with every shape at the origin and rotation 0.
        // BoundaryParams always has two columns, width and height.
        var collection = new SolutionCollection
        {
            ShapeTemplates = new List<PackingShape>(shapes),
            Xyt = new double[nSolutions, shapes.Count, 3],
            BoundaryParams = new double[nSolutions, 2],
            UseFixedBoundary = useFixedBoundary
        };
        
        return collection;
    }
    
    /// <summary>
    /// Create an empty copy with same dimensions
    /// </summary>
    public SolutionCollection CreateEmpty(int nSolutions)
    {
        // Shares the templates and gets freshly zeroed arrays. No positions or boundary values are
        // copied.
        return Create(ShapeTemplates, nSolutions, UseFixedBoundary);
    }
    
    /// <summary>
    /// Materialize a single solution by applying position/rotation from Xyt to templates
    /// </summary>
    public List<PackingShape> GetTransformedShapes(int solutionIndex)
    {
        if (solutionIndex < 0 || solutionIndex >= NSolutions)
            throw new ArgumentOutOfRangeException(nameof(solutionIndex));
            
        var shapes = new List<PackingShape>();
        
        for (int i = 0; i < NShapes; i++)
        {
            var template = ShapeTemplates[i];
            // Boundary and Holes are shared by reference with the template, so every materialized
            // solution reads the same polylines. IsFlipped comes from the template because Xyt
            // stores no flip.
            var shape = new PackingShape
            {
                Id = template.Id,
                Boundary = template.Boundary,
                Holes = template.Holes,
                Spacing = template.Spacing,
                Position = new Point2d(
                    Xyt[solutionIndex, i, 0],
                    Xyt[solutionIndex, i, 1]
                ),
                Rotation = Xyt[solutionIndex, i, 2],
                IsFlipped = template.IsFlipped
            };
            
            shapes.Add(shape);
        }
        
        return shapes;
    }
    
    /// <summary>
    /// Update a solution from a set of shapes
    /// </summary>
    public void SetSolution(int solutionIndex, List<PackingShape> shapes)
    {
        // Only position and rotation are stored. Shapes map to slots by list order, not by Id.
        // Flip and spacing on the given shapes are ignored. solutionIndex is not range-checked
        // here.
        if (shapes.Count != NShapes)
            throw new ArgumentException($"Expected {NShapes} shapes, got {shapes.Count}");
            
        for (int i = 0; i < NShapes; i++)
        {
            Xyt[solutionIndex, i, 0] = shapes[i].Position.X;
            Xyt[solutionIndex, i, 1] = shapes[i].Position.Y;
            Xyt[solutionIndex, i, 2] = shapes[i].Rotation;
        }
    }
    
    /// <summary>
    /// Initialize all solutions with grid layout and random perturbations
    /// </summary>
    public void InitializeGridLayout(double spacing = 100.0, Random? random = null)
    {
        // Without a supplied Random, each call gives a different layout. Pass a seeded instance
        // for repeatable starts.
        random ??= new Random();
        
        // Calculate grid dimensions to fit all shapes
        int cols = (int)Math.Ceiling(Math.Sqrt(NShapes));
        
        for (int sol = 0; sol < NSolutions; sol++)
        {
            // Place shapes in a grid with random perturbation
            for (int i = 0; i < NShapes; i++)
            {
                // Row-major fill. Example: with 10 shapes cols = ceil(√10) = 4, and index 5 lands
                // at row 1, col 1.
                int row = i / cols;
                int col = i % cols;
                
                // Grid position with ±10% random offset
                double randX = (random.NextDouble() - 0.5) * spacing * 0.2;
                // NextDouble is in [0,1), so each offset lies in [-0.1, 0.1) × spacing. With
                // spacing 100 that is about ±10 units.
                double randY = (random.NextDouble() - 0.5) * spacing * 0.2;
                
                Xyt[sol, i, 0] = col * spacing + randX;
                Xyt[sol, i, 1] = row * spacing + randY;
                // Rotation is not randomized; all solutions start unrotated.
                Xyt[sol, i, 2] = 0.0; // Start with 0° rotation
            }
            
            // Initialize boundary to accommodate all shapes
            BoundaryParams[sol, 0] = cols * spacing;
            // Rows = ceil(n / cols). Example: 10 shapes, cols 4, spacing 100 gives a 400 × 300
            // boundary. This is grid pitch, not measured shape extents.
            BoundaryParams[sol, 1] = (int)Math.Ceiling((double)NShapes / cols) * spacing;
        }
    }
    
    /// <summary>
    /// Clone a solution to another slot
    /// </summary>
    public void CloneSolution(int targetIndex, SolutionCollection source, int sourceIndex)
    {
        // Only shape counts are compared. The boundary copy loops over this collection's DOF, and
        // neither index is range-checked.
        if (NShapes != source.NShapes)
            throw new ArgumentException("Shape count mismatch");
            
        for (int i = 0; i < NShapes; i++)
        {
            Xyt[targetIndex, i, 0] = source.Xyt[sourceIndex, i, 0];
            Xyt[targetIndex, i, 1] = source.Xyt[sourceIndex, i, 1];
            Xyt[targetIndex, i, 2] = source.Xyt[sourceIndex, i, 2];
        }
        
        for (int i = 0; i < NBoundaryDOF; i++)
        {
            BoundaryParams[targetIndex, i] = source.BoundaryParams[sourceIndex, i];
        }
    }
    
    /// <summary>
    /// Get bounding box of a solution
    /// </summary>
    public BoundingBox GetBoundingBox(int solutionIndex)
    {
        var shapes = GetTransformedShapes(solutionIndex);
        // Union with an empty box takes the other box, so the result starts from the first shape.
        // With no shapes it stays BoundingBox.Empty.
        var bbox = BoundingBox.Empty;
        
        foreach (var shape in shapes)
        {
            bbox.Union(shape.GetTransformedBoundary().BoundingBox);
        }
        
        return bbox;
    }
    
    /// <summary>
    /// Calculate bounding box area for a solution
    /// </summary>
    public double GetBoundingBoxArea(int solutionIndex)
    {
        // Measures transformed outer boundaries in XY only. Holes and Z are ignored.
        var bbox = GetBoundingBox(solutionIndex);
        double width = bbox.Max.X - bbox.Min.X;
        double height = bbox.Max.Y - bbox.Min.Y;
        return width * height;
    }
}
