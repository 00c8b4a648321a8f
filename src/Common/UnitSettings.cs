/*
 * Holds process-wide tolerances and geometry settings in static fields, in three layers: explicit
 * overrides come first, then values read from the active Rhino document, then fixed defaults. The
 * static constructor subscribes to Rhino document events, so the cached angle and absolute
 * tolerances are read again whenever the active document or its properties change. The Scaled
 * methods combine the absolute tolerance with an adjustable factor, so they follow the model's
 * tolerance. Every setter changes shared static state that all later callers see, and
 * ResetToDefaults restores the initial values.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Common
{
    // Global tolerance and unit access with per-document unit system detection.
    internal static class UnitSettings
    {
        // Default tolerances.
        private const double DefaultAngleTolerance = 0.017453292519943295;
        private const double DefaultAbsoluteTolerance = 0.001;

        // Values read from the active document, and explicit overrides.
        private static double angleTolerance = DefaultAngleTolerance;
        /// <summary>
        /// Cached document values. They start at the defaults and are replaced on each refresh.
        /// </summary>
        private static double absoluteTolerance = DefaultAbsoluteTolerance;
        /// <summary>
        /// Nullable overrides: null means no override, so the getters fall through to the cached
        /// document value.
        /// </summary>
        private static double? angleToleranceOverride = null;
        private static double? absoluteToleranceOverride = null;
        /// <summary>
        /// Millimeters per model unit when set. When null, UnitScale and UnitSystem consult the
        /// active document on every call.
        /// </summary>
        private static double? unitScaleOverride = null;

        // Unit systems that an explicit unit scale is matched against.
        private static readonly Rhino.UnitSystem[] supportedUnitSystems = new[]
        {
            Rhino.UnitSystem.Millimeters,
            Rhino.UnitSystem.Centimeters,
            Rhino.UnitSystem.Meters,
            Rhino.UnitSystem.Inches,
            Rhino.UnitSystem.Feet,
        };

        // Adjustable geometry settings with their defaults.
        private static double minimumCurveLength = 10.0;
        private static double maximumGapLength = 2.0;
        private static double joinTolerance = 2.0;
        private static double filletRadius = 4.0;
        private static double offsetDistance = 10.0;
        private static double zeroTolerance = 1e-6;
        private static double linearTolerance = 0.01;
        private static double shortSegmentLength = 0.1;
        private static double longSegmentLength = 2.0;
        private static double arcSmoothing = 2.0;
        private static double extrusionRatio = 0.5;
        private static double angleStep = 0.08726646259971647;
        private static double coincidenceTolerance = 0.15;
        private static double planarTolerance = 0.1;
        private static double concavityLimit = 0.99;
        private static double collinearityTolerance = 0.1;
        private static double degenerateTolerance = 1e-6;
        private static double maximumCoordinate = 1e6;
        private static double minimumCoordinate = 0.0;
        private static double midpointRatio = 0.5;
        private static double smallAngleStep = 0.008726646259971648;
        private static double maximumAngle = 3.12413936106985;
        /// <summary>
        /// fullAngle is the only default in this group taken from a library constant instead of a
        /// literal.
        /// </summary>
        private static double fullAngle = RhinoMath.TwoPI;
        private static double interpolationEpsilon = 0.001;

        // Follows document changes so the tolerances stay in sync with the active model.
        static UnitSettings()
        {
            try
            {
                // The handlers ignore their arguments and always read RhinoDoc.ActiveDoc again, so
                // the document that is active at that moment wins.
                RhinoDoc.ActiveDocumentChanged += (s, e) => RefreshFromDocument();
                RhinoDoc.DocumentPropertiesChanged += (s, e) => RefreshFromDocument();
                RhinoDoc.EndOpenDocument += (s, e) => RefreshFromDocument();
                RhinoDoc.NewDocument += (s, e) => RefreshFromDocument();
                // The initial read fills the cache for a document that is already open when this
                // class is first used.
                RefreshFromDocument();
            }
            catch (Exception)
            {
                // Headless/framework initialization may not have Rhino available; keep defaults.
            }
        }

        // Tolerance getters. An explicit override takes precedence over the value read from the document.

        // Angle tolerance in radians.
        public static double AngleTolerance() => angleToleranceOverride ?? angleTolerance;
        // Angle tolerance in degrees.
        public static double AngleToleranceDegrees() => AngleTolerance() * 180.0 / Math.PI;
        // Absolute distance tolerance.
        public static double AbsoluteTolerance() => absoluteToleranceOverride ?? absoluteTolerance;

        // Re-seed the cached tolerances from the active Rhino document.
        public static void RefreshFromDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            // A null document makes the lifted comparison false, and so does a zero or negative
            // tolerance, so both cases fall back to the default; a document tolerance of 0.01, for
            // example, is cached as is.
            angleTolerance = (doc?.ModelAngleToleranceRadians > 0) ? doc.ModelAngleToleranceRadians : DefaultAngleTolerance;
            absoluteTolerance = (doc?.ModelAbsoluteTolerance > 0) ? doc.ModelAbsoluteTolerance : DefaultAbsoluteTolerance;
        }

        // Clear both tolerance overrides and re-read the document values.
        public static void ClearOverrides()
        {
            // Only the two tolerance overrides are cleared here. The unit-scale override stays
            // until SetUnitScaleOverride(null) or ResetToDefaults.
            angleToleranceOverride = null;
            absoluteToleranceOverride = null;
            RefreshFromDocument();
        }

        // Millimeters per model unit, or the explicit unit scale if one is set.
        public static double UnitScale()
        {
            // An explicit scale skips the document lookup entirely.
            var scale = unitScaleOverride;
            if (scale.HasValue) return scale.GetValueOrDefault();
            var doc = RhinoDoc.ActiveDoc;
            // Without a document the scale is 1.0, the same as millimeters; with one it is
            // RhinoMath.UnitScale from the model unit to millimeters, for example 1000 for a meter
            // model.
            return doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters) : 1.0;
        }
        // The unit currently described by the shared convention.
        // It returns the exact Rhino enum matching the explicit scale, then falls back to the model unit.
        public static Rhino.UnitSystem UnitSystem()
        {
            var scale = unitScaleOverride;
            // When an override is set, the listed units are tried in order and the first whose
            // millimeter factor matches is returned.
            if (scale.HasValue)
            {
                var value = scale.GetValueOrDefault();
                foreach (var unit in supportedUnitSystems)
                {
                    // The match uses a relative tolerance of 1e-9 of the scale, so 25.4 resolves
                    // to Inches, while a scale that matches no listed unit, such as 2.0, falls
                    // through to the document's unit.
                    if (Math.Abs(RhinoMath.UnitScale(unit, Rhino.UnitSystem.Millimeters) - value) < 1e-9 * value)
                        return unit;
                }
            }
            // With no active document the result is Millimeters, consistent with UnitScale
            // returning 1.0.
            return RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters;
        }

        // Explicitly override the unit scale. Passing null restores the lazy RhinoDoc lookup.
        public static void SetUnitScaleOverride(double? scale)
        {
            // Zero and negative scales are rejected because the result of UnitScale is used as a
            // divisor in ToUnitScaled.
            if (scale.HasValue && scale.GetValueOrDefault() <= 0) throw new ArgumentOutOfRangeException("unitScale", "Unit scale must be positive.");
            unitScaleOverride = scale;
        }

        // Divides a distance by the current unit scale.
        public static double ToUnitScaled(double value) => value / UnitScale();

        //// --- Sheet/base plate boolean and import tolerances (accessor backing) ---
        public static double Tolerance() => AbsoluteTolerance();
        /// <summary>
        /// Each setting below has a getter and a setter overload of the same name that takes one
        /// argument. The setters store the value as given, and every later caller sees it.
        /// </summary>
        public static double MinimumCurveLength() => minimumCurveLength;
        public static void MinimumCurveLength(double value) => minimumCurveLength = value;
        public static double MaximumGapLength() => maximumGapLength;
        public static void MaximumGapLength(double value) => maximumGapLength = value;
        public static double JoinTolerance() => joinTolerance;
        public static void JoinTolerance(double value) => joinTolerance = value;
        public static double FilletRadius() => filletRadius;
        public static void FilletRadius(double value) => filletRadius = value;
        public static double OffsetDistance() => offsetDistance;
        public static void OffsetDistance(double value) => offsetDistance = value;
        public static double ZeroTolerance() => zeroTolerance;
        public static void ZeroTolerance(double value) => zeroTolerance = value;
        public static double LinearTolerance() => linearTolerance;
        public static void LinearTolerance(double value) => linearTolerance = value;
        public static double ShortSegmentLength() => shortSegmentLength;
        public static void ShortSegmentLength(double value) => shortSegmentLength = value;
        public static double LongSegmentLength() => longSegmentLength;
        public static void LongSegmentLength(double value) => longSegmentLength = value;
        /// <summary>
        /// A fixed multiple of the absolute tolerance with no adjustable factor: a tolerance of
        /// 0.001 gives 0.02.
        /// </summary>
        public static double ScaledGapLimit() => AbsoluteTolerance() * 20.0;
        public static double ArcSmoothing() => arcSmoothing;
        public static void ArcSmoothing(double value) => arcSmoothing = value;
        public static double ExtrusionRatio() => extrusionRatio;
        public static void ExtrusionRatio(double value) => extrusionRatio = value;
        public static double AngleStep() => angleStep;
        public static void AngleStep(double value) => angleStep = value;
        /// <summary>
        /// These two are fixed conversion constants with no setter.
        /// </summary>
        public static double RadiansPerDegree() => 0.017453292519943295;
        public static double DegreesPerRadian() => 57.29577951308232;
        public static double CoincidenceTolerance() => coincidenceTolerance;
        public static void CoincidenceTolerance(double value) => coincidenceTolerance = value;
        public static double PlanarTolerance() => planarTolerance;
        public static void PlanarTolerance(double value) => planarTolerance = value;
        public static double ConcavityLimit() => concavityLimit;
        public static void ConcavityLimit(double value) => concavityLimit = value;
        public static double CollinearityTolerance() => collinearityTolerance;
        public static void CollinearityTolerance(double value) => collinearityTolerance = value;
        public static double DegenerateTolerance() => degenerateTolerance;
        public static void DegenerateTolerance(double value) => degenerateTolerance = value;
        public static double MaximumCoordinate() => maximumCoordinate;
        public static void MaximumCoordinate(double value) => maximumCoordinate = value;
        public static double MinimumCoordinate() => minimumCoordinate;
        public static void MinimumCoordinate(double value) => minimumCoordinate = value;
        public static double MidpointRatio() => midpointRatio;
        public static void MidpointRatio(double value) => midpointRatio = value;
        public static double SmallAngleStep() => smallAngleStep;
        public static void SmallAngleStep(double value) => smallAngleStep = value;
        public static double MaximumAngle() => maximumAngle;
        public static void MaximumAngle(double value) => maximumAngle = value;
        public static double FullAngle() => fullAngle;
        public static void FullAngle(double value) => fullAngle = value;
        public static double InterpolationEpsilon() => interpolationEpsilon;
        public static void InterpolationEpsilon(double value) => interpolationEpsilon = value;

        //// --- Scalable boolean tolerances ---
        public static double ScaledMinimumCurveLength() => AbsoluteTolerance() * MinimumCurveLength();
        /// <summary>
        /// Unlike the other scaled values this one divides, so a larger gap factor gives a smaller
        /// result: 0.001 / 2.0 = 0.0005.
        /// </summary>
        public static double ScaledInverseTolerance() => AbsoluteTolerance() / MaximumGapLength();
        public static double ScaledJoinTolerance() => AbsoluteTolerance() * JoinTolerance();
        public static double ScaledFilletRadius() => AbsoluteTolerance() * FilletRadius();
        public static double ScaledOffsetDistance() => AbsoluteTolerance() * OffsetDistance();
        /// <summary>
        /// Adds ExtrusionRatio() to AngleToleranceDegrees() instead of multiplying, so the result
        /// moves with the document's angle tolerance.
        /// </summary>
        public static double TotalAngleTolerance() => ExtrusionRatio() + AngleToleranceDegrees();
        /// <summary>
        /// The same kind of product as the other scaled lengths, with the factor first: 2.0 * 0.001
        /// gives 0.002 at default settings.
        /// </summary>
        public static double ScaledLongSegmentLength() => LongSegmentLength() * AbsoluteTolerance();

        // Explicitly override the angle tolerance in radians.
        public static void SetAngleTolerance(double radians)
        {
            // The override is stored in radians whichever setter is used. AngleTolerance returns
            // it as stored, and AngleToleranceDegrees converts it back to degrees.
            if (radians <= 0) throw new ArgumentOutOfRangeException("angleTolerance", "Angle tolerance must be positive.");
            angleToleranceOverride = radians;
        }
        // Explicitly override the angle tolerance in degrees.
        public static void SetAngleToleranceDegrees(double degrees)
        {
            if (degrees <= 0) throw new ArgumentOutOfRangeException("angleTolerance", "Angle tolerance must be positive.");
            // Example: 2 degrees stores 2 * PI / 180, about 0.0349 radians.
            angleToleranceOverride = degrees * Math.PI / 180.0;
        }
        // Explicitly override the absolute distance tolerance.
        public static void SetAbsoluteToleranceOverride(double tolerance)
        {
            // Zero and negative distances are rejected. Any positive value replaces the document
            // tolerance until ClearOverrides or ResetToDefaults.
            if (tolerance <= 0) throw new ArgumentOutOfRangeException("angleTolerance", "Distance tolerance must be positive.");
            absoluteToleranceOverride = tolerance;
        }

        // Clear all overrides and restore every adjustable setting to its default.
        public static void ResetToDefaults()
        {
            // ClearOverrides runs first so both tolerances are read again from the document. The
            // unit-scale override is then cleared separately.
            ClearOverrides();
            unitScaleOverride = null;
            // These literals repeat the field initializers, so a changed default must be edited in
            // both places to keep a reset equal to a fresh start.
            MinimumCurveLength(10.0);
            MaximumGapLength(2.0);
            JoinTolerance(2.0);
            FilletRadius(4.0);
            OffsetDistance(10.0);
            ZeroTolerance(1e-6);
            LinearTolerance(0.01);
            ShortSegmentLength(0.1);
            LongSegmentLength(2.0);
            ArcSmoothing(2.0);
            ExtrusionRatio(0.5);
            AngleStep(0.08726646259971647);
            CoincidenceTolerance(0.15);
            PlanarTolerance(0.1);
            ConcavityLimit(0.99);
            CollinearityTolerance(0.1);
            DegenerateTolerance(1e-6);
            MaximumCoordinate(1e6);
            MinimumCoordinate(0.0);
            MidpointRatio(0.5);
            SmallAngleStep(0.008726646259971648);
            MaximumAngle(3.12413936106985);
            FullAngle(RhinoMath.TwoPI);
            InterpolationEpsilon(0.001);
        }

        //// --- Parameter range validation ---
        public static bool IsWithinDegenerateRange(double value) => value >= DegenerateTolerance() && value <= MaximumCoordinate();
        public static bool IsWithinCoordinateRange(double value) => value >= MinimumCoordinate() && value <= MaximumCoordinate();
        /// <summary>
        /// Checks the value against SmallAngleStep and MaximumAngle, both read at call time and
        /// inclusive at each end.
        /// </summary>
        public static bool IsWithinAngleRange(double value) => value >= SmallAngleStep() && value <= MaximumAngle();
    }
}
