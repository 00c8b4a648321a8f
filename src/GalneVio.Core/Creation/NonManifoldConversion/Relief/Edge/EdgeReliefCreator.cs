/*
 * Builds the closed planar outline of a bend-relief slot from a plane, where the origin is the
 * slot base, the X axis runs along the bend and the Y axis points into the face. The slot depth
 * comes from the bend geometry: half-angle tangent times radius plus a setback. That depth sets a
 * centerline, which is optionally extended for inner reliefs. The centerline is then turned into a
 * rectangle, or a rectangle unioned with a circle, depending on the configured shape. Width
 * defaults to half the thickness, and depths are cached per instance.
 */
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;

public sealed class EdgeReliefCreator {
  private const double MaxBendAngleDeg = 179.9;
  private const double DefaultCircleRadiusMultiplier = 1.2;
  private const double DefaultSetbackMultiplier = 0.5;

  private readonly EdgeReliefOptions _options;
  private readonly double _reliefSlotWidth;

  // Cache for expensive calculations
  private readonly Dictionary<(double, bool, double), double> _depthCache = new();

  public EdgeReliefCreator(double thickness, double bendRadius, EdgeReliefOptions options) {
    if (thickness <= 0) {
      throw new ArgumentException("Thickness must be positive.", nameof(thickness));
    }

    if (bendRadius <= 0) {
      throw new ArgumentException("Bend radius must be positive.", nameof(bendRadius));
    }

    Thickness = thickness;
    BendRadius = bendRadius;
    _options = options ?? throw new ArgumentNullException(nameof(options));
    // Slot width is fixed at construction, e.g. thickness 2 with no override gives width 1, and
    // every shape builder reads it.
    _reliefSlotWidth = _options.ReliefWidthOverride ?? Thickness / 2.0;
  }

  /// <summary>
  /// The plane is passed by in because only its validity is read here.
  /// </summary>
  static void ValidateInputs(in Plane plane) {
    if (!plane.IsValid || !plane.Origin.IsValid || !plane.XAxis.IsValid || !plane.YAxis.IsValid) {
      throw new ArgumentException("Invalid plane or plane components.");
    }
  }

  /// <summary>
  /// Worked example with no overrides, Basic shape, thickness 2, bend radius 1, 90 degrees, hem 0
  /// and facing outside. Radius becomes 1 + 2 = 3, tan(45 degrees) = 1 and setback = 1, so depth is
  /// 4.
  /// </summary>
  private double CalculateReliefDepth(double bendAngleDeg, bool isFacingOutside, double customRadius = 0.0) {
    // An override skips both the formula and the cache.
    if (_options.ReliefDepthOverride.HasValue) {
      return _options.ReliefDepthOverride.Value;
    }

    // Rounding makes angles that differ only beyond two decimals share one cached depth; the key
    // does not include options, which are fixed per instance anyway.
    var key = (
      Math.Round(bendAngleDeg, 2), // Normalize to 2 decimal places
      isFacingOutside,
      Math.Round(customRadius, 6) // Round custom radius to 6 decimal places for consistency
    );

    if (_depthCache.TryGetValue(key, out var cachedDepth)) {
      return cachedDepth;
    }

    var bendAngleRad = RhinoMath.ToRadians(ClampBendAngleDeg(bendAngleDeg));
    // A positive hem distance replaces the bend radius.
    var radius = customRadius > 0 ? customRadius : BendRadius;

    // If the radius is around 0, use an estimated value based on the other params.
    if (IsEffectivelyZero(customRadius)) {
      radius += Thickness;
      if (!isFacingOutside) {
        radius -= Thickness;
      }
    }

    var bendAngleTangent = Math.Tan(bendAngleRad / 2);
    var setbackOffset = _options.BendReliefSetback ?? Thickness * DefaultSetbackMultiplier;

    if (_options.EdgeReliefShape == EdgeReliefShape.Circular) {
      // For Circular with width 1 and no override, the circle radius is 1.2, adding 0.6 to the
      // setback; the example above becomes 3 + 1.6 = 4.6.
      var circleRadius = GetCircleRadius();
      setbackOffset += circleRadius / 2;
    }

    // Half-angle tangent and setback
    var depth = radius * bendAngleTangent + setbackOffset;

    _depthCache[key] = depth;
    return depth;
  }

  
  
  
    public double BendRadius { get; }
  public double Thickness { get; }

  public Curve Create(Plane plane, bool innerRelief, bool isFacingOutside, double bendAngle, double hemDistance) {
    try {
      ValidateInputs(plane);

      var basePoint = plane.Origin;
      var tangentToBendAxis = plane.XAxis;
      var vectorToFace = plane.YAxis;
      // The hem distance is passed as the custom radius for the depth formula.
      var sheetReliefHeight = CalculateReliefDepth(bendAngle, isFacingOutside, hemDistance);

      if (_options.EdgeReliefShape == EdgeReliefShape.Circular) {
        // The full circle radius is added again on top of the half already in the setback, so the
        // example reaches 5.8.
        sheetReliefHeight += GetCircleRadius();
      }

      var centerLine = new Line(basePoint, basePoint + sheetReliefHeight * vectorToFace);

      // Extension happens before shaping, so the slot outline covers the extended part too.
      if (innerRelief) {
        ExtendForInnerRelief(ref centerLine);
      }

      // None yields a null curve rather than an exception, so callers must handle null.
      return _options.EdgeReliefShape switch {
        EdgeReliefShape.Basic => CreateBasicSlot(centerLine, tangentToBendAxis),
        EdgeReliefShape.Circular or EdgeReliefShape.Filleted => CreateRoundedSlot(centerLine, tangentToBendAxis,
          vectorToFace),
        EdgeReliefShape.None => null,
        _ => throw new InvalidOperationException($"Unsupported relief shape: {_options.EdgeReliefShape}")
      };
    } catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException) {
      throw new InvalidOperationException($"Relief slot creation failed: {ex.Message}", ex);
    }
  }
  
  public void ClearCache() {
    _depthCache.Clear();
  }
  

  /// <summary>
  /// Line.Extend lengthens the start end by the extension, pushing the base point back past the
  /// plane origin while the far end stays put.
  /// </summary>
  void ExtendForInnerRelief(ref Line centerLine) {
    var extension = _options.InnerReliefExtensionOverride ?? Thickness;
    if (!centerLine.Extend(extension, 0)) {
      throw new InvalidOperationException("Failed to extend centerline for inner relief.");
    }
  }

  /// <summary>
  /// Sign is dropped and the angle is capped below 180, so the half-angle tangent stays finite,
  /// e.g. -90 becomes 90 and 180 becomes 179.9.
  /// </summary>
  static double ClampBendAngleDeg(double bendAngleDeg) {
    var abs = Math.Abs(bendAngleDeg);

    return abs > MaxBendAngleDeg ? MaxBendAngleDeg : abs;
  }
  
  /// <summary>
  /// Non-Circular shapes, meaning Filleted, use half the width so the round end exactly matches the
  /// slot width.
  /// </summary>
  private double GetCircleRadius() {
    if (_options.EdgeReliefShape != EdgeReliefShape.Circular) {
      return _reliefSlotWidth / 2;
    }

    return _options.CircleRadiusOverride ?? _reliefSlotWidth * DefaultCircleRadiusMultiplier;
  }

  /// <summary>
  /// Without centering the slot spans from the centerline to one full width along the tangent;
  /// centering shifts it to straddle the centerline.
  /// </summary>
  Vector3d GetSlotOffset(Vector3d tangentToBendAxis) {
    // Center the slot over the bend line by offsetting by half the slot width along the tangent
    return _options.CenterSlot ? tangentToBendAxis * (-_reliefSlotWidth / 2) : Vector3d.Zero;
  }

  static bool IsEffectivelyZero(double value) {
    return value <= Tolerances.AbsoluteTolerance;
  }

  private Curve CreateBasicSlot(Line centerLine, Vector3d tangentToBendAxis) {
    if (_reliefSlotWidth <= 0) {
      throw new ArgumentException($"Invalid relief slot width: {_reliefSlotWidth}");
    }

    var offset = GetSlotOffset(tangentToBendAxis);
    var widthVector = tangentToBendAxis * _reliefSlotWidth;

    // Five points with the first repeated close the rectangle: along the centerline, across the
    // width, back, and across to the start.
    return new Polyline([
        centerLine.From + offset,
        centerLine.To + offset,
        centerLine.To + offset + widthVector,
        centerLine.From + offset + widthVector,
        centerLine.From + offset
      ])
      .ToNurbsCurve();
  }

  private Curve CreateRoundedSlot(Line centerLine, Vector3d tangentToBendAxis, Vector3d vectorToFace) {
    try {
      var circleRadiusForSlot = GetCircleRadius();
      if (circleRadiusForSlot <= 0) {
        throw new ArgumentException($"Invalid circle radius: {circleRadiusForSlot}");
      }

      // The stem is shortened by the circle radius so the circle, centered at its new end, brings
      // the outline back to the computed depth.
      var shortenedCenterLine = ShortenLine(centerLine, circleRadiusForSlot);
      var offset = GetSlotOffset(tangentToBendAxis);

      // The circle center sits mid-width across the slot, so with the Filleted radius of half the
      // width the circle is tangent to both stem sides.
      var circleCenter = shortenedCenterLine.To + offset + tangentToBendAxis * (_reliefSlotWidth / 2);
      var circlePlane = new Plane(circleCenter, tangentToBendAxis, vectorToFace);
      var circle = new Circle(circlePlane, circleRadiusForSlot);
      var circleCurve = circle.ToNurbsCurve();

      var slotStem = CreateSlotStem(shortenedCenterLine, tangentToBendAxis, offset);
      // The union must return at least one curve; otherwise the shape is reported as failed rather
      // than falling back to the bare stem.
      var successfulUnion = Curve.CreateBooleanUnion([circleCurve, slotStem], Tolerances.AbsoluteTolerance);

      if (successfulUnion is { Length: > 0 } && successfulUnion[0] is not null) {
        return successfulUnion[0];
      }

      throw new InvalidOperationException(
        "Boolean union failed to combine slot stem and rounded end. This may indicate overlapping or degenerate geometry.");
    } catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException) {
      throw new InvalidOperationException($"Failed to create rounded relief slot: {ex.Message}", ex);
    }
  }

  static Line ShortenLine(Line line, double shortenBy) {
    var direction = line.To - line.From;

    // A near-zero-length line has no direction to unitize, so it is returned unshortened.
    if (direction.Length <= Tolerances.AbsoluteTolerance) {
      return line;
    }

    direction.Unitize();
    var newEnd = line.To - direction * shortenBy;
    return new Line(line.From, newEnd);
  }

  private Curve CreateSlotStem(Line centerLine, Vector3d tangentToBendAxis, Vector3d offset) {
    var widthVector = tangentToBendAxis * _reliefSlotWidth;

    return new Polyline([
        centerLine.From + offset,
        centerLine.To + offset,
        centerLine.To + offset + widthVector,
        centerLine.From + offset + widthVector,
        centerLine.From + offset
      ])
      .ToNurbsCurve();
  }
}
