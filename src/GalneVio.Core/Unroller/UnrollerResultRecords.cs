using System;
using System.Collections.Generic;
using Rhino.Geometry;
using GalneVio.Core.Unroller;

namespace Common
{
    #region Data Records

    /// <summary>
    /// Joined flat sheet together with its loop intersection points.
    /// </summary>
    public class FlatBrep
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode computes once, even with concurrent readers, and
        /// caches the result. Changes to the Brep after the first access are not reflected.
        /// </summary>
        private readonly Lazy<IReadOnlyList<Point3d>> _points;
        private readonly Brep _brep;

        /// <param name="brep">Flat sheet built from the unrolled faces.</param>
        public FlatBrep(Brep brep)
        {
            _brep = brep ?? throw new ArgumentNullException(nameof(brep));
            // Nothing is computed here; the cost falls on the first read of Points or HasPoints.
            _points = new Lazy<IReadOnlyList<Point3d>>(CalculatePoints);
        }

        /// <summary>
        /// Surface Brep of the flat metal sheet.
        /// </summary>
        public Brep Brep => _brep;

        /// <summary>
        /// Loop intersection points of the flat sheet, computed on first use.
        /// </summary>
        public IReadOnlyList<Point3d> Points => _points.Value;

        /// <summary>
        /// True when the flat sheet has loop intersection points.
        /// </summary>
        public bool HasPoints => Points.Count > 0;

        private IReadOnlyList<Point3d> CalculatePoints()
        {
            // The tolerance is read at first access, not at construction.
            return SelfIntersectionFinder.GetLoopIntersectionPoints(Brep, UnitSettings.AbsoluteTolerance());
        }
    }

    /// <summary>
    /// Flat or offset sheet returned by an offset request, with an optional message.
    /// </summary>
    public class UnrollOutcome
    {
        /// <summary>
        /// With no flat sheet, Points is empty and HasPoints is false. Otherwise, reading either
        /// one triggers the lazy point search.
        /// </summary>
        private readonly FlatBrep _flatBrep;
        private readonly Brep _brep;
        private readonly bool _isSolid;
        private readonly string _errorMessage;

        /// <summary>
        /// No argument is checked; brep may be null.
        /// </summary>
        public UnrollOutcome(Brep brep, bool isSolid, FlatBrep flatBrep, string errorMessage = null)
        {
            _brep = brep;
            _isSolid = isSolid;
            _flatBrep = flatBrep;
            _errorMessage = errorMessage;
        }

        /// <summary>
        /// Resulting Brep.
        /// </summary>
        public Brep Brep => _brep;

        /// <summary>
        /// True when <see cref="Brep"/> is the offset solid.
        /// </summary>
        public bool IsSolid => _isSolid;

        /// <summary>
        /// Loop intersection points of the flat sheet, empty when not available.
        /// </summary>
        public IReadOnlyList<Point3d> Points => _flatBrep?.Points ?? Array.Empty<Point3d>();

        /// <summary>
        /// True when the flat sheet has loop intersection points.
        /// </summary>
        public bool HasPoints => _flatBrep?.HasPoints ?? false;

        /// <summary>
        /// Message describing why the offset was not used, or null.
        /// </summary>
        public string ErrorMessage => _errorMessage;
    }

    /// <summary>
    /// Record of an analytic fallback taken during unrolling.
    /// </summary>
    public class AnalyticFallback
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public AnalyticFallbackReason Reason { get; set; }

        public string Detail { get; set; }
    }

    #endregion
}

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Reasons for an analytic fallback.
    /// </summary>
    public enum AnalyticFallbackReason
    {
        /// <summary>
        /// Values are implicit, from 0 for BrepFaceOutOfRange up to 10 for DegenerateFace.
        /// Inserting a member renumbers the ones after it.
        /// </summary>
        BrepFaceOutOfRange,
        SurfaceUndefined,
        EdgeDomainOutOfRange,
        NotPlanar,
        ParallelNormals,
        GeometryDoesNotMatchParent,
        MixedArcLineRailPair,
        AnalyticException,
        CylinderDrift,
        UnsupportedFaceType,
        DegenerateFace
    }
}
