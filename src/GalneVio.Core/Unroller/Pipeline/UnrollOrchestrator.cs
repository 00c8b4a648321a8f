using Rhino.Collections;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller.Abstractions;
using GalneVio.Core.Unroller.Mapping;
using GalneVio.Core.Unroller.PureMath;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GalneVio.Core.Unroller.Pipeline
{
    /// <summary>
    /// Runs the unroll pipeline for one sheet. Results, maps and failures accumulate in fields that
    /// are never cleared, so a second run on the same instance starts from the first run's state.
    /// </summary>
    public class UnrollOrchestrator
    {
        private readonly double _bendRadius;
        private readonly IEdgeMatcher _edgeMatcher;

        // Injected
        private readonly IGraphTraverser _graphTraverser;
        private readonly INeighborAligner _neighborAligner;
        private readonly UnrollOptions _options;
        private readonly Sheet _sheet;
        private readonly double _thickness;
        private readonly IUnrollEngine _unrollEngine;
        private readonly bool _useBackSide;

        /// <summary>
        /// Fallback events from every engine call, including failed ones, are copied into the
        /// result.
        /// </summary>
        private readonly List<AnalyticFallbackEvent> _analyticFallbacks = new List<AnalyticFallbackEvent>();

        // Per-face analytic maps, keyed by face node.
        private readonly Dictionary<FaceNode, IFaceMap> _faceMaps = new Dictionary<FaceNode, IFaceMap>();
        /// <summary>
        /// Engine map data waits here until the face's alignment transform is known, and is removed
        /// once it is finalised.
        /// </summary>
        private readonly Dictionary<FaceNode, FaceMapData> _pendingMapData = new Dictionary<FaceNode, FaceMapData>();
        private readonly Dictionary<FaceNode, UnrollFaceResult> _faceResults = new();
        private readonly List<UnrollFailure> _failures = new();

        /// <summary>Edge ids removed by clean up, used to detect downstream neighbour-alignment failures.</summary>
        private readonly HashSet<Guid> _removedShortEdgeIds = new HashSet<Guid>();

        private readonly Dictionary<FaceNode, string> _bendRegionErrors = new Dictionary<FaceNode, string>();

        public UnrollOrchestrator(
            Sheet sheet,
            UnrollOptions options = null,
            bool useBackSide = false)
        {
            _sheet = (sheet ?? throw new ArgumentNullException(nameof(sheet))).Clone();
            _options = options ?? new UnrollOptions();
            _useBackSide = useBackSide;
            _thickness = sheet.Thickness;
            _bendRadius = sheet.BendRadius;

            _unrollEngine = _options.GetUnrollEngine();
            _edgeMatcher = _options.GetEdgeMatcher();
            _neighborAligner = _options.GetNeighborAligner();
            _graphTraverser = _options.GetGraphTraverser();
        }

        /// <summary>
        /// Per-face unroll results (flat face, tracked edges, 3D↔2D transform), keyed by face node.
        /// </summary>
        public IReadOnlyDictionary<FaceNode, UnrollFaceResult> FaceResults => _faceResults;

        /// <summary>
        /// Execute unroll operation.
        /// </summary>
        /// <param name="timings">
        /// Optional. When non-null, each major stage appends a (name, elapsedMs) entry.
        /// </param>
        public UnrollerResult Unroll(List<(string name, double ms)> timings = null)
        {
            // Lazy, only materialises a Stopwatch when timing is requested.
            T Timed<T>(string name, Func<T> body)
            {
                if (timings is null)
                    return body();

                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    T r = body();
                    sw.Stop();
                    timings.Add((name, sw.Elapsed.TotalMilliseconds));
                    return r;
                }
                catch
                {
                    sw.Stop();
                    // The failed stage still gets a timing entry, marked with a suffix, before the
                    // exception continues.
                    timings.Add((name + " (FAILED)", sw.Elapsed.TotalMilliseconds));
                    throw;
                }
            }

            // Adapts void stages to Timed, so both kinds share one timing path.
            void TimedCall(string name, Action body) => Timed<object>(name,
                () =>
                {
                    body();
                    return null;
                });

            try
            {
                FaceNode baseFace = Timed("Select base face", SelectBaseFace);

                List<FaceNode> facesToUnroll = Timed("Get faces to unroll", () => GetFacesToUnroll(baseFace));

                // Flat part check
                if (!facesToUnroll.Any(f => f is BendableFace))
                {
                    return Timed("Unroll flat part", () => UnrollFlatPart(baseFace));
                }

                TimedCall("Unroll root face", () => UnrollRootFace(baseFace));
                TimedCall("Traverse and unroll", () => TraverseAndUnroll(baseFace, facesToUnroll));
                TimedCall("Set bend regions", SetBendRegions);  // Must happen before axes; edge classification depends on it
                TimedCall("Set bend axes", SetBendAxes);        // Runs synchronously for all faces

                // HandleFailures always throws, so any recorded failure ends the run with an
                // UnrollException, even outside FailFast. That includes the fallback-axis warnings
                // added in SetBendAxes.
                if (_failures.Count > 0)
                {
                    HandleFailures();
                }

                return BuildResult();
            }
            catch (UnrollException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unroll operation failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Debug-only entry point. Runs the unroll pipeline and returns the populated
        /// <see cref="UnrollerResult"/> <strong>even when a downstream stage throws</strong>, so
        /// diagnostic tooling can still inspect per-face state.
        ///
        /// Behaviour differs from <see cref="Unroll"/> in two ways:
        /// 1. Exceptions thrown inside the unroll body are captured into the returned value, not
        ///    propagated. The returned <see cref="UnrollerResult"/> is non-null whenever at least
        ///    one face was processed; otherwise it is null.
        /// 2. The <c>out</c> parameters are populated <em>live</em> as each stage completes, so
        ///    callers reading them after a thrown exception see the partial state up to the
        ///    failure point. Collected failures are not turned into an exception.
        ///
        /// </summary>
        /// <param name="timings">
        /// Live-populated. Each major stage (SelectBaseFace, GetFacesToUnroll, UnrollRootFace,
        /// TraverseAndUnroll, SetBendRegions, SetBendAxes) appends a <c>(stageName, elapsedMs)</c>
        /// entry as it completes. Even on failure, every stage that ran contributes its timing.
        /// </param>
        /// <param name="failures">Live-populated. Per-face failures recorded during execution.</param>
        /// <param name="fatalException">
        /// Set if a stage threw on the way out. Always null on success.
        /// </param>
        public UnrollerResult UnrollForDebug(
            out List<(string name, double ms)> timings,
            out List<UnrollFailure> failures,
            out Exception fatalException)
        {
            timings = new List<(string name, double ms)>();
            failures = _failures;  // Live list; HandleFaceFailure adds to it directly.
            fatalException = null;

            // C# forbids using an out parameter inside a local function or lambda, so the timing
            // list is reached through this local copy, which refers to the same list.
            List<(string name, double ms)> stageTimings = timings;

            T Timed<T>(string name, Func<T> body)
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    T r = body();
                    sw.Stop();
                    stageTimings.Add((name, sw.Elapsed.TotalMilliseconds));
                    return r;
                }
                catch
                {
                    sw.Stop();
                    stageTimings.Add((name + " (FAILED)", sw.Elapsed.TotalMilliseconds));
                    throw;
                }
            }

            void TimedCall(string name, Action body) => Timed<object>(name,
                () =>
                {
                    body();
                    return null;
                });

            try
            {
                FaceNode baseFace = Timed("Select base face", SelectBaseFace);

                List<FaceNode> facesToUnroll = Timed("Get faces to unroll", () => GetFacesToUnroll(baseFace));

                if (!facesToUnroll.Any(f => f is BendableFace))
                {
                    // Single-face (flat-only) path. Returns the build result directly.
                    return Timed("Unroll flat part", () => UnrollFlatPart(baseFace));
                }

                TimedCall("Unroll root face", () => UnrollRootFace(baseFace));
                TimedCall("Traverse and unroll", () => TraverseAndUnroll(baseFace, facesToUnroll));
                TimedCall("Set bend regions", SetBendRegions);
                TimedCall("Set bend axes", SetBendAxes);

                // No HandleFailures here, so collected failures stay in the result instead of
                // being thrown.
                return BuildResult();
            }
            catch (Exception ex)
            {
                fatalException = ex;
                // Return whatever state was accumulated; null when no face was processed.
                if (_faceResults.Count == 0)
                    return null;
                return BuildResult();
            }
        }

        private FaceNode SelectBaseFace()
        {
            FaceNode baseFace = _sheet.GetBaseFace();

            if (_useBackSide)
            {
                // A backside unroll starts from the face opposite the base face. The run fails
                // when the graph has none.
                baseFace = _sheet.TopologyGraph.GetOppositeNode(baseFace)
                           ?? throw new Exception("Cannot find opposite face for backside unroll");
            }

            // Only side indices 0 and 1 pass. -1 and anything of 2 or more are rejected.
            if (baseFace.SideIndex == -1 || baseFace.SideIndex >= 2)
            {
                throw new Exception("The side index of the unrolled sheet is invalid");
            }

            return baseFace;
        }

        private List<FaceNode> GetFacesToUnroll(FaceNode baseFace) => _sheet.GetNodesFromSide(baseFace.SideIndex);

        private UnrollerResult UnrollFlatPart(FaceNode baseFace)
        {
            // Tracked curves are not collected here, because a lone face has no edges to match or
            // align.
            var context = BuildContext(collectTrackedCurves: false);
            var engineResult = _unrollEngine.UnrollSurface(baseFace, context);
            RecordFallback(engineResult);

            if (!engineResult.Success)
                throw new InvalidOperationException($"Failed to unroll flat part: {engineResult.ErrorMessage}");

            var result = new UnrollFaceResult(baseFace) { UnrolledFace = engineResult.FlatFace };
            _faceResults[baseFace] = result;

            if (engineResult.FaceMapData != null)
            {
                _pendingMapData[baseFace] = engineResult.FaceMapData;
                // The sole flat face is the base face itself.
                FinaliseFaceMap(baseFace, Transform.Identity);
            }

            _options.OnStepCompleted?.Invoke("FlatPartUnrolled", new { faceIndex = baseFace.FaceIndex });

            return BuildResult();
        }

        private UnrollerResult BuildResult()
        {
            IFlatMapper mapper = BuildFlatMapper();
            var result = new UnrollerResult(_faceResults, _sheet, mapper, _useBackSide);
            foreach (AnalyticFallbackEvent evt in _analyticFallbacks)
                result.AnalyticFallbacks.Add(evt);
            foreach (UnrollFailure failure in _failures)
                result.Failures.Add(failure);

            // Normalise the part into a consistent sheet frame using the requested orientation.
            return FlatOrienter.Orient(result, _options.Orientation);
        }

        /// <summary>
        /// Builds the analytic flat mapper, or <c>null</c> if no face produced analytic map data
        /// (e.g. a failure case). Face-adjacency is derived from the faces' adjacency
        /// restricted to the faces that actually unrolled.
        /// </summary>
        private IFlatMapper BuildFlatMapper()
        {
            // No analytic map data means no mapper. The result then carries null.
            if (_faceMaps.Count == 0)
                return null;

            // Adjacency is limited to faces that have a result, so the mapper never sees a
            // neighbour without a map.
            var adjacency = new Dictionary<FaceNode, IReadOnlyList<FaceNode>>(_faceResults.Count);
            var unrolled = new HashSet<FaceNode>(_faceResults.Keys);
            foreach (FaceNode face in unrolled)
            {
                var neighbours = new List<FaceNode>();
                foreach (FaceNode adjacent in face.AdjacentFaces)
                {
                    if (unrolled.Contains(adjacent))
                        neighbours.Add(adjacent);
                }
                adjacency[face] = neighbours;
            }

            return new AnalyticFlatMapper(_faceMaps, adjacency);
        }

        /// <summary>
        /// Composes an engine-produced flat-geometry source transform with the aligner's placement
        /// transform into a final <see cref="IFaceMap"/> — the engine transform first, then the
        /// alignment transform, so a sample maps as <c>alignmentTransform × engineGeometry</c>.
        /// </summary>
        private void FinaliseFaceMap(FaceNode face, Transform alignmentTransform)
        {
            // This is a no-op when the engine produced no map data or the face was already
            // finalised. Removing the entry ensures each face is finalised at most once.
            if (!_pendingMapData.TryGetValue(face, out FaceMapData data))
                return;
            _pendingMapData.Remove(face);

            if (data.BendParameters != null)
            {
                data.BendParameters.PlacementTransform = alignmentTransform;
                _faceMaps[face] = new BendFaceMap(data.BendParameters);
            }
            else if (data.PlanarSourceTransform is Transform planarSource)
            {
                // Same ordering rule: planarSource is applied first, then alignmentTransform. Bend
                // maps instead carry the alignment on their parameters and compose it themselves.
                Transform flat = alignmentTransform * planarSource;
                _faceMaps[face] = new PlanarFaceMap(flat);
            }
        }

        private void RecordFallback(UnrollSurfaceResult engineResult)
        {
            if (engineResult?.FallbackEvent != null)
                _analyticFallbacks.Add(engineResult.FallbackEvent);
        }

        /// <summary>
        /// Single place that constructs the per-call context handed to the unroll engine.
        /// Per-call concerns (tracked-curve collection) and per-orchestrator configuration
        /// (compensation strategy, thickness, tolerance overrides) are filled in together so the
        /// callers in this file can't drift apart.
        /// </summary>
        private UnrollContext BuildContext(bool collectTrackedCurves) => new UnrollContext
        {
            Thickness = _thickness,
            CompensationStrategy = _options.BendCompensationStrategy,
            Tolerances = _options.ToleranceOverrides,
            CollectTrackedCurves = collectTrackedCurves
        };

        private void UnrollRootFace(FaceNode rootFace)
        {
            try
            {
                var result = UnrollSingleFace(rootFace, null, null);
                _faceResults[rootFace] = result;

                // The root face is the placement anchor — identity for its own map.
                FinaliseFaceMap(rootFace, Transform.Identity);

                _options.OnStepCompleted?.Invoke("RootFaceUnrolled", new { faceIndex = rootFace.FaceIndex });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to unroll root face {rootFace.FaceIndex}: {ex.Message}", ex);
            }
        }
        private void TraverseAndUnroll(FaceNode rootFace, List<FaceNode> facesToUnroll)
        {
            var traversalOrder = _graphTraverser.GetTraversalOrder(rootFace, facesToUnroll);

            foreach (var step in traversalOrder)
            {
                // The traversal can yield a face that already has a result, including the root
                // face. The first stored result is kept.
                if (_faceResults.ContainsKey(step.CurrentFace))
                    continue;

                // A missing parent means the parent failed, or has not been stored yet in this
                // order. The child is recorded as a failure rather than thrown, even in FailFast.
                if (!_faceResults.TryGetValue(step.ParentFace, out var parentResult))
                {
                    var parentFailureMsg = string.Format(
                        @"Skipping face {0} because parent face {1} failed to unroll",
                        step.CurrentFace.FaceIndex,
                        step.ParentFace.FaceIndex);
                    HandleFaceFailure(step.CurrentFace, "UnrollFace", new InvalidOperationException(parentFailureMsg));
                    continue;
                }

                if (step.SharedEdge is null)
                {
                    HandleFaceFailure(step.CurrentFace, "UnrollFace", new InvalidOperationException(
                        $"No shared edge found between face {step.CurrentFace.FaceIndex} and parent " +
                        $"face {step.ParentFace.FaceIndex}; cannot align in flat layout"));
                    continue;
                }

                // The id set collects edges that were dropped as too short while earlier faces
                // were unrolled. This therefore catches a shared edge that the parent side already
                // discarded, even though CleanMatchedEdges keeps it for the current face.
                if (_removedShortEdgeIds.Contains(step.SharedEdge.EdgeId))
                {
                    HandleFaceFailure(step.CurrentFace, "UnrollFace", new InvalidOperationException(
                        $"Shared edge between face {step.CurrentFace.FaceIndex} and parent face " +
                        $"{step.ParentFace.FaceIndex} unrolled to a degenerate curve (below minimum " +
                        $"length); the face cannot be reliably aligned"));
                    continue;
                }

                try
                {
                    var faceResult = UnrollSingleFace(step.CurrentFace, parentResult, step.SharedEdge);
                    var alignment = AlignWithNeighbor(faceResult, parentResult, step.SharedEdge);

                    // The result is stored only after alignment succeeds. A face whose alignment
                    // throws never becomes a parent, so its children are skipped by the parent
                    // check above.
                    _faceResults[step.CurrentFace] = faceResult;

                    // The aligner has just placed this face's geometry, so the recorded alignment
                    // transform is now valid — finalise the face's analytic map.
                    FinaliseFaceMap(step.CurrentFace, alignment);

                    _options.OnStepCompleted?.Invoke("FaceUnrolled", new
                    {
                        faceIndex = step.CurrentFace.FaceIndex,
                        parentIndex = step.ParentFace.FaceIndex
                    });
                }
                catch (Exception ex)
                {
                    HandleFaceFailure(step.CurrentFace, "UnrollFace", ex);
                    // In FailFast the rethrow leaves through TimedCall and is wrapped by Unroll
                    // into an InvalidOperationException, because it is not an UnrollException.
                    if (_options.ErrorHandling == UnrollErrorHandling.FailFast)
                    {
                        throw;
                    }
                }
            }

            if (_faceResults.Count == 0)
            {
                throw new AggregateException(
                    "All faces failed to unroll",
                    _failures.Select(f => f.Exception));
            }
        }

        /// <summary>
        /// Core face unrolling logic, delegates to <see cref="IUnrollEngine"/>.
        /// </summary>
        private UnrollFaceResult UnrollSingleFace(
            FaceNode face,
            UnrollFaceResult parentResult,
            EdgeNode sharedEdge)
        {
            if (face is null || face.Face3D is null)
                throw new ArgumentNullException(nameof(face), "Face node or its 3D representation is null");

            var result = new UnrollFaceResult(face);

            // 1 — Unroll this face's 3D surface
            var context = BuildContext(true);
            var engineResult = _unrollEngine.UnrollSurface(face, context);
            RecordFallback(engineResult);

            if (!engineResult.Success)
                throw new InvalidOperationException(
                    $"Unroll engine failed: {engineResult.ErrorMessage}");

            result.Kfactor = engineResult.KFactor;
            result.UnrolledFace = engineResult.FlatFace;

            // Stash this face's analytic map for finalisation once its placement transform is known.
            if (engineResult.FaceMapData != null)
                _pendingMapData[face] = engineResult.FaceMapData;

            // A null tracked-curve list is treated as empty, so the counts below stay valid.
            var trackedCurves = engineResult.TrackedCurves
                                ?? new List<TrackedCurve>();

            // 2 — Match edges

            var minLength = _options.ToleranceOverrides?.CurveLengthTolerance ?? Tolerances.MinimumCurveLength;

            var matchResult = _edgeMatcher.MatchEdges(engineResult.FlatCurves, trackedCurves, engineResult.CurveIndexMapping);

            // Cleaning runs before the copy into UnrolledEdges2D. Short edges therefore never
            // reach alignment or bend-region detection.
            CleanMatchedEdges(matchResult.MatchedEdges, minLength, sharedEdge);

            foreach (var matched in matchResult.MatchedEdges)
                result.UnrolledEdges2D[matched.Key] = matched.Value;

            // This throws only when tracked curves existed but nothing survived matching and
            // cleaning. A face with no tracked curves is kept without edges and without a computed
            // placement.
            if (matchResult.MatchedEdges.Count == 0 && trackedCurves.Count > 0)
            {
                throw new InvalidOperationException(
                    $"No edges were successfully matched for face {face.FaceIndex}. " +
                    $"Tracked: {trackedCurves.Count}, Unmatched edges: {matchResult.UnmatchedEdges.Count}");
            }

            // 3 — Calculate transformation (only meaningful when we have edges)
            if (matchResult.MatchedEdges.Count > 0)
            {
                CalculateTransformationForFace(result, matchResult.MatchedEdges, trackedCurves, sharedEdge);
            }

            return result;
        }

        /// <summary>
        /// Removes unrolled edges below minLength from matchedEdges, except the shared edge.
        /// Removed ids are recorded so the traversal loop can check individual edges
        /// against <c>_removedShortEdgeIds</c> without building the whole set up front.
        /// </summary>
        private void CleanMatchedEdges(
            Dictionary<EdgeNode, UnrolledEdgeData> matchedEdges,
            double minLength,
            EdgeNode sharedEdge = null)
        {
            // The shared edge is kept: it is this face's placement reference.
            var shortEdges = matchedEdges
                .Where(kvp => kvp.Value.UnrolledEdge2D is null || kvp.Value.UnrolledEdge2D.IsShort(minLength))
                .Select(kvp => kvp.Key)
                .Where(edgeId => sharedEdge is null || edgeId.EdgeId != sharedEdge.EdgeId)
                .ToList();

            foreach (var edgeId in shortEdges)
            {
                matchedEdges.Remove(edgeId);
                _removedShortEdgeIds.Add(edgeId.EdgeId);
            }
        }

        private void CalculateTransformationForFace(
            UnrollFaceResult unrolledData,
            Dictionary<EdgeNode, UnrolledEdgeData> matchedEdges,
            IReadOnlyList<TrackedCurve> trackedCurves3D,
            EdgeNode sharedEdge)
        {
            KeyValuePair<EdgeNode, UnrolledEdgeData> selectedMatchedEdge;

            TrackedCurve correspondingTracked;

            if (matchedEdges.Count == 0)
            {
                unrolledData.PlacementTransform = Transform.Identity;
                return;
            }

            var tracked3D = trackedCurves3D;

            // Selection order is: the matched entry for the shared edge, then the entry for the
            // first tracked curve, then the first matched entry with whichever tracked curve
            // carries its id.
            if (sharedEdge != null)
            {
                // Prefer the matched entry whose EdgeReference IS the shared edge — if
                // the flat edge matched to a coincident neighbour instead, using that
                // one as the placement reference would corrupt the child face's
                // alignment with its parent.
                selectedMatchedEdge = matchedEdges.FirstOrDefault(kvp => kvp.Key.EdgeId == sharedEdge.EdgeId);
                if (selectedMatchedEdge.Key is null)
                {
                    correspondingTracked = tracked3D[0];
                    selectedMatchedEdge = matchedEdges.FirstOrDefault(kvp =>
                        kvp.Key.EdgeId == correspondingTracked.EdgeReference.EdgeId);
                    if (selectedMatchedEdge.Key is null)
                    {
                        selectedMatchedEdge = matchedEdges.First();
                        correspondingTracked = tracked3D.FirstOrDefault(t =>
                            t.EdgeReference.EdgeId == selectedMatchedEdge.Key.EdgeId);
                    }
                }
                else
                {
                    // Pick the 3D tracked curve that belongs to the shared edge (preferably the same edge)
                    correspondingTracked = tracked3D.FirstOrDefault(t => t.EdgeReference.EdgeId == sharedEdge.EdgeId)
                                            ?? tracked3D[0];
                }
            }
            else
            {
                // No shared edge
                correspondingTracked = tracked3D[0];

                selectedMatchedEdge = matchedEdges.FirstOrDefault(kv =>
                    kv.Key.EdgeId == correspondingTracked.EdgeReference.EdgeId);

                if (selectedMatchedEdge.Key is null)
                {
                    selectedMatchedEdge = matchedEdges.First();

                    correspondingTracked = tracked3D.FirstOrDefault(t =>
                            t.EdgeReference.EdgeId == selectedMatchedEdge.Key.EdgeId
                    );
                }
            }

            // If no tracked curve carries the selected edge's id, the face falls back to an
            // identity placement.
            if (selectedMatchedEdge.Key is null || correspondingTracked == null)
            {
                unrolledData.PlacementTransform = Transform.Identity;
                return;
            }

            // Build transformation
            Plane refFlat = TransformationMath.CreateReferencePlane2D(selectedMatchedEdge.Value.UnrolledEdge2D);

            Curve target3D = correspondingTracked.Curve3D;
            var normal3D = correspondingTracked.NormalAtStart;
            var origin3D = correspondingTracked.OriginalPoint;
            // The placement is built from a 3D frame at the start of the chosen edge (point,
            // tangent and normal) and a plane built on that edge's flat curve.
            Transform placement = TransformationMath.CalculatePlacementTransform(
                TransformationMath.CreateReferencePlane(origin3D, target3D.TangentAtStart, normal3D), refFlat);

            unrolledData.PlacementTransform = placement;
        }

        /// <summary>
        /// Aligns the given UnrollFaceResult with the parent result by calculating and applying a transformation.
        /// </summary>
        /// <param name="currentResult">The unrolled face to be aligned.</param>
        /// <param name="parentResult">The parent unrolled face we're aligning against.</param>
        /// <param name="sharedEdge">Optional shared edge (hint) to prefer when aligning.</param>
        /// <returns>The applied alignment transform, or identity if nothing was applied.</returns>
        private Transform AlignWithNeighbor(
            UnrollFaceResult currentResult,
            UnrollFaceResult parentResult,
            EdgeNode sharedEdge)
        {
            // Without a shared edge nothing is moved, and the identity is returned for the face
            // map.
            if (sharedEdge == null)
                return Transform.Identity;

            Transform alignmentTransform = _neighborAligner.CalculateAlignment(
                parentResult, currentResult, sharedEdge, null);

            // Apply transformation to face and tracked curves
            currentResult.UnrolledFace.Transform(alignmentTransform);

            foreach (var trackedData in currentResult.UnrolledEdges2D.Values)
            {
                trackedData.UnrolledEdge2D.Transform(alignmentTransform);
            }

            // A Rhino Transform product applies the right operand first. The engine placement runs
            // first, then the alignment. Reversing the operands would align before placing.
            currentResult.PlacementTransform = alignmentTransform * currentResult.PlacementTransform;
            return alignmentTransform;
        }

        private void SetBendAxes()
        {
            foreach (FaceNode face in _faceResults.Keys)
            {
                // Only BendableFace results get an axis. Other faces and faces without a flat brep
                // are skipped.
                if (face is not BendableFace bf)
                    continue;

                var faceRes = _faceResults[face];
                if (faceRes.UnrolledFace is null)
                    continue;

                if (BendGeometryMath.TryCalculateBendAxis(bf, faceRes.UnrolledFace, faceRes.BendRegions, _bendRadius,
                        out var axis, out bool usedFallback, out string axisError))
                {
                    faceRes.BendAxis = axis;

                    // The fallback axis stays on the result, but recording it as a failure makes
                    // Unroll throw UR-002 afterwards. Only UnrollForDebug returns such a result.
                    if (usedFallback)
                    {
                        // The axis was taken from the longest-edge fallback; it is kept but
                        // surfaced as a warning together with the bend-region error, if any.
                        string fallbackReason = _bendRegionErrors.TryGetValue(face, out string regionError)
                            ? regionError
                            : "bend-region edges were unavailable";
                        HandleFaceFailure(face, "CalculateBendAxis", new Exception(
                            "Bend axis derived from inexact longest-edge fallback; the result may be wrong. " +
                            $"Reason: {fallbackReason}"));
                    }
                }
                else
                {
                    HandleFaceFailure(face, "CalculateBendAxis", new Exception(axisError));
                }
            }

            // Adjacent hem faces of one bend group get a single bend axis computed from
            // their joined flat faces.
            MergeHemChainAxes();
        }

        /// <summary>
        /// Post-processing step run after individual bend axes are calculated: two adjacent
        /// hem faces sharing a bend group id, with two bend-region edges between them, have
        /// their flat faces joined, and one bend axis is calculated from the joined face.
        /// The axis is stored on the first face; the second face's axis is unset. Nothing
        /// changes if the join fails or the axis needs the longest-edge fallback.
        /// </summary>
        private void MergeHemChainAxes()
        {
            // Only bend groups with exactly two unrolled hem faces are merged. Guid.Empty is
            // excluded, and groups of one or three or more keep their individual axes.
            var hemPairs = _faceResults
                .Where(kvp => kvp.Key is HemFace h && h.BendGroupId != Guid.Empty && kvp.Value?.UnrolledFace is not null)
                .GroupBy(kvp => ((HemFace)kvp.Key).BendGroupId)
                .Where(g => g.Count() == 2);

            foreach (var group in hemPairs)
            {
                var list = group.ToList();
                var a = (HemFace)list[0].Key;
                var resultA = list[0].Value;
                var b = (HemFace)list[1].Key;
                var resultB = list[1].Value;

                // Hem faces that share a group id but no edge are left as they are.
                if (a.GetSharedEdge(b) is null)
                    continue;

                var region = new List<Curve>();
                region.AddRange(resultA.BendRegions ?? Enumerable.Empty<Curve>());
                region.AddRange(resultB.BendRegions ?? Enumerable.Empty<Curve>());
                // The merge needs exactly two bend-region curves across both faces. Any other
                // count keeps the individual axes.
                if (region.Count != 2)
                    continue;

                var merged = Brep.JoinBreps(new[] { resultA.UnrolledFace, resultB.UnrolledFace }, Tolerances.AbsoluteTolerance * 2);
                // The join must produce a single brep. Its tolerance is twice the absolute
                // tolerance.
                if (merged is null || merged.Length != 1)
                    continue;

                if (BendGeometryMath.TryCalculateBendAxis(a, merged[0], region, _bendRadius, out Line axis,
                        out bool usedFallback, out string axisError)
                    && !usedFallback)
                {
                    resultA.BendAxis = axis;
                    // Line.Unset marks the second face as having no axis of its own. Readers of
                    // BendAxis must treat it as absent.
                    resultB.BendAxis = Line.Unset;
                }
            }
        }

        private void SetBendRegions()
        {
            var bendFaces = _faceResults.Keys.Where(face => face.FaceType == FaceType.Bend || face is BendableFace).ToList();
            foreach (FaceNode node in bendFaces)
            {
                var face = node;
                if (!_faceResults.TryGetValue(face, out var result) || result is null)
                    continue;

                if (BendGeometryMath.TryGetBendRegionEdges((BendableFace)face, result.UnrolledEdges2D, out var edges, out string regionError))
                {
                    result.BendRegions = edges;
                }
                else
                {
                    // Stored so SetBendAxes can quote the reason when it falls back to the
                    // longest-edge axis. That is why regions must be set before axes.
                    _bendRegionErrors[face] = regionError;
                }
            }
        }

        private void HandleFaceFailure(FaceNode face, string stage, Exception exception)
        {
            // Only recorded here. HandleFailures at the end decides whether, and how, to throw.
            _failures.Add(new UnrollFailure
            {
                FaceIndex = face.FaceIndex,
                Stage = stage,
                Exception = exception,
                Message = exception.Message
            });
        }

        private void HandleFailures()
        {
            // FailFast throws UR-001 wrapping every recorded exception. Otherwise UR-002 lists
            // each face, stage and message.
            if (_options.ErrorHandling == UnrollErrorHandling.FailFast)
            {
                throw new UnrollException(
                    "UR-001",
                    "Unroll failed (fail-fast mode)",
                    new AggregateException(_failures.Select(f => f.Exception)));
            }

            var failureMessages = string.Join(Environment.NewLine,
                _failures.Select(f => $"Face {f.FaceIndex} ({f.Stage}): {f.Message}"));

            throw new UnrollException(
                "UR-002",
                $"Failed to unroll {_failures.Count} face(s):{Environment.NewLine}{failureMessages}");
        }

    }
}
