using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using FaceTraversal;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core;
using GalneVio.Core.FaceNodes;

namespace GalneVio.Core.Unroller
{
    /// <summary>
    /// Container for data used in unrolling nodes/joints.
    /// </summary>
    public class UnrollerResult
    {
        #region Private Fields

        /// <summary>
        /// When true, join failures produce a single Brep via Append
        /// instead of throwing UnrollException.
        /// </summary>
        private static bool _allowPartialJoin = false;

        /// <summary>
        /// Maximum number of progressive tolerance levels to try when joining.
        /// </summary>
        private const int MaxJoinToleranceLevels = 3;

        /// <summary>
        /// Evaluates to 100.
        /// </summary>
        internal static readonly double ToleranceScale = System.Math.Pow(10, 2);

        /// <summary>
        /// Picks which of sides 0 and 1 each finish reads. MirroredSideIndex and
        /// UnmirroredSideIndex are always opposite: 1 and 0 when mirrored, 0 and 1 otherwise.
        /// </summary>
        private readonly bool _isMirrored;
        private readonly FlatMap _source;
        private readonly List<AnalyticFallback> _analytic_fallbacks = new List<AnalyticFallback>();
        private readonly List<ErrorRecord> _notes = new List<ErrorRecord>();
        private readonly IReadOnlyDictionary<FaceNode, UnrolledFace> _faces;
        private readonly FlatBrep _flat_result;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="UnrollerResult"/> class.
        /// </summary>
        public UnrollerResult(
            Dictionary<FaceNode, UnrolledFace> nodeDict,
            Sheet spec,
            FlatMap source = null,
            bool isMirrored = false)
        {
            _faces = nodeDict
                ?? throw new ArgumentNullException(nameof(nodeDict));
            Spec = spec
                ?? throw new ArgumentNullException(nameof(spec));
            _source = source;
            _isMirrored = isMirrored;

            // Join all flat face positions into one flat sheet.
            _flat_result = CreateFlatResult(nodeDict);
        }

        /// <summary>
        /// Private constructor for transformation operations.
        /// </summary>
        private UnrollerResult(
            Dictionary<FaceNode, UnrolledFace> nodeDict,
            Sheet spec,
            FlatMap source,
            bool isMirrored,
            FlatBrep flatResult)
        {
            _faces = nodeDict
                ?? throw new ArgumentNullException(nameof(nodeDict));
            Spec = spec
                ?? throw new ArgumentNullException(nameof(spec));
            _source = source;
            _isMirrored = isMirrored;
            // The already-joined sheet is taken as given, so this path never runs JoinBreps or
            // reads AllowPartialJoin.
            _flat_result = flatResult
                ?? throw new ArgumentNullException(nameof(flatResult));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// When true, join failures produce a single Brep via Append
        /// instead of throwing UnrollException.
        /// </summary>
        public static bool AllowPartialJoin
        {
            // Static, so the setting is shared by every instance. It is read only while a flat
            // sheet is joined, so a change affects only results built after it.
            get => _allowPartialJoin;
            set => _allowPartialJoin = value;
        }

        /// <summary>
        /// Gets whether the sheet sides are mirrored.
        /// </summary>
        public bool IsMirrored => _isMirrored;

        /// <summary>
        /// Gets the flat map used at walk-time, or null when none was given.
        /// </summary>
        public FlatMap Source => _source;

        /// <summary>
        /// Gets the analytic fallbacks collected during unrolling.
        /// </summary>
        public List<AnalyticFallback> AnalyticFallbacks => _analytic_fallbacks;

        /// <summary>
        /// Gets the errors collected during unrolling.
        /// </summary>
        public List<ErrorRecord> Notes => _notes;

        /// <summary>
        /// Gets the per-face unroll nodes.
        /// </summary>
        public IReadOnlyDictionary<FaceNode, UnrolledFace> Faces => _faces;

        /// <summary>
        /// Gets the sheet specification.
        /// </summary>
        public Sheet Spec { get; }

        /// <summary>
        /// Gets the joined flat sheet.
        /// </summary>
        public FlatBrep FlatResult => _flat_result;

        /// <summary>
        /// Side index used for the mirrored finish.
        /// </summary>
        public int MirroredSideIndex => IsMirrored ? 1 : 0;

        /// <summary>
        /// Side index used for the unmirrored finish.
        /// </summary>
        public int UnmirroredSideIndex => !IsMirrored ? 1 : 0;

        /// <summary>
        /// Finish of the side at <see cref="MirroredSideIndex"/>, or empty when not set.
        /// </summary>
        public string MirroredFinish => Spec?.Metadata?.FinishForSide(MirroredSideIndex) ?? string.Empty;

        /// <summary>
        /// Finish of the side at <see cref="UnmirroredSideIndex"/>, or empty when not set.
        /// </summary>
        public string UnmirroredFinish => Spec?.Metadata?.FinishForSide(UnmirroredSideIndex) ?? string.Empty;

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Null nodes and nodes with a null Brep are skipped. Zero faces throws. Exactly one face
        /// is wrapped without joining, so no tolerance sweep or timing happens.
        /// </summary>
        private FlatBrep CreateFlatResult(Dictionary<FaceNode, UnrolledFace> nodeDict)
        {
            try
            {
                if (nodeDict == null)
                    throw new ArgumentNullException(nameof(nodeDict));

                // Build the flat sheet from the union of all flat face positions.
                var flatFaces = nodeDict.Values
                    .Where(n => n?.Brep != null)
                    .Select(n => n.Brep)
                    .ToList();

                if (flatFaces.Count == 0)
                    throw new InvalidOperationException("No flat faces available to create JointFlange");

                if (flatFaces.Count == 1)
                    return new FlatBrep(flatFaces[0]);

                // Union all flat face Breps into one.
                // Use PROGRESSIVE tolerance: start at the model tolerance, then
                // 10x looser per level.
                double baseTolerance = UnitSettings.AbsoluteTolerance();
                const int maxToleranceLevels = MaxJoinToleranceLevels;

                Brep allFlatBrep = null;
                Brep[] finalJoined = null;

                UnrollTimings.CountSkipped();

                for (int i = 0; i < maxToleranceLevels; i++)
                {
                    // With a base tolerance of 0.001, the three levels try 0.001, 0.01 and 0.1.
                    double joinTolerance = baseTolerance * System.Math.Pow(10, i);

                    // Time the JoinBreps call.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var joined = Brep.JoinBreps(flatFaces, joinTolerance);
                    sw.Stop();
                    // Timing and the span count are recorded for every attempt, including attempts
                    // that return nothing.
                    UnrollTimings.AddPlanarTicks(sw.ElapsedTicks);
                    UnrollTimings.CountFallbackSpans();

                    // An empty result leaves finalJoined as it was from the last level that
                    // returned something.
                    if (joined == null || joined.Length == 0)
                        continue;

                    finalJoined = joined;
                    // Stops at the first level that yields one Brep. Otherwise all levels run, and
                    // finalJoined holds the pieces from the loosest level that returned any.
                    if (joined.Length == 1)
                    {
                        allFlatBrep = joined[0];
                        break;
                    }
                }

                // Handle multi-Brep or no-Brep cases
                if (allFlatBrep == null && finalJoined != null)
                {
                    // Append packs the disjoint pieces into one Brep without connecting them, so
                    // the sheet may have several separate shells.
                    if (AllowPartialJoin)
                    {
                        allFlatBrep = new Brep();
                        foreach (var brep in finalJoined)
                            allFlatBrep.Append(brep);
                    }
                    else
                    {
                        // The reported limit is the base tolerance times 100, which is the last
                        // level tried.
                        throw new GalneVio.Core.Exceptions.UnrollException(
                            GalneVio.Core.Diagnostics.ErrorCollector.CommonIssue.FLATTENING_FAILURE,
                            $"Failed to join flat faces into single flat sheet: got {finalJoined.Length} disjoint Brep(s) " +
                            $"after trying tolerances up to {baseTolerance * System.Math.Pow(10, maxToleranceLevels - 1):E0}.");
                    }
                }

                // Reached only when every level returned null or empty. The partial path then
                // appends the unjoined input faces.
                if (allFlatBrep == null)
                {
                    if (AllowPartialJoin)
                    {
                        allFlatBrep = new Brep();
                        foreach (var brep in flatFaces)
                            allFlatBrep.Append(brep);
                    }
                    else
                    {
                        throw new GalneVio.Core.Exceptions.UnrollException(
                            GalneVio.Core.Diagnostics.ErrorCollector.CommonIssue.FLATTENING_FAILURE,
                            $"JoinBreps returned null even with full tolerance sweep. " +
                            $"Input had {flatFaces.Count} flat face(s) " +
                            $"after trying tolerances up to {baseTolerance * System.Math.Pow(10, maxToleranceLevels - 1):E0}.");
                    }
                }

                return new FlatBrep(allFlatBrep);
            }
            catch (GalneVio.Core.Exceptions.UnrollException)
            {
                // Rethrown as-is so the general catch below does not wrap it.
                throw; // Preserve the diagnostic message
            }
            catch (Exception ex)
            {
                // Everything else, including the no-face case, leaves as an
                // InvalidOperationException with the original as the inner exception.
                throw new InvalidOperationException($"Failed to create FlatJointFlange: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets the flat sheet, optionally offset by the sheet thickness into a solid.
        /// </summary>
        /// <param name="offset">If true, the flat sheet is offset by the sheet thickness.</param>
        /// <returns>The offset solid when it succeeds, otherwise the flat sheet with a message.</returns>
        public UnrollOutcome GetOffsetOutcome(bool offset = false)
        {
            if (FlatResult == null) return new UnrollOutcome(null, false, null, null);

            var flatBrep = FlatResult.Brep;

            if (offset)
            {
                // A missing spec or a thickness of zero or less skips offsetting and returns the
                // flat sheet with no message.
                double thickness = Spec?.Thickness ?? 0;
                if (thickness > 0)
                {
                    try
                    {
                        // The distance is negated, so the solid grows against the face normal.
                        // Solid and extend are both requested, and the blend and wall outputs are
                        // discarded.
                        var offsetBreps = Brep.CreateOffsetBrep(
                            flatBrep, -thickness, true, true,
                            UnitSettings.AbsoluteTolerance(),
                            out Brep[] _, out Brep[] _);

                        if (offsetBreps == null || offsetBreps.Length == 0)
                        {
                            return new UnrollOutcome(
                                flatBrep,
                                false,
                                FlatResult,
                                $"_CreateOffsetFlatWire was unsuccessful, so using the unrolled flat BodyLocalWire. Please ensure the metal thickness ({thickness}) is appropriate for the material." +
                                "If this issue persists please report this geometry as a bug!"
                            );
                        }

                        // Only the first offset piece is checked and returned; any others are
                        // dropped.
                        var offsetBrep = offsetBreps[0];
                        // Verify the offset produced a solid (valid material volume)
                        if (offsetBrep.IsSolid)
                            return new UnrollOutcome(offsetBrep, true, FlatResult, null);

                        // Not a solid - degenerate result, fall back to flat surface
                        return new UnrollOutcome(flatBrep, false, FlatResult, CountNakedEdges(offsetBrep));
                    }
                    catch (Exception ex)
                    {
                        // Offset errors come back as a message on the outcome instead of
                        // propagating.
                        return new UnrollOutcome(flatBrep, false, FlatResult, "Offsetting the flat sheet failed: " + ex.Message);
                    }
                }
            }

            return new UnrollOutcome(flatBrep, false, FlatResult, null);
        }

        /// <summary>
        /// Returns the message text, not the count. A naked edge belongs to a single face, so a
        /// shell with any of them is not closed.
        /// </summary>
        private string CountNakedEdges(Brep brep)
        {
            int nakedCount = 0;
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence == EdgeAdjacency.Naked)
                    nakedCount++;
            }
            return "Offset flat layout did not produce a solid BodyLocalWire, so using the unrolled flat BodyLocalWire. " +
                $"Please ensure the metal thickness ({Spec.Thickness}) is appropriate for the material. " +
                $"Non-solid faces due to thickness: {nakedCount} naked edges" +
                $" out of {brep.Edges.Count} total edges detected. " +
                "If this issue persists please report this geometry as a bug!";
        }

        /// <summary>
        /// Gets edge lines from all flattened nodes.
        /// </summary>
        public EdgeLineCurves EdgeLineCurves()
        {
            // Invalid lines, such as zero-length ones, are skipped, so there can be fewer curves
            // than faces.
            var edgeCurves = _faces.Values
                .Where(n => n.EdgeLine.IsValid)
                .Select(n => (Curve)n.EdgeLine.ToNurbsCurve())
                .Where(c => c != null)
                .ToList();
            return new EdgeLineCurves(edgeCurves);
        }

        /// <summary>
        /// Gets the flat outline curves of all flattened nodes.
        /// </summary>
        public OutlineCurves OutlineCurves()
        {
            // Null nodes, null curve lists and null curves are dropped. Order follows dictionary
            // enumeration.
            var curves = _faces.Values
                .Where(n => n?.Curves != null)
                .SelectMany(n => n.Curves)
                .Where(c => c != null)
                .ToList();

            return new OutlineCurves(curves);
        }

        /// <summary>
        /// Total metal thickness, or 0 when no sheet is set.
        /// </summary>
        public double SheetThickness()
        {
            return Spec?.Thickness ?? 0;
        }

        #endregion

        #region Private Transformation Methods

        /// <summary>
        /// Moves the result from the source plane to the target plane.
        /// A rejected transform throws before any node is transformed.
        /// </summary>
        public UnrollerResult UnrollBetweenPlanes(Plane sourcePlane, Plane targetPlane)
        {
            if (!sourcePlane.IsValid)
                throw new ArgumentException("Source plane must be valid.", nameof(sourcePlane));
            if (!targetPlane.IsValid)
                throw new ArgumentException("Target plane must be valid.", nameof(targetPlane));
            if (Source == null)
                throw new InvalidOperationException(
                    "Cannot transform an unrolled result without a flat wire.");

            // The source plane is first mapped through the flat map. Both planes are then
            // flattened to z = 0 with a +Z normal, so the plane-to-plane transform stays in XY and
            // can pass the rigid in-plane check.
            Transform xform = Transform.PlaneToPlane(
                ProjectToBodyPlane(Source.MapPlane(sourcePlane)),
                ProjectToBodyPlane(targetPlane));
            return ApplyTransform(xform);
        }

        /// <summary>
        /// Validation runs before anything is copied. The result is a new instance with duplicated
        /// geometry, and this instance is not changed.
        /// </summary>
        internal UnrollerResult ApplyTransform(Transform xform)
        {
            ValidateRigidInPlaneTransform(xform);

            // Transform each per-face node.
            var transformedNodes = new Dictionary<FaceNode, UnrolledFace>(Faces.Count);
            // Keys are reused as-is; only the values are rebuilt.
            foreach (var kvp in Faces)
                transformedNodes[kvp.Key] = TransformNode(kvp.Value, xform);

            // Transform the flat map if present
            var newSource = Source == null
                ? null
                : new TransformedMapper(Source, xform);

            // Transform the flat sheet
            var transformedFlatBrep = FlatResult.Brep.DuplicateBrep();
            // Duplicated first so the original sheet keeps its position.
            transformedFlatBrep.Transform(xform);
            var transformedFlatResult = new FlatBrep(transformedFlatBrep);

            // The private constructor keeps the transformed sheet instead of rejoining it, so a
            // sheet built by partial Append stays as it was.
            var result = new UnrollerResult(
                transformedNodes,
                Spec,
                newSource,
                IsMirrored,
                transformedFlatResult);

            // Carry forward analytic fallbacks and errors
            foreach (var f in AnalyticFallbacks)
                result.AnalyticFallbacks.Add(f);
            // Copied into new lists, so later additions to either result do not show in the other.
            foreach (var e in Notes)
                result.Notes.Add(e);

            return result;
        }

        /// <summary>
        /// Rejects transforms that are not rigid, non-mirroring motions within the XY plane.
        /// </summary>
        private static void ValidateRigidInPlaneTransform(Transform xform)
        {
            // Vector images ignore the translation part, so these checks cover only the linear
            // part. A 90 degree turn about Z maps X to (0,1,0) and Y to (-1,0,0), keeps Z, and has
            // determinant 1, so it passes. Mapping X to -X passes the length checks but fails on
            // the negative determinant.
            var xAxisImage = xform * Vector3d.XAxis;
            var yAxisImage = xform * Vector3d.YAxis;
            var zAxisImage = xform * Vector3d.ZAxis;
            // Checks run in order and report only the first failure. The orthogonality tolerance
            // scales with the product of the axis lengths when that product exceeds 1. The other
            // checks use a fixed 1e-9.
            string violation =
                System.Math.Abs(xAxisImage * yAxisImage) > 1e-9 * System.Math.Max(1, xAxisImage.Length * yAxisImage.Length)
                    ? "its transformed body-axis handoff basis is not orthogonal"
                    : System.Math.Abs(xAxisImage.Length - 1) > 1e-9 || System.Math.Abs(yAxisImage.Length - 1) > 1e-9
                        ? "its transformed body-axis handoff basis is not unit length"
                        : (zAxisImage - Vector3d.ZAxis).Length > 1e-9
                            ? "its transformed normal offset escapes the body-local plane"
                            : xform.Determinant < 0
                                ? "it mirrors the body's metal-normal x downstream axis handoff"
                                : null;
            // Null means every check passed.
            if (violation == null) return;

            throw new ArgumentException(
                $"Unroller result transforms must be rigid x/y body-axis transforms; {violation}.",
                nameof(xform));
        }

        /// <summary>
        /// Drops all Z components. The X axis is projected onto XY. If it is vertical, the
        /// projected Y axis is used, with world X as the last resort. Y is Z cross X, so the result
        /// is right-handed with normal +Z. Origin (3,4,7) with an X axis along (1,0,1) gives origin
        /// (3,4,0) and X axis (1,0,0).
        /// </summary>
        private static Plane ProjectToBodyPlane(Plane source)
        {
            var xAxis = new Vector3d(source.XAxis.X, source.XAxis.Y, 0);
            if (!xAxis.Unitize())
            {
                xAxis = new Vector3d(source.YAxis.X, source.YAxis.Y, 0);
                if (!xAxis.Unitize())
                    xAxis = Vector3d.XAxis;
            }

            return new Plane(
                new Point3d(source.Origin.X, source.Origin.Y, 0),
                xAxis,
                Vector3d.CrossProduct(Vector3d.ZAxis, xAxis));
        }

        private static UnrolledFace TransformNode(UnrolledFace src, Transform xform)
        {
            // Face is shared with the source node. The geometry below is duplicated before it is
            // transformed.
            var n = new UnrolledFace(src.Face);
            n.KFactor = src.KFactor;
            // xform is applied after the node's existing transform.
            n.Transform = xform * src.Transform;

            Brep transformedFlatBrep = null;
            if (src.Brep != null)
            {
                transformedFlatBrep = src.Brep.DuplicateBrep();
                transformedFlatBrep.Transform(xform);
                n.Brep = transformedFlatBrep;
            }

            if (src.EdgeLine.IsValid)
            {
                var p0 = src.EdgeLine.From;
                var p1 = src.EdgeLine.To;
                p0.Transform(xform);
                p1.Transform(xform);
                n.EdgeLine = new Line(p0, p1);
            }

            if (src.Curves != null)
            {
                var transformed = new List<Curve>(src.Curves.Count);
                foreach (var c in src.Curves)
                {
                    // Null curves stay null at the same index, so positions match the source list.
                    if (c == null) { transformed.Add(null); continue; }
                    var dup = c.DuplicateCurve();
                    dup.Transform(xform);
                    transformed.Add(dup);
                }
                n.Curves = transformed;
            }

            foreach (var kvp in src.Edges)
            {
                var srcHandle = kvp.Value;
                // The copy gets Source and Id, plus a transformed duplicate of Outline when the
                // source has one.
                var hDup = new CurveRecord(srcHandle.Source);
                hDup.Id = srcHandle.Id;

                if (srcHandle.Outline != null)
                {
                    hDup.Outline = srcHandle.Outline.DuplicateCurve();
                    hDup.Outline.Transform(xform);
                }
                n.Edges[kvp.Key] = hDup;
            }

            return n;
        }

        #endregion
    }
}
