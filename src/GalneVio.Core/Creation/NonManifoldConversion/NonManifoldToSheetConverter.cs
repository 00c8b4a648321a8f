using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Hem;
using GalneVio.Core.Creation.NonManifoldConversion.Relief;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Geometry;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GalneVio.Core.Creation.NonManifoldConversion
{
    /// <summary>
    /// Converts sheet metal geometry (planar sheets, hems, relief cuts, bends) into a volumetric Brep.
    /// Orchestrates preprocessing stages: edge unjoining, relief cut generation, hem processing,
    /// bend edge filleting, and solid offset.
    /// Outputs a Sheet containing the volumetric Brep and metadata for downstream processing.
    /// </summary>
    public class NonManifoldToSheetConverter
    {
        private readonly double _bendRadius;
        private readonly bool _flipBendDirection;
        private readonly bool _flipOffset;
        private readonly Brep _nMBrep;
        private readonly NonManifoldPreprocessorOptions _options;
        private readonly int _rootface;
        private readonly double _thickness;

        public NonManifoldToSheetConverter(
            Brep brep,
            double thickness,
            double bendRadius,
            NonManifoldPreprocessorOptions options,
            int rootface = 0,
            bool flipOffset = false,
            bool flipBendDirection = false)
        {
            // The brep is duplicated because the constructor flips it and merges its coplanar
            // faces, and the caller's brep must not be changed.
            _nMBrep = ValidationHelpers.ThrowIfNull(brep, "VALIDATE_002", "Input brep cannot be null").DuplicateBrep();
            _options = ValidationHelpers.ThrowIfNull(options, "VALIDATE_003", "Preprocessing options cannot be null");

            ValidationHelpers.ThrowIfTrue(thickness <= 0, "VALIDATE_004",
                $"Thickness must be greater than zero. Provided value: {thickness}");
            ValidationHelpers.ThrowIfTrue(bendRadius < 0, "VALIDATE_005",
                $"Bend radius cannot be negative. Provided value: {bendRadius}");


            // This is the number of decimals the tolerance resolves. For a tolerance of 0.001 it
            // is 3, so a thickness of 1.23456 becomes 1.235. For 0.0005 it is ceil(3.30) = 4. A
            // tolerance of 1 or more gives 0 decimals instead of a negative count.
            int decimalPlaces = Math.Max(0, (int)Math.Ceiling(-Math.Log10(Tolerances.AbsoluteTolerance)));
            _thickness = Math.Round(thickness, decimalPlaces);
            _bendRadius = Math.Round(bendRadius, decimalPlaces);
            _rootface = rootface;
            _flipOffset = flipOffset;
            _flipBendDirection = flipBendDirection;

            // The flip is done once, before any stage, so every later stage works on reversed face
            // normals and the offset builds toward the other side.
            if (flipOffset)
            {
                _nMBrep.Flip();
            }
            _nMBrep.MergeCoplanarFaces(Tolerances.AbsoluteTolerance);
        }

        /// <summary>
        /// Converts the non-manifold geometry to a Sheet with full metadata and computed properties.
        /// </summary>
        /// <returns>Configured Sheet instance ready for downstream processing</returns>
        public Sheet ConvertToSheet()
        {
            return ConvertToSheet(null);
        }

        /// <summary>
        /// Same as <see cref="ConvertToSheet()"/>; when a timings list is supplied, the preprocessing
        /// stages and the sheet build are recorded as named entries.
        /// </summary>
        public Sheet ConvertToSheet(List<(string Name, double Milliseconds)> timings)
        {
            Brep offsetBrep = ProcessToOffsetBrep(timings);
            // The base face is found on the final offset solid, because face indices of the input
            // brep do not carry over to it.
            int baseFaceIndex = CalculateBaseFaceIndex(offsetBrep);

            if (timings == null)
                return SheetFactory.CreateSheet(offsetBrep, baseFaceIndex);

            // Only the sheet build is timed here. An exception from CreateSheet is not wrapped in
            // a ConversionException.
            var sw = Stopwatch.StartNew();
            var sheet = SheetFactory.CreateSheet(offsetBrep, baseFaceIndex);
            timings.Add(("Build sheet (graph + classify)", sw.Elapsed.TotalMilliseconds));
            return sheet;
        }

        /// <summary>
        /// Runs full preprocessing pipeline: unjoin edges -> bend relief -> hems -> bend fillets ->
        /// rebuild by connectivity -> corner relief -> offset to solid.
        /// </summary>
        /// <returns>Volumetric solid Brep ready for sheet creation and downstream operations</returns>
        public Brep ProcessToOffsetBrep(List<(string Name, double Milliseconds)> timings = null)
        {
            // Wraps a stage so any failure identifies what failed in the log. Any exception is
            // re-thrown as a ConversionException that names the failing step, with the original
            // exception preserved as the inner exception for detailed logging.
            // When timings is supplied (debug run), each stage is also stopwatched and named.
            Brep RunStage(string name, Func<Brep> body)
            {
                if (timings == null)
                {
                    try
                    {
                        return body();
                    }
                    catch (Exception ex)
                    {
                        throw new ConversionException("CONV_STAGE",
                            $"Preprocessing stage '{name}' failed: {ex.Message}", ex);
                    }
                }

                var sw = Stopwatch.StartNew();
                try
                {
                    var result = body();
                    sw.Stop();
                    timings.Add((name, sw.Elapsed.TotalMilliseconds));
                    return result;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // A failing stage is still recorded, with a "(FAILED)" suffix, so the list
                    // shows the partial run up to the error.
                    timings.Add((name + " (FAILED)", sw.Elapsed.TotalMilliseconds));
                    throw new ConversionException("CONV_STAGE",
                        $"Preprocessing stage '{name}' failed: {ex.Message}", ex);
                }
            }

            if (_options is null)
                throw new ConversionException("CONV_000", "Processing options are null. Unable to proceed with conversion.");

            // ProcessBendRelief reads both relief option objects without null checks, so both must
            // be present before any stage runs.
            if (_options.EdgeReliefOptions is null)
                throw new ConversionException("CONV_000", "Edge relief options are null. Unable to proceed with conversion.");

            if (_options.CornerReliefOptions is null)
                throw new ConversionException("CONV_000", "Corner relief options are null. Unable to proceed with conversion.");

            // Step 1: Unjoin full-length edges requested by the user into separate flanges.
            bool hasEdgesToUnjoin = _options.EdgesToUnjoin != null && _options.EdgesToUnjoin.Count > 0;
            // Midpoints are taken from the untouched input now. Edge indices are renumbered by the
            // relief, hem and fillet stages, but midpoint locations can be matched again later.
            List<Point3d> edgeMidpointsToUnjoin = hasEdgesToUnjoin
                ? ExtractEdgeMidpoints(_options.EdgesToUnjoin, _nMBrep)
                : new List<Point3d>();
            Brep baseBrep = RunStage("Unjoin edges", () =>
            {
                var copy = _nMBrep.DuplicateBrep();
                if (hasEdgesToUnjoin)
                {
                    // Only edges with two or more adjacent faces can be resolved here. Naked edges
                    // in the user's list are dropped.
                    int[] edgesToUnjoin = GetEdgesToUnjoin(_nMBrep, edgeMidpointsToUnjoin);
                    if (edgesToUnjoin.Length > 0)
                        copy = _nMBrep.UnjoinEdges(edgesToUnjoin)[0];
                }
                return copy;
            });

            // Step 2: Generate bend relief cuts (apply before hems so hem processing sees clean geometry)
            Brep brepWithReliefs = RunStage("Bend relief", () => ProcessBendRelief(baseBrep));

            // Step 3: Process hems (requires adjacency graph analysis)
            Brep brepWithHems = RunStage("Hems", () => ProcessHems(brepWithReliefs));

            // Step 4: Create fillets at bend edges (excluding unjoined edges that span full length)
            int[] edgesToExcludeFromFillet = Array.Empty<int>();
            // The same midpoints are re-resolved against the hemmed brep, because its edge
            // numbering no longer matches the input.
            if (hasEdgesToUnjoin)
                edgesToExcludeFromFillet = GetEdgesToUnjoin(brepWithHems, edgeMidpointsToUnjoin);

            Brep filletedBrep = RunStage("Bend edge fillets", () => ApplyBendEdgeFillets(brepWithHems, edgesToExcludeFromFillet));

            // Step 5: Rebuild topology depth-first from the root face, after the fillets and
            // before the corner pass and the offset.
            filletedBrep = RunStage("Rebuild by connectivity", () =>
            {
                // The root face index refers to the input brep, so the matching face must be
                // located again in the filleted result.
                int faceIdx = BrepHelpers.FindOppositeFaceIndex(_nMBrep, _rootface, filletedBrep);
                return BrepHelpers.RebuildBrepByConnectivityDepthFirst(filletedBrep, faceIdx);
            });

            // Step 6: Create corner reliefs
            if (hasEdgesToUnjoin)
            {
                // RunStage runs the lambda at once, so the captured filletedBrep is the one just
                // rebuilt by connectivity.
                filletedBrep = RunStage("Corner relief", () =>
                {
                    int faceIdx = BrepHelpers.FindOppositeFaceIndex(_nMBrep, _rootface, filletedBrep);
                    var cornerProcessor = new CornerReliefProcessor(
                    filletedBrep, _options.CornerReliefOptions, faceIdx, _thickness);

                    // A null result keeps the brep unchanged. The out list is read right after, so
                    // Process must always set it.
                    Brep brepWithCornerReliefs = cornerProcessor.Process(out List<Point3d> cornerEdgeMidpointsToUnjoin) ?? filletedBrep;
                    // Corner midpoints are appended to the user's midpoints. The user's edges are
                    // therefore unjoined again on this geometry together with the corner edges.
                    if (cornerEdgeMidpointsToUnjoin.Count > 0)
                        edgeMidpointsToUnjoin.AddRange(cornerEdgeMidpointsToUnjoin);

                    // Re-resolve the unjoin targets against the current geometry and unjoin them
                    // before the offset.
                    if (edgeMidpointsToUnjoin.Count > 0)
                    {
                        int[] edgesToUnjoin = GetEdgesToUnjoin(brepWithCornerReliefs, edgeMidpointsToUnjoin);
                        if (edgesToUnjoin.Length > 0)
                            brepWithCornerReliefs = brepWithCornerReliefs.UnjoinEdges(edgesToUnjoin)[0];
                    }

                    return brepWithCornerReliefs;
                });
            }

            // Step 7: Offset the joined shell to a solid.
            Brep offsetBrep = RunStage("Offset to solid", () => BrepOffsetHelpers.OffsetFilletedBrep(filletedBrep, _thickness, _bendRadius));

            // Final solid verification: if the offset didn't produce a valid solid, try to recover
            // by rejoining duplicates of its faces and joining the naked edges.
            if (!offsetBrep.IsSolid)
            {
                offsetBrep = RunStage("Solid recovery", () =>
                {
                    // Each face is duplicated on its own and the set is rejoined, so the original
                    // topology is rebuilt from scratch at tolerance.
                    Brep recovered = Brep.JoinBreps(
                        offsetBrep.Faces.Select(f => f.DuplicateFace(false)).ToArray(),
                        Tolerances.AbsoluteTolerance)[0];
                    recovered.JoinNakedEdges(Tolerances.AbsoluteTolerance);
                    return recovered;
                });

                // There is one recovery attempt. If the result is still not solid, conversion
                // stops.
                if (!offsetBrep.IsSolid)
                {
                    throw new ConversionException("CONV_007",
                        "Final offset brep is not solid after processing. Check input geometry and preprocessing options.");
                }
            }

            return offsetBrep;
        }

        /// <summary>
        /// Converts edge indices to their 3D midpoint locations for later resolution after geometry changes.
        /// Midpoints survive topology reconstruction, unlike basic edge indices that can become stale.
        /// </summary>
        private static List<Point3d> ExtractEdgeMidpoints(List<int> edgeIndices, Brep brep)
        {
            var midpoints = new List<Point3d>(edgeIndices.Count);
            foreach (int idx in edgeIndices)
            {
                // Out-of-range indices are skipped silently, so the result can be shorter than the
                // input list.
                if (idx >= 0 && idx < brep.Edges.Count)
                    midpoints.Add(brep.Edges[idx].PointAtNormalizedLength(0.5));
            }
            return midpoints;
        }

        /// <summary>
        /// Resolves unjoin midpoint locations to current edge indices in geometry.
        /// Necessary because earlier geometry transformations (hem processing, bend fillets,
        /// corner reliefs) reconstruct edge topology and invalidate basic edge indices.
        /// Uses 3D midpoint location as a stable identifier across these transformations.
        /// </summary>
        private int[] GetEdgesToUnjoin(Brep brep, List<Point3d> midpoints)
        {
            var edgesToProcess = new List<int>(midpoints.Count);
            double tol = Tolerances.AbsoluteTolerance;

            foreach (Point3d target in midpoints)
            {
                if (edgesToProcess.Count >= midpoints.Count) break;

                for (int i = 0; i < brep.Edges.Count; i++)
                {
                    BrepEdge edge = brep.Edges[i];
                    if (edge.AdjacentFaces().Length <= 1) continue;

                    // The match uses the closest point anywhere on the edge, not that edge's own
                    // midpoint. Any edge passing within tolerance of the target qualifies, and the
                    // lowest index wins.
                    edge.ClosestPoint(target, out double t);
                    Point3d currentMidpoint = edge.PointAt(t);

                    if (target.DistanceTo(currentMidpoint) <= tol)
                    {
                        // If two targets resolve to the same edge, its index is added twice.
                        edgesToProcess.Add(i);
                        break;
                    }
                }
            }

            return edgesToProcess.ToArray();
        }

        /// <summary>
        /// Identifies the base face index for final brep structure.
        /// Uses the opposite face when exactly one of offset and bend direction is flipped.
        /// </summary>
        private int CalculateBaseFaceIndex(Brep offsetBrep)
        {
            // Both flips or neither cancel out, so the root face stays the base face. Exactly one
            // flip needs the opposite face.
            if (_flipBendDirection == _flipOffset)
                return _rootface;

            return BrepHelpers.FindOppositeFaceIndex(_nMBrep, _rootface, offsetBrep, _thickness);
        }

        /// <summary>
        /// Generates relief cut geometry at bend lines. Skipped when neither edge nor corner
        /// reliefs are requested.
        /// </summary>
        private Brep ProcessBendRelief(Brep processedModel)
        {
            // Skip relief processing if there are no relief cuts needed
            if (_options.EdgeReliefOptions.EdgeReliefShape == Relief.Edge.ReliefShapeOption.None
                && _options.CornerReliefOptions.CornerReliefShape == Relief.Corner.CornerReliefShapeOpion.None)
                return processedModel;

            var reliefProcessor = new ReliefProcessor(processedModel, _thickness, _bendRadius, _options);
            Brep result = reliefProcessor.Process();

            if (result is null || !result.IsValid)
                throw new ConversionException(
                    "CONV_004",
                    "Bend relief processing produced invalid geometry. Check that relief depth and width are appropriate for the geometry and thickness.");

            return result;
        }

        /// <summary>
        /// Builds the brep adjacency graph, processes hems when hem detection widths are given,
        /// and rejoins the processed faces.
        /// </summary>
        private Brep ProcessHems(Brep brep)
        {
            var graph = new AttributedAdjacencyGraph(brep, _rootface);

            if (graph.Faces is null || graph.Faces.Count == 0)
                throw new ConversionException("CONV_001", "Failed to create valid adjacency graph from input brep. The topology may be invalid or too complex for hem processing.");

            if (_options.HemDetectionWidth is not null && _options.HemDetectionWidth.Count > 0)
            {
                var hemProcessor = new HemProcessor(graph, _options.HemDetectionWidth, _thickness);
                hemProcessor.Process();
            }

            // The faces are read back from the graph after hem processing, so they include any
            // changes the hem processor made to the face nodes.
            Brep[] processedFaces = graph.Faces.Select(f => f.Value.Face3D.Brep).ToArray();
            if (processedFaces.Length == 0)
                throw new ConversionException("CONV_002", "No valid faces found after hem processing. Check that input geometry contains valid surfaces.");

            Brep[] joinedBreps = Brep.JoinBreps(processedFaces, Tolerances.AbsoluteTolerance);

            // The faces must rejoin into exactly one brep. Several pieces mean the faces no longer
            // form one connected shell.
            if (joinedBreps is null || joinedBreps.Length != 1)
                throw new ConversionException("CONV_003", "Failed to join processed brep faces after hem processing. The processed faces may not be adjacent or have incompatible topology.");

            return joinedBreps[0];
        }

        /// <summary>
        /// Creates fillets at bend edges so sheet metal smoothly blends inward/outward during offset.
        /// Certain edges (e.g., unjoined full-length edges) are excluded as they represent separate flanges.
        /// </summary>
        private Brep ApplyBendEdgeFillets(Brep brepToFillet, int[] edgesToExclude)
        {
            Brep result = BrepHelpers.CreateFilletBendEdges(
                brepToFillet,
                _thickness,
                _bendRadius,
                edgesToExclude,
                out List<int> failedEdgeIndices);

            if (result is null || !result.IsValid)
                throw new ConversionException("CONV_005", "Failed to create valid filleted brep. The input geometry may be invalid or incompatible with the specified bend radius.");

            // A result that is valid but has any unfilleted edge is still rejected as a whole.
            if (failedEdgeIndices != null && failedEdgeIndices.Count > 0)
            {
                string edgeList = string.Join(", ", failedEdgeIndices);
                throw new ConversionException("CONV_006",
                    $"Failed to fillet the following edges: {edgeList}. The bend radius ({_bendRadius}) may be too large for the given thickness ({_thickness}) or geometry. " +
                    $"Suggestion: Reduce the bend radius or modify geometry near tight corners and bend intersections.");
            }

            // Coplanar faces are merged again because filleting can split planar regions into
            // separate coplanar faces.
            result.MergeCoplanarFaces(Tolerances.AbsoluteTolerance);
            return result;
        }
    }
}
