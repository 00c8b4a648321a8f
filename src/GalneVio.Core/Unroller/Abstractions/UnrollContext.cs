using System.Collections.Generic;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.Core.Unroller.Mapping;
using GalneVio.Core.Utils;
using Rhino.Geometry;

namespace GalneVio.Core.Unroller.Abstractions
{
    /// <summary>
    /// Context object containing all parameters and state for the unrolling operation.
    /// Unified for both Mesh and Brep processing pipelines.
    /// </summary>
    public class UnrollContext
    {
        /// <summary>
        /// Material thickness for compensation calculations.
        /// </summary>
        public double Thickness { get; set; }

        /// <summary>
        /// Bend compensation strategy to use.
        /// </summary>
        public IBendCompensationStrategy CompensationStrategy { get; set; }

        /// <summary>
        /// Tolerance settings.
        /// </summary>
        public UnrollTolerances Tolerances { get; set; }

        // ─────────────────────────────────────────────
        // Curve Tracking Settings
        // ─────────────────────────────────────────────

        /// <summary>
        /// Whether to collect tracked curves during Mesh unrolling.
        /// When true, curves are traced through the unrolling process and can be validated.
        /// Default: true.
        /// </summary>
        public bool CollectTrackedCurves { get; set; } = true;
    }

    /// <summary>
    /// Result of unrolling a single surface/face.
    /// Contains the flattened geometry and metadata.
    /// </summary>
    public class UnrollSurfaceResult
    {
        /// <summary>
        /// Unrolled (flattened) face geometry.
        /// </summary>
        public Brep FlatFace { get; set; }

        /// <summary>
        /// Boundary curves of the unrolled face.
        /// </summary>
        public Curve[] FlatCurves { get; set; }

        /// <summary>
        /// Bend lines discovered in the original geometry.
        /// </summary>
        public List<TrackedCurve> TrackedCurves { get; set; }

        /// <summary>
        /// Mapping of original curve indices to unrolled curve indices.
        /// </summary>
        public Dictionary<int, int> CurveIndexMapping { get; set; }

        /// <summary>
        /// K-Factor used for unrolling this face.
        /// </summary>
        public double KFactor { get; set; }

        /// <summary>
        /// Whether unrolling succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if unrolling failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Diagnostic recorded when an analytic transfer failed and the face
        /// fell back to another path. Null when no fallback happened.
        /// </summary>
        public AnalyticFallbackEvent FallbackEvent { get; set; }

        /// <summary>
        /// Mapping data between the original 3D face and its flat counterpart.
        /// </summary>
        internal FaceMapData FaceMapData { get; set; }
    }

    /// <summary>
    /// Represents a curve tracked through both the original and unrolled geometry.
    /// </summary>
    public class TrackedCurve
    {
        /// <summary>
        /// Original 3D curve (on the bent geometry).
        /// </summary>
        public Curve Curve3D { get; set; }

        /// <summary>
        /// Reference to the edge in the topology graph.
        /// </summary>
        public EdgeNode EdgeReference { get; set; }

        /// <summary>
        /// Tracking ID for correlation across transformations.
        /// </summary>
        public int TrackingId { get; set; }

        /// <summary>
        /// Face normal at curve for compensation calculation.
        /// </summary>
        public Vector3d NormalAtStart { get; set; }

        /// <summary>
        /// Original point in 3D space before unrolling.
        /// </summary>
        public Point3d OriginalPoint { get; set; }
    }

    /// <summary>
    /// Tolerance settings for the unrolling operation.
    /// </summary>
    public class UnrollTolerances
    {
        /// <summary>
        /// Document-level tolerance.
        /// </summary>
        public double? DocumentTolerance { get; set; }

        /// <summary>
        /// Angle tolerance in radians.
        /// </summary>
        public double? AngleTolerance { get; set; }

        /// <summary>
        /// Curve length tolerance.
        /// </summary>
        public double? CurveLengthTolerance { get; set; }

        /// <summary>
        /// Transformation tolerance.
        /// </summary>
        public double? TransformationTolerance { get; set; }
    }
}
