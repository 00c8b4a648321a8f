/*
 * Turns a sheet-metal solid into a flat solid Brep, and then into a Sheet, by running a fixed
 * chain of stages over a private copy of the input. The constructor prepares that copy: it applies
 * an optional flip, finds auto seams and merges coplanar faces. It also fixes the root face index,
 * which each later stage uses to find the root again on its own output. FlattenBrep runs corner
 * relief, edge relief, sheet-solid wrapping, non-manifold conversion, extraction of the root's
 * connected faces and offsetting, in that order, each inside a wrapper that records timings and
 * turns failures into ConversionException. BuildTimed then analyses the flat result and records
 * which side of the sheet the source root face lies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using Common;
using Nesting;
using Relief;
using App.Resources;

namespace Flattening
{
    /// <summary>
    /// Flattens a sheet-metal solid into a flat sheet.
    /// </summary>
    internal class BrepFlattener
    {
        private readonly double _gap;
        private readonly bool _flipBendDirection;
        private readonly bool _flipOffset;
        /// <summary>
        /// Parallel edge lines found once on the possibly flipped input when AutoSeams is true,
        /// else empty; BuildContours hands them to the bend-line search.
        /// </summary>
        private readonly List<Line> _autoSeams;
        private readonly Brep _originalBrep;
        private readonly NonManifoldOptions _options;
        /// <summary>
        /// Index into _originalBrep after coplanar merging, so it does not refer to the caller's
        /// original face numbering.
        /// </summary>
        private readonly int _rootFaceIndex;
        private readonly double _thickness;

        /// <summary>
        /// Optional lookup from an edge curve to a width, forwarded unchanged to
        /// FilletRepair.FilletEdges during non-manifold conversion; it stays null unless a caller
        /// sets it.
        /// </summary>
        internal Func<Curve, double?> BendLineMatcher { get; set; }

        public BrepFlattener(Brep solid, double thickness, double flangeGap, NonManifoldOptions overrideOptions)
        {
            // Works on a duplicate, so the flip and merge below change only this instance's copy.
            _originalBrep = Guard.RequireNotNull(solid, nameof(solid), "SolidConverter requires a non-null brep.").DuplicateBrep();
            _options = Guard.RequireNotNull(overrideOptions, nameof(overrideOptions), "SolidConverter requires NonManifoldOptions.");
            Guard.RequireFalse(thickness <= 0.0, nameof(thickness), $"SolidConverter requires a thickness greater than 0. Received {thickness}.");
            Guard.RequireFalse(flangeGap < 0.0, nameof(flangeGap), $"SolidConverter requires a gap that is zero or greater. Received {flangeGap}.");

            _thickness = thickness;
            _gap = flangeGap;
            _flipOffset = overrideOptions.FlipOffset;
            _flipBendDirection = overrideOptions.FlipBendDirection;

            // The flip happens before seam detection and root-face matching, so both see the
            // flipped orientation.
            if (_flipOffset)
            {
                _originalBrep.Flip();
            }

            _autoSeams = _options.CornerReliefOptions?.AutoSeams == true
                ? BendLineFinder.FindParallelEdgeLines(_originalBrep)
                : new List<Line>();
            // Checked against the face count before merging; a negative index passes this check
            // and selects the largest-face fallback below.
            Guard.RequireFalse(overrideOptions.RootFace >= _originalBrep.Faces.Count, nameof(overrideOptions.RootFace), $"SolidConverter received root face index {overrideOptions.RootFace}, but the solid has only {_originalBrep.Faces.Count} faces. Valid indices are 0 to {_originalBrep.Faces.Count - 1}.");
            // A pre-merge copy is kept only for an explicit root face, because merging can
            // renumber faces; the requested index is then remapped onto the merged brep by
            // FilletRepair.FindClosestFace.
            var initialSheetSolid = overrideOptions.RootFace >= 0 ? _originalBrep.DuplicateBrep() : null;
            _originalBrep.MergeCoplanarFaces(UnitSettings.AbsoluteTolerance());
            _originalBrep = _originalBrep.DuplicateBrep();
            _rootFaceIndex = initialSheetSolid != null
                ? FilletRepair.FindClosestFace(initialSheetSolid, overrideOptions.RootFace, _originalBrep, 0d, _thickness)
                : LargestFaceFinder.FindLargestFaceIndex(_originalBrep);
        }

        /// <summary>
        /// Same as BuildTimed with no timing list.
        /// </summary>
        public Sheet Build() => BuildTimed(null);

        /// <summary>
        /// Timing entries are appended, never cleared, in the order the stages ran, followed by one
        /// "Analysis" entry for the sheet build.
        /// </summary>
        public Sheet BuildTimed(List<(string Stage, double ElapsedMilliseconds)> timings)
        {
            var flatBrep = FlattenBrep(timings);
            // The flat brep has its own face numbering, so the root face is found again
            // geometrically from the source root face.
            var rootFaceId = GetFlatRootFaceIndex(flatBrep);
            var sw = Stopwatch.StartNew();
            var result = SolidSheetFactory.BuildSheet(flatBrep, rootFaceId, false);
            timings?.Add(("Analysis", sw.Elapsed.TotalMilliseconds));
            result.SetInputSideIndex(GetRootSolidKey(result));
            return result;
        }

        /// <summary>
        /// Returns 0 when the centre of the source root face lies within half a thickness of the
        /// flat root plane and 1 otherwise; it returns null if the root node is missing or its face
        /// is not planar. For example, with thickness 2, a centre 0.3 away gives 0 and one 1.9 away
        /// gives 1.
        /// </summary>
        private int? GetRootSolidKey(Sheet result)
        {
            if (!result.GetFaceNodes().TryGetValue(result.FaceGraph.GetRootFace(), out var rootFace)
                || !rootFace.GetBrepFace().TryGetPlane(out var rootPlane, UnitSettings.AbsoluteTolerance()))
            {
                return null;
            }

            var sourceFace = _originalBrep.Faces[_rootFaceIndex];
            // Uses the middle of the parameter domain, a point on the underlying surface that may
            // fall outside a trimmed face.
            var sourceCenter = sourceFace.PointAt(sourceFace.Domain(0).Mid, sourceFace.Domain(1).Mid);
            var sourceProjectionIsBottomFace = Math.Abs(rootPlane.DistanceTo(sourceCenter)) < _thickness / 2;
            return sourceProjectionIsBottomFace ? 0 : 1;
        }

        /// <summary>
        /// Builds a flat <see cref="Brep"/> from the converter settings.
        /// When <paramref name="timings"/> is not null each stage is timed and
        /// appended as a (stageName, elapsedMilliseconds) tuple.
        /// </summary>
        public Brep FlattenBrep(List<(string Stage, double ElapsedMilliseconds)> timings = null)
        {
            if (_options == null)
            {
                throw new ConversionException("Could not build non-manifold geometry.", "Non-manifold conversion options are not configured.");
            }

            if (_options.EdgeReliefOptions == null)
            {
                throw new ConversionException("Could not build non-manifold geometry.", "Edge relief options are not configured.");
            }

            if (_options.CornerReliefOptions == null)
            {
                throw new ConversionException("Could not build non-manifold geometry.", "Corner relief options are not configured.");
            }

            // Without timings, only wraps exceptions. With timings, it records the elapsed time
            // for a success, or for a failure under the stage name plus a suffix, before
            // rethrowing as ConversionException with the original exception as inner exception.
            Brep RunStep(string stage, Func<Brep> step)
            {
                if (timings == null)
                {
                    try
                    {
                        return step();
                    }
                    catch (Exception exception)
                    {
                        throw new ConversionException(StringTable.GetString865(), StringTable.GetString866() + stage + StringTable.GetString867() + exception.Message, exception);
                    }
                }

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var stageResult = step();
                    stopwatch.Stop();
                    timings.Add((stage, stopwatch.Elapsed.TotalMilliseconds));
                    return stageResult;
                }
                catch (Exception exception)
                {
                    stopwatch.Stop();
                    timings.Add((stage + StringTable.GetCachedString623(), stopwatch.Elapsed.TotalMilliseconds));
                    throw new ConversionException(StringTable.GetString865(), StringTable.GetString866() + stage + StringTable.GetString867() + exception.Message, exception);
                }
            }

            // Contours are built only in automatic mode; otherwise an empty list still passes
            // through vertex and seam-spacing validation.
            var automatic = _options.CornerReliefOptions.Automatic;
            var contours = automatic ? BuildContours() : new List<CornerRelief>();
            BrepConverter.ValidateVertices(contours);

            // Manual mode skips cylindrical corner relief and passes an unmodified copy on.
            var processedInput = automatic
                ? RunStep("Cylindrical corner relief", () => BrepConverter.ReliefConvert(_originalBrep, contours, GetCornerRadius()))
                : _originalBrep.DuplicateBrep();

            var withEdgeRelief = RunStep("Edge relief",
                () => ApplyEdgeRelief(processedInput));

            var solid = RunStep("Expectation conversion",
                () => WrapFacesInSheetSolid(withEdgeRelief));

            var nonManifold = RunStep("Non-manifold conversion",
                () => ConvertToNonManifoldBrep(solid));

            // Keeps only the faces connected to the face nearest the source root face and orients
            // them against it; the closure reads nonManifold before this assignment replaces it.
            nonManifold = RunStep("Non-manifold deepcopy",
                () =>
                {
                    var flatRootFaceIndex = FilletRepair.FindClosestFace(_originalBrep, _rootFaceIndex, nonManifold, 0d, _thickness);
                    var connectedFaces = FilletRepair.ExtractConnectedFaces(nonManifold, flatRootFaceIndex);
                    FilletRepair.OrientFaceTo(_originalBrep, _rootFaceIndex, connectedFaces, _thickness);
                    return connectedFaces;
                });

            // Turns the connected faces back into a solid using the thickness and gap.
            var builtBrep = RunStep("Bend allowance",
                () => SolidOffsetBuilder.OffsetBrepSolid(nonManifold, _thickness, _gap));

            // An open result gets one rebuild from duplicated faces; if it is still not solid, the
            // conversion fails.
            if (!builtBrep.IsSolid)
            {
                builtBrep = RunStep(StringTable.GetCachedString451(),
                    () =>
                    {
                        // Only the first piece from JoinBreps is kept; any further pieces are
                        // dropped.
                        var joined = Brep.JoinBreps(builtBrep.Faces.Select(face => face.DuplicateFace(false)).ToArray(), UnitSettings.AbsoluteTolerance())[0];
                        joined.JoinNakedEdges(UnitSettings.AbsoluteTolerance());
                        return joined;
                    });

                if (!builtBrep.IsSolid)
                {
                    throw new ConversionException(StringTable.GetCachedString452(), StringTable.GetCachedString453());
                }
            }

            // Seam spacing is checked on the final solid, using the same contour list and the seam
            // gap that the reliefs used.
            BrepConverter.ValidateSeamSpacing(builtBrep, contours, GetSeamGap());
            return builtBrep;
        }

        /// <summary>
        /// Corner reliefs at the corners of the solid, built from the
        /// <see cref="NonManifoldOptions.CornerReliefOptions"/>.
        /// </summary>
        internal List<CornerRelief> BuildContours()
        {
            var cornerReliefOptions = _options.CornerReliefOptions
                ?? throw new ConversionException("Could not build non-manifold geometry.", "Corner relief options are not configured.");
            var seams = cornerReliefOptions.Seams ?? new List<Line>();
            // Corners are classified first using only the user's seams (an empty list if none).
            var corners = CornerClassifier.BuildCorners(_originalBrep, _thickness, _gap, seams);

            if (cornerReliefOptions.AutoSeams)
            {
                // Bend lines found from those corners cause exactly one rebuild with user and
                // extra seams combined; the rebuilt corners are not searched again.
                var extraSeams = BendLineFinder.FindBendLines(_originalBrep, corners, _rootFaceIndex, _autoSeams);

                if (extraSeams.Count > 0)
                {
                    corners = CornerClassifier.BuildCorners(_originalBrep, _thickness, _gap, seams.Concat(extraSeams).ToList());
                }
            }

            // Gap takes the thickness, Overlap the margin and Margin the seam gap. SelectedIds
            // holds each face that any overlap point lies on, either inside it or on its boundary;
            // a null Overlaps list selects none.
            var tolerances = new CornerTolerances
            {
                Gap = _thickness,
                Overlap = GetMargin(),
                Margin = GetSeamGap(),
                SelectedIds = new HashSet<int>(_originalBrep.Faces
                    .Where(face => (cornerReliefOptions.Overlaps ?? new List<Point3d>()).Any(point => ClassifyPoint(face, point) != PointFaceRelation.Exterior))
                    .Select(face => face.FaceIndex))
            };

            // The planner classifies points through a callback that looks faces up by index in the
            // merged brep.
            return CornerReliefPlanner.BuildReliefs(corners, tolerances, (faceIndex, point) => ClassifyPoint(_originalBrep.Faces[faceIndex], point));
        }

        /// <summary>
        /// Pairs each relief with one edge profile per geometry, built with the corner radius and a
        /// zero third argument.
        /// </summary>
        public List<ReliefInput> BuildContourResults()
        {
            var cornerRadius = GetCornerRadius();
            return BuildContours()
                .Select(relief => new ReliefInput(relief, relief.Geometries().Select(geometry => BrepConverter.BuildEdgeProfile(geometry, cornerRadius, 0d)).ToList()))
                .ToList();
        }

        private double GetMargin()
        {
            var requestedMargin = _options.CornerReliefOptions.Margin;
            return requestedMargin ?? CornerReliefPlanner.DefaultMargin(_thickness);
        }

        private double GetSeamGap()
        {
            var requestedGap = _options.CornerReliefOptions.SeamGap;
            return requestedGap ?? CornerReliefPlanner.DefaultGap(_thickness);
        }

        /// <summary>
        /// Falls back to half the margin. For example, Margin 3 with no CornerRadius gives 1.5;
        /// with neither set, it gives half of DefaultMargin(thickness).
        /// </summary>
        private double GetCornerRadius()
        {
            var requestedRadius = _options.CornerReliefOptions.CornerRadius;
            return requestedRadius ?? GetMargin() / 2d;
        }

        /// <summary>
        /// Exterior when the closest surface point is farther than the tolerance; Boundary when the
        /// point is within the tolerance of any edge adjacent to the face.
        /// </summary>
        private static PointFaceRelation ClassifyPoint(BrepFace face, Point3d point)
        {
            var tolerance = UnitSettings.AbsoluteTolerance();
            if (!face.ClosestPoint(point, out var u, out var v) || face.PointAt(u, v).DistanceTo(point) > tolerance)
            {
                return PointFaceRelation.Exterior;
            }

            var edges = face.Brep.Edges;
            var isNearEdge = face.AdjacentEdges().Any(edgeIndex =>
                edges[edgeIndex].ClosestPoint(point, out var t) && edges[edgeIndex].PointAt(t).DistanceTo(point) <= tolerance);
            if (!isNearEdge)
            {
                // Reached only away from edges, so the face's trim test decides between the
                // remaining cases.
                return face.IsPointOnFace(u, v, tolerance);
            }

            return PointFaceRelation.Boundary;
        }

        /// <summary>
        /// The offset is one thickness when exactly one of the two flip flags is set; when both
        /// flags are set or both are clear, it is 0.
        /// </summary>
        private int GetFlatRootFaceIndex(Brep flatBrep)
        {
            var offset = _flipBendDirection != _flipOffset ? _thickness : 0d;
            return FilletRepair.FindClosestFace(_originalBrep, _rootFaceIndex, flatBrep, offset, _thickness);
        }

        /// <summary>
        /// Applies the configured edge relief to the sheet solid.
        /// </summary>
        private Brep ApplyEdgeRelief(Brep sheetSolid)
        {
            // Shape None returns the input as is, without the validity check below.
            if (_options.EdgeReliefOptions.Shape == EdgeReliefShape.None)
            {
                return sheetSolid;
            }

            var edgeReliefProcessor = new BrepReliefBuilder(sheetSolid, _thickness, _gap, _options);
            var edgeReliefResult = edgeReliefProcessor.BuildBrep();

            if (edgeReliefResult == null || !edgeReliefResult.IsValid)
            {
                throw new ConversionException("Could not build edge relief geometry.", "Boundary edge relief solver failed.");
            }

            return edgeReliefResult;
        }

        private Brep WrapFacesInSheetSolid(Brep brep)
        {
            // The face graph is rooted at the merged-brep root index; an empty node set aborts the
            // conversion.
            var analysis = new FaceGraph(brep, _rootFaceIndex);
            if (analysis.GetFaceNodes() == null || analysis.GetFaceNodes().Count == 0)
            {
                throw new ConversionException("Could not build sheet solid geometry.", "Sheet-solid faces could not be built from the input solid.");
            }

            // Hem thickness enrichment runs only for a non-empty width list, and it runs on the
            // same graph before that graph's faces are collected.
            if (_options.HemDetectionWidths is { Count: > 0 } hemDetectionWidths)
            {
                var enrichment = new ThicknessBuilder(analysis, hemDetectionWidths.ToList(), _thickness);
                enrichment.Run();
            }

            // Collects the brep that owns each node's face; these must join into exactly one
            // piece, otherwise conversion fails.
            var preFacesNodesArray = analysis.GetFaceNodes()
                .Select(kvp => kvp.Value.GetBrepFace().Brep)
                .ToArray();

            if (preFacesNodesArray.Length == 0)
            {
                throw new ConversionException("Could not build sheet solid geometry.", "Sheet-solid faces could not be reconstructed from the analyzed nodes.");
            }

            var sheetSolids = Brep.JoinBreps(preFacesNodesArray, UnitSettings.AbsoluteTolerance());
            if (sheetSolids == null || sheetSolids.Length != 1)
            {
                throw new ConversionException("Could not build sheet solid geometry.", "Sheet-solid faces did not join into a single connected solid.");
            }

            var sheetSolid = sheetSolids[0];
            return sheetSolid;
        }

        private Brep ConvertToNonManifoldBrep(Brep solid)
        {
            // No edges are excluded (empty index array), and BendLineMatcher is passed through as
            // is.
            var exportedFlatGeometry = FilletRepair.FilletEdges(solid, _thickness, _gap, Array.Empty<int>(), out var failedEdges, BendLineMatcher);

            if (exportedFlatGeometry == null || !exportedFlatGeometry.IsValid)
            {
                throw new ConversionException("Could not build non-manifold geometry.", "Sheet-solid faces could not be exported to non-manifold geometry.");
            }

            // Any failed edge aborts the conversion, and the message lists the failed edges
            // together with the gap and thickness values.
            if (failedEdges != null && failedEdges.Count > 0)
            {
                var failedEdgeList = string.Join(StringTable.Cq(), failedEdges);
                throw new ConversionException("Could not build non-manifold geometry.", string.Format(StringTable.GetCachedString466(), failedEdgeList, _gap) + string.Format(StringTable.GetCachedString467(), _thickness) + StringTable.GetCachedString468());
            }

            exportedFlatGeometry.MergeCoplanarFaces(UnitSettings.AbsoluteTolerance());
            return exportedFlatGeometry;
        }
    }
}
