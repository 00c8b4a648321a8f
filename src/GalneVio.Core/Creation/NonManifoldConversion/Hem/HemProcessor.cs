/*
 * Turns a flat face joined to two neighbours in the adjacency graph into a rounded hem, replacing
 * it with a half-cylinder fillet and cutting back both neighbours. Process first scans the graph
 * for connecting faces whose two shared edges run parallel, bend the same way, have bend angles
 * summing to about 180 degrees and lie at a configured distance apart. For each candidate,
 * CreateHem builds a pipe around each edge, intersects it with the neighbouring face to get trim
 * curves, lofts a half-circle arc between them and splits the neighbours and the fillet to fit.
 * Only after every result passes validation are the edges and faces in the graph replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Creation.NonManifoldConversion.Hem;

public class HemProcessor
{
    /// <summary>
    /// Graph whose faces and edges are read for detection and changed in place by UpdateGraph.
    /// </summary>
    private readonly AttributedAdjacencyGraph _graph;
    /// <summary>
    /// Accepted edge-to-edge distances; a candidate must match one of them within
    /// HemDistanceMatchTolerance.
    /// </summary>
    private readonly List<double> _hemDetectionThreshold;
    /// <summary>
    /// Sheet thickness; twice this value sets the minimum allowed gap for an upward hem.
    /// </summary>
    private readonly double _thickness;
    /// <summary>
    /// Per-candidate outcomes, cleared at the start of each Process call.
    /// </summary>
    private readonly List<HemCreationResult> _results = new();
    
    /// <summary>
    /// Rejects a null graph, a null or empty threshold list and a thickness of zero or less, so
    /// later code can rely on at least one threshold and a positive gap limit.
    /// </summary>
    public HemProcessor(AttributedAdjacencyGraph graph, List<double> hemDetectionThreshold, double thickness)
    {
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _hemDetectionThreshold = hemDetectionThreshold ?? throw new ArgumentNullException(nameof(hemDetectionThreshold));
        _thickness = thickness;
        
        if (thickness <= 0)
            throw new ArgumentException("Thickness must be positive", nameof(thickness));
        
        if (hemDetectionThreshold.Count == 0)
            throw new ArgumentException("At least one hem detection threshold required", nameof(hemDetectionThreshold));
    }

    /// <summary>
    /// Read-only view of the live list, so it reflects the most recent Process run.
    /// </summary>
    public IReadOnlyList<HemCreationResult> Results => _results;

    /// <summary>
    /// Detects all candidates before changing anything, then builds hems in graph order. A failed
    /// hem is added to Results before the exception is thrown, so Results ends with that failure,
    /// and hems already applied earlier in the loop stay in the graph.
    /// </summary>
    public void Process()
    {
        _results.Clear();
        // An InvalidOperationException from ValidateHemCandidate escapes here, before any hem is
        // built, leaving Results empty.
        var hemCandidates = FindHemCandidates();
        
        foreach (var candidate in hemCandidates)
        {
            var result = CreateHem(candidate);
            _results.Add(result);
            
            if (!result.Success)
            {
                throw new InvalidOperationException(
                    $"Hem creation failed for face {result.FaceIndex}: {result.ErrorMessage}");
            }
        }
    }
    
    /// <summary>
    /// Only faces with exactly two adjacent faces qualify; their first and second neighbours become
    /// Face1 and Face2 of the candidate, in the order the graph stores them.
    /// </summary>
    private List<HemCandidate> FindHemCandidates()
    {
        var candidates = new List<HemCandidate>();
        
        foreach (var entry in _graph.Faces)
        {
            var face = entry.Value;
            if (face.AdjacentFaces.Count != 2) continue;
            
            var adjacentFace1 = face.AdjacentFaces[0];
            var adjacentFace2 = face.AdjacentFaces[1];

            var edge1 = face.GetSharedEdge(adjacentFace1);
            var edge2 = face.GetSharedEdge(adjacentFace2);

            var (isValid, distance) = ValidateHemCandidate(edge1, edge2);
            if (isValid)
            {
                candidates.Add(new HemCandidate(face, adjacentFace1, adjacentFace2, edge1, edge2, distance));
            }
        }
        
        return candidates;
    }

    /// <summary>
    /// Applies checks in a fixed order and returns (false, 0) at the first geometric mismatch. An
    /// upward bend with too small a gap throws instead of being skipped. The returned distance is
    /// the gap later tested against the thresholds.
    /// </summary>
    private (bool isValid, double distance) ValidateHemCandidate(EdgeNode edge1, EdgeNode edge2)
    {
        // 1. Must have same bend direction (edges must be parallel)
        var parallCheck = edge1.EdgeCurve.TangentAtEnd.IsParallelTo(
            edge2.EdgeCurve.TangentAtEnd,
            Tolerances.AngleToleranceRadians);
        
        // IsParallelTo returns 0 only when the tangents are neither parallel nor anti-parallel, so
        // edges running in opposite directions still pass.
        if (parallCheck == 0)
            return (false, 0);
        
        var bendDirection1 = edge1.DetermineBendDirection(out double angle1);
        var bendDirection2 = edge2.DetermineBendDirection(out double angle2);
        
        if (bendDirection1 != bendDirection2)
            return (false, 0);
        
        // 2. Check hem-specific angle conditions (180 degrees in geometric context)
        var angleSum = Math.Abs(angle1) + Math.Abs(angle2);
        // Two 90-degree bends give a sum of 180 and pass; 90 and 45 give 135 and are rejected
        // unless the tolerance covers the 45-degree gap.
        if (Math.Abs(angleSum - 180.0) > Tolerances.HemAngleSumToleranceTotal)
            return (false, 0);
        
        // 3. Calculate distance between edges
        var line1 = new Line(edge1.EdgeCurve.PointAtStart, edge1.EdgeCurve.PointAtEnd);
        var line2 = new Line(edge2.EdgeCurve.PointAtStart, edge2.EdgeCurve.PointAtEnd);
        // Uses chord lines rather than the curves, so a curved edge is treated as the straight
        // segment between its ends.
        var distance = CalculateLineDistance(line1, line2);
        
        // A zero gap means the edges overlap, and no hem radius could be built from it.
        if (distance <= 0) 
            return (false, 0);
        
        // 4. Validate that face distance is greater than twice the material thickness
        // However, if it's less, we throw an exception as this creates invalid geometry.
        
        // Check if distance is too small for valid geometry
        if (distance <= Tolerances.HemDistanceThresholdBase + _thickness * 2 && 
            bendDirection1 == BendDirection.Up)
        {
            // This is an invalid geometric case that should throw
            var faces = new[] { edge1.FaceA.FaceIndex, edge1.FaceB.FaceIndex, 
                               edge2.FaceA.FaceIndex, edge2.FaceB.FaceIndex };
            
            // With a thickness of 1.5, an upward hem whose gap is at most HemDistanceThresholdBase
            // plus 3.0 ends the whole scan with this error instead of being passed over.
            throw new InvalidOperationException(
                $"Invalid sheet metal geometry: Face distance ({distance:F3}) is smaller than or equal to " +
                $"twice the material thickness ({_thickness * 2:F3}). The faces have opposing normals, " +
                $"which would create an invalid hem. Increase the distance between these faces. Faces involved: {string.Join(", ", faces)}");
        }
        
        // 5. Validate thresholds - hem candidates must match configured hem thresholds
        //    This is separate from the geometric validation above
        if (!IsValidHemDistance(distance))
            return (false, 0);
        
        // The gap must match both geometric checks and a configured threshold before the face is
        // treated as a hem.
        return (true, distance);
    }
    
    /// <summary>
    /// Measures from the midpoint of the first line to the unbounded second line, so the result
    /// equals the true separation only when the lines are parallel. Parallelism is checked before
    /// this is called.
    /// </summary>
    private double CalculateLineDistance(Line l1, Line l2)
    {
        var closestPoint = l1.PointAt(0.5);
        var closestPointOnL2 = l2.ClosestPoint(closestPoint, false);
        return closestPoint.DistanceTo(closestPointOnL2);
    }
    
    /// <summary>
    /// Linear scan; the first threshold within tolerance wins. For thresholds {3, 6} and a gap of
    /// 6.0004, the match succeeds if HemDistanceMatchTolerance is above 0.0004.
    /// </summary>
    private bool IsValidHemDistance(double distance)
    {
        foreach (double threshold in _hemDetectionThreshold)
        {
            if (Math.Abs(distance - threshold) < Tolerances.HemDistanceMatchTolerance)
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// Runs the build steps in a set order, since each consumes the previous step's output. Any
    /// exception is turned into a Failed result, so the graph is only touched when every step and
    /// check has passed.
    /// </summary>
    private HemCreationResult CreateHem(HemCandidate candidate)
    {
        int faceIndex = candidate.ConnectingFace.FaceIndex;
        
        try
        {
            var geometry = ExtractGeometry(candidate);
            var filletResult = CreateFilletSurface(geometry);
            var filletEdges = ExtractFilletEdges(filletResult.FilletBrep, geometry);
            var trimmedFaces = TrimFacesWithFilletEdges(geometry, filletEdges);
            var trimmedFillet = TrimFilletSurface(filletEdges, geometry, filletResult);
            
            // Validate trimming operations
            ValidateTrimResults(trimmedFaces, trimmedFillet, faceIndex);
            
            // Update graph
            UpdateGraph(candidate, trimmedFaces, trimmedFillet, filletEdges);
            
            // The trimmed fillet is returned with the result so callers can inspect the new
            // connecting face.
            return HemCreationResult.Succeeded(faceIndex, trimmedFillet);
        }
        catch (Exception ex)
        {
            return HemCreationResult.Failed(faceIndex, ex.Message);
        }
    }
    
    /// <summary>
    /// Gathers the three breps, both edge curves and the plane of the connecting face into one
    /// object. Every missing part throws with the index of the face involved.
    /// </summary>
    private HemGeometry ExtractGeometry(HemCandidate candidate)
    {
        var brep1 = candidate.Face1.Face3D.Brep ?? throw new InvalidOperationException($"Face1 (index {candidate.Face1.FaceIndex}) has no Brep");
        var brep2 = candidate.Face2.Face3D.Brep ?? throw new InvalidOperationException($"Face2 (index {candidate.Face2.FaceIndex}) has no Brep");
        var brep3 = candidate.ConnectingFace.Face3D.Brep ?? throw new InvalidOperationException($"Connecting face (index {candidate.ConnectingFace.FaceIndex}) has no Brep");
        var edge1 = candidate.Edge1.EdgeCurve ?? throw new InvalidOperationException("Edge1 has no curve");
        var edge2 = candidate.Edge2.EdgeCurve ?? throw new InvalidOperationException("Edge2 has no curve");
        
        // Only the first face of the connecting brep is tested, and a curved connecting face is
        // rejected here.
        if (!((Surface)brep3.Faces[0]).TryGetPlane(out var connectingPlane))
            throw new InvalidOperationException("Connecting face is not planar");
        
        var edgeTang = edge1.TangentAtEnd;
        var faceNorm = connectingPlane.Normal;
        var normalVector = Vector3d.CrossProduct(edgeTang, faceNorm);
        
        // The pipe radius is half the in-plane gap between the edges. Edges 10 apart give a radius
        // of 5, so the half-circle fillet spans exactly that gap.
        var radius = GetDistanceToLine(edge1, edge2, connectingPlane.Normal) / 2;
        
        return new HemGeometry
        {
            Face1Brep = brep1,
            Face2Brep = brep2,
            ConnectingFaceBrep = brep3,
            Edge1 = edge1,
            Edge2 = edge2,
            ConnectingPlane = connectingPlane,
            NormalVector = normalVector,
            PipeRadius = radius,
            EdgeLine1 = new Line(edge1.PointAtStart, edge1.PointAtEnd),
            EdgeLine2 = new Line(edge2.PointAtStart, edge2.PointAtEnd)
        };
    }
    
    /// <summary>
    /// Builds the fillet as a straight loft between two equal half-circle arcs. The arcs sit at the
    /// two ends of a rectangle spanning the trim curves, and the side of the arc is chosen toward
    /// the connecting face.
    /// </summary>
    private FilletResult CreateFilletSurface(HemGeometry geometry)
    {
        var tolerance = Tolerances.AbsoluteTolerance;
        
        // Create pipes for edge extraction
        var pipe1 = CreatePipe(geometry.Edge1, geometry.PipeRadius, tolerance);
        var pipe2 = CreatePipe(geometry.Edge2, geometry.PipeRadius, tolerance);
        
        // A null pipe would make the following Brep intersection fail without explanation, so it
        // is reported directly.
        if (pipe1 == null)
            throw new InvalidOperationException("Failed to create pipe for edge 1");
        if (pipe2 == null)
            throw new InvalidOperationException("Failed to create pipe for edge 2");
        
        // Extract trim curves
        Intersection.BrepBrep(geometry.Face1Brep, pipe1, tolerance, out Curve[] trimCurve1, out _);
        Intersection.BrepBrep(geometry.Face2Brep, pipe2, tolerance, out Curve[] trimCurve2, out _);

        if (trimCurve1.Length == 0)
            throw new InvalidOperationException("No intersection curves for face 1 and pipe 1");
        if (trimCurve2.Length == 0)
            throw new InvalidOperationException("No intersection curves for face 2 and pipe 2");
        
        // Find closest valid curves
        var validCurve1 = FindClosestValidCurve(trimCurve1, geometry.Edge1) ??
                         throw new InvalidOperationException("No valid trim curve for edge 1");
        var validCurve2 = FindClosestValidCurve(trimCurve2, geometry.Edge2) ??
                         throw new InvalidOperationException("No valid trim curve for edge 2");

        // Create bounding rectangle
        var extendLine1 = new Line(validCurve1.PointAtStart, validCurve1.PointAtEnd);
        var extendLine2 = new Line(validCurve2.PointAtStart, validCurve2.PointAtEnd);
        // Each line grows by 10% of its length at both ends, so a trim line of length 40 becomes
        // 48 long and the rectangle and fillet overhang the faces before being cut back.
        extendLine1.Extend(extendLine1.Length * 0.1, extendLine1.Length * 0.1);
        extendLine2.Extend(extendLine2.Length * 0.1, extendLine2.Length * 0.1);
        
        // The polyline gives the rectangle corners in order, starting from the minimum-U,
        // minimum-V corner.
        var boundingRectangle = GetBoundingRectangle(extendLine1, extendLine2).ToPolyline();
        
        // Create fillet construction lines
        var shortEdge1 = new Line(boundingRectangle[1], boundingRectangle[2]);
        var shortEdge2 = new Line(boundingRectangle[3], boundingRectangle[0]);
        
        var rail1 = new Line(shortEdge1.From, shortEdge2.From);
        // The diagonal from corner 1 to corner 3 has its midpoint at the rectangle centre.
        var midpoint = rail1.ToNurbsCurve().PointAtNormalizedLength(0.5);
        
        // Apply directional offset
        var shortEdge1Mid = shortEdge1.PointAt(0.5);
        var shortEdge2Mid = shortEdge2.PointAt(0.5);
        // Moves the centre one pipe radius along the connecting-plane normal, toward the
        // connecting face, so it marks which side of the rectangle the hem bulges to.
        var directionVector = GetCorrectedDownVector(shortEdge1Mid, geometry.ConnectingPlane, 
                                                   geometry.ConnectingFaceBrep.Faces[0], geometry.PipeRadius);
        midpoint.Transform(Transform.Translation(directionVector));
        
        // Create fillet arc
        var filletArcPlane = new Plane(shortEdge1Mid, shortEdge1.Direction, geometry.ConnectingPlane.ZAxis);
        // Circle centred on the end side with half its length as radius, so it passes through both
        // corners of that side. Its plane contains the side and the connecting-plane normal.
        var filletArc = new Circle(filletArcPlane, shortEdge1.Length / 2);
        var filletArcNurbs = filletArc.ToNurbsCurve();
        
        filletArcNurbs.ClosestPoint(shortEdge1.From, out double param1);
        filletArcNurbs.ClosestPoint(shortEdge1.To, out double param2);
        
        // Splitting at the two corners leaves two half-circles, one on each side of the rectangle.
        var splitCurves = filletArcNurbs.Split(new[] { param1, param2 });
        
        if (splitCurves == null || splitCurves.Length == 0)
            throw new InvalidOperationException("Failed to split fillet circle");
        
        // Find arc closest to midpoint
        var closestArc = splitCurves.OrderBy(c => c.PointAtNormalizedLength(0.5).DistanceTo(midpoint)).First();
        var parallelArc = closestArc.DuplicateCurve();
        // The copy is moved by the vector between the two end-side midpoints, so both arcs are
        // identical and the loft is a straight half-cylinder.
        parallelArc.Transform(Transform.Translation(shortEdge2Mid - shortEdge1Mid));
        
        // Create fillet surface using loft
        var filletBreps = Brep.CreateFromLoft(
            new[] { closestArc, parallelArc },
            Point3d.Unset, Point3d.Unset,
            LoftType.Straight,
            false);
        
        if (filletBreps == null || filletBreps.Length == 0)
            throw new InvalidOperationException("Failed to create fillet loft surface");
        
        return new FilletResult
        {
            FilletBrep = filletBreps[0],
            MidPoint = midpoint,
            DirectionVector = directionVector,
            BoundingRectangle = boundingRectangle,
            BoundaryShortEdge1 = shortEdge1,
            BoundaryShortEdge2 = shortEdge2
        };
    }
    
    /// <summary>
    /// Repeats the pipe and intersection steps of CreateFilletSurface with the same inputs, giving
    /// the trim curves used to split the neighbours and to become the new shared edges.
    /// </summary>
    private FilletEdges ExtractFilletEdges(Brep filletBrep, HemGeometry geometry)
    {
        var tolerance = Tolerances.AbsoluteTolerance;
        var pipe1 = CreatePipe(geometry.Edge1, geometry.PipeRadius, tolerance) ?? 
                    throw new InvalidOperationException("Failed to create pipe for edge extraction 1");
        var pipe2 = CreatePipe(geometry.Edge2, geometry.PipeRadius, tolerance) ?? 
                    throw new InvalidOperationException("Failed to create pipe for edge extraction 2");
        
        // Extract trim curves for faces
        Intersection.BrepBrep(geometry.Face1Brep, pipe1, tolerance, out Curve[] trimCurves1, out _);
        Intersection.BrepBrep(geometry.Face2Brep, pipe2, tolerance, out Curve[] trimCurves2, out _);

        if (trimCurves1.Length == 0)
            throw new InvalidOperationException("No trim curves found for face 1");
        if (trimCurves2.Length == 0)
            throw new InvalidOperationException("No trim curves found for face 2");
        
        var trimCurve1 = FindClosestValidCurve(trimCurves1, geometry.Edge1) ??
                         throw new InvalidOperationException("No valid trim curve for face 1");
        var trimCurve2 = FindClosestValidCurve(trimCurves2, geometry.Edge2) ??
                         throw new InvalidOperationException("No valid trim curve for face 2");

        return new FilletEdges
        {
            TrimCurve1 = trimCurve1,
            TrimCurve2 = trimCurve2
        };
    }
    
    /// <summary>
    /// Splits the first face of each neighbour along its trim curve and fails unless the split
    /// yields a valid brep with at least two pieces.
    /// </summary>
    private TrimmedFaces TrimFacesWithFilletEdges(HemGeometry geometry, FilletEdges filletEdges)
    {
        var tolerance = Tolerances.AbsoluteTolerance;
        
        // Split face 1
        var splitResult1 = geometry.Face1Brep.Faces[0].Split(new[] { filletEdges.TrimCurve1 }, tolerance);
        if (splitResult1 is not { IsValid: true } || splitResult1.Faces.Count < 2)
            throw new InvalidOperationException("Failed to split face 1 - split returned invalid result");
        
        // A failed or empty split throws before any choice is made, so GetBestMatchingFace always
        // has a face to pick.
        var trimmedFace1 = GetBestMatchingFace(splitResult1, filletEdges.TrimCurve1);
        
        // Split face 2
        var splitResult2 = geometry.Face2Brep.Faces[0].Split(new[] { filletEdges.TrimCurve2 }, tolerance);
        if (splitResult2 is not { IsValid: true } || splitResult2.Faces.Count < 2)
            throw new InvalidOperationException("Failed to split face 2 - split returned invalid result");
        
        var trimmedFace2 = GetBestMatchingFace(splitResult2, filletEdges.TrimCurve2);
        
        return new TrimmedFaces
        {
            Face1 = trimmedFace1,
            Face2 = trimmedFace2
        };
    }
    
    /// <summary>
    /// Cuts the oversized loft back to the stretch between the trim curves' ends, using two planes
    /// through matching endpoints. The tangent alignment must run first so that start points on
    /// both curves lie on the same end.
    /// </summary>
    private BrepFace TrimFilletSurface(FilletEdges filletResult, HemGeometry geometry, FilletResult filletResultData)
    {
        // Align curve tangents
        AlignCurveTangents(filletResult.TrimCurve1, filletResult.TrimCurve2);
        AlignCurveTangents(filletResult.TrimCurve2, geometry.Edge1);
        
        var tolerance = Tolerances.AbsoluteTolerance;
        
        // Create cutting planes
        var startPoint1 = filletResult.TrimCurve1.PointAtStart;
        var endPoint1 = filletResult.TrimCurve1.PointAtEnd;
        var startPoint2 = filletResult.TrimCurve2.PointAtStart;
        var endPoint2 = filletResult.TrimCurve2.PointAtEnd;
        var startPointOrigEdge = geometry.Edge1.PointAtStart;
        var endPointOrigEdge = geometry.Edge1.PointAtEnd;
        
        // Each plane passes through three matching endpoints: both trim-curve ends and the
        // original edge end. If these lie on one line, no plane exists.
        var startCuttingPlane = new Plane(startPoint1, startPoint2, startPointOrigEdge);
        var endCuttingPlane = new Plane(endPoint1, endPoint2, endPointOrigEdge);

        // Validate cutting planes to prevent creating broken geometry
        if (!startCuttingPlane.IsValid)
        {
            throw new InvalidOperationException("Start cutting plane is invalid - trim curve endpoints may be collinear");
        }
    
        if (!endCuttingPlane.IsValid)
        {
            throw new InvalidOperationException("End cutting plane is invalid - trim curve endpoints may be collinear");
        }
        
        // Calculate fillet center before using for plane sizing
        var filletCenter = 0.5 * (filletResult.TrimCurve1.PointAtNormalizedLength(0.5) + 
                                 filletResult.TrimCurve2.PointAtNormalizedLength(0.5));
        
        // Calculate plane size based on actual geometry bounds rather than arbitrary scaling
        var boundingBox = filletResultData.FilletBrep.GetBoundingBox(false);
        var maxDimension = 0.0;
        foreach (var edge in boundingBox.GetEdges())
        {
            if (maxDimension < edge.Length)
                maxDimension = edge.Length;
        }
        
        // Use the maximum dimension to create planes that are guaranteed to intersect the fillet
        maxDimension *= 2;
        
        var plane1Surface = new PlaneSurface(startCuttingPlane, 
            new Interval(-maxDimension, maxDimension), 
            new Interval(-maxDimension, maxDimension));
        var plane2Surface = new PlaneSurface(endCuttingPlane, 
            new Interval(-maxDimension, maxDimension), 
            new Interval(-maxDimension, maxDimension));
        
        var plane1 = plane1Surface.ToBrep();
        var plane2 = plane2Surface.ToBrep();
        
        // Trim the fillet surface
        var trimmedBrep = filletResultData.FilletBrep;
        
        // First, split by plane 1 and choose the correct piece
        var splitByPlane1 = trimmedBrep.Split(plane1, tolerance);
        if (splitByPlane1 != null && splitByPlane1.Length > 1)
        {
            // Choose the piece that contains the center of our fillet geometry
            trimmedBrep = splitByPlane1.OrderBy(b => 
                b.GetBoundingBox(false).Center.DistanceTo(filletCenter)).First();
        }
        else if (splitByPlane1 != null && splitByPlane1.Length == 1)
        {
            trimmedBrep = splitByPlane1[0];
        }
        
        // Then, split by plane 2 and choose the correct piece
        var splitByPlane2 = trimmedBrep.Split(plane2, tolerance);
        if (splitByPlane2 != null && splitByPlane2.Length > 1)
        {
            // Choose the piece that contains the center of our fillet geometry
            trimmedBrep = splitByPlane2.OrderBy(b => 
                b.GetBoundingBox(false).Center.DistanceTo(filletCenter)).First();
        }
        else if (splitByPlane2 != null && splitByPlane2.Length == 1)
        {
            trimmedBrep = splitByPlane2[0];
        }
        
        if (trimmedBrep.Faces.Count == 0)
            throw new InvalidOperationException("Trimmed fillet brep has no faces");
        
        // Only the first face is returned as the new connecting face.
        return trimmedBrep.Faces[0];
    }
    
    /// <summary>
    /// Reverses curve2 in place when the dot product of the unit start tangents is below the
    /// negated angle tolerance, meaning the tangents point broadly opposite ways. Null curves or a
    /// zero tangent leave both curves unchanged.
    /// </summary>
    private void AlignCurveTangents(Curve curve1, Curve curve2)
    {
        if (curve1 == null || curve2 == null) return;
        
        try
        {
            var tangent1 = curve1.TangentAtStart;
            var tangent2 = curve2.TangentAtStart;
            
            if (tangent1.IsZero || tangent2.IsZero) return;
            
            tangent1.Unitize();
            tangent2.Unitize();
            
            // For unit vectors this product is the cosine of the angle between them. Tangents at
            // 180 degrees give -1 and trigger the reversal, while perpendicular tangents give 0
            // and do not.
            if (Vector3d.Multiply(tangent1, tangent2) < -Tolerances.AngleToleranceRadians)
            {
                curve2.Reverse();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to align curve tangents: {ex.Message}", ex);
        }
    }
    
    /// <summary>
    /// Checks validity first, then area, so AreaMassProperties is never run on a null face. A face
    /// whose area cannot be computed counts as zero area and is rejected.
    /// </summary>
    private void ValidateTrimResults(TrimmedFaces trimmedFaces, BrepFace trimmedFillet, int faceIndex)
    {
        // Validate that trimmed faces are still valid
        if (trimmedFaces.Face1 == null || !trimmedFaces.Face1.IsValid)
        {
            throw new InvalidOperationException($"Face 1 became invalid after trimming (hem face {faceIndex})");
        }
        if (trimmedFaces.Face2 == null || !trimmedFaces.Face2.IsValid)
        {
            throw new InvalidOperationException($"Face 2 became invalid after trimming (hem face {faceIndex})");
        }
        if (trimmedFillet == null || !trimmedFillet.IsValid)
        {
            throw new InvalidOperationException($"Fillet face became invalid after trimming (hem face {faceIndex})");
        }
        
        // Validate that faces contain actual geometry
        var area1 = AreaMassProperties.Compute(trimmedFaces.Face1)?.Area ?? 0;
        var area2 = AreaMassProperties.Compute(trimmedFaces.Face2)?.Area ?? 0;
        var area3 = AreaMassProperties.Compute(trimmedFillet)?.Area ?? 0;
        
        if (area1 < Tolerances.AbsoluteTolerance)
        {
            throw new InvalidOperationException($"Face 1 has zero area after trimming (hem face {faceIndex})");
        }
        if (area2 < Tolerances.AbsoluteTolerance)
        {
            throw new InvalidOperationException($"Face 2 has zero area after trimming (hem face {faceIndex})");
        }
        if (area3 < Tolerances.AbsoluteTolerance)
        {
            throw new InvalidOperationException($"Fillet face has zero area after trimming (hem face {faceIndex})");
        }
    }
    
    
    /// <summary>
    /// Replaces both shared edges with the trim curves and swaps in the three trimmed faces. The
    /// graph is changed only here, after ValidateTrimResults has passed.
    /// </summary>
    private void UpdateGraph(HemCandidate candidate, TrimmedFaces trimmedFaces, BrepFace trimmedFillet, FilletEdges filletEdges)
    {
        // Update edge curves with new trimmed curves
        candidate.Edge1.ReplaceEdgeCurve(filletEdges.TrimCurve1);
        candidate.Edge2.ReplaceEdgeCurve(filletEdges.TrimCurve2);
        
        // Update faces with trimmed versions
        candidate.Face1.ReplaceFace(trimmedFaces.Face1);
        candidate.Face2.ReplaceFace(trimmedFaces.Face2);

        candidate.ConnectingFace.ReplaceFace(trimmedFillet);
    }
    
    /// <summary>
    /// Extends the edge straight out by 10% of its length at each end before piping, so an edge of
    /// length 50 gives a pipe 60 long. That lets the pipe cross the face boundary fully. Returns
    /// the first pipe, or null when CreatePipe returns null.
    /// </summary>
    private Brep? CreatePipe(Curve edge, double radius, double tolerance)
    {
        var extendLength = edge.GetLength() * 0.1;
        var pipes = Brep.CreatePipe(
            edge.Extend(CurveEnd.Both, extendLength, CurveExtensionStyle.Line),
            radius,
            false,
            PipeCapMode.None,
            false,
            tolerance, tolerance);
        
        return pipes?[0];
    }
    
    /// <summary>
    /// Casts a line from the start of the first edge, perpendicular to it within the surface, and
    /// intersects it with the unbounded second edge line. The distance to that hit is the in-plane
    /// gap between the edges.
    /// </summary>
    private static double GetDistanceToLine(Curve edgeCurve1, Curve edgeCurve2, Vector3d surfaceNormal)
    {
        var line1 = new Line(edgeCurve1.PointAtStart, edgeCurve1.PointAtEnd);
        var line2 = new Line(edgeCurve2.PointAtStart, edgeCurve2.PointAtEnd);
        
        var direction = Vector3d.CrossProduct(line1.Direction, surfaceNormal);
        var raycastingLine = new Line(line1.From, direction, 1.0);
        
        // LineLine treats both lines as unbounded, so the hit can lie beyond the end of either
        // segment.
        Intersection.LineLine(raycastingLine, line2, out double a, out double _);
        var intersectionPoint = raycastingLine.PointAt(a);
        
        return intersectionPoint.DistanceTo(line1.From);
    }
    
    /// <summary>
    /// Drops null, invalid and shorter-than-tolerance curves, then returns the one whose midpoint
    /// is nearest the original edge's midpoint. Returns null when nothing survives the filter.
    /// </summary>
    private Curve? FindClosestValidCurve(Curve[] curves, Curve originalEdge)
    {
        // Filter out curves that are too short or invalid
        var validCurves = curves.Where(c => 
            c != null && 
            c.IsValid && 
            c.GetLength() >= Tolerances.AbsoluteTolerance).ToList();
            
        if (validCurves.Count == 0)
            return null;
            
        var originalMid = originalEdge.PointAtNormalizedLength(0.5);
        
        // Find the closest curve based on midpoint distance
        return validCurves
            .OrderBy(c => c.PointAtNormalizedLength(0.5).DistanceTo(originalMid))
            .First();
    }
    
    /// <summary>
    /// Keeps the split piece whose bounding-box centre lies farthest from the trim curve's
    /// midpoint. The chosen face is copied into a brep of its own, so it no longer depends on the
    /// split result.
    /// </summary>
    private BrepFace GetBestMatchingFace(Brep brep, Curve trimCurve)
    {
        var trimCenter = trimCurve.PointAtNormalizedLength(0.5);
        
        return brep.Faces
            .OrderByDescending(f =>
            {
                var faceCenter = f.GetBoundingBox(true).Center;
                return faceCenter.DistanceTo(trimCenter);
            })
            .First()
            .DuplicateFace(false)
            .Faces[0];
    }
    
    /// <summary>
    /// Inputs gathered by ExtractGeometry and read by the fillet and trimming steps.
    /// </summary>
    private class HemGeometry
    {
        public Brep Face1Brep { get; set; }
        public Brep Face2Brep { get; set; }
        public Brep ConnectingFaceBrep { get; set; }
        public Curve Edge1 { get; set; }
        public Curve Edge2 { get; set; }
        public Plane ConnectingPlane { get; set; }
        public Vector3d NormalVector { get; set; }
        public double PipeRadius { get; set; }
        public Line EdgeLine1 { get; set; }
        public Line EdgeLine2 { get; set; }
    }
    
    /// <summary>
    /// The untrimmed loft plus the construction values used to build it.
    /// </summary>
    private class FilletResult
    {
        public Brep FilletBrep { get; set; }
        public Point3d MidPoint { get; set; }
        public Vector3d DirectionVector { get; set; }
        public Polyline BoundingRectangle { get; set; }
        public Line BoundaryShortEdge1 { get; set; }
        public Line BoundaryShortEdge2 { get; set; }
    }
    
    /// <summary>
    /// Curves on the two neighbouring faces where the fillet meets them; these become the new
    /// shared edges.
    /// </summary>
    private class FilletEdges
    {
        public Curve TrimCurve1 { get; set; }
        public Curve TrimCurve2 { get; set; }
    }
    
    /// <summary>
    /// The kept pieces of the two neighbouring faces after splitting.
    /// </summary>
    private class TrimmedFaces
    {
        public BrepFace Face1 { get; set; }
        public BrepFace Face2 { get; set; }
    }
    
    /// <summary>
    /// Builds a rectangle in the plane holding line1 and the start of line2 that covers all four
    /// endpoints. X runs along line1, and Y is the part of the offset to line2 that is
    /// perpendicular to line1.
    /// </summary>
    public static Rectangle3d GetBoundingRectangle(Line line1, Line line2)
    {
        var direction1 = line1.Direction;
        direction1.Unitize();
        
        var direction2 = line2.From - line1.From;
        var crossProduct = Vector3d.CrossProduct(direction1, direction2);
        crossProduct.Unitize();
        
        // The double cross product removes the part of the offset that runs along line1, leaving
        // an in-plane axis at right angles to it.
        var crossProduct2 = Vector3d.CrossProduct(crossProduct, direction1);
        crossProduct2.Unitize();
        
        var refPlane = new Plane(line1.From, direction1, crossProduct2);
        
        // Projecting the endpoints gives plane coordinates whose minimum and maximum set the
        // rectangle's size along and across the lines.
        refPlane.ClosestParameter(line1.From, out double u1, out double v1);
        refPlane.ClosestParameter(line1.To, out double u2, out double v2);
        refPlane.ClosestParameter(line2.From, out double u3, out double v3);
        refPlane.ClosestParameter(line2.To, out double u4, out double v4);
        
        var minU = Math.Min(Math.Min(u1, u2), Math.Min(u3, u4));
        var maxU = Math.Max(Math.Max(u1, u2), Math.Max(u3, u4));
        var minV = Math.Min(Math.Min(v1, v2), Math.Min(v3, v4));
        var maxV = Math.Max(Math.Max(v1, v2), Math.Max(v3, v4));
        
        return new Rectangle3d(refPlane, new Interval(minU, maxU), new Interval(minV, maxV));
    }
    
    /// <summary>
    /// Returns the connecting-plane normal, flipped if needed to point from the given point toward
    /// the connecting face's box centre, and scaled to the given length.
    /// </summary>
    private Vector3d GetCorrectedDownVector(Point3d arcMidpoint, Plane connectPlane, 
                                          BrepFace connectingFace, double length)
    {
        var surfaceCenter = connectingFace.GetBoundingBox(true).Center;
        var distanceVec = surfaceCenter - arcMidpoint;
        var directionVec = connectPlane.Normal;
        
        // A negative dot product means the normal points away from the face centre.
        if (Vector3d.Multiply(directionVec, distanceVec) < 0)
            directionVec.Reverse();
        
        directionVec.Unitize();
        return directionVec * length;
    }
    
    /// <summary>
    /// Snaps each coordinate whose magnitude is below the tolerance to exactly zero. A negative
    /// tolerance, the default, selects MicroTolerance. With tolerance 0.001, the point (0.0004, 2,
    /// -0.0002) becomes (0, 2, 0).
    /// </summary>
    public static Point3d CleanPoint(Point3d point, double tolerance = -1)
    {
        if (tolerance < 0) tolerance = Tolerances.MicroTolerance;
        
        return new Point3d(
            Math.Abs(point.X) < tolerance ? 0.0 : point.X,
            Math.Abs(point.Y) < tolerance ? 0.0 : point.Y,
            Math.Abs(point.Z) < tolerance ? 0.0 : point.Z
        );
    }
}
