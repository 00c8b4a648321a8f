using System;
using System.Collections.Generic;
using Common;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using Rhino;

namespace Flattening
{
    /// <summary>
    /// Internal class responsible for generating relief curve geometry for edge relief cuts.
    /// </summary>
    internal sealed class ReliefGeometry
    {
        /// <summary>
        /// Cap in degrees that keeps tan(angle / 2) finite; at 179.9° it is about 1146.
        /// </summary>
        private const double InnerExtensionAngleLimit = 179.9;
        private const double TriangleCircleRadiusFactor = 1.2;
        private const double SlotWidthFactor = 0.5;
        private readonly EdgeReliefOptions _options;
        private readonly double _width;
        private readonly double _clearance;
        private readonly double _thickness;
        /// <summary>
        /// Keyed on angle rounded to 2 decimals and adjacent thickness to 6, so angles within
        /// 0.005° of each other share one depth.
        /// </summary>
        private readonly Dictionary<(double Angle, bool IsStart, double AdjacentThickness), double> _scaledCache = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="ReliefGeometry"/> class.
        /// </summary>
        /// <param name="thickness">The material thickness T.</param>
        /// <param name="clearance">The clearance used as base depth.</param>
        /// <param name="options">Configuration options for edge relief geometry.</param>
        /// <exception cref="ArgumentException">Thickness or clearance is non-positive.</exception>
        /// <exception cref="ArgumentNullException">options is null.</exception>
        public ReliefGeometry(double thickness, double clearance, EdgeReliefOptions options)
        {
            if (thickness <= 0)
                throw new ArgumentException("Thickness must be positive.", nameof(thickness));
            if (clearance <= 0)
                throw new ArgumentException("TabWidth must be positive.");
            _thickness = thickness;
            _clearance = clearance;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Reads the Thickness property, so _thickness must be assigned first. options is
            // null-checked on the previous line before it is read here.
            _width = options.Width ?? Thickness / 2;
        }

        private static void ValidatePlane(in Plane plane)
        {
            if (!plane.IsValid || !plane.Origin.IsValid || !plane.XAxis.IsValid || !plane.YAxis.IsValid)
            {
                throw new ArgumentException("Invalid plane.");
            }
        }

        /// <summary>
        /// Depth along the edge normal is baseDepth · tan(angle / 2) + setback. Example with
        /// Thickness 2, Clearance 1, angle 90°, Circle shape and no overrides: width 1, radius 1.2,
        /// setback 1 + 0.6, giving 1·1 + 1.6 = 2.6.
        /// </summary>
        private double GetScaledDepth(double angle, bool isStart, double adjacentThickness = 0)
        {
            // A fixed Depth option bypasses both the formula and the cache.
            if (_options.Depth.HasValue)
            {
                return _options.Depth.Value;
            }
            var key = (Math.Round(angle, 2), isStart, Math.Round(adjacentThickness, 6));
            if (_scaledCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            double radians = RhinoMath.ToRadians(ClampAngle(angle));
            // A positive adjacent thickness replaces Clearance as the base.
            double baseDepth = adjacentThickness > 0 ? adjacentThickness : Clearance;
            // Net effect: one extra Thickness on the start side only; the end side keeps its base.
            if (IsNonManifoldEdgeCase(adjacentThickness))
            {
                baseDepth += Thickness;
                if (!isStart)
                {
                    baseDepth -= Thickness;
                }
            }
            double tan = Math.Tan(radians / 2);
            double setback = _options.Setback ?? Thickness * SlotWidthFactor;
            if (_options.Shape == EdgeReliefShape.Circle)
            {
                double radius = GetCircleRadius();
                setback += radius / 2;
            }
            double result = (baseDepth * tan) + setback;
            _scaledCache[key] = result;
            return result;
        }

        /// <summary>
        /// Gets the clearance.
        /// </summary>
        /// <returns>The clearance value.</returns>
        public double Clearance => _clearance;

        /// <summary>
        /// Gets the material thickness.
        /// </summary>
        /// <returns>The thickness value.</returns>
        public double Thickness => _thickness;

        /// <summary>
        /// Creates a relief curve geometry (Rectangle, Obround or Circle) for an edge.
        /// </summary>
        /// <param name="plane">The plane defining the edge location and orientation.</param>
        /// <param name="extend">True to extend the relief line past the edge.</param>
        /// <param name="isStart">True if this is the start side of the edge; false for end side.</param>
        /// <param name="angle">The angle in degrees used to scale the relief depth.</param>
        /// <param name="adjacentThickness">The adjacent thickness, or zero if there is none.</param>
        /// <returns>The relief curve geometry, or null if shape is None.</returns>
        /// <exception cref="ArgumentException">Thrown when plane is invalid.</exception>
        public Curve? CreateReliefCurve(Plane plane, bool extend, bool isStart, double angle, double adjacentThickness)
        {
            try
            {
                ValidatePlane(plane);

                var originPoint = plane.Origin;
                var tangentVector = plane.XAxis;
                var normalVector = plane.YAxis;

                // For Circle the line gets a full radius on top of the radius / 2 already in the
                // depth. CreateCircle later pulls the end back by one radius, e.g. 2.6 + 1.2 =
                // 3.8, back to 2.6 for the circle center.
                double length = GetScaledDepth(angle, isStart, adjacentThickness);

                if (_options.Shape == EdgeReliefShape.Circle)
                {
                    length += GetCircleRadius();
                }

                var detectionLine = new Line(originPoint, originPoint + length * normalVector);
                // Only the start end is extended, reaching back behind the origin by
                // InnerExtension or one Thickness.
                if (extend)
                {
                    ExtendLine(ref detectionLine);
                }

                // The None shape returns null rather than throwing.
                return _options.Shape switch
                {
                    EdgeReliefShape.Rectangle => CreateRectangle(detectionLine, tangentVector),
                    EdgeReliefShape.Circle => CreateCircle(detectionLine, tangentVector, normalVector),
                    EdgeReliefShape.Obround => CreateCircle(detectionLine, tangentVector, normalVector),
                    EdgeReliefShape.None => null,
                    _ => throw new InvalidOperationException($"Unsupported shape: {_options.Shape}"),
                };
            }
            catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException)
            {
                throw new InvalidOperationException($"Error creating relief: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Clears the cache of computed depths.
        /// </summary>
        public void ClearCache()
        {
            _scaledCache.Clear();
        }

        /// <summary>
        /// Extends the detection line to ensure complete relief coverage.
        /// </summary>
        /// <param name="detectionLine">The line to extend (passed by reference).</param>
        /// <exception cref="InvalidOperationException">Thrown when line extension fails.</exception>
        private void ExtendLine(ref Line detectionLine)
        {
            double extension = _options.InnerExtension ?? Thickness;
            if (!detectionLine.Extend(extension, 0))
            {
                throw new InvalidOperationException("Failed to extend detection line.");
            }
        }

        /// <summary>
        /// Clamps the angle to the inner extension limit.
        /// </summary>
        /// <param name="angle">The angle to clamp.</param>
        /// <returns>The clamped angle.</returns>
        private static double ClampAngle(double angle)
        {
            double absAngle = Math.Abs(angle);
            return absAngle > InnerExtensionAngleLimit ? InnerExtensionAngleLimit : absAngle;
        }

        /// <summary>
        /// Gets the radius for circular shapes.
        /// </summary>
        /// <returns>The circle radius.</returns>
        private double GetCircleRadius()
        {
            // Shapes other than Circle get half the slot width, e.g. width 1 gives 0.5. Circle
            // uses CircleRadius or 1.2 × width.
            if (_options.Shape != EdgeReliefShape.Circle)
                return _width / 2;
            return _options.CircleRadius ?? _width * TriangleCircleRadiusFactor;
        }

        /// <summary>
        /// Gets the slot offset vector for positioning the relief.
        /// </summary>
        /// <param name="tangentVector">The normalized tangent vector.</param>
        /// <returns>The offset vector.</returns>
        private Vector3d GetSlotOffset(Vector3d tangentVector)
        {
            // With CenterSlot the rectangle spans −width/2 to +width/2 about the line instead of 0
            // to width along the tangent.
            if (!_options.CenterSlot)
                return Vector3d.Zero;
            return tangentVector * (-_width / 2);
        }

        /// <summary>
        /// Checks if the scale indicates a non-manifold edge case.
        /// </summary>
        /// <param name="scale">The scale value to check.</param>
        /// <returns>True if the scale is near zero.</returns>
        private static bool IsNonManifoldEdgeCase(double scale)
        {
            // Compared with the absolute tolerance, so zero, negative and tiny adjacent
            // thicknesses all count.
            return scale <= UnitSettings.AbsoluteTolerance();
        }

        /// <summary>
        /// Creates a rectangular relief curve.
        /// </summary>
        /// <param name="line">The detection line.</param>
        /// <param name="tangentVector">The normalized tangent vector.</param>
        /// <returns>The rectangle curve.</returns>
        private Curve CreateRectangle(Line line, Vector3d tangentVector)
        {
            // Width can come from options, so it is validated here.
            if (_width <= 0)
                throw new ArgumentException($"Width must be positive, got {_width}.");
            var slotOffset = GetSlotOffset(tangentVector);
            var lineOffset = tangentVector * _width;
            // Five vertices, with the first repeated to close the polyline.
            var vertices = new[]
            {
                line.From + slotOffset, line.To + slotOffset, line.To + slotOffset + lineOffset, line.From + slotOffset + lineOffset, line.From + slotOffset,
            };
            return new Polyline(vertices).ToNurbsCurve();
        }

        /// <summary>
        /// Creates a relief curve as the Boolean union of a rectangle and a circle.
        /// </summary>
        /// <param name="line">The detection line.</param>
        /// <param name="tangentVector">The normalized tangent vector.</param>
        /// <param name="normalVector">The normalized normal vector.</param>
        /// <returns>The combined curve.</returns>
        private Curve CreateCircle(Line line, Vector3d tangentVector, Vector3d normalVector)
        {
            try
            {
                double radius = GetCircleRadius();
                if (radius <= 0)
                    throw new ArgumentException($"Radius must be positive, got {radius}.");

                var adjustedLine = AdjustLinelength(line, radius);
                var slotOffset = GetSlotOffset(tangentVector);
                // The center lies on the slot's midline at the shortened end.
                var circleCenter = adjustedLine.To + slotOffset + (tangentVector * (_width / 2));

                var plane = new Plane(circleCenter, tangentVector, normalVector);
                var circle = new Circle(plane, radius);
                var circleCurve = circle.ToNurbsCurve();
                var rectangleCurve = CreateRectangle(adjustedLine, tangentVector, slotOffset);

                // Only the first curve of the union is used.
                var unionResult = Curve.CreateBooleanUnion(new Curve[] { circleCurve, rectangleCurve }, UnitSettings.AbsoluteTolerance());

                if (unionResult == null || unionResult.Length == 0 || unionResult[0] == null)
                {
                    throw new InvalidOperationException("Boolean union failed.");
                }

                return unionResult[0];
            }
            catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException)
            {
                throw new InvalidOperationException($"Error creating triangle relief: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Adjusts the line length for circular reliefs.
        /// </summary>
        /// <param name="line">The original line.</param>
        /// <param name="circleRadius">The circle radius.</param>
        /// <returns>The adjusted line.</returns>
        private static Line AdjustLinelength(Line line, double circleRadius)
        {
            var direction = line.To - line.From;
            // A line no longer than the tolerance is returned unchanged.
            if (direction.Length <= UnitSettings.AbsoluteTolerance())
                return line;
            direction.Unitize();
            // Pulls the end back by the radius so a circle centered there reaches the original
            // end.
            var newEnd = line.To - (direction * circleRadius);
            return new Line(line.From, newEnd);
        }

        /// <summary>
        /// Creates a rectangular curve with offset.
        /// </summary>
        /// <param name="line">The detection line.</param>
        /// <param name="tangentVector">The normalized tangent vector.</param>
        /// <param name="slotOffset">The slot offset vector.</param>
        /// <returns>The offset rectangle curve.</returns>
        private Curve CreateRectangle(Line line, Vector3d tangentVector, Vector3d slotOffset)
        {
            var lineOffset = tangentVector * _width;
            var vertices = new[]
            {
                line.From + slotOffset, line.To + slotOffset, line.To + slotOffset + lineOffset, line.From + slotOffset + lineOffset, line.From + slotOffset,
            };
            return new Polyline(vertices).ToNurbsCurve();
        }
    }
}
