/*
 * Thickens a Brep into a shell. Each face is offset by a distance, ruled strips are built between
 * each naked boundary edge and its offset edge, and the copy, the offset faces and the strips are
 * joined into one result. OffsetFilletedBrep drives this: it classifies a topology graph of a
 * copy, calls PerformanceOffsetFace per graph face, then ProcessFaceLoops, which pairs loop curves
 * from GetLoopCurves and lofts them in CreateSideSurface. PerformanceOffsetFace takes shortcuts
 * for cylinders (radial scaling) and planes (translation) before the general offset.
 * CreateExtrudedProfileFromCurve is separate: it closes a curve against its planar offset and
 * extrudes the outline.
 */
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Utils;
using GalneVio.Core.Domain;
using GalneVio.Core.Utils.Buckets;
using GalneVio.Core.Classification;
using GalneVio.Core.Graph;


namespace GalneVio.Core.Geometry
{
    public static class PerformanceOffset
    {
        public static Brep OffsetFilletedBrep(Brep brep, double distance, double bendRadii)
        {
            ArgumentNullException.ThrowIfNull(brep);

            try
            {
                // The copy is both the source of faces to offset and the first piece handed to the
                // join below, so the caller's brep is left as passed in.
                var offsetBrep  = brep.DuplicateBrep(); 
                
                var graph = new TopologyGraph(offsetBrep);
                
                var classificationTypes = new[]
                {
                    ClassificationType.Base, 
                    ClassificationType.SideIndices, 
                    ClassificationType.BendDirection
                }; 

                var classifier = new TopologyGraphClassifierService(graph, classificationTypes);
                // Classification runs over the graph built from the copy before any face is
                // offset.
                classifier.Classify();

                List<Brep> offsetBreps = new(graph.Faces.Count + 1); // +1 for original
                List<Brep> sideBreps = new(graph.Faces.Count * 4);
                
                foreach (var face in graph.Faces)
                {
                    // FaceIndex maps a graph node back to the face of the copied brep, so graph
                    // and brep must come from the same instance.
                    var originalFace = offsetBrep.Faces[face.Value.FaceIndex];
                    var offsetFace = PerformanceOffsetFace(originalFace, distance);
                    // A face that yields no offset also gets no side strips.
                    if (offsetFace == null) continue;
                    
                    offsetBreps.Add(offsetFace);
                    
                    ProcessFaceLoops(originalFace, offsetFace, sideBreps);

                }

                if (offsetBreps.Count == 0)
                    throw new InvalidOperationException("No offset breps were created.");
               
                // Join the breps to form a single closed Brep
                var allPieces = new List<Brep>(offsetBreps.Count + sideBreps.Count + 1) {offsetBrep};
                // Piece order is the copy first, then offset faces, then side strips.
                allPieces.AddRange(offsetBreps);
                allPieces.AddRange(sideBreps);
                
                var joinedBreps = Brep.JoinBreps(allPieces, Tolerances.AbsoluteTolerance);
                
                
                if (joinedBreps == null || joinedBreps.Length == 0)
                    throw new InvalidOperationException("Failed to join offset breps.");
                    
                // Only the first joined piece is returned; if the join leaves several disconnected
                // pieces, the rest are dropped.
                var result = joinedBreps[0];
                // Join remaining naked edges
                result.JoinNakedEdges(Tolerances.AbsoluteTolerance);
                
                return result;
            }
            catch (Exception ex)
            {
                // Every failure, including the InvalidOperationExceptions above, is rewrapped as a
                // plain Exception with the original kept as inner exception.
                throw new Exception("Failed to convert Non-Manifold Brep to Sheet. " + ex.Message, ex);
            }

        }


        
        /// <summary>
        /// Loops are paired by index, so this relies on the offset face (its first face only)
        /// keeping the loop order of the original; loops past the shorter count are ignored.
        /// </summary>
        private static void ProcessFaceLoops(BrepFace originalFace, Brep offsetFace, List<Brep> sideBreps)
        {
            var originalLoops = originalFace.Loops;
            var offsetLoops = offsetFace.Faces[0].Loops;
            //get the min number of loops in the original face and the offset face
            var maxLoopCount = Math.Min(originalLoops.Count, offsetLoops.Count);
            for (var i = 0; i < maxLoopCount; i++)
            {
                var originalLoop = originalLoops[i];
                // Only outer and inner loops become strip boundaries; other loop types are
                // skipped.
                if (originalLoop.LoopType != BrepLoopType.Outer && originalLoop.LoopType != BrepLoopType.Inner)
                    continue;
                var originalCurves = GetLoopCurves(originalLoop);
                var offsetCurves = GetLoopCurves(offsetLoops[i]);
                
                // A loop whose curve counts differ between original and offset is skipped entirely
                // rather than partly stripped.
                if(originalCurves.Count != offsetCurves.Count) continue; // Skip if the number of curves does not match
                
                for(var j=0; j<originalCurves.Count; j++)
                {
                    var trim = originalLoop.Trims[j];
                    // Edges shared with another face get no strip; only sheet boundary edges do.
                    // For a lone flat plate with a four-edge outer loop, all four edges are naked,
                    // giving four strips.
                    if(trim.Edge == null || trim.Edge.Valence != EdgeAdjacency.Naked) continue; // Skip if the edge is not naked
                    
                    var sideBrep = CreateSideSurface(originalCurves[j], offsetCurves[j]);
                    if(sideBrep != null)
                        sideBreps.Add(sideBrep);
                }
            }
        }
        
        /// <summary>
        /// Each curve is flipped when its trim is reversed, so curves run in loop order and an
        /// original curve and its offset partner point the same way for ruling. Trims without an
        /// edge are skipped, so the list can be shorter than the trim count.
        /// </summary>
        private static List<Curve> GetLoopCurves(BrepLoop loop)
        {
            var curves = new List<Curve>(loop.Trims.Count);
            foreach (var trim in loop.Trims) { 
                var edge = trim.Edge;
                if (edge != null)
                {
                    var curve = edge.DuplicateCurve();
                    if (trim.IsReversed())
                        curve.Reverse();
                    curves.Add(curve);
                }
            }
            
            return curves;
        }
       
        /// <summary>
        /// Returns a brep from a ruled surface between the two curves; if that is missing or
        /// invalid, a straight two-curve loft is tried, and null is returned when both fail.
        /// </summary>
        private static Brep CreateSideSurface(Curve curve1, Curve curve2)
        {
            // Use ruled surface (straight loft between corresponding points)
            var sideSurface = NurbsSurface.CreateRuledSurface(curve1, curve2);
            if (sideSurface != null && sideSurface.IsValid)
                return sideSurface.ToBrep();
            
            // Fall back to a straight loft
            var loftCurves = new List<Curve> { curve1, curve2 };
            var loft = Brep.CreateFromLoft(loftCurves, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            return loft != null && loft.Length != 0 ? loft[0] : null;
        }
       
        /// <summary>
        /// A negative tolerance selects a tenth of the absolute tolerance, e.g. 0.01 becomes 0.001.
        /// Argument exceptions pass through unwrapped; all other failures are rethrown with the
        /// face index in the message.
        /// </summary>
        public static Brep PerformanceOffsetFace(BrepFace face, double distance, double tolerance = -1)
        {
            if (face == null)
                throw new ArgumentNullException(nameof(face), "Input face cannot be null");

            // Use provided tolerance or default
            tolerance = tolerance < 0 ? Tolerances.AbsoluteTolerance/10 : tolerance;

            Brep brep;
            BrepFace newFace;
            
            try
            {
                // The face is copied into its own one-face brep, so each shortcut below transforms
                // that single face and not the whole parent.
                brep = face.DuplicateFace(false);
                if (brep == null || brep.Faces.Count == 0)
                    throw new InvalidOperationException($"Failed to duplicate face (ID: {face.FaceIndex})");
                
                newFace = brep.Faces[0];

                // Check for cylinder case
                if (newFace.TryGetFiniteCylinder(out var cyl, tolerance))
                {
                    var newBrep = newFace.Brep.DuplicateBrep();
                    if(newBrep == null)
                        throw new InvalidOperationException("Failed to duplicate cylinder brep for offset");
                    //Check convex or concave
                    // Get surface normal at the face midpoint
                    var refPoint = newFace.PointAt(0.5, 0.5);
                    // The normal and point are sampled at parameter (0.5, 0.5) and compared
                    // against the cylinder axis to choose the sign of the radius change.
                    var normal = newFace.NormalAt(0.5, 0.5);
                    
                    // Remove the axial component of the vector from the axis origin to the reference point
                    var axisDir = cyl.Axis;
                    axisDir.Unitize();
                    var point3d = refPoint;
                    var axisPoint = cyl.BasePlane.Origin;
                    var vectorToPoint = point3d - axisPoint;
                    var dotProduct = Vector3d.Multiply(vectorToPoint, axisDir);
                    // Subtracting the axial part leaves the perpendicular vector from the axis to
                    // the sampled point.
                    var radialVector = vectorToPoint - dotProduct * axisDir;
        
                    // Check if normal is pointing towards or away from the axis
                    var directionToAxis = radialVector;
                    directionToAxis.Unitize();
                    var dot = Vector3d.Multiply(normal, directionToAxis);

                    // Adjust distance sign based on curvature
                    double radiusDistance = dot > 0 ? distance : distance * -1;
               
                    // Scaling about the base plane by (r + d) / r moves the surface radially. E.g.
                    // radius 10 and distance 2 give 1.2 when dot > 0, and 0.8 otherwise.
                    var dScale = (cyl.Radius + radiusDistance) / cyl.Radius;
                    // The third factor is 1, so length along the axis is kept and only radial
                    // distances change.
                    newBrep.Transform(Transform.Scale(cyl.BasePlane, dScale, dScale, 1));
                    return newBrep;
                }
                
                // Check for planar case
                if (newFace.IsPlanar(tolerance))
                {
                    var normal = GeometryHelpers.GetFaceNormalAtPoint(newFace, newFace.PointAt(0.5, 0.5));
                    if (!normal.Unitize())
                        throw new InvalidOperationException("Failed to get unit normal for planar face");
                    
                    var newBrep = newFace.Brep.DuplicateBrep();
                    if(newBrep == null)
                        throw new InvalidOperationException("Failed to duplicate planar brep for offset");
                    
                    
                    // A plane is offset by a rigid move of distance along its unit normal, keeping
                    // its trims unchanged.
                    newBrep.Transform(Transform.Translation(normal*distance));
                    
                    if(!newBrep.IsValid)
                        throw new InvalidOperationException("Planar offset operation resulted in an invalid brep");
                    
                    return newBrep;
                }

                // General offset case

                var offsetBrep = Brep.CreateFromOffsetFace(
                    newFace,
                    distance,
                    tolerance,
                    bothSides: false,
                    createSolid: false);
                        
                if (offsetBrep == null || offsetBrep.Faces.Count == 0)
                    throw new InvalidOperationException($"Failed to create general offset for face (ID: {face.FaceIndex})");
                
                // Post-process: shrink faces if possible
                if (offsetBrep.Faces.Count > 0)
                {
                    // Shrinking trims the underlying surfaces to the region the trims actually
                    // use.
                    offsetBrep.Faces.ShrinkFaces();
                }
                        
                return offsetBrep;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException || ex is ArgumentException))
            {
                throw new Exception($"Failed to offset face (ID: {face.FaceIndex}): {ex.Message}", ex);
            }

        }
        
        public static Brep CreateExtrudedProfileFromCurve(Curve curve, double offset, Plane referencePlane, double depth)
        {
            
            // The curve is offset within the reference plane with no corner filling, and only the
            // first resulting curve is used.
            var baseCurve = curve.Offset(referencePlane, offset, Tolerances.AbsoluteTolerance, CurveOffsetCornerStyle.None)[0];
            if (baseCurve == null || !baseCurve.IsValid)
                throw new InvalidOperationException("Failed to create second filled curves.");

            var p1Start = curve.PointAtStart; 
            var p2Start = baseCurve.PointAtStart;
            // The start and end connector lines bridge the two curves so the four pieces can join
            // into one closed outline. E.g. an open arc offset by 2 yields a band 2 wide.
            var lineStart = new Line(p1Start, p2Start);
            var nurbsStart = lineStart.ToNurbsCurve();
 
            var p1End = curve.PointAtEnd;
            var p2End = baseCurve.PointAtEnd;
            var lineEnd = new Line(p1End, p2End);
            var nurbsEnd = lineEnd.ToNurbsCurve();

            var curveList = new List<Curve> 
            {
                curve, 
                baseCurve, 
                nurbsStart, 
                nurbsEnd
            };
            
            var joinedCurves = Curve.JoinCurves(curveList, Tolerances.AbsoluteTolerance); 

            var joinedCurve = joinedCurves[0];
            
            // Planarity is checked before closure, because the extrusion needs a planar outline.
            if (!joinedCurve.IsPlanar())
            {
                throw new InvalidOperationException("The base curve needs to be planar");
            }

            if (joinedCurve == null || !joinedCurve.IsClosed)
            {
                throw new InvalidOperationException("Failed to join filleted curves.");
            }

            //Extrude the joined curve to create a brep
            var extrusion = Extrusion.Create(joinedCurve, depth, true);
            // The outline is extruded by depth with capping enabled, so the profile ends are
            // closed.
            return extrusion.ToBrep() ?? throw new InvalidOperationException("Failed to create extrusion from joined curves.");
        }
       
    }
}
