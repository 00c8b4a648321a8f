using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller.Mapping;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Unroller.Engines;

/// <summary>
/// Map-and-sample strategy for flattening a bend face. Instead of calling
/// <c>Rhino.Geometry.Unroller</c>, this walks the bend face's loops, samples
/// each edge in 3D, projects every sample into 2D via <see cref="BendFaceMap"/>,
/// and rebuilds the flat outline with interpolated curves / lines. Shared
/// endpoints across adjacent edges are averaged so the consensus polygon
/// closes on itself.
/// </summary>
internal static class BendBoundaryUnroller
{
    /// <summary>
    /// A fixed samplesPerEdge bypasses the adaptive counts below. DefaultSamplesPerEdge only
    /// configures the projector.
    /// </summary>
    private const int DefaultSamplesPerEdge = 50;
    private const int MinAdaptiveSamples = 8;
    private const int MaxAdaptiveSamples = 50;
    private const int SamplesPerExtraSpan = 6;

    /// <summary>
    /// Result of flattening one bend face.
    /// <see cref="FlatEdgesByEdge"/> carries each loop edge's flattened
    /// curve keyed by the matching shared <see cref="EdgeNode"/>.
    /// </summary>
    internal sealed class Result
    {
        public Brep FlatFace { get; set; } = null!;
        public Dictionary<EdgeNode, Curve> FlatEdgesByEdge { get; } = new();
    }

    /// <summary>
    /// Flatten the loops of <paramref name="bend"/> via map-and-sample.
    /// Throws on any structural failure.
    /// </summary>
    public static Result Unroll(
        BendableFace bend,
        BendMapParameters mapParameters,
        int? samplesPerEdge = null)
    {
        if (bend is null) throw new ArgumentNullException(nameof(bend));
        if (mapParameters is null) throw new ArgumentNullException(nameof(mapParameters));

        var face = bend.Face3D;
        if (face is null)
            throw new InvalidOperationException($"Bend face {bend.FaceIndex} has no Face3D");

        var projector = new BendFaceMap(mapParameters, samplesPerEdge ?? DefaultSamplesPerEdge);
        BendUnrollProfile.CountBend();

        // Gather loop edges in trim order as (trimCurve, samples, reversed) so we can
        // consensus-close the polygon before rebuilding.
        var perLoop = new List<List<(Curve TrimCurve, Point3d[] Samples, bool Reversed)>>();
        var sharedEdges = bend.SharedEdges;

        // Endpoint matching to shared edges uses 100× the document tolerance, a looser test than
        // the collinearity check.
        var sceneTol = Core.Utils.Tolerances.AbsoluteTolerance * 100.0;

        var sampleStopwatch = System.Diagnostics.Stopwatch.StartNew();
        foreach (var loop in face.Loops)
        {
            // Only outer and inner loops form the flat outline. Other loop types are ignored.
            if (loop.LoopType != BrepLoopType.Outer && loop.LoopType != BrepLoopType.Inner)
                continue;

            var loopEdges = new List<(Curve TrimCurve, Point3d[] Samples, bool Reversed)>(loop.Trims.Count);
            foreach (var trim in loop.Trims)
            {
                var edge = trim.Edge;
                // Trims with no edge contribute no samples. The consensus step then joins the
                // trims on either side of them directly.
                if (edge is null) continue;

                var trimCurve = (Curve)edge;
                // Adaptive sampling: at least MinAdaptiveSamples per edge, plus
                // SamplesPerExtraSpan for every span beyond the first, capped at
                // MaxAdaptiveSamples.
                int effectiveSamples;
                if (samplesPerEdge is null)
                {
                    int spansMinus1 = Math.Max(0, trimCurve.SpanCount - 1);
                    int adaptive = MinAdaptiveSamples + spansMinus1 * SamplesPerExtraSpan;
                    // Adaptive count examples: 1 span gives 8 samples, 4 spans give 8 + 3·6 = 26,
                    // and 8 or more spans hit the cap of 8 + 7·6 = 50.
                    effectiveSamples = Math.Max(MinAdaptiveSamples, Math.Min(MaxAdaptiveSamples, adaptive));
                }
                else
                {
                    effectiveSamples = samplesPerEdge.Value;
                }

                var samples = projector.SampleCurveToFlat(trimCurve, effectiveSamples);
                // A curve needs at least two points. A failing edge aborts the face rather than
                // leaving a gap in the loop.
                if (samples is null || samples.Length < 2)
                    throw new InvalidOperationException(
                        $"Bend face {bend.FaceIndex} edge {edge.EdgeIndex} produced no flat samples");

                var reversed = trim.IsReversed();
                // Reversing in place puts the samples in loop-walking order, so each edge's last
                // sample meets the next edge's first. The consensus step depends on this.
                if (reversed)
                    Array.Reverse(samples);

                loopEdges.Add((trimCurve, samples, reversed));
            }

            if (loopEdges.Count > 0)
                perLoop.Add(loopEdges);
        }
        sampleStopwatch.Stop();
        BendUnrollProfile.AddSampling(sampleStopwatch.ElapsedTicks);

        if (perLoop.Count == 0)
            throw new InvalidOperationException(
                $"Bend face {bend.FaceIndex} produced no flat trim curves");

        // Consensus closure: endpoints shared between consecutive edges should lie
        // at the same flat point. Averaging forces each loop into an exactly-closed
        // polygon.
        var consensusStopwatch = System.Diagnostics.Stopwatch.StartNew();
        foreach (var loopEdges in perLoop)
        {
            int n = loopEdges.Count;
            // The modulo pairs the last edge with the first, so every vertex of the loop is
            // averaged exactly once. A single-edge loop averages its own end with its own start.
            for (int i = 0; i < n; i++)
            {
                // The tuple is a copy, but Samples is an array reference, so the writes below
                // reach the stored samples.
                var current = loopEdges[i];
                var next = loopEdges[(i + 1) % n];

                var curEnd = current.Samples[current.Samples.Length - 1];
                var nextStart = next.Samples[0];
                var avg = new Point3d(
                    (curEnd.X + nextStart.X) * 0.5,
                    (curEnd.Y + nextStart.Y) * 0.5,
                    (curEnd.Z + nextStart.Z) * 0.5);

                current.Samples[current.Samples.Length - 1] = avg;
                next.Samples[0] = avg;
            }
        }
        consensusStopwatch.Stop();
        BendUnrollProfile.AddConsensus(consensusStopwatch.ElapsedTicks);

        // Interpolate replacement curves. Straight (collinear) edges are emitted as a
        // LineCurve; all others get a degree-3 interpolated curve.
        var fitStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var perLoopFlatCurves = new List<List<Curve>>(perLoop.Count);
        var flatEdgesByEdge = new Dictionary<EdgeNode, Curve>();
        var claimedShared = new HashSet<EdgeNode>();
        var collinearityTol = Core.Utils.Tolerances.AbsoluteTolerance;

        foreach (var loopEdges in perLoop)
        {
            var fittedTrimCurves = new List<Curve>(loopEdges.Count);
            foreach (var edgeSet in loopEdges)
            {
                var trimCurve = edgeSet.TrimCurve;
                var samples = edgeSet.Samples;
                var reversed = edgeSet.Reversed;

                Curve flatCurve;
                // A LineCurve keeps only the first and last samples. Both endpoints are consensus
                // values, so closure is kept.
                if (AreSamplesCollinear(samples, collinearityTol))
                {
                    flatCurve = new LineCurve(samples[0], samples[samples.Length - 1]);
                    BendUnrollProfile.CountLineFit();
                }
                else
                {
                    // Interpolation passes through every sample, including the averaged endpoints,
                    // so adjacent fitted curves meet exactly.
                    flatCurve = Curve.CreateInterpolatedCurve(samples, 3);
                    if (flatCurve is null)
                        throw new Core.Exceptions.UnrollException(
                            "UR-030",
                            $"Bend face {bend.FaceIndex}: degree-3 NURBS fit through {samples.Length} flat samples " +
                            "returned null. Refusing to silently substitute a polyline that would distort the " +
                            "bend region edge.");
                    BendUnrollProfile.CountNurbsFit();
                }

                fittedTrimCurves.Add(flatCurve);

                // Key back to an EdgeNode so consuming traversal / alignment can
                // look this flat curve up via its shared-edge reference.
                var edgeKey = FindEdgeNodeByEndpoints(trimCurve, sharedEdges, sceneTol, claimedShared);
                if (edgeKey is not null)
                {
                    // Store the flat curve in the edge's own direction rather than
                    // the trim's walking direction.
                    Curve stored;
                    if (reversed)
                    {
                        // The copy is reversed rather than flatCurve itself. The outline in
                        // fittedTrimCurves must keep the trim direction.
                        stored = flatCurve.DuplicateCurve();
                        stored.Reverse();
                    }
                    else
                    {
                        stored = flatCurve;
                    }
                    flatEdgesByEdge[edgeKey] = stored;
                    claimedShared.Add(edgeKey);
                }
            }
            perLoopFlatCurves.Add(fittedTrimCurves);
        }
        fitStopwatch.Stop();
        BendUnrollProfile.AddFit(fitStopwatch.ElapsedTicks);

        // Union all fitted edges into a single planar BREP, falling back to
        // CreatePlanarBreps when CreateTrimmedPlane fails.
        var planarStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var allFlatCurves = new List<Curve>();
        foreach (var loopCurves in perLoopFlatCurves)
            allFlatCurves.AddRange(loopCurves);

        var flatBrep = Brep.CreateTrimmedPlane(Plane.WorldXY, allFlatCurves);
        if (flatBrep is null)
        {
            BendUnrollProfile.CountTrimmedPlaneFallback();

            // Start at the document tolerance; if no closed loop at that
            // tolerance, try a mild 10× for fitting noise.
            double joinTol = Core.Utils.Tolerances.AbsoluteTolerance;
            // The 10× retry runs only when the first call returns null.
            var planarBreps = Brep.CreatePlanarBreps(allFlatCurves, joinTol)
                           ?? Brep.CreatePlanarBreps(allFlatCurves, joinTol * 10.0);
            if (planarBreps is null || planarBreps.Length == 0)
            {
                // Time is recorded before throwing, so a failed attempt still shows in the
                // profile.
                planarStopwatch.Stop();
                BendUnrollProfile.AddPlanarBrep(planarStopwatch.ElapsedTicks);
                throw new InvalidOperationException(
                    $"Bend face {bend.FaceIndex} flat loop did not close into a planar BREP");
            }

            // Only the first planar Brep is kept.
            flatBrep = planarBreps[0];
        }
        else
        {
            BendUnrollProfile.CountTrimmedPlaneOk();
        }
        planarStopwatch.Stop();
        BendUnrollProfile.AddPlanarBrep(planarStopwatch.ElapsedTicks);

        var result = new Result
        {
            FlatFace = flatBrep,
        };
        // FlatEdgesByEdge has no setter, so entries are copied into the existing dictionary.
        foreach (var kv in flatEdgesByEdge)
            result.FlatEdgesByEdge[kv.Key] = kv.Value;

        return result;
    }

    /// <summary>
    /// True when every interior sample lies within <paramref name="tolerance"/>
    /// of the straight line between the first and last sample. Used to fall
    /// back to a <c>LineCurve</c> for edges whose flat image is straight.
    /// </summary>
    private static bool AreSamplesCollinear(Point3d[] samples, double tolerance)
    {
        // Two samples always form a line.
        if (samples.Length < 3) return true;

        var p0 = samples[0];
        var axis = samples[samples.Length - 1] - p0;
        double axisSq = axis.SquareLength;
        // Endpoints closer than the tolerance, such as on a closed edge, never count as a line.
        // Such edges always get the NURBS fit.
        if (axisSq < tolerance * tolerance) return false;

        // |cross(sample - p0, axis)| / |axis| <= tolerance
        double maxDeviationSq = tolerance * tolerance * axisSq;
        for (int i = 1; i < samples.Length - 1; i++)
        {
            var cross = Vector3d.CrossProduct(samples[i] - p0, axis);
            if (cross.SquareLength > maxDeviationSq)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Match a trim curve back to its originating <see cref="EdgeNode"/> by
    /// comparing endpoints. Orientation-agnostic: a trim walking the edge in
    /// reverse will match through the flipped-endpoint comparison.
    /// </summary>
    private static EdgeNode? FindEdgeNodeByEndpoints(
        Curve trimCurve,
        List<EdgeNode> candidates,
        double tolerance,
        HashSet<EdgeNode> claimed)
    {
        var aStart = trimCurve.PointAtStart;
        var aEnd = trimCurve.PointAtEnd;

        EdgeNode? best = null;
        double bestScore = double.PositiveInfinity;

        foreach (var candidate in candidates)
        {
            if (candidate?.EdgeCurve is null || claimed.Contains(candidate)) continue;

            var bStart = candidate.EdgeCurve.PointAtStart;
            var bEnd = candidate.EdgeCurve.PointAtEnd;

            double startToStart = aStart.DistanceTo(bStart);
            double endToEnd = aEnd.DistanceTo(bEnd);
            double startToEnd = aStart.DistanceTo(bEnd);
            double endToStart = aEnd.DistanceTo(bStart);

            // Both endpoint pairs must lie within tolerance. The summed distance is the score, and
            // the lowest wins.
            double sameDir = startToStart < tolerance && endToEnd < tolerance
                ? startToStart + endToEnd
                : double.PositiveInfinity;
            double flipDir = startToEnd < tolerance && endToStart < tolerance
                ? startToEnd + endToStart
                : double.PositiveInfinity;
            double score = Math.Min(sameDir, flipDir);

            // The strict comparison keeps the earlier candidate on a tie. With no candidate in
            // tolerance, null is returned.
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }
}
