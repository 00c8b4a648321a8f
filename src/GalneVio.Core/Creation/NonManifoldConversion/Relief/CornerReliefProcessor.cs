using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Relief;

/// <summary>
/// Cuts corner reliefs into a filleted brep in the shape the options choose. Candidates are
/// collected once in the constructor, so repeated Process calls reuse them and later changes to the
/// brep are not seen.
/// </summary>
public class CornerReliefProcessor
{
    public CornerReliefProcessor(Brep filletedBrep, CornerReliefOptions options, int rootFaceIndex, double thickness)
    {
        _filletedBrep = filletedBrep ?? throw new ArgumentNullException(nameof(filletedBrep));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        Thickness = thickness;

        // Initialize the candidates in the constructor
        CornerReliefCollector collector = new CornerReliefCollector(new AttributedAdjacencyGraph(_filletedBrep, rootFaceIndex), _filletedBrep);
        // The collector works on an adjacency graph rooted at rootFaceIndex.
        _cornerCandidates = collector.CollectCornerReliefs();
    }

    /// <summary>
    /// Same as Process with the midpoints discarded.
    /// </summary>
    public Brep Process() => Process(out _);

    /// <summary>
    /// miterMidpoints is filled only for CornerReliefShape.None and is empty otherwise.
    /// </summary>
    public Brep Process(out List<Point3d> miterMidpoints)
    {
        miterMidpoints = new List<Point3d>();

        // No candidates means a plain duplicate, whatever the shape.
        if (_cornerCandidates.Count == 0)
            return _filletedBrep.DuplicateBrep();

        // An undefined shape value returns an unmodified duplicate.
        return _options.CornerReliefShape switch
        {
            CornerReliefShape.Round => CreateRoundCorners(),
            CornerReliefShape.Square => CreateBoxCorners(),
            CornerReliefShape.ConstantWidth => CreateConstantWidthCorners(),
            CornerReliefShape.None => SplitAtFillets(out miterMidpoints),
            _ => _filletedBrep.DuplicateBrep()
        };
    }

    private Brep SplitAtFillets(out List<Point3d> miterMidpoints)
    {
        miterMidpoints = new List<Point3d>();

        if (_cornerCandidates.Count == 0)
            return _filletedBrep.DuplicateBrep();

        // Collect the midpoints of the shared edges between fillets at each corner
        foreach (var corner in _cornerCandidates)
        {
            // Corners with exactly three unique endpoints report no midpoint, as they get no cut
            // in every other shape.
            if (corner.UniqueEndpoints.Count != 3)
            {
                var sharedEdge = GetSharedEdge(corner);

                if (sharedEdge != null)
                {
                    // Half the arc length, not half the parameter domain, so uneven
                    // parametrisation does not shift the point.
                    Point3d miterMidpoint = sharedEdge.EdgeCurve.PointAtNormalizedLength(0.5);
                    miterMidpoints.Add(miterMidpoint);
                }
            }
        }

        // Unlike the other shapes this returns the filleted brep itself, repaired, compacted and
        // edge-merged in place by FinalizeBrep, not a copy.
        return FinalizeBrep(_filletedBrep);
    }

    /// <summary>
    /// Cuts a pipe along the averaged side tangents through each two-endpoint corner. Both faces
    /// found for the corner are split by their intersection curves with it.
    /// </summary>
    public Brep CreateRoundCorners()
    {
        var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();
        foreach (var corner in _cornerCandidates)
        {
            if (!TryExtractCornerData(corner, out var data))
                continue;

            // Calculate the cylinder position between all fillet edges
            var combinedTangent = (data.Tangent1 + data.Tangent2) / 2;
            // Averaging two unit tangents gives a shorter vector, about 0.707 long when they are
            // perpendicular. If they are opposite the sum is zero and cannot be unitized.
            combinedTangent.Unitize(); // Ensure we get a proper unit vector

            // Get the cylindrical surface from the cluster edge
            var cylinderFaceNode = corner.Sides[0].ClusterEdge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance)
                ? corner.Sides[0].ClusterEdge.FaceB
                : corner.Sides[0].ClusterEdge.FaceA;
            // The fillet face is the non-planar side of the first cluster edge, and its cylinder
            // radius sizes the pipe.
            cylinderFaceNode.Face3D.TryGetFiniteCylinder(out Cylinder cylinder, Tolerances.AbsoluteTolerance);
            double cylinderRadius = cylinder.Radius;

            //Get the normal from the planar face as well as the joinedcurve endpoints 
            Vector3d planarNormal = corner.InvolvedPlanarFaceNodes[0].FaceNormal;
            Curve planarJoinedCurve1 = corner.Sides[0].JoinedCurve;
            Curve planarJoinedCurve2 = corner.Sides[1].JoinedCurve;

            // Get the cluster (original) edges, ensure we select the edge that is at the same place as the endpoint of the joined curve
            var originalFace1Edge1 = corner.Sides[0].ClusterEdge;
            var originalFace1Edge2 = corner.Sides[1].ClusterEdge;

            // Get TangentTowardCorner from Side nodes
            var tangent1 = corner.Sides[0].TangentTowardCorner;
            var tangent2 = corner.Sides[1].TangentTowardCorner;

            Vector3d towardCornerDirection1 = Vector3d.CrossProduct(tangent1, planarNormal);
            Vector3d towardCornerDirection2 = Vector3d.CrossProduct(tangent2, planarNormal);

            Point3d joinedCurveEndpoint1 = GetJoinedCurveEndpointNearClusterEdge(planarJoinedCurve1, originalFace1Edge1);
            Point3d joinedCurveEndpoint2 = GetJoinedCurveEndpointNearClusterEdge(planarJoinedCurve2, originalFace1Edge2);

            var cornerBoundingBoxPlane = corner.InvolvedPlanarFaceNodes[0].Face3D.GetBoundingBox(false);

            Point3d planeCenter = cornerBoundingBoxPlane.Center;

            Vector3d directionToCurveCenter1 = joinedCurveEndpoint1 - planeCenter;
            Vector3d directionToCurveCenter2 = joinedCurveEndpoint2 - planeCenter;

            if (Vector3d.Multiply(towardCornerDirection1, directionToCurveCenter1) < 0)
            {
                towardCornerDirection1 = -towardCornerDirection1;
            }

            if (Vector3d.Multiply(towardCornerDirection2, directionToCurveCenter2) < 0)
            {
                towardCornerDirection2 = -towardCornerDirection2;
            }

            double lineLengthExternal = 2;
            double lineLengthInternal = cylinderRadius * 2 + Thickness * 2;

            // Create lines from the endpoints in their respective directions
            Point3d line1Start = joinedCurveEndpoint1 - tangent1 * lineLengthExternal;
            Point3d line2Start = joinedCurveEndpoint2 - tangent2 * lineLengthExternal;

            Line line1 = new Line(line1Start, line1Start + (towardCornerDirection1 * lineLengthInternal));
            Line line2 = new Line(line2Start, line2Start + (towardCornerDirection2 * lineLengthInternal));

            if (Intersection.LineLine(line1, line2, out double a, out double b,
                    Tolerances.AbsoluteTolerance, false))
            {
                Point3d intersection = line1.PointAt(a);

                line1 = new Line(intersection, line1.To);
                line2 = new Line(intersection, line2.To);
            }

            // Calculate midpoint based on the number of unique endpoints
            Line midpointLine;

            // Three endpoints are skipped and exactly two get a pipe through their midpoint. Any
            // other count throws, but only once the corner data has been extracted.
            if (corner.UniqueEndpoints.Count != 3)
            {
                // Handle two-point case
                if (corner.UniqueEndpoints.Count == 2)
                {
                    midpointLine = new Line(corner.UniqueEndpoints[0], corner.UniqueEndpoints[1]);
                }
                else
                {
                    throw new InvalidOperationException($"Unexpected number of unique endpoints for corner candidate: {corner.UniqueEndpointCount}");
                }

                Point3d midPoint = midpointLine.PointAt(0.5);

                //Cutting Vector
                Line cuttingLine = new Line(midPoint, combinedTangent, Thickness * 20);
                // The line starts at the midpoint and runs 20·Thickness along combinedTangent.
                // Extending both ends by 20·Thickness makes it run from 20·Thickness behind the
                // midpoint to 40·Thickness ahead, 60 units in total for Thickness 1.
                cuttingLine.Extend(Thickness * 20, Thickness * 20);
                // Pipe radius is half the fillet cylinder's radius, so the hole's diameter equals
                // that radius: a fillet radius of 4 gives a pipe of radius 2. Flat caps keep the
                // cutter closed.
                var cylinderBrep = Brep.CreatePipe(cuttingLine.ToNurbsCurve(), cylinderRadius / 2, false, 
                    PipeCapMode.Flat, false, Tolerances.AbsoluteTolerance, Tolerances.AngleToleranceRadians);

                // Ensure the Brep is not null before using it
                if (cylinderBrep != null && cylinderBrep.Length > 0)
                {
                    var cuttingBrep = cylinderBrep[0]; // Use the first Brep if necessary

                    // Intersect the Brep with the faces to get the curves
                    var intersectionCurve1 = GetBrepBrepIntersectionCurve(cuttingBrep, data.Face1);
                    var intersectionCurve2 = GetBrepBrepIntersectionCurve(cuttingBrep, data.Face2);

                    // Each face keeps only the first intersection curve with the pipe.
                    if (intersectionCurve1 != null)
                    {
                        AddCuttingCurve(cuttingCurvesPerFace, data.Face1.FaceIndex, intersectionCurve1);
                    }

                    if (intersectionCurve2 != null)
                    {
                        AddCuttingCurve(cuttingCurvesPerFace, data.Face2.FaceIndex, intersectionCurve2);
                    }
                }
            }
        }
        // Curves are gathered for all corners first, so each face is split once with all of them.
        return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
    }

    /// <summary>
    /// Cuts two planes through the chosen corner endpoint, each normal to one side's tangent, and
    /// splits the corner's faces with them.
    /// </summary>
    public Brep CreateBoxCorners()
    {
        var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();

        // Process each corner candidate
        foreach (var corner in _cornerCandidates)
        {
            // First check if we can extract valid corner data
            if (!TryExtractCornerData(corner, out var data))
                continue;

            // Unless there are exactly 3 endpoints, create die cuts at the endpoints
            if (corner.UniqueEndpoints.Count != 3)
            {
                // Calculate cutting plane normal direction for folding
                Vector3d planeDirection1 = data.Tangent1;
                Vector3d planeDirection2 = data.Tangent2;

                // Find the corner point - this is more important than finding the largest face
                var dx = new Vector3d(corner.UniqueEndpoints[0].X, corner.UniqueEndpoints[0].Y,
                    corner.UniqueEndpoints[0].Z) * planeDirection2;
                var dy = new Vector3d(corner.UniqueEndpoints[1].X, corner.UniqueEndpoints[1].Y,
                    corner.UniqueEndpoints[1].Z) * planeDirection2;
                // Vector3d * Vector3d is the dot product, so dx and dy are the endpoints'
                // positions projected on Tangent2, and the endpoint further back along Tangent2 is
                // chosen. With Tangent2 = (1,0,0), endpoints at x = 3 and x = 5 yield the one at x
                // = 3. Ties pick the second. Needs at least two unique endpoints.
                var closerPoint = dx < dy ? corner.UniqueEndpoints[0] : corner.UniqueEndpoints[1];

                // Create planes at the corner point
                var plane1 = new Plane(closerPoint, planeDirection1);
                // plane1 is normal to Tangent1 and plane2 to Tangent2, both through closerPoint.
                var plane2 = new Plane(closerPoint, planeDirection2);

                // Use these planes for both face selection and cutting curves generation
                var intersectionCurve1 = GetBrepPlaneIntersectionCurve(data.Face2, plane1);
                var intersectionCurve2 = GetBrepPlaneIntersectionCurve(data.Face1, plane2);

                // Check if intersection failed or produced invalid results
                var flipSides = false;
                // A null or sub-tolerance curve means plane1 missed Face2. The faces are then
                // swapped for both planes, and flipSides keeps each curve paired with the face it
                // was cut from.
                if (intersectionCurve1 == null || intersectionCurve1.GetLength() < Tolerances.AbsoluteTolerance)
                {
                    intersectionCurve1 = GetBrepPlaneIntersectionCurve(data.Face1, plane1);
                    intersectionCurve2 = GetBrepPlaneIntersectionCurve(data.Face2, plane2);
                    flipSides = true;
                }

                if (intersectionCurve1 != null)
                {
                    AddCuttingCurve(cuttingCurvesPerFace, flipSides ? data.Face1.FaceIndex : data.Face2.FaceIndex,
                        intersectionCurve1);
                }


                if (intersectionCurve2 != null)
                {
                    AddCuttingCurve(cuttingCurvesPerFace, flipSides ? data.Face2.FaceIndex : data.Face1.FaceIndex,
                        intersectionCurve2);
                }
            }
        }

        // Use the helper method to split faces and create the final result
        return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
    }

    /// <summary>
    /// Mutates the shared options: a CornerConstantWidth of exactly 0 becomes 0.5 and stays so for
    /// later calls and for anyone holding the same options object. Each corner gets a slab of that
    /// width across the longer straight edge chain through the fillets' shared edge, plus a circle
    /// of half that width on the nearest planar face.
    /// </summary>
    public Brep CreateConstantWidthCorners()
    {
        // Dictionary to collect cutting curves for each face
        var cuttingCurvesPerFace = new Dictionary<int, List<Curve>>();

        // Ensure constant width is set
        if (_options.CornerConstantWidth == 0)
            _options.CornerConstantWidth = 0.5; // Default value

        // Process each corner candidate
        foreach (var corner in _cornerCandidates)
        {
            // Skip corners with exactly 3 unique endpoints (special case already handled)
            if (corner.UniqueEndpoints.Count == 3)
                continue;

            // Extract corner data using TryExtractCornerData
            if (!TryExtractCornerData(corner, out var data))
                continue;

            // Find the shared edge between the two fillets - this edge's direction defines the corner
            var sharedEdge = GetSharedEdge(corner);
            // Without an edge shared by the two fillets there is no chain to trace, so the corner
            // gets no relief.
            if (sharedEdge == null)
                continue;

            // Get the Brep edge that corresponds to this cluster edge
            var brepEdge = _filletedBrep.Edges[sharedEdge.BrepEdgeId];

            // Get the edge curve direction (tangent) at this edge
            Curve edgeCurve = brepEdge.EdgeCurve;
            Vector3d edgeTangentAtStart = edgeCurve.TangentAtStart;
            Vector3d edgeTangentAtEnd = edgeCurve.TangentAtEnd;

            // Ensure we use unit vectors
            edgeTangentAtStart.Unitize();
            edgeTangentAtEnd.Unitize();

            // Trace the edge chain in both directions to find all connected edges forming a line
            List<BrepEdge> directEdges = TraceEdgeChain(brepEdge, edgeTangentAtEnd);
            // Both traces begin with brepEdge itself, so each list holds at least one edge and
            // JoinCurves has input.
            List<BrepEdge> oppositeEdges = TraceEdgeChain(brepEdge, -edgeTangentAtStart);

            // Get the direct edges joined curve for the plane
            Curve[] joinedCurve1 = Curve.JoinCurves(directEdges.Select(e => e.DuplicateCurve()).ToList(), Tolerances.AbsoluteTolerance);
             Curve[] joinedCurve2 = Curve.JoinCurves(oppositeEdges.Select(e => e.DuplicateCurve()).ToList(), Tolerances.AbsoluteTolerance);

             // The longer chain wins, and on equal counts the opposite chain is used. Only the
             // first joined curve is kept.
             Curve joinedCurveEdge = directEdges.Count > oppositeEdges.Count 
                 ? joinedCurve1[0] 
                 : joinedCurve2[0];

             // Extend returns null when it fails, which the next check catches.
             joinedCurveEdge = joinedCurveEdge.Extend(CurveEnd.Both, Thickness, CurveExtensionStyle.Line);

             if (joinedCurveEdge == null || !joinedCurveEdge.TryGetPlane(out var plane, Tolerances.AbsoluteTolerance))
                 continue;
            
          
                // Create 2 copies of the plane at (plane.Origin + plane.ZAxis * distance) and (plane.Origin - plane.ZAxis * distance)
                var plane1 = new Plane(plane.Origin + plane.ZAxis * (_options.CornerConstantWidth / 2), plane.ZAxis);
                // Both planes are parallel to the chain's plane and offset by half the width to
                // either side. Width 0.5 gives offsets of ±0.25 and a slab 0.5 thick.
                var plane2 = new Plane(plane.Origin - plane.ZAxis * (_options.CornerConstantWidth / 2), plane.ZAxis);

                var facesToProcess = GetFacesFromEdges(directEdges.Count > oppositeEdges.Count ? directEdges : oppositeEdges);
                
                // find closest point using the dot product of the planeDirection2 and the vector from a UniquePoint to the corner point
                Vector3d planeDirection2 = data.Tangent2;
                
                // Find the corner point - this is more important than finding the largest face
                var dx = new Vector3d(corner.UniqueEndpoints[0].X, corner.UniqueEndpoints[0].Y,
                    corner.UniqueEndpoints[0].Z) * planeDirection2;
                var dy = new Vector3d(corner.UniqueEndpoints[1].X, corner.UniqueEndpoints[1].Y,
                    corner.UniqueEndpoints[1].Z) * planeDirection2;
                // Same closerPoint rule as in CreateBoxCorners. The planar-face lookup below
                // throws when closerPoint is not within tolerance of a brep vertex, or when no
                // planar face meets that vertex.
                Point3d closerPoint = dx < dy ? corner.UniqueEndpoints[0] : corner.UniqueEndpoints[1];
                
                // Get the face that is planar and closest to the corner point
                var largestFace = GetFacesConnectedToVertex(closerPoint)
                   .Where(bf => bf.IsPlanar(Tolerances.AbsoluteTolerance))
                   .ToArray()[0];
                
                // Every face along the chosen chain gets both slab planes as cutting curves.
                foreach (var face in facesToProcess)
                {
                    // Use intersection methods to create the cutting curves
                    
                    bool intersect1Result = Intersection.BrepPlane(face.DuplicateFace(false), plane1, Tolerances.AbsoluteTolerance, out Curve[] intCurves1, out Point3d[] intPoints1);
                    bool intersect2Result = Intersection.BrepPlane(face.DuplicateFace(false), plane2, Tolerances.AbsoluteTolerance, out Curve[] intCurves2, out Point3d[] intPoints2);
                    
                    // Check curves and points
                    List<Curve> intersectionCurves = new List<Curve>();
                    // Curves from both planes go into one list, but the list is kept only when the
                    // plane1 intersection reports success.
                    intersectionCurves.AddRange(intCurves1);
                    intersectionCurves.AddRange(intCurves2);

                    // Only keep the curves if the first intersection succeeded
                    if (intersect1Result && intersectionCurves != null && intersectionCurves.Count > 0)
                    {
                        // Create the dictionary entry for this face if it doesn't exist
                        if (!cuttingCurvesPerFace.TryGetValue(face.FaceIndex, out var faceValue))
                        {
                            faceValue = new List<Curve>();
                            cuttingCurvesPerFace[face.FaceIndex] = faceValue;
                        }
                    // Add the curves
                        foreach (var curve in intersectionCurves)
                        {
                            if (curve != null)
                            {
                                faceValue.Add(curve);
                            }
                        }
                    }

                }
                
                 // Endpoints of the joined cutting curves, nearest to the corner point first
                List<Point3d> curveEndPoints = Curve.JoinCurves(cuttingCurvesPerFace.SelectMany(kv => kv.Value).ToList(), Tolerances.AbsoluteTolerance).SelectMany(c => new[] { c.PointAtStart, c.PointAtEnd }).OrderBy(p => p.DistanceTo(closerPoint)).ToList();
                 
                 // Two endpoints are needed to place the circle. The endpoints come from every
                 // curve gathered so far, including earlier corners. A corner skipped here keeps
                 // the slab curves it already added.
                 if (curveEndPoints.Count < 2)
                     continue;
                 var midPointOnClosestEdge = curveEndPoints[0];
                 var midPointOnClosestEdgeSecondCopy = curveEndPoints[1];
                 var midpointLine = new Line(midPointOnClosestEdge, midPointOnClosestEdgeSecondCopy);
                 var midPoint = midpointLine.PointAt(0.5);
                
                // Create circle on the planar face
                if (largestFace.TryGetPlane(out var PlaneLargestFace, Tolerances.AbsoluteTolerance))
                {
                    // The circle lies in the planar face's plane, centred between the two
                    // endpoints nearest closerPoint. Its radius is half the width: width 0.5 gives
                    // radius 0.25, matching the slab's offsets.
                    var circle = new Circle(PlaneLargestFace, midPoint, _options.CornerConstantWidth / 2);
                    if (!cuttingCurvesPerFace.TryGetValue(largestFace.FaceIndex, out var faceValue2))
                    {
                        faceValue2 = new List<Curve>();
                        cuttingCurvesPerFace[largestFace.FaceIndex] = faceValue2;
                    }
                    faceValue2.Add(circle.ToNurbsCurve());
                }
                
        }

        // Process the faces with the cutting curves
        return SplitFacesWithCuttingCurves(cuttingCurvesPerFace);
    }

    /// <summary>
    /// Traces a chain of connected brep edges starting from a specific edge
    /// </summary>
    /// <param name="startEdge">The edge to start tracing from</param>
    /// <param name="initialTangent">The initial tangent direction</param>
    /// <returns>A list of BrepEdges forming a connected chain with similar tangents</returns>
    private List<BrepEdge> TraceEdgeChain(BrepEdge startEdge, Vector3d initialTangent)
    {
        // Start with the given edge
        List<BrepEdge> edgeChain = new List<BrepEdge> { startEdge };

        // Track visited edges and vertices to avoid infinite loops
        HashSet<int> visitedEdgeIndices = new HashSet<int> { startEdge.EdgeIndex };
        // Points within AbsoluteTolerance are treated as one vertex.
        HashSet<Point3d> visitedVertices = new HashSet<Point3d>(new Point3dComparer(Tolerances.AbsoluteTolerance));

        // Get the edge curve and determine which endpoint to start tracing from
        Curve edgeCurve = startEdge.EdgeCurve;
        Vector3d tangentAtStart = edgeCurve.TangentAtStart;
        Vector3d tangentAtEnd = edgeCurve.TangentAtEnd;

        tangentAtStart.Unitize();
        tangentAtEnd.Unitize();

        // Determine the correct direction and starting point based on the initial tangent
        double dotProductWithStart = Vector3d.Multiply(initialTangent, tangentAtEnd);
        // Scores how well initialTangent matches leaving forward through the end against leaving
        // backwards through the start. A tie traces from the end.
        double dotProductWithEnd = -Vector3d.Multiply(initialTangent, tangentAtStart);

        Point3d startPoint;
        Vector3d currentTangent;

        // The vertex behind the trace is marked visited so the chain cannot turn back through it.
        if (dotProductWithStart >= dotProductWithEnd)
        {
            // Trace from the end of the edge in the direction of the start
            visitedVertices.Add(startEdge.PointAtStart);
            startPoint = startEdge.PointAtEnd;
            currentTangent = tangentAtEnd;
        }
        else
        {
            // Trace from the start of the edge in the direction of the end
            visitedVertices.Add(startEdge.PointAtEnd);
            startPoint = startEdge.PointAtStart;
            currentTangent = tangentAtStart;
        }

        // Continue tracing until no valid connected edge is found
        int maxIterations = 100; // Safety to prevent infinite loops
        // Caps the trace at 100 added edges, so a chain holds at most 101 edges.
        int iterations = 0;

        while (iterations < maxIterations)
        {
            iterations++;

            // Mark current point as visited
            visitedVertices.Add(startPoint);

            // Find the next edge in the chain
            var (nextEdge, nextPoint, nextTangent) = FindNextEdgeInChain(
                startPoint, currentTangent, visitedEdgeIndices, visitedVertices, 0.95);

            // Break if no suitable next edge is found
            if (nextEdge == null)
                break;

            // Add the edge to our chain
            edgeChain.Add(nextEdge);
            // Marking the edge keeps it from being chosen again.
            visitedEdgeIndices.Add(nextEdge.EdgeIndex);

            // Update for next iteration
            startPoint = nextPoint;
            currentTangent = nextTangent;
        }

        return edgeChain;
    }

    /// <summary>
    /// Finds the next edge in the chain that connects to the given point
    /// </summary>
    private (BrepEdge nextEdge, Point3d nextPoint, Vector3d nextTangent) FindNextEdgeInChain(
        Point3d connectionPoint,
        Vector3d currentTangent,
        HashSet<int> visitedEdgeIndices,
        HashSet<Point3d> visitedVertices,
        double alignmentThreshold)
    {
        // Iterate all brep edges
        foreach (var edge in _filletedBrep.Edges)
        {
            // Skip already visited edges
            if (visitedEdgeIndices.Contains(edge.EdgeIndex))
                continue;

            // Every brep edge is scanned at each step, and the first qualifying one in index order
            // wins.
            var curve = edge.EdgeCurve;
            Point3d startPoint = edge.PointAtStart;
            Point3d endPoint = edge.PointAtEnd;

            // Check if this edge connects to our current point
            bool connectsToStart = IsPointClose(connectionPoint, startPoint);
            // An edge whose two ends both touch the point is treated as connecting at its start.
            bool connectsToEnd = IsPointClose(connectionPoint, endPoint);

            // Skip if not connecting
            if (!connectsToStart && !connectsToEnd)
                continue;

            // Get the connection tangent based on which end connects
            Vector3d connectionTangent = connectsToStart ? curve.TangentAtStart : curve.TangentAtEnd;
            // The absolute dot product accepts edges in either orientation. It must exceed the
            // threshold strictly, and the 0.95 passed by TraceEdgeChain allows about 18 degrees of
            // bend.
            connectionTangent.Unitize();

            // Check alignment with current tangent
            double alignment = Math.Abs(Vector3d.Multiply(currentTangent, connectionTangent));

            // Skip if not aligned enough
            if (alignment <= alignmentThreshold)
                continue;

            // Determine the other endpoint of this edge
            Point3d otherEndPoint;
            Vector3d outgoingTangent;

            // The outgoing tangent is read at the far end, so a curved edge steers the next step.
            if (connectsToStart)
            {
                otherEndPoint = endPoint;
                outgoingTangent = curve.TangentAtEnd;
            }
            else
            {
                otherEndPoint = startPoint;
                outgoingTangent = curve.TangentAtStart;
            }

            // Skip if this endpoint has already been visited
            if (visitedVertices.Contains(otherEndPoint))
                continue;

            // Ensure outgoing tangent is unit length
            outgoingTangent.Unitize();

            // Found a valid next edge
            return (edge, otherEndPoint, outgoingTangent);
        }

        // No valid edge found
        return (null, Point3d.Unset, Vector3d.Unset);
    }

    /// <summary>
    /// Gets unique faces from a list of brep edges
    /// </summary>
    private List<BrepFace> GetFacesFromEdges(List<BrepEdge> edges)
    {
        // Use HashSet to eliminate duplicate faces
        HashSet<int> uniqueFaceIndices = new HashSet<int>();

        // Each face adjacent to any of the edges appears once.
        foreach (var edge in edges)
        {
            // Get both faces adjacent to this edge
            foreach (int faceIndex in edge.AdjacentFaces())
            {
                uniqueFaceIndices.Add(faceIndex);
            }
        }

        // Convert indices to actual faces
        return uniqueFaceIndices.Select(faceIndex => _filletedBrep.Faces[faceIndex]).ToList();
    }

    /// <summary>
    /// Custom comparer for Point3d with tolerance
    /// </summary>
    private class Point3dComparer : IEqualityComparer<Point3d>
    {
        private readonly double _tolerance;

        public Point3dComparer(double tolerance)
        {
            _tolerance = tolerance;
        }

        public bool Equals(Point3d x, Point3d y)
        {
            return x.DistanceTo(y) < _tolerance;
        }

        /// <summary>
        /// Hashes snap coordinates to a grid ten times the tolerance. With tolerance 0.001, x =
        /// 0.123 falls in cell round(12.3) = 12.
        /// </summary>
        public int GetHashCode(Point3d obj)
        {
            // Round to tolerance to ensure consistent hash codes for nearby points
            double tolerance10x = _tolerance * 10; // Use larger rounding grid for hash codes
            int xHash = (int)Math.Round(obj.X / tolerance10x);
            int yHash = (int)Math.Round(obj.Y / tolerance10x);
            int zHash = (int)Math.Round(obj.Z / tolerance10x);

            return (((17 * 31) + xHash.GetHashCode()) * 31 + yHash.GetHashCode()) * 31 + zHash.GetHashCode();
        }
    }

    /// <summary>
    /// Gets a point at either the start or end of a curve, depending on which is closer to a reference edge's endpoints
    /// </summary>
    /// <remarks>
    /// This is useful for joined curves where the original geometry is preserved
    /// by using the overlapping region where the original endpoints fall.
    /// </remarks>
    private static Point3d GetJoinedCurveEndpointNearClusterEdge(Curve joinedCurve, EdgeNode clusterEdge)
    {
        // Get the reference edge's endpoints
        var refStartPoint = clusterEdge.EdgeCurve.PointAtStart;
        var refEndPoint = clusterEdge.EdgeCurve.PointAtEnd;

        // Get the joined curve's endpoints
        Point3d joinedStart = joinedCurve.PointAtStart;
        Point3d joinedEnd = joinedCurve.PointAtEnd;

        // Calculate distances from joined curve endpoints to reference edge endpoints
        double startToStartDist = refStartPoint.DistanceTo(joinedStart);
        double startToEndDist = refStartPoint.DistanceTo(joinedEnd);
        double endToStartDist = refEndPoint.DistanceTo(joinedStart);
        double endToEndDist = refEndPoint.DistanceTo(joinedEnd);

        // Find which joined curve endpoint is closest to the reference edge
        double minDist = Math.Min(Math.Min(startToStartDist, startToEndDist),
            Math.Min(endToStartDist, endToEndDist));

        // Return the joined curve endpoint closest to the reference edge
        // Since the common endpoint exists in both curves, at this point minDist
        // should be close to zero for the common endpoint
        if (minDist == startToStartDist || minDist == endToStartDist)
        {
            // A tie favours joinedStart. Comparing with == is exact because minDist is always one
            // of the four distances.
            return joinedStart;
        }
        else
        {
            return joinedEnd;
        }
    }

    // Helper method to check if two points are close
    private bool IsPointClose(Point3d p1, Point3d p2)
    {
        return p1.DistanceTo(p2) < Tolerances.AbsoluteTolerance;
    }

    /// <summary>
    /// Each side's fillet is the non-planar face of its cluster edge. When FaceA is planar, FaceB
    /// is taken without testing it. The result may be null, and callers then skip the corner.
    /// </summary>
    private EdgeNode? GetSharedEdge(CornerCandidate candidate)
    {
        var node1 =
            candidate.Sides[0].ClusterEdge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance)
                ? candidate.Sides[0].ClusterEdge.FaceB
                : candidate.Sides[0].ClusterEdge.FaceA;
        var node2 =
            candidate.Sides[1].ClusterEdge.FaceA.Face3D.IsPlanar(Tolerances.AbsoluteTolerance)
                ? candidate.Sides[1].ClusterEdge.FaceB
                : candidate.Sides[1].ClusterEdge.FaceA;
        return node1.GetSharedEdge(node2);
    }

    /// <summary>
    /// Helper method to extract corner data from a corner candidate
    /// </summary>
    private bool TryExtractCornerData(CornerCandidate candidate, out CornerData data)
    {
        // Initialize with default values
        data = default;

        // Need at least 2 sides for a valid corner
        if (candidate.Sides.Count < 2)
        {
            return false;
        }

        // Get the corner sides
        var side1 = candidate.Sides[0];
        var side2 = candidate.Sides[1];
        
        // Extract edge indices from the corner sides
        int edgeIndex1 = side1.FilletEdgeIndex;
        int edgeIndex2 = side2.FilletEdgeIndex;
        
        // Verify that the indices are valid in the current brep
        if (edgeIndex1 < 0 || edgeIndex1 >= _filletedBrep.Edges.Count ||
            edgeIndex2 < 0 || edgeIndex2 >= _filletedBrep.Edges.Count)
        {
            return false;
        }
        
        // Get the corner edges from the current brep
        BrepEdge cornerEdge1 = _filletedBrep.Edges[edgeIndex1];
        BrepEdge cornerEdge2 = _filletedBrep.Edges[edgeIndex2];
                
        BrepFace face1;
        BrepFace face2;
        
        // Check if sides have the same edge index - if not, handle it appropriately
        if (edgeIndex1 == edgeIndex2)
        {
            // Get adjacent faces for the edge
            var adjacentFaces = cornerEdge1.AdjacentFaces();
            if (adjacentFaces.Length < 2)
            {
                return false;
            }
        
            face1 = _filletedBrep.Faces[adjacentFaces[0]];
            face2 = _filletedBrep.Faces[adjacentFaces[1]];
        }
        else
        {
            // Handle case where sides have different edge indices
            // Here we need to properly get faces for different edges
            var adjacentFaces1 = cornerEdge1.AdjacentFaces();
            var adjacentFaces2 = cornerEdge2.AdjacentFaces();
            
            if (adjacentFaces1.Length == 0 || adjacentFaces2.Length == 0)
            {
                return false;
            }
        
            face1 = _filletedBrep.Faces[adjacentFaces1[0]];
            face2 = _filletedBrep.Faces[adjacentFaces2[0]];
        }
        
        // Create the data struct with all necessary information
        data = new CornerData(
            cornerEdge1,                       // Corner edge from first side
            cornerEdge2,                       // Corner edge from second side
            side1.ClusterEdge,                 // Cluster edge from first side
            side2.ClusterEdge,                 // Cluster edge from second side
            side1.TangentTowardCorner,        // Tangent toward corner from first side
            side2.TangentTowardCorner,        // Tangent toward corner from second side
            face1,                             // First adjacent face
            face2                              // Second adjacent face
        );
        
        return true;
    }

    /// <summary>
    /// Gets the intersection curve between a Brep face and another Brep
    /// </summary>
    private static Curve? GetBrepBrepIntersectionCurve(Brep brepA, BrepFace face)
    {
        // Duplicating the face restricts the intersection to that face. Only the first curve is
        // returned, and any others are dropped.
        var brepB = face.DuplicateFace(false);
        var intersectionSuccess = Intersection.BrepBrep(brepA, brepB, Tolerances.AbsoluteTolerance, 
            out var intersectionCurves, out _);
        
        if (!intersectionSuccess || intersectionCurves == null || intersectionCurves.Length == 0)
            return null;
            
        // Return the first curve if available
        return intersectionCurves[0];
    }

    /// <summary>
    /// Helper method to get intersection curve between a brep face and plane
    /// </summary>
    private static Curve GetBrepPlaneIntersectionCurve(BrepFace face, Plane plane)
    {
        // Get the intersection curve between the Brep face and a plane using Intersection.BrepPlane
        var intersectionSucces = Intersection.BrepPlane(face.DuplicateFace(false), plane, Tolerances.AbsoluteTolerance,
            out Curve[] intersectionCurves, out Point3d[] intersectionPoints);

        // Null on failure or when no curve results; otherwise only the first curve.
        if (!intersectionSucces || intersectionCurves == null || intersectionCurves.Length == 0)
            return null;

        // Return the first curve if available
        return intersectionCurves[0];
    }

    /// <summary>
    /// Adds a cutting curve to the dictionary for a specific face index
    /// </summary>
    private static void AddCuttingCurve(Dictionary<int, List<Curve>> dict, int faceIndex, Curve curve)
    {
        if (!dict.TryGetValue(faceIndex, out var curves))
        {
            curves = new List<Curve>();
            dict[faceIndex] = curves;
        }

        curves.Add(curve);
    }

    /// <summary>
    /// Splits faces using cutting curves and reassembles the Brep
    /// </summary>
    private Brep SplitFacesWithCuttingCurves(Dictionary<int, List<Curve>> cuttingCurvesPerFace)
    {
        // With nothing to cut, the result is a plain duplicate that skips FinalizeBrep.
        if (cuttingCurvesPerFace.Count == 0)
            return _filletedBrep.DuplicateBrep();

        // Store original face normals to preserve orientation
        var originalFaceInfo = new Dictionary<int, (Vector3d Normal, Point3d Center)>();
        foreach (int faceIndex in cuttingCurvesPerFace.Keys)
        {
            if (faceIndex >= 0 && faceIndex < _filletedBrep.Faces.Count)
            {
                var face = _filletedBrep.Faces[faceIndex];
                // Normals are sampled at the centre of the untrimmed parameter domain.
                double u = face.Domain(0).Mid;
                double v = face.Domain(1).Mid;
                Vector3d normal = face.NormalAt(u, v);
                originalFaceInfo[faceIndex] = (normal, face.PointAt(u, v));
            }
        }

        // Process all faces and their cutting curves
        List<Brep> modifiedFaces = new List<Brep>(_filletedBrep.Faces.Count);
        // Keys that are not valid face indices are never reached by the loop below, so they are
        // ignored.
        var processFaces = new HashSet<int>(cuttingCurvesPerFace.Keys);

        // Every face becomes its own single-face brep, rebuilt in index order, before all of them
        // are joined again.
        for (int i = 0; i < _filletedBrep.Faces.Count; i++)
        {
            // Check if this face needs processing
            if (processFaces.Contains(i) && cuttingCurvesPerFace.TryGetValue(i, out var cuttingCurves))
            {
                // Create a brep from this face
                var faceBrep = DuplicateFaceAsBrep(i);

                // Process the face with cutting curves
                var processedFace = ProcessFaceWithCuttingCurves(faceBrep, cuttingCurves);
                if (processedFace != null)
                {
                    // Check if the face orientation is correct and flip if needed
                    if (originalFaceInfo.TryGetValue(i, out var originalInfo))
                    {
                        processedFace = EnsureFaceOrientation(processedFace, originalInfo.Normal);
                    }

                    if (processedFace != null)
                    {
                        modifiedFaces.Add(processedFace);
                    }
                }
            }
            else
            {
                // Face doesn't need modification
                modifiedFaces.Add(DuplicateFaceAsBrep(i));
            }
        }

        // Join all modified faces back together
        if (modifiedFaces.Count == 0)
            return _filletedBrep.DuplicateBrep();

        var joinedBreps = Brep.JoinBreps(modifiedFaces, Tolerances.AbsoluteTolerance);
        // If joining leaves several pieces, only the first is kept.
        if (joinedBreps == null || joinedBreps.Length == 0)
            return _filletedBrep.DuplicateBrep();

        // Use the first Brep. Ideally, all joined breps should be the same Brep
        return FinalizeBrep(EnsureBrepOrientation(joinedBreps[0], _filletedBrep));
    }

    /// <summary>
    /// Ensures a face brep has the correct orientation relative to the original face
    /// </summary>
    private static Brep EnsureFaceOrientation(Brep faceBrep, Vector3d originalNormal)
    {
        if (faceBrep == null || faceBrep.Faces.Count == 0)
            return faceBrep;
            
        // Only the first face is sampled. A perpendicular normal (dot product 0) is left
        // unflipped.
        var face = faceBrep.Faces[0];
        double u = face.Domain(0).Mid;
        double v = face.Domain(1).Mid;
        Vector3d currentNormal = face.NormalAt(u, v);
        
        // Flip if normals are pointing in opposite directions
        if (Vector3d.Multiply(currentNormal, originalNormal) < 0)
        {
            faceBrep.Flip();
        }
        
        return faceBrep;
    }

    /// <summary>
    /// Ensures the final result has the same overall orientation as the original
    /// </summary>
    private static Brep EnsureBrepOrientation(Brep result, Brep original)
    {
        if (result == null || original == null)
            return result;
            
        // Get a sample of points to test orientation
        int samplePoints = Math.Min(3, Math.Min(result.Faces.Count, original.Faces.Count));
        int flippedCount = 0;

        for (int i = 0; i < samplePoints; i++)
        {
            if (i >= original.Faces.Count || i >= result.Faces.Count)
                break;
            var origFace = original.Faces[i];
            var resultFace = result.Faces[i];

            // Get center points of these faces
            double origU = (origFace.Domain(0).Mid);
            double origV = (origFace.Domain(1).Mid);
            Vector3d origNormal = origFace.NormalAt(origU, origV);

            double resultU = (resultFace.Domain(0).Mid);
            double resultV = (resultFace.Domain(1).Mid);
            Vector3d resultNormal = resultFace.NormalAt(resultU, resultV);

            // Check if normals are opposite
            if (Vector3d.Multiply(origNormal, resultNormal) < 0)
            {
                flippedCount++;
            }
        }

        // If more than half the sample normals are flipped, flip the whole result
        if (flippedCount > samplePoints / 2)
        {
            result.Flip();
        }

        return result;
    }

    /// <summary>
    /// false skips copying the face's render meshes.
    /// </summary>
    private Brep DuplicateFaceAsBrep(int faceIndex)
    {
        // Create a copy of just this face as a Brep
        var face = _filletedBrep.Faces[faceIndex];
        return face.DuplicateFace(false);
    }

    /// <summary>
    /// Processes a face with cutting curves and returns the largest resulting face
    /// </summary>
    private static Brep ProcessFaceWithCuttingCurves(Brep faceBrep, List<Curve> cuttingCurves)
    {
        if (cuttingCurves == null || cuttingCurves.Count == 0)
            return faceBrep;

        // Clean and filter the curves first

        var curvesToUse = cuttingCurves
            .Where(c => c != null && c.IsValid && c.GetLength() > Tolerances.AbsoluteTolerance * 2)
            .ToList();

        // Curves of 2·AbsoluteTolerance or shorter are dropped, along with null and invalid ones.
        if (curvesToUse.Count == 0)
            return faceBrep; // No valid curves

        // Split the face with all cutting curves at once
        var splitBreps = faceBrep.Split(curvesToUse, Tolerances.AbsoluteTolerance);
        // Only the largest piece by area survives, and the cut-off pieces are discarded. A failed
        // area computation counts as 0.
        if (splitBreps == null || splitBreps.Length == 0)
            return faceBrep;

        // Return the largest face resulting from the split
        return splitBreps.OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0).First();
    }

    /// <summary>
    /// Cleans up a Brep to ensure it has a proper solid structure
    /// </summary>
    private static Brep? FinalizeBrep(Brep? brep)
    {
        // Works on the brep passed in and returns the same instance. Repair runs only when the
        // brep is invalid.
        if (brep == null)
            return null;

        // Ensure the Brep is valid
        if (!brep.IsValid)
            brep.Repair(Tolerances.AbsoluteTolerance);

        // Clean up any potential issues
        brep.Compact(); // Removes unused geometry

        // Relaxed processing to avoid interference with intersection candidates
        brep.Edges.MergeAllEdges(Tolerances.AbsoluteTolerance);

        return brep;
    }

    /// <summary>
    /// Gets faces connected to a specific vertex point in the Brep
    /// </summary>
    private List<BrepFace> GetFacesConnectedToVertex(Point3d vertexPoint)
    {
        // Use HashSet to eliminate duplicate faces
        HashSet<int> faceIndices = new HashSet<int>();

        // Find all vertices at the specified point
        foreach (var vertex in _filletedBrep.Vertices)
        {
            // Stops at the first vertex within tolerance, so faces of other nearby vertices are
            // not collected.
            if (vertex.Location.DistanceTo(vertexPoint) < Tolerances.AbsoluteTolerance)
            {
                // Get all edges connected to this vertex
                foreach (int edgeIndex in vertex.EdgeIndices())
                {
                    BrepEdge edge = _filletedBrep.Edges[edgeIndex];

                    // Get both faces adjacent to this edge
                    foreach (int faceIndex in edge.AdjacentFaces())
                    {
                        faceIndices.Add(faceIndex);
                    }
                }
                // Convert indices to actual faces
                return faceIndices.Select(faceIndex => _filletedBrep.Faces[faceIndex]).ToList();
            }
        }

        // Return empty list if vertex not found
        return new List<BrepFace>();
    }

    private readonly Brep _filletedBrep;
    private readonly CornerReliefOptions _options;
    /// <summary>
    /// Scales the cutter lengths in the round and constant-width shapes.
    /// </summary>
    private readonly double Thickness;

    /// <summary>
    /// Edges, cluster edges, tangents and faces of a corner's first two sides, as filled by
    /// TryExtractCornerData.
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

        public CornerData(BrepEdge cornerEdge1, BrepEdge cornerEdge2,
            EdgeNode clusterEdge1, EdgeNode clusterEdge2,
            Vector3d tangent1, Vector3d tangent2,
            BrepFace face1, BrepFace face2)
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
    
    // Pre-collected corner candidates
    private readonly List<CornerCandidate> _cornerCandidates;
}
