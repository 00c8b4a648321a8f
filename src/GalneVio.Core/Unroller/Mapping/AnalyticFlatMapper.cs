using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;

namespace GalneVio.Core.Unroller.Mapping
{
    /// <summary>
    /// Per-face analytic <see cref="IFlatMapper"/>. Routes each <see cref="MapPoint(Point3d)"/>
    /// / <see cref="MapCurve(Curve)"/> through the face map registered for the closest
    /// solid face. A curve that spans multiple faces is walked here, split at the face
    /// transitions, mapped piece by piece and stitched back together.
    /// </summary>
    internal sealed class AnalyticFlatMapper : IFlatMapper
    {
        // Number of samples used to classify a curve against the faces before the
        // transitions between faces are refined by bisection.
        private const int CurveWalkSampleCount = 50;

        /// <summary>
        /// Neighbour lists may name faces that have no map; those are dropped when candidates are
        /// built.
        /// </summary>
        private readonly IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> _adjacency;
        private readonly IReadOnlyDictionary<FaceNode, IFaceMap> _faceMaps;
        private readonly FlatMapDiagnostics _diagnostics = new FlatMapDiagnostics();
        private Dictionary<FaceNode, Transform> _flangeTransformsCache;
        private List<FaceNode> _mappedFacesCache;

        public AnalyticFlatMapper(
            IReadOnlyDictionary<FaceNode, IFaceMap> faceMaps,
            IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> adjacency)
        {
            _faceMaps = faceMaps ?? throw new ArgumentNullException(nameof(faceMaps));
            _adjacency = adjacency ?? throw new ArgumentNullException(nameof(adjacency));
        }

        public FlatMapDiagnostics Diagnostics => _diagnostics;

        public Point3d MapPoint(Point3d point3d)
        {
            // Throws OffSurfaceCurveException when the point is farther than 2 × AbsoluteTolerance
            // from every mapped face.
            var face = ClassifyPoint(point3d, _faceMaps.Keys);
            return ResolveMap(face).MapToFlat(point3d);
        }

        public Point3d MapPoint(FaceNode face, Point3d point3d)
        {
            return ResolveMap(face).MapToFlat(point3d);
        }

        public Curve MapCurve(Curve curve3d)
        {
            if (curve3d is null) throw new ArgumentNullException(nameof(curve3d));

            // Only the start point is classified against all faces; the walk then follows
            // neighbours from this face.
            var startFace = ClassifyPoint(curve3d.PointAtStart, _faceMaps.Keys);
            return WalkAndMap(startFace, curve3d, noWalk: false);
        }

        public Curve MapCurve(FaceNode face, Curve curve3d)
        {
            if (curve3d is null) throw new ArgumentNullException(nameof(curve3d));
            // Caller has nominated the domain; we trust them and skip classification.
            // Still throw if the nominated face isn't in our map — that's a
            // programming error, not a recoverable mid-walk condition.
            ResolveMap(face);
            return WalkAndMap(face, curve3d, noWalk: false);
        }

        public Curve MapCurve(FaceNode face, Curve curve3d, bool noWalk)
        {
            if (curve3d is null) throw new ArgumentNullException(nameof(curve3d));
            var map = ResolveMap(face);
            // noWalk sends the whole curve through the nominated face map, even where the curve
            // leaves that face.
            if (noWalk) return map.MapToFlat(curve3d);
            return WalkAndMap(face, curve3d, noWalk: false);
        }

        public bool TryGetFlatTransform(FaceNode face, out Transform transform)
        {
            // A null or unmapped face yields false and Identity here, whereas ResolveMap would
            // throw.
            if (face != null && _faceMaps.TryGetValue(face, out var map))
                return map.TryGetFlatTransform(out transform);
            transform = Transform.Identity;
            return false;
        }

        public IReadOnlyDictionary<FaceNode, Transform> FlangeTransforms
        {
            get
            {
                // Built once. Only faces whose map exposes a rigid transform appear, so bend faces
                // are absent.
                if (_flangeTransformsCache != null) return _flangeTransformsCache;
                var d = new Dictionary<FaceNode, Transform>();
                foreach (var kv in _faceMaps)
                    if (kv.Value.TryGetFlatTransform(out var t))
                        d[kv.Key] = t;
                _flangeTransformsCache = d;
                return d;
            }
        }

        public Point3d MapPointToSolid(FaceNode face, Point3d flatPoint)
        {
            return ResolveMap(face).MapToSolid(flatPoint);
        }

        public IReadOnlyCollection<FaceNode> MappedFaces
        {
            get
            {
                // Snapshot of the keys taken on first access.
                return _mappedFacesCache ??= new List<FaceNode>(_faceMaps.Keys);
            }
        }

        public Plane MapPlane(Plane plane3d)
        {
            if (!plane3d.IsValid)
                throw new ArgumentException("Input plane is not valid.", nameof(plane3d));
            var face = ClassifyPoint(plane3d.Origin, _faceMaps.Keys);
            // Only a face with a rigid transform can carry a plane; a bend face falls through to
            // the exception.
            if (TryGetFlatTransform(face, out var t))
            {
                var mapped = plane3d.Clone();
                mapped.Transform(t);
                return mapped;
            }
            throw new InvalidOperationException(
                $"Reference plane origin lies on a non-planar face (face {face.GetIndex()}, " +
                $"{face.GetType().Name}). MapPlane only supports flange origins because bend " +
                "faces have no single rigid frame. Move the reference plane's origin a few mm " +
                "into an adjacent flange.");
        }

        // -------- Walker -----------------------------------------------------

        /// <summary>
        /// Neighbour adjacency the walker consults during sample classification.
        /// Treated as read-only by callers.
        /// </summary>
        internal IReadOnlyDictionary<FaceNode, IReadOnlyList<FaceNode>> Adjacency => _adjacency;

        internal IReadOnlyDictionary<FaceNode, IFaceMap> FaceMaps => _faceMaps;

        /// <summary>Face-map lookup. Throws <see cref="FaceNotMappedException"/> if the face has no registered map.</summary>
        private IFaceMap ResolveMap(FaceNode face)
        {
            if (face is null) throw new ArgumentNullException(nameof(face));
            if (!_faceMaps.TryGetValue(face, out var map))
                throw new FaceNotMappedException(face.GetIndex());
            return map;
        }

        /// <summary>Closest-face classification for free points. Throws <see cref="OffSurfaceCurveException"/> if the nearest candidate isn't within <c>2 × AbsoluteTolerance</c>.</summary>
        private FaceNode ClassifyPoint(Point3d point, IEnumerable<FaceNode> candidates)
        {
            FaceNode best = null;
            double bestDist = double.PositiveInfinity;
            double tieEps = Tolerances.AbsoluteTolerance;
            foreach (var c in candidates)
            {
                // Faces without a BrepFace are skipped. If every candidate is skipped, best stays
                // null and the method throws.
                if (c?.GetBrepFace() == null) continue;
                // A single-face Brep gives the closest point on the trimmed face rather than on
                // the untrimmed surface.
                var cp = c.GetBrepFace().DuplicateFace(false).ClosestPoint(point);
                double d = cp.DistanceTo(point);
                // A face must beat the current best by more than tieEps to replace it. With
                // bestDist 1.0 and tieEps 0.01, d must be below 0.99. Within the tie band the
                // first face seen wins, unless a flange displaces a bend.
                if (d + tieEps < bestDist)
                {
                    best = c;
                    bestDist = d;
                }
                else if (System.Math.Abs(d - bestDist) <= tieEps &&
                         c is FlangeFace && best is BendableFace)
                {
                    // Tie-break: when a flange face and a bend face are equally close,
                    // prefer the flange.
                    best = c;
                    bestDist = d;
                }
            }
            // With AbsoluteTolerance 0.01, points up to 0.02 from the nearest face are accepted.
            double tol = 2.0 * Tolerances.AbsoluteTolerance;
            if (best is null || bestDist > tol)
                throw new OffSurfaceCurveException(bestDist, tol);
            return best;
        }

        private Curve WalkAndMap(FaceNode startFace, Curve curve, bool noWalk)
        {
            var startMap = ResolveMap(startFace);
            // With a single map there are no transitions to find.
            if (noWalk || _faceMaps.Count == 1)
                return startMap.MapToFlat(curve);

            var dom = curve.Domain;
            // Step 1: coarse scan at CurveWalkSampleCount evenly spaced parameters. Each
            // sample is classified against the previous sample's face and its mapped
            // neighbours, so the walk follows the curve from face to face.
            var samples = new FaceNode[CurveWalkSampleCount];
            var ts = new double[CurveWalkSampleCount];
            samples[0] = startFace;
            ts[0] = dom.T0;
            for (int i = 1; i < CurveWalkSampleCount; i++)
            {
                // With 50 samples the fractions are 0, 1/49, …, 1, so the last sample lands
                // exactly on the domain end.
                double t = dom.ParameterAt(i / (double)(CurveWalkSampleCount - 1));
                ts[i] = t;
                var pt = curve.PointAt(t);
                // Each sample is classified from the previous one, so a wrong face carries forward
                // into the next sample's candidate set.
                samples[i] = ClassifyAgainstNeighbours(pt, samples[i - 1]);
            }

            // Step 2: walk runs. Where samples[i] differs from the current face, bisect
            // the transition between t[i-1] and t[i].
            var pieces = new List<(FaceNode face, double t0, double t1)>();
            var currentFace = samples[0];
            double currentT0 = ts[0];
            for (int i = 1; i < CurveWalkSampleCount; i++)
            {
                // Faces are compared by reference identity.
                if (!ReferenceEquals(samples[i], currentFace))
                {
                    // The last pair names samples[i], so after this loop currentFace equals
                    // samples[i].
                    foreach (var (newFace, tStar) in RefineTransitions(curve, ts[i - 1], ts[i], currentFace, samples[i]))
                    {
                        pieces.Add((currentFace, currentT0, tStar));
                        currentFace = newFace;
                        currentT0 = tStar;
                    }
                }
            }
            // The final run always ends at the end of the domain.
            pieces.Add((currentFace, currentT0, ts[CurveWalkSampleCount - 1]));

            // The samples never left the start face: map the untrimmed curve.
            if (pieces.Count == 1)
                return startMap.MapToFlat(curve);

            // Step 3: Trim each piece on the source curve and run it through its face map.
            // Pieces shorter than tolerance are skipped.
            var flatPieces = new List<Curve>(pieces.Count);
            foreach (var (face, t0, t1) in pieces)
            {
                var sub = curve.Trim(t0, t1);
                // Skipped pieces leave a gap between their neighbours that stitching has to close.
                if (sub is null || sub.IsShort(Tolerances.AbsoluteTolerance)) continue;
                var map = ResolveMap(face);
                flatPieces.Add(map.MapToFlat(sub));
            }

            if (flatPieces.Count == 0)
                throw new InvalidOperationException(
                    "Curve walking produced no usable pieces — all sub-curves were shorter than tolerance.");
            if (flatPieces.Count == 1)
                return flatPieces[0];

            // Step 4: stitch adjacent pieces back into one curve.
            return StitchPieces(flatPieces, pieces);
        }

        /// <summary>
        /// Returns one or more (newFace, transition t) pairs that, in walk order, represent
        /// the sequence of face transitions between t0 and t1. Each pair names the face
        /// the curve is on after that transition; the last pair names
        /// <paramref name="faceHigh"/>.
        /// </summary>
        private List<(FaceNode face, double t)> RefineTransitions(Curve curve, double t0, double t1, FaceNode faceLow, FaceNode faceHigh)
        {
            // When a bracket contains more than one face transition (a curve that passes
            // through three faces in a single sample step), each half is refined
            // separately and the results are appended in order.
            var output = new List<(FaceNode face, double t)>();
            RefineTransitionsInto(curve, t0, t1, faceLow, faceHigh, output, depth: 0);
            return output;
        }

        /// <summary>
        /// Each level halves the bracket, so at depth 8 a bracket is 1/256 of one sample step.
        /// </summary>
        private const int MaxRefinementDepth = 8;

        private void RefineTransitionsInto(Curve curve, double t0, double t1, FaceNode faceLow, FaceNode faceHigh,
                                           List<(FaceNode face, double t)> output, int depth)
        {
            double tMid = 0.5 * (t0 + t1);
            var ptMid = curve.PointAt(tMid);
            var faceMid = ClassifyAgainstNeighbours(ptMid, faceLow);

            // At the depth cap a third face is no longer split out and is bisected as if it were
            // on faceHigh's side.
            if (!ReferenceEquals(faceMid, faceLow) && !ReferenceEquals(faceMid, faceHigh)
                && depth < MaxRefinementDepth)
            {
                // faceMid is a face not seen at either bracket endpoint — the curve
                // passes through three faces inside this bracket. Recurse on each half.
                RefineTransitionsInto(curve, t0, tMid, faceLow, faceMid, output, depth + 1);
                RefineTransitionsInto(curve, tMid, t1, faceMid, faceHigh, output, depth + 1);
                return;
            }

            // Single-transition bracket: move t0 up while the midpoint is still on the
            // low face, otherwise move t1 down.
            const int MaxIterations = 20;
            // Twenty halvings shrink the bracket by 2^20. A sample step of 0.02 ends about 2e-8
            // wide.
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                tMid = 0.5 * (t0 + t1);
                ptMid = curve.PointAt(tMid);
                // Classification starts from faceLow each time, so t0 always stays on faceLow.
                faceMid = ClassifyAgainstNeighbours(ptMid, faceLow);
                if (ReferenceEquals(faceMid, faceLow))
                    t0 = tMid;
                else
                    t1 = tMid;
            }
            // t1 is the high side of the final bracket, the first parameter not classified as
            // faceLow.
            output.Add((faceHigh, t1));
        }

        private FaceNode ClassifyAgainstNeighbours(Point3d point, FaceNode currentFace)
        {
            // Candidate set: the current face plus its registered (mapped) neighbours.
            // Falls back to a global scan only when the closest neighbour is too far off
            // (off-surface curves still raise the same diagnostic as ClassifyPoint).
            var candidates = new List<FaceNode> { currentFace };
            // A face missing from the adjacency gets only itself as a candidate.
            if (_adjacency.TryGetValue(currentFace, out var neighbours))
            {
                foreach (var n in neighbours)
                    if (_faceMaps.ContainsKey(n)) candidates.Add(n);
            }

            FaceNode best = null;
            double bestDist = double.PositiveInfinity;
            double tieEps = Tolerances.AbsoluteTolerance;
            foreach (var c in candidates)
            {
                if (c?.GetBrepFace() == null) continue;
                var cp = c.GetBrepFace().DuplicateFace(false).ClosestPoint(point);
                double d = cp.DistanceTo(point);
                if (d + tieEps < bestDist)
                {
                    best = c;
                    bestDist = d;
                }
                else if (System.Math.Abs(d - bestDist) <= tieEps &&
                         c is FlangeFace && best is BendableFace)
                {
                    // Same flange-over-bend tie-break as ClassifyPoint.
                    best = c;
                    bestDist = d;
                }
            }
            // The same 2 × AbsoluteTolerance limit as ClassifyPoint.
            if (best != null && bestDist <= 2.0 * Tolerances.AbsoluteTolerance)
                return best;

            // Either no candidates or off-surface — fall through to ClassifyPoint so it
            // either returns a non-adjacent face or throws OffSurfaceCurveException
            // with the global worst distance.
            return ClassifyPoint(point, _faceMaps.Keys);
        }

        private Curve StitchPieces(List<Curve> pieces, List<(FaceNode face, double t0, double t1)> runs)
        {
            // First try a tolerance-bounded join, then retry with a 10x wider tolerance
            // to absorb accumulated bisection drift.
            double tol = Tolerances.AbsoluteTolerance;
            var joined = Curve.JoinCurves(pieces, tol);
            // Accepted only when every piece joins into exactly one curve.
            if (joined != null && joined.Length == 1)
                return joined[0];
            joined = Curve.JoinCurves(pieces, tol * 10.0);
            if (joined != null && joined.Length == 1)
                return joined[0];

            // Snap-translate fallback. Clone every piece so the inputs stay untouched,
            // translate each piece onto the end of the previous one and record the gap.
            var snapped = new List<Curve>(pieces.Count) { pieces[0].DuplicateCurve() };
            for (int i = 1; i < pieces.Count; i++)
            {
                // Each piece is moved onto the end of the already-snapped previous piece, so
                // translations add up along the chain.
                var prev = snapped[i - 1].PointAtEnd;
                var start = pieces[i].PointAtStart;
                double gap = prev.DistanceTo(start);
                var clone = pieces[i].DuplicateCurve();
                // Gaps within tol are left as they are and not recorded.
                if (gap > tol)
                {
                    clone.Translate(prev - start);
                    _diagnostics.RecordStitchSnap(gap, runs[i - 1].face, runs[i].face);
                }
                snapped.Add(clone);
            }
            joined = Curve.JoinCurves(snapped, tol);
            if (joined != null && joined.Length == 1)
                return joined[0];

            // Ultimate fallback: concatenate the snapped pieces into a PolyCurve so the
            // caller still receives a single curve.
            var polyCurve = new PolyCurve();
            foreach (var p in snapped)
                polyCurve.Append(p);
            return polyCurve;
        }
    }
}
