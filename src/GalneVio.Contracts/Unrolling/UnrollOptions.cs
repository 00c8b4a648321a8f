using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Contracts.Unrolling
{
    /// <summary>
    /// How a flat pattern is placed (the API's counterpart of the Unroller's Orient input).
    /// </summary>
    public enum FlatOrientation
    {
        None,
        BendAxes,
        MinBoundingBox,
        LongestEdge
    }

    /// <summary>
    /// Options of an unroll through the API. Leave everything unset for a constant K-factor of 0.45.
    /// </summary>
    public class UnrollOptions
    {
        public FlatOrientation Orientation { get; set; } = FlatOrientation.None;

        /// <summary>Unrolls with the back of the root face up (the flat comes out mirrored).</summary>
        public bool BackSide { get; set; }

        /// <summary>Bend correction (added to the flange lengths) from angle in degrees, thickness and inner radius.</summary>
        public Func<double, double, double, double> BendCompensationFunction { get; set; }

        /// <summary>Display name of <see cref="BendCompensationFunction"/>.</summary>
        public string BendCompensationName { get; set; }

        /// <summary>Bend correction table, used when no function is given.</summary>
        public BendCorrectionTable BendCorrection { get; set; }

        /// <summary>K-factor for folds the function or table cannot express.</summary>
        public double? FallbackKFactor { get; set; }

        /// <summary>Where the flange lengths of the function or table are measured to; required with either.</summary>
        public FlangeMeasure? FlangeMeasure { get; set; }

        /// <summary>Hem allowance from the thickness.</summary>
        public Func<double, double> HemAllowanceFunction { get; set; }

        /// <summary>Correction added to the nominal hem length, from the thickness.</summary>
        public Func<double, double> HemCorrectionFunction { get; set; }
    }

    /// <summary>
    /// A bend correction table as parallel lists: row i is (thickness, inner radius, angle, correction).
    /// </summary>
    public class BendCorrectionTable
    {
        public IReadOnlyList<double> Thicknesses { get; set; } = new double[0];
        public IReadOnlyList<double> InnerRadii { get; set; } = new double[0];
        public IReadOnlyList<double> AnglesDegrees { get; set; } = new double[0];
        public IReadOnlyList<double> Corrections { get; set; } = new double[0];
        public double? FallbackKFactor { get; set; }

        /// <summary>True when the lists are non-empty, of one length, and no radius is negative.</summary>
        public bool IsValid =>
            Thicknesses != null && InnerRadii != null && AnglesDegrees != null && Corrections != null
            && Thicknesses.Count > 0 && InnerRadii.Count == Thicknesses.Count
            && AnglesDegrees.Count == Thicknesses.Count && Corrections.Count == Thicknesses.Count
            && InnerRadii.All(r => r >= 0);
    }
}
