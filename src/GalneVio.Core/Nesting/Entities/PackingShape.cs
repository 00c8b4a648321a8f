using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Entities;

/// <summary>
/// Represents a shape to be packed with position, rotation, and spacing
/// </summary>
public class PackingShape
{
    /// <summary>
    /// Cached transformed geometry, rebuilt lazily while _isDirty is set. Only the Boundary,
    /// Position, Rotation and IsFlipped setters raise the flag; replacing or editing Holes shows up
    /// only after one of those changes.
    /// </summary>
    private Polyline? _transformedBoundary;
    private List<Polyline>? _transformedHoles;
    private bool _isDirty = true;
    
    public PackingShape()
    {
        Holes = new();
    }
    
    /// <summary>
    /// Unique identifier for the shape
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// Outer boundary polyline of the shape
    /// </summary>
    public Polyline Boundary { get => _boundary; set { _boundary = value; _isDirty = true; } }
    private Polyline _boundary = null!;
    
    /// <summary>
    /// Inner hole polylines (typically one per hole)
    /// </summary>
    public List<Polyline> Holes { get; set; }
    
    /// <summary>
    /// X,Y position offset for the shape
    /// </summary>
    public Point2d Position { get => _position; set { _position = value; _isDirty = true; } }
    private Point2d _position;
    
    /// <summary>
    /// Rotation angle in radians
    /// </summary>
    public double Rotation { get => _rotation; set { _rotation = value; _isDirty = true; } }
    private double _rotation;
    
    /// <summary>
    /// Minimum spacing distance from this shape to neighbors
    /// </summary>
    public double Spacing { get; set; } = 1.0;
    
    /// <summary>
    /// Whether the shape is flipped (mirrored)
    /// </summary>
    public bool IsFlipped { get => _isFlipped; set { _isFlipped = value; _isDirty = true; } }
    private bool _isFlipped;
    
    /// <summary>
    /// Gets the transformed boundary polyline with position and rotation applied
    /// </summary>
    public Polyline GetTransformedBoundary()
    {
        // Either getter rebuilds both boundary and holes, so one rebuild serves both getters until
        // the next change.
        if (_isDirty)
        {
            ApplyTransformation();
            _isDirty = false;
        }
        return _transformedBoundary!;
    }
    
    /// <summary>
    /// Gets the transformed holes with position and rotation applied
    /// </summary>
    public List<Polyline> GetTransformedHoles()
    {
        if (_isDirty)
        {
            ApplyTransformation();
            _isDirty = false;
        }
        return _transformedHoles ?? new();
    }
    
    /// <summary>
    /// Applies the transformation to create transformed boundary and hole polylines
    /// </summary>
    private void ApplyTransformation()
    {
        // Create transform
        var translation = Transform.Translation(new Vector3d(Position.X, Position.Y, 0));
        // Rotation is about the world origin, that is, the shape's local origin, not its centroid.
        var rotation = Transform.Rotation(Rotation, Point3d.Origin);
        
        // Combine transforms
        var transform = translation * rotation;
        
        if (IsFlipped)
        {
            // The mirror is placed rightmost, so it acts first and negates local X before rotation
            // and translation.
            transform = transform * Transform.Mirror(Plane.WorldYZ);
        }
        
        // Transform boundary
        var boundaryPoints = new List<Point3d>();
        foreach (var pt in Boundary)
        {
            // Point3d is a struct, so this copy is transformed and the source Boundary stays
            // unchanged.
            var transformedPt = pt;
            transformedPt.Transform(transform);
            boundaryPoints.Add(transformedPt);
        }
        _transformedBoundary = new Polyline(boundaryPoints);
        
        // Transform holes
        _transformedHoles = new List<Polyline>();
        if (Holes != null)
        {
            foreach (var hole in Holes)
            {
                var holePoints = new List<Point3d>();
                foreach (var pt in hole)
                {
                    var transformedPt = pt;
                    transformedPt.Transform(transform);
                    holePoints.Add(transformedPt);
                }
                _transformedHoles.Add(new Polyline(holePoints));
            }
        }
    }
    
    /// <summary>
    /// Updates position and marks transformation as dirty
    /// </summary>
    public void SetPosition(Point2d position)
    {
        Position = position;
        // The Position setter has already marked the cache dirty; this keeps the method's effect
        // independent of that setter.
        _isDirty = true;
    }
    
    /// <summary>
    /// Updates rotation and marks transformation as dirty
    /// </summary>
    public void SetRotation(double rotation)
    {
        Rotation = rotation;
        _isDirty = true;
    }
}
