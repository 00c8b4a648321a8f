/*
 * Reshapes solid Breps for sheet-metal style work: it merges cylindrical faces that were split
 * along a straight seam, splits cylindrical faces that span more than a half turn, fillets bend
 * edges with radii chosen by bend direction, and answers related face and edge queries. Merging
 * and splitting run as repeated passes. Each pass finds the first face or pair that qualifies,
 * rebuilds the Brep through ReplaceFacesWithPatch, and the outer loop starts again on the new
 * Brep. Both passes use one tolerance from EstimateNoiseFloor, taken once from the input Brep.
 * Filleting gets each edge's direction from GetBendDirectionForNmBrep and turns it into a radius
 * through GetDirectionalBendRadii.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Geometry
{
    public static class BrepHelpers
    {
        /// <summary>
        /// Uses the loosest edge tolerance in the Brep as its measure of noise. A Brep with no
        /// edges gives 0, so the result falls back to AbsoluteTolerance.
        /// </summary>
        public static double EstimateNoiseFloor(Brep brep)
        {
            var maxEdgeTolerance = 0.0;
            foreach (var edge in brep.Edges)
            {
                if (edge.Tolerance > maxEdgeTolerance)
                    maxEdgeTolerance = edge.Tolerance;
            }

            return EstimateNoiseFloor(maxEdgeTolerance);
        }

        /// <summary>
        /// Scales the edge tolerance by the multiplier but never returns less than
        /// AbsoluteTolerance, so tight models still get a usable tolerance.
        /// </summary>
        public static double EstimateNoiseFloor(double maxEdgeTolerance)
        {
            return Math.Max(
                Tolerances.AbsoluteTolerance,
                maxEdgeTolerance * Tolerances.NoiseFloorEdgeToleranceMultiplier);
        }

        /// <summary>
        /// Merges one seam pair per pass until no pair qualifies. Each merge replaces two faces
        /// with one, so the original face count bounds the number of useful passes.
        /// </summary>
        public static Brep MergeSplitCylinderFaces(Brep brep)
        {
            var toleranceValue = EstimateNoiseFloor(brep);
            var current = brep;

            // The bound uses the original brep, not current. This caps the loop even if a merge
            // did not reduce the face count.
            for (var i = 0; i < brep.Faces.Count; i++)
            {
                var merged = TryMergeFirstSplitPair(current, toleranceValue);
                if (merged == null)
                    return current;

                current = merged;
            }

            return current;
        }

        public static Brep SplitReflexCylinderFaces(Brep brep)
        {
            var toleranceValue = EstimateNoiseFloor(brep);
            var current = brep;

            // Each split adds a face, so the loop is capped at the original face count plus one
            // passes rather than running until no reflex face remains.
            for (var i = 0; i < brep.Faces.Count + 1; i++)
            {
                var split = TrySplitFirstReflexFace(current, toleranceValue);
                if (split == null)
                    return current;

                current = split;
            }

            return current;
        }

        /// <summary>
        /// Returns the Brep after the first successful split, or null when no face qualifies. If a
        /// split attempt fails on one face, the search moves on to the next face instead of
        /// stopping.
        /// </summary>
        private static Brep TrySplitFirstReflexFace(Brep brep, double tolerance)
        {
            foreach (var face in brep.Faces)
            {
                // Faces closed in u or v are already full cylinders with no open span to measure,
                // and planar faces cannot be cylinders.
                if (face.IsClosed(0) || face.IsClosed(1) || face.IsPlanar(tolerance))
                    continue;

                // The cylinder fit uses at least ten times AbsoluteTolerance, so very tight noise
                // floors still accept a slightly imperfect cylinder.
                if (!face.TryGetFiniteCylinder(out var cylinder,
                        Math.Max(tolerance, Tolerances.AbsoluteTolerance * 10))
                    || !Tolerances.IsValidRadius(cylinder.Radius))
                    continue;
                if (!TryGetAngularSpan(face, cylinder, out var startAngle, out var span, out var frame))
                    continue;
                // A face counts as reflex only when its span exceeds a half turn by more than the
                // soft-edge angle. Spans near π are left alone.
                if (span <= Math.PI + Tolerances.SoftEdgeMaxTangentAngleRadians)
                    continue;

                // Cuts roughly halfway around from the start of the span, nudged back by half the
                // angle tolerance. For example, start 0.1 rad gives a cut at about 3.24 rad minus
                // that half tolerance.
                var cutAngle = startAngle + Math.PI - Tolerances.AngleToleranceRadians / 2;
                var split = SplitFaceAtAngle(brep, face, cylinder, frame, cutAngle, tolerance);
                if (split != null)
                    return split;
            }

            return null;
        }

        /// <summary>
        /// Measures how far around the axis the face's outer boundary reaches. It samples 7 points
        /// on each outer-loop edge, gives each point a polar angle in a frame perpendicular to the
        /// axis, and treats the largest empty gap between sorted angles as the part of the circle
        /// the face does not cover.
        /// </summary>
        private static bool TryGetAngularSpan(BrepFace face, Cylinder cylinder, out double startAngle, out double span,
            out Plane frame)
        {
            startAngle = 0;
            span = 0;

            var axis = cylinder.Axis;
            axis.Unitize();
            // The plane's X and Y axes are chosen by Plane from the axis alone. Angles are only
            // meaningful in this frame, which is why SplitFaceAtAngle receives the same frame
            // back.
            frame = new Plane(cylinder.BasePlane.Origin, axis);

            var angles = new List<double>();
            var outerLoop = face.OuterLoop;
            if (outerLoop == null)
                return false;

            foreach (var trim in outerLoop.Trims)
            {
                var edge = trim.Edge;
                if (edge == null)
                    continue;

                for (var sample = 0; sample <= 6; sample++)
                {
                    var relative = edge.PointAtNormalizedLength(sample / 6.0) - frame.Origin;
                    // Removes the component along the axis, leaving the perpendicular offset from
                    // the axis. Points on the axis itself have no angle and are skipped below.
                    var radial = relative - relative * axis * axis;

                    if (radial.Length < Tolerances.MicroTolerance)
                        continue;

                    var angle = Math.Atan2(radial * frame.YAxis, radial * frame.XAxis);
                    // Maps Atan2's range of (-π, π] into [0, 2π) so that sorting orders points
                    // once around the circle.
                    angles.Add(angle < 0 ? angle + 2 * Math.PI : angle);
                }
            }

            // Fewer than four usable samples cannot define a span reliably, so the face is
            // rejected.
            if (angles.Count < 4)
                return false;

            angles.Sort();

            // Starts with the wrap-around gap from the last angle back past 2π to the first.
            // Example: angles 0.1, 1.0, 2.0, 3.0, 4.0 give a wrap gap of about 2.38 rad. No
            // interior gap is larger, so the span is about 3.90 rad and it starts at 0.1.
            var largestGap = 2 * Math.PI - angles[angles.Count - 1] + angles[0];
            var gapAfter = angles[0];
            for (var i = 1; i < angles.Count; i++)
            {
                var gap = angles[i] - angles[i - 1];
                if (gap > largestGap)
                {
                    largestGap = gap;
                    gapAfter = angles[i];
                }
            }

            span = 2 * Math.PI - largestGap;
            startAngle = gapAfter;
            return span > 0;
        }

        private static Brep SplitFaceAtAngle(Brep brep, BrepFace face, Cylinder cylinder, Plane frame,
            double cutAngle, double tolerance)
        {
            var axis = cylinder.Axis;
            axis.Unitize();
            // Unit radial direction at the cut angle, built in the same frame TryGetAngularSpan
            // measured in, so the cut lands at the intended place on the face.
            var radial = frame.XAxis * Math.Cos(cutAngle) + frame.YAxis * Math.Sin(cutAngle);

            var minHeight = double.MaxValue;
            var maxHeight = double.MinValue;
            // Finds the face's extent along the axis from its bounding box corners, so the cutting
            // line covers the whole face height.
            foreach (var corner in face.GetBoundingBox(false).GetCorners())
            {
                var height = (corner - frame.Origin) * axis;
                minHeight = Math.Min(minHeight, height);
                maxHeight = Math.Max(maxHeight, height);
            }

            // Extends the line past the face by at least 1 unit, or 10% of the height. Heights 0
            // to 20 give padding 2 and a line from -2 to 22 along the axis, so the split curve
            // crosses the face fully.
            var padding = Math.Max(1.0, (maxHeight - minHeight) * 0.1);
            var point = frame.Origin + radial * cylinder.Radius;
            var cutCurve = new LineCurve(
                point + axis * (minHeight - padding),
                point + axis * (maxHeight + padding));

            // Splits a single-face copy rather than the original Brep. Only a result of exactly
            // two pieces is accepted before it is joined back in place of the original face.
            var splitBrep = face.DuplicateFace(false);
            if (splitBrep == null)
                return null;

            var halves = splitBrep.Faces[0].Split(new Curve[] { cutCurve }, tolerance);
            if (halves == null || halves.Faces.Count != 2)
                return null;

            return ReplaceFacesWithPatch(brep, new HashSet<int> { face.FaceIndex }, halves, tolerance);
        }

        private static Brep TryMergeFirstSplitPair(Brep brep, double tolerance)
        {
            // Cylinder fits are cached by face index only within one pass. Indices change after
            // each merge, so a new cache is built every call.
            var cylinderCache = new Dictionary<int, Cylinder?>();

            // Face-pair adjacency counts will tell us whether a pair is a lone connection, or part of an isolated pair.
            var facePairCounts = new Dictionary<(int, int), int>();

            // Counts the shared edges for every pair of distinct faces, keyed with the smaller
            // index first so (3,7) and (7,3) collide.
            foreach (var edge in brep.Edges)
            {
                var adjacent = edge.AdjacentFaces();
                if (adjacent.Length != 2 || adjacent[0] == adjacent[1])
                    continue;
                var key = (Math.Min(adjacent[0], adjacent[1]), Math.Max(adjacent[0], adjacent[1]));
                facePairCounts[key] = facePairCounts.TryGetValue(key, out var existing) ? existing + 1 : 1;
            }

            // Only edges which define an isolated pair should be considered cylinder-seam candidates, otherwise we’d try to “merge” along lots of normal edges.
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Interior)
                    continue;
                var adjacent = edge.AdjacentFaces();
                if (adjacent.Length != 2 || adjacent[0] == adjacent[1])
                    continue;

                var i = adjacent[0];
                var j = adjacent[1];
                var key = (Math.Min(i, j), Math.Max(i, j));
                // The lookup always finds the key, because the first loop counted every edge with
                // two distinct adjacent faces, which includes every edge reaching here.
                if (facePairCounts[key] != 1)
                    continue;

                // True cylinder seams are line-like and shared against two cylindrical surfaces with the same radius and axis.
                if (!IsSplitCylinderSeam(brep, edge, i, j, tolerance, cylinderCache))
                    continue;

                // Returns on the first pair that merges. If merging a candidate fails, the search
                // continues with later edges.
                var merged = MergePair(brep, i, j, tolerance);
                if (merged != null)
                    return merged;
            }

            return null;
        }

        /// <summary>
        /// Accepts an edge as a split seam only if all checks pass. The edge is straight, the two
        /// faces meet tangentially at its midpoint, neither face is planar, both fit cylinders, and
        /// the radii agree within tolerance. The axes must also be parallel or antiparallel and
        /// nearly coincident, and the edge must run along the axis.
        /// </summary>
        private static bool IsSplitCylinderSeam(Brep brep, BrepEdge edge, int i, int j,
            double tolerance, Dictionary<int, Cylinder?> cylinderCache)
        {
            if (!edge.EdgeCurve.IsLinear(tolerance))
                return false;

            var faceA = brep.Faces[i];
            var faceB = brep.Faces[j];

            var edgeMid = edge.EdgeCurve.PointAt(edge.EdgeCurve.Domain.Mid);
            var normalA = GeometryHelpers.GetFaceNormalAtPoint(faceA, edgeMid);
            var normalB = GeometryHelpers.GetFaceNormalAtPoint(faceB, edgeMid);
            if (normalA.IsZero || normalB.IsZero ||
                Vector3d.VectorAngle(normalA, normalB) > Tolerances.SoftEdgeMaxTangentAngleRadians)
                return false;

            if (faceA.IsPlanar(tolerance) || faceB.IsPlanar(tolerance))
                return false;

            if (!(FitCylinderCached(faceA, tolerance, cylinderCache) is { } cylinderA) ||
                !(FitCylinderCached(faceB, tolerance, cylinderCache) is { } cylinderB))
                return false;

            if (Math.Abs(cylinderA.Radius - cylinderB.Radius) > tolerance)
                return false;

            var axisA = cylinderA.Axis;
            var axisB = cylinderB.Axis;
            axisA.Unitize();
            axisB.Unitize();
            var axisAngle = Vector3d.VectorAngle(axisA, axisB);
            // Taking the smaller of the angle and its supplement lets axes that point in opposite
            // directions still count as parallel.
            if (Math.Min(axisAngle, Math.PI - axisAngle) > Tolerances.SoftEdgeMaxTangentAngleRadians)
                return false;

            // Builds finite lines from the center out to plus and minus 1000 times each axis
            // vector, so the line-distance helper can test whether the two axes coincide.
            var axisLineA = new Line(cylinderA.Center - cylinderA.Axis * 1000, cylinderA.Center + cylinderA.Axis * 1000);
            var axisLineB = new Line(cylinderB.Center - cylinderB.Axis * 1000, cylinderB.Center + cylinderB.Axis * 1000);
            if (CurveHelpers.GetMinimumDistanceBetweenLines(axisLineA, axisLineB, out _, out _) > tolerance)
                return false;

            var edgeDirection = edge.EdgeCurve.PointAtEnd - edge.EdgeCurve.PointAtStart;
            // A closed or zero-length edge has no direction and is rejected.
            if (!edgeDirection.Unitize())
                return false;
            var seamAngle = Vector3d.VectorAngle(edgeDirection, axisA);
            return Math.Min(seamAngle, Math.PI - seamAngle) <= Tolerances.SoftEdgeMaxTangentAngleRadians;
        }

        private static Cylinder? FitCylinderCached(BrepFace face, double tolerance,
            Dictionary<int, Cylinder?> cache)
        {
            if (cache.TryGetValue(face.FaceIndex, out var cached))
                return cached;

            // Failed fits are cached as null too, so a face that will not fit is not refitted for
            // every edge it touches.
            var result = SurfaceHelpers.TryGetCylinderCandidate(face, tolerance, out var c) ? (Cylinder?)c : null;
            cache[face.FaceIndex] = result;
            return result;
        }

        private static Brep MergePair(Brep brep, int i, int j, double tolerance)
        {
            var merged = BuildMergedPatch(brep, i, j, tolerance);
            // Only a patch that is a single face is accepted. Anything else leaves the Brep
            // unchanged for this pair.
            return merged == null || merged.Faces.Count != 1
                ? null
                : ReplaceFacesWithPatch(brep, new HashSet<int> { i, j }, merged, tolerance);
        }

        /// <summary>
        /// Swaps the given faces for the patch and keeps the result only if it is still a single,
        /// valid, closed solid whose volume stays within 0.1% of the original. Otherwise it returns
        /// null and the caller keeps the Brep it had.
        /// </summary>
        private static Brep ReplaceFacesWithPatch(Brep brep, HashSet<int> facesToRemove, Brep patch, double tolerance)
        {
            var keep = new List<int>(brep.Faces.Count - facesToRemove.Count);
            for (var faceIndex = 0; faceIndex < brep.Faces.Count; faceIndex++)
            {
                if (!facesToRemove.Contains(faceIndex))
                    keep.Add(faceIndex);
            }

            var sub = brep.DuplicateSubBrep(keep);
            if (sub == null)
                return null;

            // Joins at twice the tolerance to allow for small gaps between the patch edges and the
            // remaining faces.
            var joined = Brep.JoinBreps(new[] { sub, patch }, tolerance * 2);
            if (joined == null || joined.Length != 1)
                return null;

            var result = joined[0];
            if (!result.IsValid || !result.IsSolid)
                return null;

            // The solid is flipped to point outward so that the volume comparison below uses a
            // consistent sign.
            if (result.SolidOrientation == BrepSolidOrientation.Inward)
                result.Flip();

            var originalVolume = brep.GetVolume();
            var resultVolume = result.GetVolume();
            // Example: an original volume of 1000 accepts results from 999 to 1001. A non-positive
            // original volume always rejects the change.
            if (originalVolume <= 0 || Math.Abs(resultVolume - originalVolume) > Math.Abs(originalVolume) * 0.001)
                return null;

            return result;
        }

        /// <summary>
        /// Rebuilds the two faces as one ruled surface. The boundary of the pair must consist of
        /// exactly two straight sides and curved parts that join into exactly two profile curves,
        /// which are then lofted together.
        /// </summary>
        private static Brep BuildMergedPatch(Brep brep, int i, int j, double tolerance)
        {
            var pair = brep.DuplicateSubBrep(new[] { i, j });
            if (pair == null)
                return null;

            // Takes both outer and inner naked edges of the two-face sub-Brep, which together form
            // the boundary of the combined patch.
            var boundary = pair.DuplicateNakedEdgeCurves(true, true);
            if (boundary == null || boundary.Length == 0)
                return null;

            var spines = new List<Curve>();
            var profiles = new List<Curve>();
            foreach (var curve in boundary)
            {
                if (curve.IsLinear(tolerance))
                    spines.Add(curve);
                else
                    profiles.Add(curve);
            }

            if (spines.Count != 2 || profiles.Count == 0)
                return null;

            var joinedProfiles = Curve.JoinCurves(profiles, tolerance * 2);
            if (joinedProfiles == null || joinedProfiles.Length != 2)
                return null;

            var profileA = joinedProfiles[0];
            var profileB = joinedProfiles[1];

            // Rejects the merge when the profile's arc length divided by the radius exceeds about
            // π. Radius 5 with length 10 gives 2 rad and proceeds, while length 16 gives 3.2 rad
            // and is rejected.
            if (SurfaceHelpers.TryGetCylinderCandidate(pair.Faces[0], tolerance, out var cyl) && cyl.Radius > 0 &&
                profileA.GetLength() / cyl.Radius > Math.PI - Tolerances.AngleToleranceRadians)
                return null;

            // Reverses the second profile when its end is nearer the first profile's start than
            // its own start is, so the rulings run between matching ends and do not cross.
            if (profileA.PointAtStart.DistanceTo(profileB.PointAtStart) >
                profileA.PointAtStart.DistanceTo(profileB.PointAtEnd))
                profileB.Reverse();

            var loft = NurbsSurface.CreateRuledSurface(profileA, profileB);
            return loft != null ? Brep.CreateFromSurface(loft) : null;
        }

        /// <summary>
        /// Counts every loop that is not an outer loop as a hole and gathers their edges without
        /// duplicates. It returns false with empty outputs for a null face or a face without loops.
        /// </summary>
        public static bool FaceHasHoles(BrepFace face, out int holeCount, out List<BrepEdge> holeEdges)
        {
            holeCount = 0;
            holeEdges = new List<BrepEdge>();
            if (face == null)
                return false;

            var loops = face.Loops;
            if (loops == null || loops.Count < 1)
                return false;

            foreach (var loop in loops)
            {
                if (loop == null || loop.LoopType == BrepLoopType.Outer) continue;

                holeCount++;
                foreach (var trim in loop.Trims)
                {
                    if (trim == null) continue;
                    var edge = trim.Edge;
                    if (edge == null) continue;
                    if (!holeEdges.Contains(edge))
                        holeEdges.Add(edge);
                }
            }

            return holeCount > 0;
        }

        /// <summary>
        /// Decides from the two face normals and a probe direction into face A. The angle between
        /// the normals, from 0 to 180 degrees, is returned negative whenever the result is false.
        /// It returns false with angle 0 when the edge tangent, a normal or the probe direction
        /// cannot be unitized.
        /// </summary>
        public static bool IsDihedralAngleConvex(EdgeNode node, out double angleDegrees)
        {
            var faceForProbe = node.FaceA.Face3D;
            var midPoint = node.AnchorPoint;

            var edgeDir = node.EdgeCurve.TangentAtStart;
            var normalA = node.FaceA.FaceNormal;
            var normalB = node.FaceB.FaceNormal;
            angleDegrees = 0.0;

            if (!edgeDir.Unitize() || !normalA.Unitize() || !normalB.Unitize())
                return false;

            var testPerp = Vector3d.CrossProduct(edgeDir, normalA);
            if (!testPerp.Unitize())
                return false;

            var edgeLength = node.EdgeCurve.GetLength();
            // The probe step is one millionth of the edge length, small enough to stay next to the
            // edge on face A.
            testPerp *= edgeLength * 0.000001;
            var testPoint = midPoint + testPerp;

            faceForProbe.ClosestPoint(testPoint, out var uEval, out var vEval);
            var pfr = faceForProbe.IsPointOnFace(uEval, vEval);

            // If the probe did not land inside face A, the direction is reversed so that testPerp
            // points into face A. The test point is not recomputed.
            if (pfr != PointFaceRelation.Interior)
                testPerp.Reverse();

            var dot = normalA * normalB;
            // Clamps the dot product because rounding can push it slightly past ±1, where Acos
            // would return NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));

            var angleRad = Math.Acos(dot);
            var angleDeg = RhinoMath.ToDegrees(angleRad);

            var crossCheck = testPerp * normalB;
            // True when face B's normal has a positive component along the direction into face A.
            var isConvex = crossCheck > 0;

            if (!isConvex)
                angleDeg = -angleDeg;

            angleDegrees = angleDeg;
            return isConvex;
        }

        /// <summary>
        /// Fillets every non-soft edge found by the adjacency graph with a radius chosen by its
        /// bend direction, in one Rhino call. Edges with a non-positive radius or an index outside
        /// the Brep are reported in failedEdges. Excluded edges are dropped without being reported.
        /// Failures throw with diagnostic text listing the edges and likely overlaps.
        /// </summary>
        public static Brep CreateFilletBendEdges(Brep brep, double thickness, double bendRadius, int[] edgesToExclude, out List<int> failedEdges)
        {
            failedEdges = new List<int>();

            if (brep == null)
                throw new ArgumentNullException(nameof(brep), "Input brep cannot be null");

            if (!brep.IsValid)
                throw new ArgumentException("Input brep is not valid", nameof(brep));

            var aag = new AttributedAdjacencyGraph(brep, 0);

            if (aag == null || aag.Edges == null)
                throw new InvalidOperationException("Failed to create AttributedAdjacencyGraph");

            var radii = GetDirectionalBendRadii(aag.Edges, thickness, bendRadius);

            // With no candidate edges, a copy is returned so that the caller never gets back the
            // input instance.
            if (radii.Count == 0)
                return brep.DuplicateBrep();

            var edgeIndices = new List<int>();
            var radiiValues = new List<double>();

            foreach (var kvp in radii)
            {
                var edgeIndex = kvp.Key;
                var radiusValue = kvp.Value;

                if (radiusValue <= 0)
                {
                    failedEdges.Add(edgeIndex);
                    continue;
                }

                if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count)
                {
                    failedEdges.Add(edgeIndex);
                    continue;
                }

                edgeIndices.Add(edgeIndex);
                radiiValues.Add(radiusValue);
            }

            if (edgeIndices.Count == 0)
                return brep.DuplicateBrep();

            foreach (var excludedEdge in edgesToExclude)
            {
                // Removes only the first occurrence of each excluded index. The two parallel lists
                // are kept aligned by removing at the same position.
                var index = edgeIndices.IndexOf(excludedEdge);
                if (index >= 0)
                {
                    edgeIndices.RemoveAt(index);
                    radiiValues.RemoveAt(index);
                }
            }

            Brep[] fillets;

            try
            {
                // Passing the same radii as start and end values gives each fillet a constant
                // radius along its edge.
                fillets = Brep.CreateFilletEdges(
                    brep,
                    edgeIndices.ToArray(),
                    radiiValues.ToArray(),
                    radiiValues.ToArray(),
                    BlendType.Fillet,
                    RailType.RollingBall,
                    Tolerances.AbsoluteTolerance);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Batch filleting failed for {edgeIndices.Count} edge(s). " +
                    "This may indicate geometry instability, tolerance issues, or incompatible bend radii.\n" +
                    DescribeFilletConflicts(brep, edgeIndices, radiiValues) +
                    DescribeFilletEdges(brep, edgeIndices, radiiValues), ex);
            }

            if (fillets == null || fillets.Length == 0)
            {
                failedEdges.AddRange(edgeIndices);
                throw new InvalidOperationException(
                    $"Filleting operation returned no results for {edgeIndices.Count} edge(s). " +
                    $"The requested fillet radius likely does not fit the adjacent faces at thickness ({thickness}) " +
                    $"and bend radius ({bendRadius}) - try a smaller bend radius, or check for flanges/reliefs " +
                    $"narrower than the resulting fillet radius.\n" +
                    DescribeFilletConflicts(brep, edgeIndices, radiiValues) +
                    DescribeFilletEdges(brep, edgeIndices, radiiValues));
            }

            if (fillets.Length == 1)
                return fillets[0];

            // Several pieces are joined into one Brep. If the join yields nothing, the first piece
            // is returned on its own.
            var joinedFillets = Brep.JoinBreps(fillets, Tolerances.AbsoluteTolerance);
            return joinedFillets != null && joinedFillets.Length > 0 ? joinedFillets[0] : fillets[0];
        }

        private static string DescribeFilletEdges(Brep brep, List<int> edgeIndices, List<double> radii)
        {
            var lines = edgeIndices.Select((edgeIndex, i) =>
            {
                var edge = brep.Edges[edgeIndex];
                var facesStr = string.Join(",", edge.AdjacentFaces());
                return $"  edge {edgeIndex}: radius={radii[i]:F4}, length={edge.GetLength():F4}, faces=[{facesStr}]";
            });
            return string.Join("\n", lines);
        }

        /// <summary>
        /// For every pair of filleted edges that share an adjacent face, measures from the midpoint
        /// of the first edge to the closest point on the second. It warns when that distance is
        /// less than the two radii combined. Example: radii 2 and 3 with the edges 4 apart need 5,
        /// so a warning is added.
        /// </summary>
        private static string DescribeFilletConflicts(Brep brep, List<int> edgeIndices, List<double> radii)
        {
            var warnings = new List<string>();
            for (var i = 0; i < edgeIndices.Count; i++)
            {
                var edgeI = brep.Edges[edgeIndices[i]];
                var facesI = edgeI.AdjacentFaces();
                for (var j = i + 1; j < edgeIndices.Count; j++)
                {
                    var edgeJ = brep.Edges[edgeIndices[j]];
                    var facesJ = edgeJ.AdjacentFaces();
                    if (!facesI.Intersect(facesJ).Any())
                        continue;

                    var midI = edgeI.PointAtNormalizedLength(0.5);
                    using var crv = edgeJ.DuplicateCurve();
                    crv.ClosestPoint(midI, out var t);
                    var dist = midI.DistanceTo(crv.PointAt(t));
                    var needed = radii[i] + radii[j];

                    if (dist < needed)
                        warnings.Add(
                            $"  edges {edgeIndices[i]} and {edgeIndices[j]} share a face and are only " +
                            $"{dist:F4} apart, but need {needed:F4} of combined fillet radius " +
                            $"({radii[i]:F4} + {radii[j]:F4}) - the fillets would overlap. The face between " +
                            "them is too narrow for this bend radius at this thickness.");
                }
            }

            // Returns an empty string when no pair conflicts, so the caller can always concatenate
            // the result.
            return warnings.Count == 0 ? "" : "Likely conflicting edge pairs:\n" + string.Join("\n", warnings) + "\n";
        }

        /// <summary>
        /// Returns the first planar face in offsetBrep that is parallel or antiparallel to the root
        /// face and whose bounding box center lies about one thickness away along the root normal.
        /// Example: thickness 2 and a measured distance of 1.98 match only if the distance
        /// tolerance exceeds 0.02. It throws when no face matches.
        /// </summary>
        public static int FindOppositeFaceIndex(Brep originalBrep, int rootFaceIndex, Brep offsetBrep,
            double estimatedThickness)
        {
            // Copies the root face into its own Brep before evaluating its normal and center.
            var rootBrepFace = originalBrep.Faces[rootFaceIndex].DuplicateFace(false).Faces[0];
            var rootNormal = rootBrepFace.NormalAt(0.5, 0.5);
            var rootCenter = rootBrepFace.GetBoundingBox(true).Center;
            var normalThreshold = Tolerances.NormalSimilarityThreshold;
            var distanceTolerance = Tolerances.ThicknessFaceDistanceTolerance;

            for (var i = 0; i < offsetBrep.Faces.Count; i++)
            {
                var face = offsetBrep.Faces[i];

                if (!face.IsPlanar(Tolerances.AbsoluteTolerance))
                    continue;

                var faceNormal = face.NormalAt(0.5, 0.5);
                var faceCenter = face.GetBoundingBox(true).Center;

                if (!faceNormal.IsValid || !rootNormal.IsValid)
                    continue;

                // Uses the absolute dot product so faces whose normals point the opposite way
                // still match.
                if (Math.Abs(faceNormal * rootNormal) < normalThreshold)
                    continue;

                var normalDistance = Math.Abs((faceCenter - rootCenter) * rootNormal);
                if (Math.Abs(normalDistance - estimatedThickness) < distanceTolerance)
                    return i;
            }

            throw new InvalidOperationException("Opposite face not found in offset Brep.");
        }

        /// <summary>
        /// Walks face adjacency depth-first from the root, then joins copies of the faces in that
        /// visiting order. Faces not connected to the root are left out. Only the first joined
        /// piece is returned.
        /// </summary>
        public static Brep RebuildBrepByConnectivityDepthFirst(Brep brep, int rootFaceIndex)
        {
            if (brep == null || rootFaceIndex < 0 || rootFaceIndex >= brep.Faces.Count)
                throw new ArgumentOutOfRangeException(nameof(rootFaceIndex), "Invalid root face index.");

            var visited = new HashSet<int>();
            var stack = new Stack<int>();
            var orderedFaceIndices = new List<int>();

            stack.Push(rootFaceIndex);
            // Faces are marked visited when pushed, not when popped, so each face enters the stack
            // at most once.
            visited.Add(rootFaceIndex);

            while (stack.Count > 0)
            {
                var currentIndex = stack.Pop();
                orderedFaceIndices.Add(currentIndex);

                var currentFace = brep.Faces[currentIndex];
                foreach (var adjIndex in currentFace.AdjacentFaces())
                {
                    if (!visited.Contains(adjIndex))
                    {
                        visited.Add(adjIndex);
                        stack.Push(adjIndex);
                    }
                }
            }

            var newBreps = orderedFaceIndices.Select(index => brep.Faces[index].DuplicateFace(false)).ToArray();
            var joinedBreps = Brep.JoinBreps(newBreps, Tolerances.AbsoluteTolerance);

            if (joinedBreps == null || joinedBreps.Length == 0)
                throw new InvalidOperationException("Failed to rebuild Brep based on connectivity.");

            var rebuiltBrep = joinedBreps[0];
            return rebuiltBrep;
        }

        /// <summary>
        /// Finds the edge's bend direction from the signed angle between the two face normals at
        /// the edge midpoint, measured about the edge tangent. The tangent is first oriented by
        /// probing which side of the edge face A lies on. A positive angle gives Down, and zero or
        /// negative gives Up.
        /// </summary>
        public static BendDirection GetBendDirectionForNmBrep(EdgeNode eNode)
        {
            var mPoint = eNode.EdgeCurve.PointAt(eNode.EdgeCurve.Domain.Mid);
            var mTangent = eNode.EdgeCurve.TangentAt(eNode.EdgeCurve.Domain.Mid);
            var faceA = eNode.FaceA;
            var faceB = eNode.FaceB;

            // A failed closest-point search leaves that normal as a zero vector rather than
            // throwing.
            var normalA = faceA.Face3D.UnderlyingSurface().ClosestPoint(mPoint, out var a1, out var a2)
                ? faceA.Face3D.NormalAt(a1, a2)
                : Vector3d.Zero;
            var normalB = faceB.Face3D.UnderlyingSurface().ClosestPoint(mPoint, out var b1, out var b2)
                ? faceB.Face3D.NormalAt(b1, b2)
                : Vector3d.Zero;

            var perp = Vector3d.CrossProduct(mTangent, normalA);
            // Steps 20 times AbsoluteTolerance sideways from the midpoint, perpendicular to both
            // the tangent and face A's normal.
            var testPointUp = mPoint + perp * (Tolerances.AbsoluteTolerance * 20);

            faceA.Face3D.ClosestPoint(testPointUp, out var u, out var v);
            // When the probe lands inside face A, the tangent is reversed. This fixes its
            // orientation relative to face A before the signed angle is measured.
            if (faceA.Face3D.IsPointOnFace(u, v, Tolerances.AbsoluteTolerance) == PointFaceRelation.Interior)
                mTangent.Reverse();

            return GeometryHelpers.SignedAngle3d(normalA, normalB, mTangent) > 0
                ? BendDirection.Down
                : BendDirection.Up;
        }

        /// <summary>
        /// Maps each non-soft edge to a fillet radius keyed by its Brep edge index. After the
        /// direction swap below, Up gets bendRadius and Down gets thickness plus bendRadius.
        /// Example: thickness 1.5 and bend radius 2 give 2 and 3.5. Any other direction maps to 0,
        /// which the caller reports as a failed edge.
        /// </summary>
        private static Dictionary<int, double> GetDirectionalBendRadii(List<EdgeNode> edges, double thickness,
            double bendRadius)
        {
            var radiiDict = new Dictionary<int, double>();

            foreach (var eNode in edges)
            {
                // The direction is computed before the soft-edge check, so soft edges are also
                // evaluated before being skipped.
                var bendDirection = GetBendDirectionForNmBrep(eNode);
                if (eNode.IsSoftEdge(Tolerances.AngleToleranceRadians))
                    continue;

                // Swaps Up and Down from GetBendDirectionForNmBrep before choosing the radius.
                if (bendDirection == BendDirection.Up)
                    bendDirection = BendDirection.Down;
                else if (bendDirection == BendDirection.Down)
                    bendDirection = BendDirection.Up;

                // Dictionary.Add throws if two edge nodes share a BrepEdgeId, so each id must
                // appear only once in the list.
                if (bendDirection == BendDirection.Up)
                    radiiDict.Add(eNode.BrepEdgeId, bendRadius);
                else if (bendDirection == BendDirection.Down)
                    radiiDict.Add(eNode.BrepEdgeId, thickness + bendRadius);
                else
                    radiiDict.Add(eNode.BrepEdgeId, 0);
            }

            return radiiDict;
        }
    }
}
