/*
 * Cuts corner reliefs into a filleted Brep. The constructor builds an adjacency graph from a root
 * face and collects corner candidates once. Process then picks a builder by the configured relief
 * shape. The Round, Square and ConstantWidth builders turn each usable candidate into cutting
 * curves (from a pipe, a pair of planes, or planes plus a circle), gathered per face index.
 * SplitFacesWithCuttingCurves rebuilds the Brep face by face, splits each listed face and keeps
 * its largest piece, fixes orientation, joins and finalizes. The None shape cuts nothing and only
 * reports midpoints of shared edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Core.Graph;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner
{
    /// <summary>
    /// Holds the candidates collected once in the constructor. Each Create method reads them
    /// together with the filleted Brep and returns a rebuilt Brep, so the builders can be called
    /// again without collecting candidates a second time.
    /// </summary>
    public class CornerReliefProcessor
    {
        /// <summary>
        /// Filled once by the constructor. An empty list makes Process return a duplicate of the
        /// input Brep.
        /// </summary>
        private readonly List<CornerCandidate> _cornerCandidates;
        /// <summary>
        /// Source geometry. Face and edge indices stored in candidates and in the cutting-curve
        /// dictionaries all refer to this Brep.
        /// </summary>
        private readonly Brep _filletedBrep;
        private readonly CornerReliefOptions _options;
        /// <summary>
        /// Material thickness. It sizes the perpendicular lines and the pipe path in the Round
        /// shape, and the straight extension of the edge chain in the ConstantWidth shape.
        /// </summary>
        private readonly double Thickness;


        /// <summary>
        /// Throws on a null Brep or null options. The whole corner analysis runs here: a graph
        /// rooted at rootFaceIndex, then candidate collection. Constructing the object therefore
        /// does all of that work before Process is called.
        /// </summary>
        public CornerReliefProcessor(Brep filletedBrep, CornerReliefOptions options, int rootFaceIndex, double thickness)
        {
            _filletedBrep = filletedBrep ?? throw new ArgumentNullException(nameof(filletedBrep));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            Thickness = thickness;
#pragma warning disable CS0618 // Type or member is obsolete
            // Warning CS0618 is suppressed only around these two constructions.
            var graph = new AttributedAdjacencyGraph(_filletedBrep, rootFaceIndex);
            var cornerCollector = new CornerReliefCollector(graph, _filletedBrep);
#pragma warning restore CS0618 // Type or member is obsolete
            _cornerCandidates = cornerCollector.CollectCornerReliefs();
        }


        /// <summary>
        /// Convenience overload that discards the miter midpoints. Only the None shape fills them.
        /// </summary>
        public Brep Process()
        {
            return Process(out var _);
        }

        /// <summary>
        /// miterMidpoints is always assigned. It stays empty unless the None shape adds points to
        /// it.
        /// </summary>
        public Brep Process(out List<Point3d> miterMidpoints)
        {
            miterMidpoints = new List<Point3d>();


            // With no candidates, a copy is returned rather than the input instance.
            if (_cornerCandidates.Count == 0)
            {
                return _filletedBrep.DuplicateBrep();
            }

            Brep result;
            // Shape values not listed here fall back to an unchanged duplicate.
            switch (_options.CornerReliefShape)
            {
                case CornerReliefShape.Round:
                    result = CreateRoundCorners();
                    break;
                case CornerReliefShape.Square:
                    result = CreateBoxCorners();
                    break;
                case CornerReliefShape.ConstantWidth:
                    result = CreateConstantWidthCorners();
                    break;
                case CornerReliefShape.None:
                    result = SplitAtFillets(out miterMidpoints);
                    break;
                default:
                    result = _filletedBrep.DuplicateBrep();
                    break;
            }


            return result;
        }


        /// <summary>
        /// Splits nothing. For each candidate whose unique endpoint count is not three, it records
        /// the arc-length midpoint of the edge shared by the two side faces. It then finalizes the
        /// filleted Brep object itself and returns it.
        /// </summary>
        private Brep SplitAtFillets(out List<Point3d> miterMidpoints)
        {
            miterMidpoints = new List<Point3d>();


            if (_cornerCandidates.Count == 0)
            {
                return _filletedBrep.DuplicateBrep();
            }


            foreach (var candidate in _cornerCandidates)
            {
                // A candidate with no shared edge contributes no point.
                if (candidate.UniqueEndpoints.Count != 3)
                {
                    EdgeNode edge = GetSharedEdge(candidate);
                    if (edge != null)
                    {
                        // PointAtNormalizedLength(0.5) gives the point halfway along the arc
                        // length, not the midpoint of the parameter domain.
                        Point3d midPoint = edge.EdgeCurve.PointAtNormalizedLength(0.5);
                        miterMidpoints.Add(midPoint);
                    }
                }
            }


            return FinalizeBrep(_filletedBrep);
        }

        /// <summary>
        /// For each candidate with two unique endpoints, builds a flat-capped pipe along the
        /// averaged side tangent through the midpoint of those endpoints. It intersects the pipe
        /// with both corner faces and keeps the first curve on each as a cutting curve. Candidates
        /// with three endpoints are skipped, and any other count throws InvalidOperationException.
        /// </summary>
        public Brep CreateRoundCorners()
        {
            // Build cutting curves dictionary: Key = faceIndex, Value = list of cutting curves for that face
            var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();

            foreach (var candidate in _cornerCandidates)
            {
                // Candidates with fewer than two sides, fillet edge indices out of range, or too
                // few adjacent faces are skipped.
                if (!TryExtractCornerData(candidate, out var data))
                {
                    continue;
                }

                // Averaged, then unitized, side tangent: this is the pipe axis direction. For
                // example, tangents (1,0,0) and (0,1,0) give (0.707,0.707,0).
                var normal = (data.Tangent1 + data.Tangent2) / 2;
                normal.Unitize();

                // Takes FaceB of the first side's cluster edge when FaceA is planar, otherwise
                // FaceA. The cylinder fitted to that face supplies the radius used below.
                var curvedFaceNode = candidate.Sides[0].ClusterEdge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance) ? candidate.Sides[0].ClusterEdge.FaceB : candidate.Sides[0].ClusterEdge.FaceA;
                curvedFaceNode.Face3D.TryGetFiniteCylinder(out var cylinder, Tolerances.AbsoluteTolerance);

                var radius = cylinder.Radius;
                // The normal of the first involved planar face is used as the reference normal for
                // both sides.
                var filletNormal = candidate.InvolvedPlanarFaceNodes[0].FaceNormal;
                var sideACurve = candidate.Sides[0].JoinedCurve;
                var sideBCurve = candidate.Sides[1].JoinedCurve;

                var edgeA = candidate.Sides[0].ClusterEdge;
                var edgeB = candidate.Sides[1].ClusterEdge;
                var edgeATangentTowardCorner = candidate.Sides[0].TangentTowardCorner;
                var edgeBTangentTowardCorner = candidate.Sides[1].TangentTowardCorner;

                // Crossing each side tangent with the planar face normal gives an in-plane
                // direction perpendicular to that side.
                var lineAPerpendicular = Vector3d.CrossProduct(edgeATangentTowardCorner, filletNormal);
                var lineBPerpendicular = Vector3d.CrossProduct(edgeBTangentTowardCorner, filletNormal);

                // The joined side curve's end that lies nearest the cluster edge anchors each
                // perpendicular line.
                var endPointEdgeA = GetJoinedCurveEndpointNearClusterEdge(sideACurve, edgeA);
                var endPointEdgeB = GetJoinedCurveEndpointNearClusterEdge(sideBCurve, edgeB);
                var boundingBox = candidate.InvolvedPlanarFaceNodes[0].Face3D.GetBoundingBox(false);
                var centerPoint = boundingBox.Center;

                // Vectors from the planar face's bounding-box center to each anchor are used to
                // orient the perpendiculars outward.
                var directionToEndPointEdgeA = endPointEdgeA - centerPoint;
                var directionToEndPointEdgeB = endPointEdgeB - centerPoint;

                // Ensure the perpendicular direction is inverted when necessary
                if (Vector3d.Multiply(lineAPerpendicular, directionToEndPointEdgeA) < 0)
                {
                    // A negative dot product means the perpendicular opposes the
                    // center-to-endpoint direction, so it is flipped to point the same way. For
                    // example, perpendicular (0,1,0) against direction (0,-3,0) gives -3 and
                    // becomes (0,-1,0).
                    lineAPerpendicular = -lineAPerpendicular;
                }

                if (Vector3d.Multiply(lineBPerpendicular, directionToEndPointEdgeB) < 0)
                {
                    lineBPerpendicular = -lineBPerpendicular; // Invert the perpendicular direction
                }

                var distanceFactor = 2; // Factor to offset the perpendicular line
                // Length covers the fillet diameter plus twice the thickness. Radius 1 and
                // thickness 0.5 give 2 + 1 = 3.
                var perpendicularLineLength = (radius * 2) + (Thickness * 2);

                // Each anchor is moved back by twice the tangent vector, away from the corner
                // along its side.
                var offsetPointA = endPointEdgeA - (edgeATangentTowardCorner * distanceFactor);
                var offsetPointB = endPointEdgeB - (edgeBTangentTowardCorner * distanceFactor);

                var lineA = new Line(offsetPointA, offsetPointA + (lineAPerpendicular * perpendicularLineLength));
                var lineB = new Line(offsetPointB, offsetPointB + (lineBPerpendicular * perpendicularLineLength));


                // The last argument false treats both lines as infinite. When they meet within
                // tolerance, both are re-anchored to start at the meeting point and keep their far
                // ends.
                if (Intersection.LineLine(lineA, lineB, out var parameterA, out var parameterB, Tolerances.AbsoluteTolerance, false))
                {
                    var intersectionPoint = lineA.PointAt(parameterA);
                    lineA = new Line(intersectionPoint, lineA.To);
                    lineB = new Line(intersectionPoint, lineB.To);
                }


                // Candidates with three unique endpoints get no cut in this shape.
                if (candidate.UniqueEndpointCount == 3)
                {
                    continue;
                }

                // For sharp corners (UniqueEndpointCount == 2): create a constraining plane at the corner to trim the cylinder
                if (candidate.UniqueEndpointCount != 2)
                {
                    throw new InvalidOperationException($"Unexpected number of unique endpoints for corner candidate: {candidate.UniqueEndpointCount}");
                }

                // The segment between the two unique endpoints locates the corner; its midpoint is
                // the pipe center.
                var line1 = new Line(candidate.UniqueEndpoints[0], candidate.UniqueEndpoints[1]);

// Create a constraining cylinder that extends beyond the corner for trimming
var cornerCenter = line1.PointAt(0.5); // Midpoint between the two unique endpoints

// The axis starts at the corner center and runs 20 thicknesses along the bisector. Extend then
// adds 20 thicknesses at each end. With thickness 0.5 the axis runs from 10 units behind the
// center to 20 units ahead of it, 30 units in total.
var cornerDirectionLine = new Line(cornerCenter, normal, Thickness * 20);
cornerDirectionLine.Extend(Thickness * 20, Thickness * 20);

// Use the original cylinder radius to create the constraining cylinder
// Add small overlap to ensure proper intersection (5% larger)
var overlapFactor = 1.05;
// Evaluates to radius times 1.05. For example, radius 2 gives a pipe radius of 2.1.
var constrainingRadius = (radius * 2 / 2) * overlapFactor;

// Create constraining cylinder (pipe) that extends beyond the fillet edges
var constrainingCylinders = Brep.CreatePipe(cornerDirectionLine.ToNurbsCurve(),
    constrainingRadius, false, PipeCapMode.Flat, false,
    Tolerances.AbsoluteTolerance, Tolerances.AngleToleranceRadians);

// If no pipe is produced, this corner gets no cut and the loop moves on to the next candidate.
if (constrainingCylinders == null || constrainingCylinders.Length == 0)
    continue;

// Only the first Brep returned by CreatePipe is used.
var constrainingCylinder = constrainingCylinders[0];

// Cut face A with the constraining cylinder
var curveOnFaceA = GetBrepBrepIntersectionCurve(constrainingCylinder, data.Face1);
if (curveOnFaceA != null)
{
    // Curves accumulate per face index, so several corners on one face are applied together in a
    // single split.
    AddCuttingCurve(cuttingCurvesPerFace, data.Face1.FaceIndex, curveOnFaceA);
}

// Cut face B with the constraining cylinder to ensure complete separation
var curveOnFaceB = GetBrepBrepIntersectionCurve(constrainingCylinder, data.Face2);
if (curveOnFaceB != null)
{
    AddCuttingCurve(cuttingCurvesPerFace, data.Face2.FaceIndex, curveOnFaceB);
}
        }


            // All cuts are applied after the loop. An empty dictionary yields a plain duplicate.
            return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
        }


        /// <summary>
        /// For each candidate with two unique endpoints, places two planes at one endpoint, each
        /// normal to one side tangent. Their section curves through the two corner faces become
        /// cutting curves.
        /// </summary>
        public Brep CreateBoxCorners()
        {
            var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();

            foreach (var candidate in _cornerCandidates)
            {
                if (!TryExtractCornerData(candidate, out var data))
                {
                    continue;
                }

                // For sharp corners, create boxes at the unique endpoints to cut off the corners
                if (candidate.UniqueEndpoints.Count == 3)
                {
                    // Corners with three unique endpoints are left uncut.
                    continue;
                }


                var t0 = data.Tangent1;
                var t1 = data.Tangent2;

                // Each endpoint is read as a position vector and dotted with Tangent2, and the
                // smaller projection is chosen. For example, with Tangent2 (1,0,0), endpoints at x
                // 3 and x 5 give 3 < 5, so the first is used. Equal projections pick the second.
                var d0 = new Vector3d(candidate.UniqueEndpoints[0].X, candidate.UniqueEndpoints[0].Y, candidate.UniqueEndpoints[0].Z) * t1;
                var d1 = new Vector3d(candidate.UniqueEndpoints[1].X, candidate.UniqueEndpoints[1].Y, candidate.UniqueEndpoints[1].Z) * t1;
                var uniquePoint = d0 < d1 ? candidate.UniqueEndpoints[0] : candidate.UniqueEndpoints[1];

                // Using the tangents as plane normals makes each plane cut straight across one
                // side direction through the chosen point.
                var plane1 = new Plane(uniquePoint, t0);
                var plane2 = new Plane(uniquePoint, t1);


                // First pairing: plane1 cuts Face2 and plane2 cuts Face1.
                var intersectionPlanarFace = GetBrepPlaneIntersectionCurve(data.Face2, plane1);
                var intersectionNonPlanarFace = GetBrepPlaneIntersectionCurve(data.Face1, plane2);

                var planesWereFlipped = false;
                // If first combination doesn't work, try tangent assignments flipped
                if (intersectionPlanarFace == null || intersectionPlanarFace.GetLength() < Tolerances.AbsoluteTolerance)
                {
                    // Only the plane1 result of the first pairing decides the retry. If that curve
                    // is missing or shorter than tolerance, both faces are recut with the pairing
                    // swapped. planesWereFlipped then routes each curve to the face it came from.
                    intersectionPlanarFace = GetBrepPlaneIntersectionCurve(data.Face1, plane1);
                    intersectionNonPlanarFace = GetBrepPlaneIntersectionCurve(data.Face2, plane2);
                    planesWereFlipped = true;
                }


                // Either curve may be missing; each curve that was found is added on its own.
                if (intersectionPlanarFace != null)
                {
                    AddCuttingCurve(cuttingCurvesPerFace, planesWereFlipped ? data.Face1.FaceIndex : data.Face2.FaceIndex, intersectionPlanarFace);
                }

                if (intersectionNonPlanarFace != null)
                {
                    AddCuttingCurve(cuttingCurvesPerFace, planesWereFlipped ? data.Face2.FaceIndex : data.Face1.FaceIndex, intersectionNonPlanarFace);
                }
            }


            return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
        }


        /// <summary>
        /// For each candidate with two unique endpoints, takes the shared edge, traces edge chains
        /// from both of its ends, and extends the longer chain straight by Thickness at both ends.
        /// Two planes, offset half the width on either side of that chain's plane, cut every face
        /// along the chain. A circle whose diameter equals the width is added on a planar face at
        /// the chosen endpoint.
        /// </summary>
        public Brep CreateConstantWidthCorners()
        {
            var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();

            // A zero width is replaced with 0.5 on the options object itself, so later calls and
            // anyone else holding those options see 0.5.
            if (_options.CornerConstantWidth == 0)
            {
                _options.CornerConstantWidth = 0.5;
            }


            foreach (var candidate in _cornerCandidates)
            {
                // Here the three-endpoint check runs before corner data is extracted.
                if (candidate.UniqueEndpointCount == 3)
                {
                    continue;
                }

                if (!TryExtractCornerData(candidate, out var data))
                {
                    continue;
                }

                var sharedEdge = GetSharedEdge(candidate);
                if (sharedEdge == null)
                {
                    continue;
                }

                // The shared EdgeNode is mapped back to the Brep's own edge so its topology can be
                // walked.
                var edge = _filletedBrep.Edges[sharedEdge.BrepEdgeId];
                var innerCurve = edge.EdgeCurve;

                var tangent1 = innerCurve.TangentAtStart;
                var tangent2 = innerCurve.TangentAtEnd;
                tangent1.Unitize();
                tangent2.Unitize();

                // Passing tangent2 makes the trace leave from the edge's end vertex, and -tangent1
                // from its start vertex. The two chains therefore run in opposite directions, and
                // both begin with the shared edge.
                var chain1 = TraceEdgeChain(edge, tangent2);
                var chain2 = TraceEdgeChain(edge, -tangent1);

                var joinedCurve1 = Curve.JoinCurves(chain1.Select(e => e.DuplicateCurve()).ToList(), Tolerances.AbsoluteTolerance);
                var joinedCurve2 = Curve.JoinCurves(chain2.Select(e => e.DuplicateCurve()).ToList(), Tolerances.AbsoluteTolerance);

                // The chain with more edges wins, and a tie goes to chain2. The first curve of its
                // join is extended straight by Thickness at each end.
                var extendedChainCurve = (chain1.Count > chain2.Count ? joinedCurve1[0] : joinedCurve2[0])
                    .Extend(CurveEnd.Both, Thickness, CurveExtensionStyle.Line);
                // If the chain cannot be extended or no plane is found within tolerance, this
                // corner gets no relief. The plane found marks the middle of the relief slot.
                if (extendedChainCurve == null || !extendedChainCurve.TryGetPlane(out var widthCenterPlane, Tolerances.AbsoluteTolerance))
                {
                    continue;
                }

                // Origins are shifted half the width along the chain plane's normal. A width of
                // 0.5 puts plane1 0.25 to one side and plane2 0.25 to the other, 0.5 apart.
                var plane1 = new Plane(
                    widthCenterPlane.Origin + widthCenterPlane.ZAxis * (_options.CornerConstantWidth / 2),
                    widthCenterPlane.ZAxis);

                var plane2 = new Plane(
                    widthCenterPlane.Origin - widthCenterPlane.ZAxis * (_options.CornerConstantWidth / 2),
                    widthCenterPlane.ZAxis);

                var sideEdges = chain1.Count > chain2.Count ? chain1 : chain2;
                // Collects every face that touches any edge of the chosen chain, without
                // duplicates.
                var inclusiveFaces = GetFacesFromEdges(sideEdges);

                var sideNormal = data.Tangent2;

                // Uses the same projection onto Tangent2 as the Square shape; the smaller value
                // picks the endpoint.
                var d0 = new Vector3d(candidate.UniqueEndpoints[0].X, candidate.UniqueEndpoints[0].Y, candidate.UniqueEndpoints[0].Z) * sideNormal;
                var d1 = new Vector3d(candidate.UniqueEndpoints[1].X, candidate.UniqueEndpoints[1].Y, candidate.UniqueEndpoints[1].Z) * sideNormal;
                var closerPoint = d0 < d1 ? candidate.UniqueEndpoints[0] : candidate.UniqueEndpoints[1];

                // Only planar faces meeting at the chosen endpoint's vertex are kept. At least one
                // is required, since faces[0] is read next.
                var faces = GetFacesConnectedToVertex(closerPoint)
                    .Where(bf => bf.IsPlanar(Tolerances.AbsoluteTolerance))
                    .ToArray();

                var face = faces[0];
                foreach (var inclusiveFace in inclusiveFaces)
                {


                    // Only the plane1 call gates the face. If it fails, the face is skipped even
                    // when plane2 would cut it.
                    var isFirst = Intersection.BrepPlane(inclusiveFace.DuplicateFace(false), plane1,
                        Tolerances.AbsoluteTolerance, out var intersectionFirst, out _);
                    Intersection.BrepPlane(inclusiveFace.DuplicateFace(false), plane2,
                        Tolerances.AbsoluteTolerance, out var intersectionSecond, out _);

                    var intersection = new List<Curve>();
                    intersection.AddRange(intersectionFirst);
                    intersection.AddRange(intersectionSecond);

                    // A face is also skipped when neither plane produced any curve.
                    if (!isFirst || intersection.Count <= 0)
                    {
                        continue;
                    }

                    if (!cuttingCurvesPerFace.TryGetValue(inclusiveFace.FaceIndex, out var curveList))
                    {
                        curveList = new List<Curve>();
                        cuttingCurvesPerFace[inclusiveFace.FaceIndex] = curveList;
                    }

                    foreach (var curve in intersection)
                    {
                        curveList?.Add(curve);
                    }
                }

                // get all points of the intersection curves and create a circle on the face

                var allPoints = Curve.JoinCurves(cuttingCurvesPerFace.SelectMany(kv => kv.Value).ToList(), Tolerances.AbsoluteTolerance).SelectMany(c => new[] { c.PointAtStart, c.PointAtEnd }).OrderBy(p => p.DistanceTo(closerPoint)).ToList();
                // allPoints joins every cutting curve gathered so far, across all faces and
                // earlier corners, and sorts their end points by distance to the chosen endpoint.
                // The two nearest end points place the circle center at their midpoint; fewer than
                // two means no circle.
                if (allPoints.Count < 2)
                    continue;
                var expectedStart = allPoints[0];
                var expectedEnd = allPoints[1];

                var expectedLine = new Line(expectedStart, expectedEnd);
                var newCircleCenter = expectedLine.PointAt(0.5);
                
                // A planar face that yields no plane gets no circle.
                if (!face.TryGetPlane(out var pl))
                {
                    continue;
                }

                // The circle lies in the face plane with a radius of half the width. For example,
                // width 0.5 gives radius 0.25, so its diameter matches the gap between the two
                // planes.
                var circle = new Circle(pl, newCircleCenter, _options.CornerConstantWidth / 2);
                if (!cuttingCurvesPerFace.TryGetValue(face.FaceIndex, out var curveListA))
                {
                    curveListA = new List<Curve>();
                    cuttingCurvesPerFace[face.FaceIndex] = curveListA;
                }

                curveListA.Add(circle.ToNurbsCurve());
            }
            // The circles and plane sections are split together, per face, after all candidates
            // have been processed.
            return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
        }


        /// <summary>
        /// Walks outward from one end of startEdge, chosen by initialTangent, over neighboring
        /// edges whose tangents align, and returns the chain in walking order starting with
        /// startEdge. It stops when no unvisited aligned edge leads to an unvisited vertex, or
        /// after 100 steps.
        /// </summary>
        private List<BrepEdge> TraceEdgeChain(BrepEdge startEdge, Vector3d initialTangent)
        {
            var chain = new List<BrepEdge> { startEdge };
            var visitedEdgeIndices = new HashSet<int> { startEdge.EdgeIndex };
            // Vertices compare by distance under tolerance, so coinciding end points of different
            // edges count as one vertex.
            var visitedVertices = new HashSet<Point3d>(new Point3dComparer(Tolerances.AbsoluteTolerance));


            var startCurve = startEdge.EdgeCurve;
            var startTan = startCurve.TangentAtStart;
            var endTan = startCurve.TangentAtEnd;
            startTan.Unitize();
            endTan.Unitize();

            // ** 1. Determine which vertex and outward tangent to start tracing from **

            double dotEnd = Vector3d.Multiply(initialTangent, endTan);
            // The start tangent is negated because leaving through the start vertex means
            // travelling against the curve direction. The larger score picks the exit, and a tie
            // goes to the end vertex.
            double dotStart = -Vector3d.Multiply(initialTangent, startTan);

            Point3d currentVertex;
            Vector3d outwardTangent;

            if (dotEnd >= dotStart)
            {
                // The vertex behind the walk is marked visited so the trace cannot turn back
                // through it.
                visitedVertices.Add(startEdge.PointAtStart);
                currentVertex = startEdge.PointAtEnd;
                outwardTangent = endTan;
            }
            else
            {
                visitedVertices.Add(startEdge.PointAtEnd);
                currentVertex = startEdge.PointAtStart;
                outwardTangent = startTan;
            }

            // ** 2. Trace along the chain **
            const int MaxChainLength = 100; // Safety break for infinite loops

            // Each step adds at most one edge, so the chain holds at most 101 edges.
            var outerIterations = 0;
            while (outerIterations < MaxChainLength)
            {
                outerIterations++;
                visitedVertices.Add(currentVertex);

                // Find the next connected edge that is not yet visited and is not the current edge
                var (nextBrepEdge, nextConnectionVertex, nextOutwardTangent) = FindNextEdgeInChain(
                    currentVertex, outwardTangent, visitedEdgeIndices, visitedVertices);

                // A null edge means no continuation was found, and the chain ends here.
                if (nextBrepEdge == null)
                {
                    break;
                }

                chain.Add(nextBrepEdge);
                visitedEdgeIndices.Add(nextBrepEdge.EdgeIndex);

                // Prepare for the next iteration
                currentVertex = nextConnectionVertex;
                outwardTangent = nextOutwardTangent;
            }

            return chain;
        }

        /// <summary>
        /// Scans the Brep's edges in index order and returns the first one that is unvisited,
        /// touches connectionPoint, has a tangent there aligned with currentTangent, and whose
        /// opposite end is not a visited vertex. When none qualifies, it returns a null edge with
        /// an unset point and vector.
        /// </summary>
        private (BrepEdge NextEdge, Point3d NextVertex, Vector3d NextOutwardTangent) FindNextEdgeInChain(
            Point3d connectionPoint,
            Vector3d currentTangent,
            HashSet<int> visitedEdgeIndices,
            HashSet<Point3d> visitedVertices,
            double alignmentThreshold = 0.95) // dot product threshold for tangent alignment
        {
            foreach (var candidateEdge in _filletedBrep.Edges)
            {
                if (visitedEdgeIndices.Contains(candidateEdge.EdgeIndex))
                {
                    continue;
                }

                var candidateCurve = candidateEdge.EdgeCurve;
                var candidateStart = candidateEdge.PointAtStart;
                var candidateEnd = candidateEdge.PointAtEnd;

                var connectsAtStart = IsPointClose(connectionPoint, candidateStart);
                var connectsAtEnd = IsPointClose(connectionPoint, candidateEnd);

                if (!connectsAtStart && !connectsAtEnd)
                {
                    continue;
                }

                var candidateTangentAtConnection = connectsAtStart ? candidateCurve.TangentAtStart : candidateCurve.TangentAtEnd;
                candidateTangentAtConnection.Unitize();

                // The absolute value ignores curve direction. A threshold of 0.95 accepts up to
                // about 18 degrees between the tangents, in either sense.
                var dotProduct = Math.Abs(Vector3d.Multiply(currentTangent, candidateTangentAtConnection));
                if (!(dotProduct > alignmentThreshold))
                {
                    continue;
                }

                Point3d newConnectionVertex;
                Vector3d newOutwardTangent;

                // The vertex opposite the connection becomes the next vertex, and the tangent at
                // that vertex is the one compared on the next step.
                if (connectsAtStart)
                {
                    newConnectionVertex = candidateEnd;
                    newOutwardTangent = candidateCurve.TangentAtEnd; // Tangent at the end vertex, pointing outward
                }
                else
                {
                    newConnectionVertex = candidateStart;
                    newOutwardTangent = candidateCurve.TangentAtStart; // Tangent at the start vertex, pointing outward
                }

                // Skipping visited vertices stops closed loops from being walked around again.
                if (visitedVertices.Contains(newConnectionVertex))
                {
                    continue;
                }

                newOutwardTangent.Unitize();
                return (candidateEdge, newConnectionVertex, newOutwardTangent);

            }

            return (null, Point3d.Unset, Vector3d.Unset);
        }


        /// <summary>
        /// Returns the faces adjacent to any of the given edges, once each, in the order the
        /// HashSet yields them.
        /// </summary>
        private List<BrepFace> GetFacesFromEdges(List<BrepEdge> edges)
        {
            var faceIndices = new HashSet<int>();
            foreach (var edge in edges)
            {
                foreach (var faceIndex in edge.AdjacentFaces())
                {
                    faceIndices.Add(faceIndex);
                }
            }

            return faceIndices.Select(faceIndex => _filletedBrep.Faces[faceIndex]).ToList();
        }

        /// <summary>
        /// Of the four distances between the cluster edge's ends and the joined curve's ends, the
        /// smallest pair decides the result: curveStart if that pair involves curveStart, otherwise
        /// curveEnd. For example, with edge start at the origin and curve ends 0.001 and 10 away,
        /// curveStart is returned.
        /// </summary>
        private static Point3d GetJoinedCurveEndpointNearClusterEdge(Curve joinedCurve, EdgeNode clusterEdge)
        {
            var edgeStart = clusterEdge.EdgeCurve.PointAtStart;
            var edgeEnd = clusterEdge.EdgeCurve.PointAtEnd;
            var curveStart = joinedCurve.PointAtStart;
            var curveEnd = joinedCurve.PointAtEnd;

            var distanceStartToStart = edgeStart.DistanceTo(curveStart);
            var distanceStartToEnd = edgeStart.DistanceTo(curveEnd);
            var distanceEndToStart = edgeEnd.DistanceTo(curveStart);
            var distanceEndToEnd = edgeEnd.DistanceTo(curveEnd);

            var minDistance = Math.Min(Math.Min(distanceStartToStart, distanceStartToEnd),
                Math.Min(distanceEndToStart, distanceEndToEnd));

            if (minDistance == distanceStartToStart || minDistance == distanceEndToStart)
            {
                return curveStart;
            }

            return curveEnd;
        }


        /// <summary>
        /// The comparison is strict, so a distance exactly equal to the tolerance does not count as
        /// close.
        /// </summary>
        private bool IsPointClose(Point3d p1, Point3d p2)
        {
            return p1.DistanceTo(p2) < Tolerances.AbsoluteTolerance;
        }

        /// <summary>
        /// From each side's cluster edge it takes FaceB when FaceA is planar, otherwise FaceA. It
        /// then asks the first of those face nodes for the edge it shares with the second. Callers
        /// treat null as no shared edge.
        /// </summary>
        private EdgeNode GetSharedEdge(CornerCandidate candidate)
        {
            var clusterEdge1 = candidate.Sides[0].ClusterEdge;
            var clusterEdge2 = candidate.Sides[1].ClusterEdge;


            var planarFaceNode1 = clusterEdge1.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance) ? clusterEdge1.FaceB : clusterEdge1.FaceA;
            var planarFaceNode2 = clusterEdge2.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance) ? clusterEdge2.FaceB : clusterEdge2.FaceA;

            return planarFaceNode1.GetSharedEdge(planarFaceNode2);
        }


        /// <summary>
        /// Fails when there are fewer than two sides, when either fillet edge index is outside the
        /// Brep's edge range, or when adjacent faces are missing. Only the first two sides are
        /// used.
        /// </summary>
        private bool TryExtractCornerData(CornerCandidate candidate, out CornerData data)
        {
            data = default;

            if (candidate.Sides.Count < 2)
            {
                return false;
            }

            var side0 = candidate.Sides[0];
            var side1 = candidate.Sides[1];

            var edgeIndex0 = side0.FilletEdgeIndex;
            var edgeIndex1 = side1.FilletEdgeIndex;

            if (edgeIndex0 < 0 || edgeIndex0 >= _filletedBrep.Edges.Count ||
                edgeIndex1 < 0 || edgeIndex1 >= _filletedBrep.Edges.Count)
            {
                return false;
            }

            var cornerEdge1 = _filletedBrep.Edges[edgeIndex0];
            var cornerEdge2 = _filletedBrep.Edges[edgeIndex1];

            BrepFace face1, face2;

            // When both sides use one fillet edge, its first two adjacent faces become Face1 and
            // Face2. Otherwise each edge contributes its first adjacent face.
            if (edgeIndex0 == edgeIndex1)
            {
                var adjacent = cornerEdge1.AdjacentFaces();
                if (adjacent.Length < 2)
                {
                    return false;
                }
                face1 = _filletedBrep.Faces[adjacent[0]];
                face2 = _filletedBrep.Faces[adjacent[1]];
            }
            else
            {
                var adjacent0 = cornerEdge1.AdjacentFaces();
                var adjacent1 = cornerEdge2.AdjacentFaces();

                if (adjacent0.Length == 0 || adjacent1.Length == 0)
                {
                    return false;
                }

                face1 = _filletedBrep.Faces[adjacent0[0]];
                face2 = _filletedBrep.Faces[adjacent1[0]];
            }

            data = new CornerData(
                cornerEdge1,
                cornerEdge2,
                side0.ClusterEdge,
                side1.ClusterEdge,
                side0.TangentTowardCorner,
                side1.TangentTowardCorner,
                face1,
                face2);

            return true;
        }

        /// <summary>
        /// Intersects the Brep with a single-face copy of the face and returns only the first
        /// curve. It returns null when the intersection fails or yields no curves.
        /// </summary>
        private static Curve GetBrepBrepIntersectionCurve(Brep brepA, BrepFace face)
        {
            var duplicateFace = face.DuplicateFace(false);


            if (!Intersection.BrepBrep(brepA, duplicateFace, Tolerances.AbsoluteTolerance, out var offsetCurves,
                    out _) ||
                offsetCurves == null || offsetCurves.Length == 0)
            {
                return null;
            }

            return offsetCurves[0];
        }

        /// <summary>
        /// Same first-curve-or-null contract as GetBrepBrepIntersectionCurve, but cuts with a
        /// plane.
        /// </summary>
        private static Curve GetBrepPlaneIntersectionCurve(BrepFace face, Plane plane)
        {
            if (!Intersection.BrepPlane(face.DuplicateFace(false), plane, Tolerances.AbsoluteTolerance, out var intersectionCurves, out _) || intersectionCurves == null || intersectionCurves.Length == 0)
            {
                return null;
            }

            return intersectionCurves[0];
        }

        /// <summary>
        /// Creates the face's list on first use, then appends the curve.
        /// </summary>
        private static void AddCuttingCurve(Dictionary<int, List<Curve>> dict, int faceIndex, Curve curve)
        {
            if (!dict.TryGetValue(faceIndex, out var list))
            {
                list = new List<Curve>();
                dict[faceIndex] = list;
            }
            list.Add(curve);
        }

        /// <summary>
        /// Rebuilds the Brep face by face in index order. Faces with cutting curves are split and
        /// reduced to their largest piece; the rest are copied unchanged. All pieces are then
        /// joined. An empty piece list or a failed join returns a duplicate of the filleted Brep;
        /// otherwise the first joined Brep is re-oriented and finalized.
        /// </summary>
        private Brep SplitFacesWithCuttingCurves(Dictionary<int, List<Curve>> cuttingCurvesPerFace)
        {
            if (cuttingCurvesPerFace.Count == 0)
            {
                return _filletedBrep.DuplicateBrep();
            }

            // Normals are sampled from the unmodified source Brep at each face's parameter-domain
            // midpoint. Keys outside the face range are skipped here and are never reached by the
            // loop below.
            var faceNormals = new Dictionary<int, (Vector3d normal, Point3d pointOnFace)>();

            // Pre-calculate face normals before we modify anything
            foreach (var key in cuttingCurvesPerFace.Keys)
            {
                if (key < 0 || key >= _filletedBrep.Faces.Count)
                {
                    continue;
                }
                var face = _filletedBrep.Faces[key];
                var midU = face.Domain(0).Mid;
                var midV = face.Domain(1).Mid;
                var normal = face.NormalAt(midU, midV);
                faceNormals[key] = (normal, face.PointAt(midU, midV));
            }

            // Split each face that has cutting curves
            var splitFaces = new List<Brep>(_filletedBrep.Faces.Count);
            var facesToSplit = new HashSet<int>(cuttingCurvesPerFace.Keys);

            for (var faceIndex = 0; faceIndex < _filletedBrep.Faces.Count; faceIndex++)
            {
                // Face indices only ever come from the source Brep's range, so each face is
                // visited exactly once.
                if (facesToSplit.Contains(faceIndex) && cuttingCurvesPerFace.TryGetValue(faceIndex, out var cuttingCurves))
                {
                    // This face needs to be split
                    var faceBrep = DuplicateFaceAsBrep(faceIndex);
                    var splitResult = ProcessFaceWithCuttingCurves(faceBrep, cuttingCurves);
                    
                    if (splitResult != null)
                    {
                        // Fix orientation if needed
                        if (faceNormals.TryGetValue(faceIndex, out var originalNormalData))
                        {
                            // The split piece is flipped to agree with the normal sampled before
                            // splitting.
                            splitResult = EnsureFaceOrientation(splitResult, originalNormalData.normal);
                        }
                        if (splitResult != null)
                        {
                            splitFaces.Add(splitResult);
                        }
                    }
                }
                else
                {
                    // This face doesn't need splitting, duplicate it as-is
                    var faceBrep = DuplicateFaceAsBrep(faceIndex);
                    splitFaces.Add(faceBrep);
                }
            }

            if (splitFaces.Count == 0)
            {
                return _filletedBrep.DuplicateBrep();
            }

            // Join all face breps into a single Brep using JoinBreps
            var joinedResult = Brep.JoinBreps(splitFaces, Tolerances.AbsoluteTolerance);
            // Only the first joined Brep is kept when JoinBreps returns more than one.
            if (joinedResult == null || joinedResult.Length == 0)
            {
                return _filletedBrep.DuplicateBrep();
            }

            // Ensure the joined result has correct orientation
            var finalBrep = EnsureBrepOrientation(joinedResult[0], _filletedBrep);
            return FinalizeBrep(finalBrep);
        }

        /// <summary>
        /// Flips the piece when its first face's normal at the domain midpoint has a negative dot
        /// product with the original normal. A dot product of exactly zero leaves it as is.
        /// </summary>
        private static Brep EnsureFaceOrientation(Brep faceBrep, Vector3d originalNormal)
        {
            if (faceBrep == null || faceBrep.Faces.Count == 0)
            {
                return faceBrep;
            }

            var splitFace = faceBrep.Faces[0];
            var splitMidU = splitFace.Domain(0).Mid;
            var splitMidV = splitFace.Domain(1).Mid;
            var splitNormal = splitFace.NormalAt(splitMidU, splitMidV);

            var dot = Vector3d.Multiply(splitNormal, originalNormal);
            if (dot < 0)
            {
                faceBrep.Flip();
            }

            return faceBrep;
        }

        /// <summary>
        /// Compares normals of up to the first three faces, pairing faces by index, and flips the
        /// result when more than half disagree. That means at least two when three are checked,
        /// both when two are checked, and the only one when one is checked.
        /// </summary>
        private static Brep EnsureBrepOrientation(Brep result, Brep original)
        {
            if (result == null || original == null)
            {
                return result;
            }

            // Check face normals
            var checkCount = Math.Min(3, Math.Min(result.Faces.Count, original.Faces.Count));
            var flippedNormalsCount = 0;
            for (var i = 0; i < checkCount; i++)
            {
                if (i >= original.Faces.Count || i >= result.Faces.Count)
                {
                    break;
                }

                var originalFace = original.Faces[i];
                var resultFace = result.Faces[i];
                var testU = originalFace.Domain(0).Mid;
                var testV = originalFace.Domain(1).Mid;
                var originalNormal = originalFace.NormalAt(testU, testV);
                var resultNormal = resultFace.NormalAt(resultFace.Domain(0).Mid, resultFace.Domain(1).Mid);

                var dot = Vector3d.Multiply(originalNormal, resultNormal);
                if (dot < 0)
                {
                    flippedNormalsCount++;
                }
            }

            if (flippedNormalsCount > checkCount / 2)
            {
                result.Flip();
            }

            return result;
        }
        

        /// <summary>
        /// Produces a single-face Brep copy, so splitting it leaves the source face untouched.
        /// </summary>
        private Brep DuplicateFaceAsBrep(int faceIndex)
        {
            var face = _filletedBrep.Faces[faceIndex];
            var faceBrep = face.DuplicateFace(false);
            return faceBrep;
        }

        /// <summary>
        /// Drops curves that are null, invalid, or no longer than twice the tolerance. With nothing
        /// left, or a failed split, the face is returned whole. Otherwise it keeps only the piece
        /// with the largest area; a piece whose area cannot be computed counts as zero.
        /// </summary>
        private static Brep ProcessFaceWithCuttingCurves(Brep faceBrep, List<Curve> cuttingCurves)
        {
            if (cuttingCurves == null || cuttingCurves.Count == 0)
            {
                return faceBrep;
            }

            var validCurves = cuttingCurves.Where(c => c != null && c.IsValid && c.GetLength() > Tolerances.AbsoluteTolerance * 2).ToList();
            if (validCurves.Count == 0)
            {
                return faceBrep;
            }

            var splitResult = faceBrep.Split(validCurves, Tolerances.AbsoluteTolerance);
            if (splitResult == null || splitResult.Length == 0)
            {
                return faceBrep;
            }

            // Return the largest split piece
            return splitResult.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0).First();
        }

        /// <summary>
        /// Repairs only when the Brep is invalid, then compacts it and merges edges. All of this
        /// acts on the passed object, which is also the return value.
        /// </summary>
        private static Brep FinalizeBrep(Brep brep)
        {
            if (brep == null)
            {
                return null;
            }
            if (!brep.IsValid)
            {
                brep.Repair(Tolerances.AbsoluteTolerance);
            }
            brep.Compact();
            brep.Edges.MergeAllEdges(Tolerances.AbsoluteTolerance);

            return brep;
        }

        /// <summary>
        /// Uses the first Brep vertex within tolerance of the point and returns the faces of all
        /// its edges. If no vertex matches, it returns an empty list.
        /// </summary>
        private List<BrepFace> GetFacesConnectedToVertex(Point3d vertexPoint)
        {
            var faceIndices = new HashSet<int>();
            foreach (var vertex in _filletedBrep.Vertices)
            {
                if (vertex.Location.DistanceTo(vertexPoint) < Tolerances.AbsoluteTolerance)
                {
                    var connectedEdges = vertex.EdgeIndices();
                    foreach (var edgeIndex in connectedEdges)
                    {
                        var edge = _filletedBrep.Edges[edgeIndex];
                        var adjacentFaces = edge.AdjacentFaces();
                        foreach (var faceIndex in adjacentFaces)
                        {
                            faceIndices.Add(faceIndex);
                        }
                    }
                    return faceIndices.Select(faceIndex => _filletedBrep.Faces[faceIndex]).ToList();
                }
            }
            return new List<BrepFace>();
        }

        /// <summary>
        /// Equality means distance below tolerance. The hash rounds each coordinate on a grid ten
        /// tolerances wide; with tolerance 0.01 the grid is 0.1, so x values 0.12 and 0.13 both
        /// round to 1.
        /// </summary>
        private class Point3dComparer : IEqualityComparer<Point3d>
        {
            private readonly double _tolerance;
            public Point3dComparer(double tolerance)
            {
                _tolerance = tolerance;
            }
            public bool Equals(Point3d x, Point3d y) => x.DistanceTo(y) < _tolerance;
            public int GetHashCode(Point3d obj)
            {
                // Use a hash that pools points close together
                double scale = _tolerance * 10;
                int hx = (int)Math.Round(obj.X / scale);
                int hy = (int)Math.Round(obj.Y / scale);
                int hz = (int)Math.Round(obj.Z / scale);
                return (((17 * 31) + hx.GetHashCode()) * 31 + hy.GetHashCode()) * 31 + hz.GetHashCode();
            }
        }

        /// <summary>
        /// Immutable bundle built by TryExtractCornerData. Face1 and Face2 are the faces the shapes
        /// cut, and Tangent1 and Tangent2 are the sides' TangentTowardCorner values.
        /// </summary>
        private readonly struct CornerData
        {
            public readonly BrepEdge CornerEdge1;
            public readonly BrepEdge CornerEdge2;
            public readonly EdgeNode ClusterEdge1;
            public readonly EdgeNode ClusterEdge2;
            public readonly Vector3d Tangent1;
            public readonly Vector3d Tangent2;
            public readonly BrepFace Face1;
            public readonly BrepFace Face2;

            public CornerData(BrepEdge cornerEdge1, BrepEdge cornerEdge2, EdgeNode clusterEdge1, EdgeNode clusterEdge2,
                              Vector3d tangent1, Vector3d tangent2, BrepFace face1, BrepFace face2)
            {
                CornerEdge1 = cornerEdge1;
                CornerEdge2 = cornerEdge2;
                ClusterEdge1 = clusterEdge1;
                ClusterEdge2 = clusterEdge2;
                Tangent1 = tangent1;
                Tangent2 = tangent2;
                Face1 = face1;
                Face2 = face2;
            }
        }
    }
}
