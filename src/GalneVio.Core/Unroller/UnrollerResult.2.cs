using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Unroller
{
    public class UnrolledEdgeData
    {
        public UnrolledEdgeData(EdgeNode edgeNode)
        {
            // This edge also serves as the key in UnrollFaceResult.UnrolledEdges2D.
            SourceEdge3D = edgeNode;
        }

        public Guid RefrenceEdgeId { get; set; }
        public EdgeNode SourceEdge3D { get; }
        public Curve UnrolledEdge2D { get; set; }
    }

    public class CombinedBrepResult
    {
        public CombinedBrepResult(Brep brep, bool isSelfIntersecting)
        {
            // A null brep throws here, so Brep is never null.
            Brep = brep ?? throw new ArgumentNullException(nameof(brep), "Brep cannot be null.");
            IsSelfIntersecting = isSelfIntersecting;
        }

        public Brep Brep { get; }
        public bool IsSelfIntersecting { get; }
    }

    /// <summary>
    /// Immutable representation of unrolled sheet metal geometry.
    /// Thickened result from merging unrolled faces.
    /// </summary>
    public class UnrollGeometryResult
    {
        public UnrollGeometryResult(Brep geometry, bool isThickened, bool isSelfIntersecting)
        {
            // Unlike CombinedBrepResult, geometry is not null-checked here.
            Geometry = geometry;
            IsThickened = isThickened;
            IsSelfIntersecting = isSelfIntersecting;
        }

        public Brep Geometry { get; }
        public bool IsThickened { get; }
        public bool IsSelfIntersecting { get; }
    }

    /// <summary>
    /// Unrolled bend axis geometry (straight line representing cylindrical bend axis).
    /// </summary>
    public class BendAxesResult
    {
        public BendAxesResult(List<Curve> axes)
        {
            // Null becomes an empty list, so Axes is never null. A non-null list is stored as
            // given, so later changes by the caller show through Axes.
            Axes = axes ?? new List<Curve>();
        }

        public IReadOnlyList<Curve> Axes { get; }
    }

    /// <summary>
    /// Unrolled bend regions geometry.
    /// </summary>
    public class BendRegionsResult
    {
        public BendRegionsResult(List<Curve> regions)
        {
            // Null becomes an empty list, so Regions is never null. A non-null list is stored as
            // given, not copied.
            Regions = regions ?? new List<Curve>();
        }

        public IReadOnlyList<Curve> Regions { get; }
    }

    /// <summary>
    /// Records an analytic unroll failure on a face and the fallback that was used instead.
    /// </summary>
    public class AnalyticFallbackEvent
    {
        /// <summary>
        /// Plain settable record with no validation.
        /// </summary>
        public int FaceIndex { get; set; }
        public string FaceType { get; set; }
        public AnalyticFallbackReason Reason { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Per-face unroll result. Carries the 2D unrolled geometry for one face.
    /// </summary>
    public class UnrollFaceResult
    {
        public UnrollFaceResult(FaceNode faceNode)
        {
            SourceFace3D = faceNode;
            // Identity means placement is a no-op until a transform is assigned.
            PlacementTransform = Transform.Identity;
        }

        /// <summary>
        /// K-factor used for bend compensation.
        /// </summary>
        public double Kfactor { get; set; }

        /// <summary>
        /// Unrolled bend axis geometry (straight line).
        /// </summary>
        public Line BendAxis { get; set; }

        /// <summary>
        /// Unrolled bend regions (two parallel edges). Null for non-bend faces.
        /// </summary>
        public List<Curve> BendRegions { get; set; }

        /// <summary>
        /// Source 3D face node from which this unrolled face was created.
        /// </summary>
        public FaceNode SourceFace3D { get; }

        /// <summary>
        /// Unrolled 2D geometry (Brep) in world coordinates.
        /// </summary>
        public Brep UnrolledFace { get; set; }

        /// <summary>
        /// Placement transform in world coordinates (XY plane). Identity by default.
        /// </summary>
        public Transform PlacementTransform { get; set; }

        /// <summary>
        /// Per-edge unrolled data keyed by 3D source edge.
        /// </summary>
        public Dictionary<EdgeNode, UnrolledEdgeData> UnrolledEdges2D { get; } = new Dictionary<EdgeNode, UnrolledEdgeData>();
    }
}
