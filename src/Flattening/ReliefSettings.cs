/*
 * Holds mutable relief and hem settings and turns some of them into a NonManifoldOptions object.
 * The constructor sets only clearance and tolerance; the other values keep their defaults, false
 * or null, until set through the properties.
 */
using System.Collections.Generic;

namespace Flattening
{
    /// <summary>
    /// Relief settings used to build the non-manifold options.
    /// </summary>
    public sealed class ReliefSettings
    {
        private double _clearance;
        private double _tolerance;
        private bool _allowOpenEdges;
        private bool _allowOpenCorners;
        private GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge.EdgeReliefOptions _edgeRelief;
        private GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner.CornerReliefOptions _cornerRelief;
        private List<double> _hemWidths;

        public ReliefSettings(double clearance, double tolerance)
        {
            Clearance = clearance;
            Tolerance = tolerance;
        }

        public double Clearance { get => _clearance; set => _clearance = value; }

        public double Tolerance { get => _tolerance; set => _tolerance = value; }

        public bool AllowOpenEdges { get => _allowOpenEdges; set => _allowOpenEdges = value; }

        public bool AllowOpenCorners { get => _allowOpenCorners; set => _allowOpenCorners = value; }

        public GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge.EdgeReliefOptions EdgeRelief { get => _edgeRelief; set => _edgeRelief = value; }

        public GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner.CornerReliefOptions CornerRelief { get => _cornerRelief; set => _cornerRelief = value; }

        public List<double> HemWidths { get => _hemWidths; set => _hemWidths = value; }

        /// <summary>
        /// Build the non-manifold options carried by these settings.
        /// </summary>
        public GalneVio.Contracts.Creation.NonManifoldOptions ToNonManifoldOptions()
        {
            // HemWidths is assigned even when it is null. Clearance, Tolerance, AllowOpenEdges and
            // AllowOpenCorners are not carried into the options.
            var options = new GalneVio.Contracts.Creation.NonManifoldOptions
            {
                HemDetectionWidths = HemWidths
            };

            // The relief options are set only when present, so a null edge or corner relief leaves
            // the options object's own value in place instead of overwriting it with null.
            if (EdgeRelief != null)
                options.EdgeReliefOptions = EdgeRelief;

            if (CornerRelief != null)
                options.CornerReliefOptions = CornerRelief;

            return options;
        }
    }
}
