using GalneVio.Core.Domain;
using Rhino;
using System;
using System.Linq;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Defines tolerances used throughout GalneVio for geometric operations.
  /// </summary>
  public static class Tolerances
  {
    // ========== Core Tolerances ==========
    /// <summary>
    /// Tolerance for angle comparisons in radians.
    /// </summary>
    public static double AngleToleranceRadians { get; private set; } = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? 0.017453; // 1 degree in radians

    /// <summary>
    /// Tolerance for angle comparisons in degrees.
    /// </summary>
    public static double AngleToleranceDegrees { get; private set; } = RhinoDoc.ActiveDoc?.ModelAngleToleranceDegrees ?? 1.0;

    /// <summary>
    /// Tolerance for distance calculations in model units.
    /// </summary>
    public static double DistanceTolerance => AbsoluteTolerance;

    /// <summary>
    /// Absolute tolerance for geometric operations.
    /// </summary>
    public static double AbsoluteTolerance { get; private set; } = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

    // ========== Ray Offsetting ==========
    /// <summary>
    /// Multiplier for [baked] ray offset distance relative to AbsoluteTolerance.( RayOffset = Absolute Tolerance:0.001 * 10) = 0.01
    /// </summary>
    public static double RayOffsetMultiplier { get; set; } = 10.0;

    /// <summary>
    /// Distance to offset ray (rounded)
    /// </summary>
    public static double RayOffsetDistance => AbsoluteTolerance * RayOffsetMultiplier;

    // ========== Point Inside Test ==========
    /// <summary>
    /// Divisor for point-inside-curve tolerance calculation.
    /// </summary>
    public static double PointInsideDivisor { get; set; } = 2.0;

    /// <summary>
    /// Tolerance for testing if a point is inside a curve.
    /// </summary>
    public static double PointInsideTolerance => AbsoluteTolerance / PointInsideDivisor;

    // ========== Minimum Curve Length ==========
    /// <summary>
    /// Multiplier for minimum curve length.
    /// </summary>
    public static double MinimumCurveLengthMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Minimum allowable curve length.
    /// </summary>
    public static double MinimumCurveLength => AbsoluteTolerance * MinimumCurveLengthMultiplier;

    // ========== Curve Offset Tolerances ==========
    /// <summary>
    /// Multiplier for inward curve offset tolerance.
    /// </summary>
    public static double InwardCurveOffsetMultiplier { get; set; } = 4.0;

    /// <summary>
    /// Tolerance for inward curve offsetting.
    /// </summary>
    public static double InwardCurveOffsetTolerance => AbsoluteTolerance * InwardCurveOffsetMultiplier;

    /// <summary>
    /// Multiplier for fallback curve offset tolerance.
    /// </summary>
    public static double CurveOffsetFallbackMultiplier { get; set; } = 10.0;

    /// <summary>
    /// Fallback tolerance for curve offsetting.
    /// </summary>
    public static double CurveOffsetFallbackTolerance => AbsoluteTolerance * CurveOffsetFallbackMultiplier;

    /// <summary>
    /// Micro-tolerance to avoid floating-point issues in post-processing (clean pass).
    /// </summary>
    public static double MicroTolerance { get; set; } = 1e-6;

    // ========== Extended Geometry Checks ==========
    /// <summary>
    /// Offset distance for testing feature points near edge midpoints for featured & extended geometry checks.
    /// </summary>
    public static double FeatureTestPointOffset { get; set; } = 0.01;

    // ========== Thickness Face Tolerances ==========
    /// <summary>
    /// Tolerance for comparing distances from split line to centerline vertices in thickness calculations.
    /// </summary>
    public static double ThicknessFaceDistanceTolerance { get; set; } = 0.1;

    // ========== Hem Detection Tolerances ==========
    /// <summary>
    /// Multiplier for threshold distance when comparing hem gap geometry to stock length.
    /// Used to determine if a hem gap is a false positive (elevate/solid).
    /// </summary>
    public static double HemDistanceThresholdMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Multiplier for NoiseFloorEdgeTolerance in skinny strip detection.
    /// Hem faces with edges smaller than NoiseFloorEdgeTolerance * Multiplier are likely micro-detail artifacts.
    /// </summary>
    public static double NoiseFloorEdgeToleranceMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Tolerance for checking if a hem face's edge angles sum to 360 degrees (indicating a closed loop).
    /// Used to detect micro-detail artifacts in hem detection.
    /// </summary>
    public static double HemAngleSumTolerance { get; set; } = 0.5;

    /// <summary>
    /// Maximum angle (radians) between tangents at segment-join vertices for soft-edge smoothing.
    /// </summary>
    public static double SoftEdgeMaxTangentAngleRadians { get; set; } = 5.0 * Math.PI / 180.0;

    /// <summary>
    /// This is the sum of two values in degrees. With defaults it is 0.5 + 1.0 = 1.5. Both are read
    /// on every access, so updating either one changes the total.
    /// </summary>
    public static double HemAngleSumToleranceTotal => HemAngleSumTolerance + AngleToleranceDegrees;

    /// <summary>
    /// Base distance threshold for hem detection that scales with AbsoluteTolerance.
    /// Formula: HemDistanceThresholdMultiplier × AbsoluteTolerance
    /// Used to smooth out coincident vertices and outliers in hem analysis.
    /// </summary>
    public static double HemDistanceThresholdBase => HemDistanceThresholdMultiplier * AbsoluteTolerance;

    /// <summary>
    /// Relaxed distance tolerance for matching HemFaces to BendFaces.
    /// HemFaces have significant uncertainty zones (faint ridges, sharp creases) where
    /// vertices may not align with BendFace edges but are still valid weld candidates.
    /// Uses a larger multiplier (20×) than general hem detection (2×) to account for
    /// this alignment uncertainty while still preventing cross-bend false positives.
    /// Formula: 20 × AbsoluteTolerance
    /// </summary>
    public static double HemDistanceMatchTolerance => AbsoluteTolerance * 20.0;

    // ========== Face Area Comparison ==========
    /// <summary>
    /// Tolerance ratio for comparing face areas (outer faces).
    /// </summary>
    public static double AreaToleranceOuter { get; set; } = 0.15;

    /// <summary>
    /// Tolerance ratio for comparing face areas (inner faces).
    /// </summary>
    public static double AreaToleranceInner { get; set; } = 0.1;

    // ========== Face Normal Comparison ==========
    /// <summary>
    /// Threshold for determining if face normals are similar.
    /// </summary>
    public static double NormalSimilarityThreshold { get; set; } = 0.99;

    // ========== Edge Direction Comparison ==========
    /// <summary>
    /// Dot product threshold for comparing edge directions.
    /// </summary>
    public static double EdgeDirectionDotProductThreshold { get; set; } = 0.1;

    // ========== Radius Validation ==========

    /// <summary>
    /// Minimum valid radius for cylindrical surfaces.
    /// </summary>
    public static double MinimumValidRadius { get; set; } = 1e-6;

    /// <summary>
    /// Maximum valid radius for cylindrical surfaces.
    /// </summary>
    public static double MaximumValidRadius { get; set; } = 1e6;

    // ========== Conversion Constants ==========
    /// <summary>
    /// Conversion factor from degrees to radians.
    /// </summary>
    public static double DegreesToRadians => Math.PI / 180.0; // 0.017453292519943295. deg2rad

    /// <summary>
    /// Conversion factor from radians to degrees.
    /// </summary>
    public static double RadiansToDegrees => 180.0 / Math.PI; // 57.29577951308232    rad2deg

    // ========== K-Factor Tolerances ==========
    /// <summary>
    /// Minimum valid K-factor value.
    /// </summary>
    public static double MinimumKFactor { get; set; } = 0.0;

    /// <summary>
    /// Maximum valid K-factor value.
    /// </summary>
    public static double MaximumKFactor { get; set; } = 0.5;

    // ========== Bend Angle Tolerance ==========
    /// <summary>
    /// Minimum bend angle (0.5 degrees) for bend deduction consideration.
    /// The max bend angle considered 179 degrees.
    /// </summary>
    public static double MinimumBendAngleForDeduction { get; set; } = (Math.PI / 360.0); // 0.008726646259971648

    /// <summary>
    /// This is the inclusive upper bound, in radians, for IsValidBendAngleForDeduction. A 180
    /// degree bend (π) falls outside it.
    /// </summary>
    public static double MaximumBendAngleForDeduction { get; set; } = (179.0 * Math.PI / 180.0); // 3.12413936106985

    /// <summary>
    /// 2π is the radian form of the 360 degree upper bound that KFactorInterpolator accepts.
    /// </summary>
    public static double MaximumLookupTableAngle { get; set; } = (2 * Math.PI); // 6.283185307179586

    // ========== Visualization ==========
    /// <summary>
    /// Tolerance for testing if a point lies on a face during visualization.
    /// </summary>
    public static double VisualizationPointOnFaceTolerance { get; set; } = 0.001;

    // ========== Graph Layout ==========
    /// <summary>
    /// Spring constant for graph-based face layout.
    /// </summary>
    public static double GraphLayoutSpringConstant { get; set; } = 0.01;

    // ========== Update Methods ==========
    /// <summary>
    /// Updates the angle tolerance in radians and recalculates related tolerances.
    /// </summary>
    /// <param name="newValue">New angle tolerance in radians (must be positive).</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if newValue is not positive.</exception>
    public static void UpdateAngleToleranceRadians(double newValue)
    {
      // Zero and negative values are rejected, and the stored value changes only after the check
      // passes.
      if (newValue <= 0)
        throw new ArgumentOutOfRangeException(nameof(newValue), "Angle tolerance must be positive.");
      AngleToleranceRadians = newValue;
    }

    /// <summary>
    /// Updates the angle tolerance in degrees and recalculates related tolerances.
    /// </summary>
    /// <param name="newValue">New angle tolerance in degrees (must be positive).</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if newValue is not positive.</exception>
    public static void UpdateAngleToleranceDegrees(double newValue)
    {
      // Same positivity rule as the radian variant.
      if (newValue <= 0)
        throw new ArgumentOutOfRangeException(nameof(newValue), "Angle tolerance must be positive.");
      AngleToleranceDegrees = newValue;
    }

    /// <summary>
    /// Updates the absolute distance tolerance and recalculates related tolerances.
    /// </summary>
    /// <param name="newValue">New absolute tolerance (must be positive).</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if newValue is not positive.</exception>
    public static void UpdateAbsoluteTolerance(double newValue)
    {
      if (newValue <= 0)
        throw new ArgumentOutOfRangeException(nameof(newValue), "Absolute tolerance must be positive.");
      // Derived values such as RayOffsetDistance, PointInsideTolerance, MinimumCurveLength,
      // HemDistanceThresholdBase and HemDistanceMatchTolerance are computed on each read, so they
      // follow this value. At 0.001 they are 0.01, 0.0005, 0.002, 0.002 and 0.02, and at 0.002
      // each one doubles.
      AbsoluteTolerance = newValue;
    }

    /// <summary>
    /// Resets all tolerances to their default values.
    /// </summary>
    public static void ResetToDefaults()
    {
      // The property initializers read the document once, when the class is first used. This line
      // reads it at call time, so it picks up the current document's model tolerances. Without a
      // document the fallbacks are 1 degree and 0.001.
      AngleToleranceRadians = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? 0.017453;
      AngleToleranceDegrees = RhinoDoc.ActiveDoc?.ModelAngleToleranceDegrees ?? 1.0;
      AbsoluteTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
      // These literals repeat the property initializers. A new settable tolerance needs a matching
      // line here, or a reset leaves it at its current value.
      RayOffsetMultiplier = 10.0;
      PointInsideDivisor = 2.0;
      MinimumCurveLengthMultiplier = 2.0;
      InwardCurveOffsetMultiplier = 4.0;
      CurveOffsetFallbackMultiplier = 10.0;
      MicroTolerance = 1e-6;
      FeatureTestPointOffset = 0.01;
      ThicknessFaceDistanceTolerance = 0.1;
      HemDistanceThresholdMultiplier = 2.0;
      NoiseFloorEdgeToleranceMultiplier = 2.0;
      HemAngleSumTolerance = 0.5;
      SoftEdgeMaxTangentAngleRadians = 5.0 * Math.PI / 180.0;
      AreaToleranceOuter = 0.15;
      AreaToleranceInner = 0.1;
      NormalSimilarityThreshold = 0.99;
      EdgeDirectionDotProductThreshold = 0.1;
      MinimumValidRadius = 1e-6;
      MaximumValidRadius = 1e6;
      MinimumKFactor = 0.0;
      MaximumKFactor = 0.5;
      // π/360 is 0.5 degrees in radians.
      MinimumBendAngleForDeduction = (Math.PI / 360.0); // 0.008726646259971648
      MaximumBendAngleForDeduction = (179.0 * Math.PI / 180.0); // 3.12413936106985
      MaximumLookupTableAngle = (2 * Math.PI); // 6.283185307179586
      VisualizationPointOnFaceTolerance = 0.001;
      GraphLayoutSpringConstant = 0.01;
    }

    // ========== Validation ==========
    /// <summary>
    /// Checks if a radius value is valid for cylindrical surfaces.
    /// </summary>
    /// <param name="radius">Radius to validate.</param>
    /// <returns>True if radius is within valid range.</returns>
    public static bool IsValidRadius(double radius)
    {
      // Both bounds are inclusive. With defaults, 1e-6 and 1e6 are valid and 0 is not.
      return radius >= MinimumValidRadius && radius <= MaximumValidRadius;
    }

    /// <summary>
    /// Checks if a K-factor value is valid.
    /// </summary>
    /// <param name="kFactor">K-factor to validate.</param>
    /// <returns>True if K-factor is within valid range.</returns>
    public static bool IsValidKFactor(double kFactor)
    {
      // The range is inclusive, so with defaults 0 and 0.5 pass and 0.51 does not.
      // KFactorInterpolator applies this check to every entry, so changing the bounds changes
      // which tables it accepts.
      return kFactor >= MinimumKFactor && kFactor <= MaximumKFactor;
    }

    /// <summary>
    /// Checks if a bend angle is valid for deduction consideration (≥ 0.5°).
    /// </summary>
    /// <param name="angleRad">Bend angle in radians.</param>
    /// <returns>True if angle is large enough to warrant bend deduction.</returns>
    public static bool IsValidBendAngleForDeduction(double angleRad)
    {
      // Expects radians and is inclusive. With defaults 0.5 degrees passes, while 0.4 degrees and
      // 180 degrees do not.
      return angleRad >= MinimumBendAngleForDeduction && angleRad <= MaximumBendAngleForDeduction;
    }
  }





}
