/*
 * Repairs and fillets closed Breps. One pass merges pairs of matching cylindrical faces that meet
 * along a single straight seam into one ruled face. Another pass splits a cylindrical face
 * spanning more than a half turn into two. Both passes rebuild the solid through ReplaceFaces,
 * which keeps a result only if it joins into one valid solid whose volume stays within 0.1% of the
 * input. FilletEdges builds a FaceGraph, turns each link's bend direction into a radius through
 * ComputeBendCompensations and GetBendDirection, and passes the remaining edges to Rhino's
 * rolling-ball fillet. Other helpers match a source face to a face of another Brep by a sampled
 * interior point, orient the target to agree, or gather a connected face set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Nesting
{
    internal static class FilletRepair
    {
        /// <summary>
        /// Takes the largest edge tolerance and passes it through MinimumTolerance. A Brep with no
        /// edges, or with all edge tolerances at zero, therefore still gets the absolute model
        /// tolerance as a floor.
        /// </summary>
        public static double MaxEdgeTolerance(Brep brep)
        {
            double tolerance = 0.0;
            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge.Tolerance > tolerance)
                    tolerance = edge.Tolerance;
            }
            return FilletRepair.MinimumTolerance(tolerance);
        }

        /// <summary>
        /// The result is never below the absolute tolerance; above that floor it is the given
        /// tolerance scaled by ArcSmoothing. For example, with an absolute tolerance of 0.01 and a
        /// factor of 2, an edge tolerance of 0.003 gives max(0.01, 0.006) = 0.01, while 0.02 gives
        /// 0.04.
        /// </summary>
        public static double MinimumTolerance(double tolerance)
        {
            return System.Math.Max(UnitSettings.AbsoluteTolerance(), tolerance * UnitSettings.ArcSmoothing());
        }

        /// <summary>
        /// Merges one cylinder pair per iteration and feeds each result into the next attempt. It
        /// stops at the first iteration where nothing merges. The tolerance comes from the input
        /// once and is reused for every later Brep. The loop bound is the original face count,
        /// which caps the number of merges.
        /// </summary>
        public static Brep RepairCylindricalFaces(Brep brep)
        {
            double num = FilletRepair.MaxEdgeTolerance(brep);
            Brep current = brep;
            // Each successful merge removes two faces and adds one, so the face count drops by one
            // per pass.
            for (int index = 0; index < brep.Faces.Count; ++index)
            {
                Brep next = FilletRepair.TryMergeCylinderPair(current, num);
                if (next == null)
                    return current;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Works in the same repeat-until-no-change way as RepairCylindricalFaces, but with splits.
        /// Each split adds a face, so the cap is the original face count plus one rather than a
        /// shrinking count. It returns the last Brep that was produced, or the input if the first
        /// attempt fails.
        /// </summary>
        public static Brep RepairCylindricalFacesStrict(Brep brep)
        {
            double num = FilletRepair.MaxEdgeTolerance(brep);
            Brep current = brep;
            for (int index = 0; index < brep.Faces.Count + 1; ++index)
            {
                Brep next = FilletRepair.TrySplitWideCylinder(current, num);
                if (next == null)
                    return current;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Returns the Brep after the first successful split, or null when no face qualifies. A
        /// face qualifies when it is open in both directions, non-planar, fits a finite cylinder
        /// within the larger of the tolerance and ten times the absolute tolerance, has a radius
        /// that passes IsWithinDegenerateRange, and spans more than π plus AngleStep around the
        /// axis. A face whose split or rejoin fails is passed over, and the next face is tried.
        /// </summary>
        private static Brep TrySplitWideCylinder(Brep brep, double tolerance)
        {
            // Shared across iterations; each TryGetFiniteCylinder call overwrites it before the
            // radius and span tests read it.
            Cylinder cylinder = new Cylinder();
            foreach (BrepFace face in brep.Faces)
            {
                double startAngle;
                double span;
                Plane plane;
                if (!face.IsClosed(0) && !face.IsClosed(1) && (!face.IsPlanar(tolerance) && face.TryGetFiniteCylinder(out cylinder, System.Math.Max(tolerance, UnitSettings.AbsoluteTolerance() * 10.0))) && (UnitSettings.IsWithinDegenerateRange(cylinder.Radius) && FilletRepair.TryGetAngularSpan(face, cylinder, out startAngle, out span, out plane) && span > Math.PI + UnitSettings.AngleStep()))
                {
                    // The cut lies just short of a half turn from the start of the span. With a
                    // start of 0.2 rad and an angle tolerance of 0.02, the cut is at 0.2 + 3.1416
                    // − 0.01 ≈ 3.3316 rad.
                    double splitAngle = startAngle + Math.PI - UnitSettings.AngleTolerance() / 2.0;
                    Brep split = FilletRepair.SplitCylinderFace(brep, face, cylinder, plane, splitAngle, tolerance);
                    if (split != null)
                        return split;
                }
            }
            return (Brep)null;
        }

        /// <summary>
        /// Samples seven points on each outer-loop edge, at 0, 1/6, …, 1 of its length. It measures
        /// each point's angle around the axis in [0, 2π). The covered span is 2π minus the largest
        /// empty gap between the sorted angles, and startAngle is the angle just after that gap.
        /// For angles {0.1, 1.0, 2.0, 3.5}, the wrap-around gap 2π − 3.5 + 0.1 ≈ 2.883 beats the
        /// inner gaps 0.9, 1.0 and 1.5, so start = 0.1 and span ≈ 3.4.
        /// </summary>
        private static bool TryGetAngularSpan(BrepFace face, Cylinder cylinder, out double startAngle, out double span, out Plane plane)
        {
            startAngle = 0.0;
            span = 0.0;
            Vector3d axis = cylinder.Axis;
            axis.Unitize();
            // A plane built from an origin and a normal gets its own X and Y axes. The plane is
            // returned so that SplitCylinderFace measures its cut angle in the same frame as these
            // angles.
            plane = new Plane(cylinder.BasePlane.Origin, axis);
            List<double> angles = new List<double>();
            BrepLoop outerLoop = face.OuterLoop;
            if ((BrepLoop)null == outerLoop)
                return false;
            foreach (BrepTrim trim in outerLoop.Trims)
            {
                BrepEdge edge = trim.Edge;
                if ((BrepEdge)null != edge)
                {
                    for (int step = 0; step <= 6; ++step)
                    {
                        Vector3d offset = edge.PointAtNormalizedLength((double)step / 6.0) - plane.Origin;
                        // Removes the axial part of the offset, (offset·axis)·axis, which leaves
                        // only the radial direction whose angle is measured.
                        Vector3d radial = offset - offset * axis * axis;
                        // Points lying on the axis have no defined angle and are skipped.
                        if (radial.Length >= UnitSettings.ZeroTolerance())
                        {
                            double angle = System.Math.Atan2(radial * plane.YAxis, radial * plane.XAxis);
                            angles.Add(angle < 0.0 ? angle + 2.0 * Math.PI : angle);
                        }
                    }
                }
            }
            // With fewer than four samples no span is computed, and the face is not split.
            if (angles.Count < 4)
                return false;
            angles.Sort();
            // Starts with the wrap-around gap, from the last angle back to the first. If no inner
            // gap is larger, the span starts at the smallest angle.
            double largestGap = 2.0 * Math.PI - angles[angles.Count - 1] + angles[0];
            double gapEnd = angles[0];
            for (int index = 1; index < angles.Count; ++index)
            {
                double gap = angles[index] - angles[index - 1];
                if (gap > largestGap)
                {
                    largestGap = gap;
                    gapEnd = angles[index];
                }
            }
            span = 2.0 * Math.PI - largestGap;
            startAngle = gapEnd;
            // When every sample has the same angle, the largest gap is 2π, the span is 0, and the
            // result is false.
            return span > 0.0;
        }

        /// <summary>
        /// Cuts the face with a straight line parallel to the axis that lies on the cylinder at the
        /// given angle. The line overshoots the face's axial extent by the larger of 1 and 10% of
        /// that extent. For an axial range from 2 to 32, the extent is 30 and the overshoot is 3,
        /// so the line runs from −1 to 35. Only a standalone copy of the face is split. The split
        /// must yield exactly two faces before ReplaceFaces puts them in place of the original.
        /// </summary>
        private static Brep SplitCylinderFace(Brep brep, BrepFace face, Cylinder cylinder, Plane plane, double angle, double tolerance)
        {
            Vector3d axis = cylinder.Axis;
            axis.Unitize();
            Vector3d direction = plane.XAxis * System.Math.Cos(angle) + plane.YAxis * System.Math.Sin(angle);
            double minProjection = double.MaxValue;
            double maxProjection = double.MinValue;
            // Projecting the bounding-box corners onto the axis gives a range that covers the
            // whole face along the axis.
            foreach (Point3d corner in face.GetBoundingBox(false).GetCorners())
            {
                double projection = (corner - plane.Origin) * axis;
                minProjection = System.Math.Min(minProjection, projection);
                maxProjection = System.Math.Max(maxProjection, projection);
            }
            double extension = System.Math.Max(1.0, (maxProjection - minProjection) * 0.1);
            // Adding the radius along the cut direction from the plane origin places the cutter on
            // the cylinder surface.
            Point3d basePoint = plane.Origin + direction * cylinder.Radius;
            LineCurve cutter = new LineCurve(basePoint + axis * (minProjection - extension), basePoint + axis * (maxProjection + extension));
            Brep duplicate = face.DuplicateFace(false);
            if (duplicate == null)
                return (Brep)null;
            Brep split = duplicate.Faces[0].Split((IEnumerable<Curve>)new Curve[1]
            {
                (Curve) cutter
            }, tolerance);
            if (split == null || split.Faces.Count != 2)
                return (Brep)null;
            return FilletRepair.ReplaceFaces(brep, new HashSet<int>()
            {
                face.FaceIndex
            }, split, tolerance);
        }

        /// <summary>
        /// Counts, in a first pass, the edges shared by each unordered face pair. Only pairs that
        /// share exactly one edge become candidates, so two faces meeting along two seams are never
        /// merged. The second pass tries the interior edges in order and returns the first
        /// successful merge, or null. The cylinder cache lives for one call only, because face
        /// indices change after each merge.
        /// </summary>
        private static Brep TryMergeCylinderPair(Brep brep, double tolerance)
        {
            Dictionary<int, Cylinder?> cylinders = new Dictionary<int, Cylinder?>();
            Dictionary<ValueTuple<int, int>, int> pairCounts = new Dictionary<ValueTuple<int, int>, int>();
            foreach (BrepEdge edge in brep.Edges)
            {
                int[] faces = edge.AdjacentFaces();
                // Requiring two distinct faces excludes seam edges where a face meets itself.
                if (faces.Length == 2 && faces[0] != faces[1])
                {
                    // Ordering the indices as (min, max) makes (7, 3) and (3, 7) count as the same
                    // pair.
                    ValueTuple<int, int> key = new ValueTuple<int, int>(System.Math.Min(faces[0], faces[1]), System.Math.Max(faces[0], faces[1]));
                    int count;
                    int newCount = pairCounts.TryGetValue(key, out count) ? count + 1 : 1;
                    pairCounts[key] = newCount;
                }
            }
            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge.Valence == EdgeAdjacency.Interior)
                {
                    int[] faces = edge.AdjacentFaces();
                    if (faces.Length == 2 && faces[0] != faces[1])
                    {
                        int firstIndex = faces[0];
                        int secondIndex = faces[1];
                        ValueTuple<int, int> key = new ValueTuple<int, int>(System.Math.Min(firstIndex, secondIndex), System.Math.Max(firstIndex, secondIndex));
                        // The first pass counted every edge that passes this same face test, so
                        // the key is always present in pairCounts.
                        if (pairCounts[key] == 1 && FilletRepair.IsMergeableSeam(brep, edge, firstIndex, secondIndex, tolerance, cylinders))
                        {
                            Brep merged = FilletRepair.MergeFacePair(brep, firstIndex, secondIndex, tolerance);
                            if (merged != null)
                                return merged;
                        }
                    }
                }
            }
            return (Brep)null;
        }

        /// <summary>
        /// Applies its checks in order and rejects at the first failure. The seam must be straight.
        /// The normals of both faces at the seam midpoint must agree within AngleStep. Neither face
        /// may be planar. Both faces must fit cylinders of equal radius within the tolerance, with
        /// axes that are parallel or antiparallel and that nearly coincide. Finally the seam must
        /// run along the axis. The cylinder fits, which are cached per face, run only after the
        /// cheaper tests pass.
        /// </summary>
        private static bool IsMergeableSeam(
          Brep brep,
          BrepEdge edge,
          int firstIndex,
          int secondIndex,
          double tolerance,
          Dictionary<int, Cylinder?> cylinders)
        {
            if (!edge.EdgeCurve.IsLinear(tolerance))
                return false;
            BrepFace face1 = brep.Faces[firstIndex];
            BrepFace face2 = brep.Faces[secondIndex];
            Curve curve = edge.EdgeCurve;
            Interval domain = edge.EdgeCurve.Domain;
            double mid = domain.Mid;
            Point3d point3d = curve.PointAt(mid);
            Vector3d vector3d1 = SurfaceMath.FaceNormalAt(face1, point3d);
            Vector3d vector3d2 = SurfaceMath.FaceNormalAt(face2, point3d);
            // Normals that differ by more than AngleStep mark a crease rather than a smooth
            // continuation of one surface.
            if (vector3d1.IsZero || vector3d2.IsZero || Vector3d.VectorAngle(vector3d1, vector3d2) > UnitSettings.AngleStep())
                return false;
            if (face1.IsPlanar(tolerance) || face2.IsPlanar(tolerance))
                return false;
            Cylinder? nullable = FilletRepair.GetCachedCylinder(face1, tolerance, cylinders);
            if (!nullable.HasValue)
                return false;
            Cylinder valueOrDefault1 = nullable.GetValueOrDefault();
            nullable = FilletRepair.GetCachedCylinder(face2, tolerance, cylinders);
            if (!nullable.HasValue)
                return false;
            Cylinder valueOrDefault2 = nullable.GetValueOrDefault();
            if (System.Math.Abs(valueOrDefault1.Radius - valueOrDefault2.Radius) > tolerance)
                return false;
            Vector3d axis1 = valueOrDefault1.Axis;
            Vector3d axis2 = valueOrDefault2.Axis;
            axis1.Unitize();
            axis2.Unitize();
            double axisAngle = Vector3d.VectorAngle(axis1, axis2);
            // min(angle, π − angle) treats opposite axis directions as parallel; axes 179.5° apart
            // count as 0.5°.
            if (System.Math.Min(axisAngle, Math.PI - axisAngle) > UnitSettings.AngleStep())
                return false;
            // Segments reaching 1000 axis lengths each way from each center approximate the
            // infinite axis lines for the closest-distance test.
            Line line1_1 = new Line(valueOrDefault1.Center - valueOrDefault1.Axis * 1000.0, valueOrDefault1.Center + valueOrDefault1.Axis * 1000.0);
            Line line1_2 = new Line(valueOrDefault2.Center - valueOrDefault2.Axis * 1000.0, valueOrDefault2.Center + valueOrDefault2.Axis * 1000.0);
            double parameterA;
            double parameterB;
            if (CurveUtilities.LineClosestDistance(line1_1, line1_2, out parameterA, out parameterB) > tolerance)
                return false;
            Vector3d vector3d3 = edge.EdgeCurve.PointAtEnd - edge.EdgeCurve.PointAtStart;
            // A zero-length seam cannot be unitized and is rejected.
            if (!vector3d3.Unitize())
                return false;
            double edgeAngle = Vector3d.VectorAngle(vector3d3, axis1);
            return System.Math.Min(edgeAngle, Math.PI - edgeAngle) <= UnitSettings.AngleStep();
        }

        /// <summary>
        /// Fits a cylinder to the face once per face index and remembers failures as null as well.
        /// A face that cannot be fitted is therefore not refitted for the other candidate edges in
        /// the same pass.
        /// </summary>
        private static Cylinder? GetCachedCylinder(
          BrepFace face,
          double tolerance,
          Dictionary<int, Cylinder?> cylinders)
        {
            Cylinder? nullable;
            if (cylinders.TryGetValue(face.FaceIndex, out nullable))
                return nullable;
            Cylinder cylinder;
            nullable = !FaceShape.TryFitCylinder(face, tolerance, out cylinder) ? new Cylinder?() : new Cylinder?(cylinder);
            cylinders[face.FaceIndex] = nullable;
            return nullable;
        }

        /// <summary>
        /// Replaces both faces with one ruled face. Only a single-face result is passed on, because
        /// ReplaceFaces expects the replacement to fill the same boundary the pair leaves open.
        /// </summary>
        private static Brep MergeFacePair(Brep brep, int firstIndex, int secondIndex, double tolerance)
        {
            Brep ruled = FilletRepair.BuildRuledFace(brep, firstIndex, secondIndex, tolerance);
            if (ruled == null || ruled.Faces.Count != 1)
                return (Brep)null;
            return FilletRepair.ReplaceFaces(brep, new HashSet<int>()
            {
                firstIndex,
                secondIndex
            }, ruled, tolerance);
        }

        /// <summary>
        /// Copies every face not in removedFaces into a sub-Brep and joins it with the replacement
        /// at twice the tolerance. A result is kept only if it forms one valid closed solid. An
        /// inward-facing result is flipped. The result is rejected when its volume differs from the
        /// original by more than 0.1%; an original of 1000 accepts volumes from 999 to 1001. An
        /// original with a non-positive volume is always rejected.
        /// </summary>
        private static Brep ReplaceFaces(Brep brep, HashSet<int> removedFaces, Brep replacement, double tolerance)
        {
            List<int> keptFaces = new List<int>(brep.Faces.Count - removedFaces.Count);
            for (int index = 0; index < brep.Faces.Count; ++index)
            {
                if (!removedFaces.Contains(index))
                    keptFaces.Add(index);
            }
            Brep rest = brep.DuplicateSubBrep((IEnumerable<int>)keptFaces);
            if (rest == null)
                return (Brep)null;
            Brep[] breps = Brep.JoinBreps((IEnumerable<Brep>)new Brep[2]
            {
                rest,
                replacement
            }, tolerance * 2.0);
            if (breps == null || breps.Length != 1)
                return (Brep)null;
            Brep joined = breps[0];
            if (!joined.IsValid || !joined.IsSolid)
                return (Brep)null;
            // Flipping first means the volume comparison below is made on an outward-oriented
            // solid.
            if (joined.SolidOrientation == BrepSolidOrientation.Inward)
                joined.Flip();
            double volume1 = brep.GetVolume();
            double volume2 = joined.GetVolume();
            if (volume1 <= 0.0 || System.Math.Abs(volume2 - volume1) > System.Math.Abs(volume1) * 0.001)
                return (Brep)null;
            return joined;
        }

        /// <summary>
        /// The naked edges of the two-face sub-Brep form its outer boundary. The two straight
        /// curves are the outer straight sides, and the curved ones are joined into two rails. Two
        /// quarter-arc faces sharing one straight seam, for example, give two straight sides and
        /// four arcs, which join into two half-arc rails. The ruled surface between the rails spans
        /// both faces.
        /// </summary>
        private static Brep BuildRuledFace(Brep brep, int firstIndex, int secondIndex, double tolerance)
        {
            Brep pair = brep.DuplicateSubBrep((IEnumerable<int>)new int[2]
            {
                firstIndex,
                secondIndex
            });
            if (pair == null)
                return (Brep)null;
            Curve[] nakedEdgeCurves = pair.DuplicateNakedEdgeCurves(true, true);
            if (nakedEdgeCurves == null || nakedEdgeCurves.Length == 0)
                return (Brep)null;
            List<Curve> curveList1 = new List<Curve>();
            List<Curve> curveList2 = new List<Curve>();
            foreach (Curve curve in nakedEdgeCurves)
            {
                if (curve.IsLinear(tolerance))
                    curveList1.Add(curve);
                else
                    curveList2.Add(curve);
            }
            // Exactly two straight boundary curves are required; any other count means the pair is
            // not a simple strip with straight sides.
            if (curveList1.Count != 2 || curveList2.Count == 0)
                return (Brep)null;
            Curve[] curveArray = Curve.JoinCurves((IEnumerable<Curve>)curveList2, tolerance * 2.0);
            if (curveArray == null || curveArray.Length != 2)
                return (Brep)null;
            Curve rail1 = curveArray[0];
            Curve rail2 = curveArray[1];
            Cylinder cylinder;
            // Rail length divided by radius is the swept angle in radians. With radius 2 and a
            // rail length of 6.5, that is 3.25 rad, which exceeds π minus the angle tolerance, so
            // the merge is refused.
            if (FaceShape.TryFitCylinder(pair.Faces[0], tolerance, out cylinder) && cylinder.Radius > 0.0 && rail1.GetLength() / cylinder.Radius > Math.PI - UnitSettings.AngleTolerance())
                return (Brep)null;
            // Reversing rail2 when its end is nearer to rail1's start pairs matching ends, so the
            // rulings do not cross into a twisted surface.
            if (rail1.PointAtStart.DistanceTo(rail2.PointAtStart) > rail1.PointAtStart.DistanceTo(rail2.PointAtEnd))
                rail2.Reverse();
            NurbsSurface ruledSurface = NurbsSurface.CreateRuledSurface(rail1, rail2);
            if (ruledSurface != null)
                return Brep.CreateFromSurface((Surface)ruledSurface);
            return (Brep)null;
        }

        /// <summary>
        /// Counts the loops whose type is not Outer and gathers their distinct edges, so outer-loop
        /// edges are never included. It returns true only when at least one such loop exists. A
        /// null face, or a face without loops, yields false, zero and an empty list.
        /// </summary>
        public static bool CollectBoundaryEdges(BrepFace face, out int loopCount, out List<BrepEdge> edges)
        {
            loopCount = 0;
            edges = new List<BrepEdge>();
            if (face == null)
                return false;
            Rhino.Geometry.Collections.BrepLoopList loops = face.Loops;
            if (loops == null || loops.Count < 1)
                return false;
            foreach (BrepLoop brepLoop in loops)
            {
                if (brepLoop != (BrepLoop)null && brepLoop.LoopType != BrepLoopType.Outer)
                {
                    ++loopCount;
                    foreach (BrepTrim trim in brepLoop.Trims)
                    {
                        if (trim != (BrepTrim)null)
                        {
                            BrepEdge edge = trim.Edge;
                            // An edge reached from more than one trim is listed once.
                            if (edge != (BrepEdge)null && !edges.Contains(edge))
                                edges.Add(edge);
                        }
                    }
                }
            }
            return loopCount > 0;
        }

        /// <summary>
        /// Computes the angle between the two face normals in degrees, then signs it with a probe.
        /// The probe direction, tangent × first normal, is turned to point into the first face. The
        /// angle is positive when that direction leans along the second normal. Normals whose dot
        /// product is 0 give 90°. The angle is always written out, but the method returns true only
        /// when it is positive.
        /// </summary>
        public static bool TryGetBendAngle(EdgeLink link, out double angle)
        {
            BrepFace face = link.GetFirstFace().GetBrepFace();
            Point3d point3d = link.GetMidpoint();
            Vector3d tangentAtStart = link.GetCurve().TangentAtStart;
            Vector3d firstNormal = link.GetFirstFace().GetNormal();
            Vector3d vector3d = link.GetSecondFace().GetNormal();
            angle = 0.0;
            if (!tangentAtStart.Unitize() || !firstNormal.Unitize() || !vector3d.Unitize())
                return false;
            Vector3d crossProduct = Vector3d.CrossProduct(tangentAtStart, firstNormal);
            if (!crossProduct.Unitize())
                return false;
            double length = link.GetCurve().GetLength();
            // The probe steps a millionth of the curve length, which keeps it next to the edge
            // whatever the size of the part.
            Vector3d vector3d1 = crossProduct * (length * 1E-06);
            double u;
            double v;
            face.ClosestPoint(point3d + vector3d1, out u, out v);
            if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
                vector3d1.Reverse();
            double num1 = firstNormal * vector3d;
            // Clamping to [−1, 1] keeps Acos from returning NaN when rounding pushes the dot
            // product slightly past ±1.
            double num2 = System.Math.Max(-1.0, System.Math.Min(1.0, num1));
            double num3 = RhinoMath.ToDegrees(System.Math.Acos(num2));
            bool flag = vector3d1 * vector3d > 0.0;
            if (!flag)
                num3 = -num3;
            angle = num3;
            return flag;
        }

        /// <summary>
        /// Validates the input and builds a FaceGraph. Each link gets a radius from
        /// ComputeBendCompensations. Non-positive radii and out-of-range edge indices go to
        /// skippedEdges, and excluded edges are then dropped without being reported. The rest are
        /// filleted with a constant radius per edge. A failed fillet throws with a description of
        /// the edges and of any overlaps between them. Several result pieces are joined, and when
        /// joining fails the first piece is returned.
        /// </summary>
        public static Brep FilletEdges(
          Brep brep,
          double thickness,
          double radius,
          int[] excludedEdges,
          out List<int> skippedEdges,
          Func<Curve, double?> radiusOverride = null)
        {
            skippedEdges = new List<int>();
            if (brep == null)
                throw new ArgumentNullException(StringTable.BL(), StringTable.DJ());
            if (!brep.IsValid)
                throw new ArgumentException(StringTable.Dj(), StringTable.BL());
            FaceGraph graph = new FaceGraph(brep, 0);
            if (graph == null || graph.GetEdges() == null)
                throw new InvalidOperationException(StringTable.DK());
            Dictionary<int, double> dictionary = FilletRepair.ComputeBendCompensations(graph.GetEdges(), thickness, radius, radiusOverride);
            // When nothing needs filleting, a copy is returned, so the caller always receives a
            // Brep separate from the input.
            if (dictionary.Count == 0)
                return brep.DuplicateBrep();
            List<int> list1 = new List<int>();
            List<double> list2 = new List<double>();
            foreach (KeyValuePair<int, double> keyValuePair in dictionary)
            {
                int key = keyValuePair.Key;
                double num = keyValuePair.Value;
                if (num <= 0.0)
                    skippedEdges.Add(key);
                else if (key < 0 || key >= brep.Edges.Count)
                {
                    skippedEdges.Add(key);
                }
                else
                {
                    list1.Add(key);
                    list2.Add(num);
                }
            }
            if (list1.Count == 0)
                return brep.DuplicateBrep();
            // excludedEdges must not be null; an empty array excludes nothing. Removing by the
            // same index from both lists keeps the edge indices and radii aligned.
            foreach (int num in excludedEdges)
            {
                int index = list1.IndexOf(num);
                if (index >= 0)
                {
                    list1.RemoveAt(index);
                    list2.RemoveAt(index);
                }
            }
            Brep[] results;
            try
            {
                // Passing the same list as both start and end radii gives each edge a constant
                // radius along its length.
                results = Brep.CreateFilletEdges(brep, (IEnumerable<int>)list1.ToArray(), (IEnumerable<double>)list2.ToArray(), (IEnumerable<double>)list2.ToArray(), BlendType.Fillet, RailType.RollingBall, UnitSettings.AbsoluteTolerance());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format(StringTable.Dk(), list1.Count) + StringTable.DL() + FilletRepair.DescribeConflicts(brep, list1, list2) + FilletRepair.DescribeEdges(brep, list1, list2), ex);
            }
            if (results == null || results.Length == 0)
            {
                // When no result is produced, every attempted edge is reported as skipped before
                // the exception is thrown.
                skippedEdges.AddRange((IEnumerable<int>)list1);
                throw new InvalidOperationException(string.Format(StringTable.Dl(), list1.Count) + string.Format(StringTable.DM(), radius, thickness) + StringTable.Dm() + FilletRepair.DescribeConflicts(brep, list1, list2) + FilletRepair.DescribeEdges(brep, list1, list2));
            }
            if (results.Length == 1)
                return results[0];
            // When the pieces do not join, the first piece is returned rather than throwing.
            Brep[] breps = Brep.JoinBreps((IEnumerable<Brep>)results, UnitSettings.AbsoluteTolerance());
            if (breps != null && breps.Length != 0)
                return breps[0];
            return results[0];
        }

        /// <summary>
        /// Formats one entry per edge: its index, its radius, its length and its adjacent face
        /// indices. The entries are joined with a separator. The radius is read by the edge's
        /// position in the list, so edgeIndices and radii must stay parallel.
        /// </summary>
        private static string DescribeEdges(Brep brep, List<int> edgeIndices, List<double> radii)
        {
            IEnumerable<string> values = edgeIndices.Select<int, string>((Func<int, int, string>)((edgeIndex, position) =>
            {
                BrepEdge edge1 = brep.Edges[edgeIndex];
                string str = string.Join<int>(StringTable.cR(), (IEnumerable<int>)edge1.AdjacentFaces());
                return string.Format(StringTable.GetString864(), new object[4]
                {
                    edgeIndex,
                    radii[position],
                    edge1.GetLength(),
                    str
                });
            }));
            return string.Join(StringTable.DN(), values);
        }

        /// <summary>
        /// For each pair of fillet edges that share an adjacent face, measures the distance from
        /// the first edge's midpoint to the nearest point on the second edge. The pair is reported
        /// when that distance is less than the sum of the two radii, so the two rolling balls may
        /// overlap; radii of 2 and 3 at a distance of 4 are reported because 4 &lt; 5. Every pair
        /// is compared, so the work grows with the square of the edge count.
        /// </summary>
        private static string DescribeConflicts(Brep brep, List<int> edgeIndices, List<double> radii)
        {
            List<string> stringList = new List<string>();
            for (int index1 = 0; index1 < edgeIndices.Count; ++index1)
            {
                BrepEdge edge1 = brep.Edges[edgeIndices[index1]];
                int[] array1 = edge1.AdjacentFaces();
                for (int index2 = index1 + 1; index2 < edgeIndices.Count; ++index2)
                {
                    BrepEdge edge2 = brep.Edges[edgeIndices[index2]];
                    int[] array2 = edge2.AdjacentFaces();
                    if (((IEnumerable<int>)array1).Intersect<int>((IEnumerable<int>)array2).Any<int>())
                    {
                        Point3d point3d = edge1.PointAtNormalizedLength(0.5);
                        // The duplicated curve is disposed after the closest-point query.
                        using (Curve curve = edge2.DuplicateCurve())
                        {
                            double t;
                            curve.ClosestPoint(point3d, out t);
                            double num1 = point3d.DistanceTo(curve.PointAt(t));
                            double num2 = radii[index1] + radii[index2];
                            if (num1 < num2)
                                stringList.Add(string.Format(StringTable.Dn(), edgeIndices[index1], edgeIndices[index2]) + string.Format(StringTable.DO(), num1, num2) + string.Format(StringTable.Do(), radii[index1], radii[index2]) + StringTable.DP());
                        }
                    }
                }
            }
            if (stringList.Count != 0)
                return StringTable.Dp() + string.Join(StringTable.DN(), (IEnumerable<string>)stringList) + StringTable.DN();
            return StringTable.aT();
        }

        /// <summary>
        /// Takes an interior sample point and normal on the source face. With a zero offset it
        /// probes that point; otherwise it probes two points shifted by the offset along the
        /// normal, one on each side. The search radius is min(10 × absolute tolerance, maxDistance
        /// / 4); with a tolerance of 0.001 and maxDistance 1, that is 0.01. Among target faces
        /// whose closest point lies within the radius and is not exterior, it picks the nearest
        /// over all probes. It throws when no face matches.
        /// </summary>
        public static int FindClosestFace(Brep source, int faceIndex, Brep target, double offset, double maxDistance)
        {
            Point3d samplePoint;
            Vector3d vector3d1;
            if (!FilletRepair.TryGetInteriorSample(source.Faces[faceIndex], out samplePoint, out vector3d1))
                throw new InvalidOperationException(string.Format(StringTable.DQ(), faceIndex));
            double num1 = System.Math.Min(10.0 * UnitSettings.AbsoluteTolerance(), maxDistance / 4.0);
            Point3d[] point3dArray = offset == 0.0 ? new Point3d[1]
            {
                samplePoint
            } : new Point3d[2]
            {
                samplePoint + vector3d1 * offset,
                samplePoint - vector3d1 * offset
            };
            int num2 = -1;
            double num3 = double.MaxValue;
            foreach (Point3d point3d in point3dArray)
            {
                for (int index = 0; index < target.Faces.Count; ++index)
                {
                    BrepFace brepFace = target.Faces[index];
                    double t1;
                    double t2;
                    if (brepFace.ClosestPoint(point3d, out t1, out t2))
                    {
                        double num4 = brepFace.PointAt(t1, t2).DistanceTo(point3d);
                        // Accepting boundary points as well as interior ones lets a probe that
                        // lands on a target edge still match.
                        if (num4 <= (double)num1 && num4 < num3 && brepFace.IsPointOnFace(t1, t2) != PointFaceRelation.Exterior)
                        {
                            num2 = index;
                            num3 = num4;
                        }
                    }
                }
            }
            if (num2 < 0)
                throw new InvalidOperationException(offset == 0.0 ? string.Format(StringTable.DR(), faceIndex) : string.Format(StringTable.Dq(), faceIndex));
            return num2;
        }

        /// <summary>
        /// Probes only the unshifted sample. Because infinity divided by four stays infinite, the
        /// search radius is 10 × absolute tolerance.
        /// </summary>
        public static int FindClosestFace(Brep source, int faceIndex, Brep target)
        {
            return FilletRepair.FindClosestFace(source, faceIndex, target, 0.0, double.PositiveInfinity);
        }

        /// <summary>
        /// Flips the whole target Brep, not just one face, when the matched target face's normal at
        /// the sample point opposes the source face's normal. The method returns without change if
        /// no interior sample exists. FindClosestFace throws if no target face lies within range.
        /// </summary>
        public static void OrientFaceTo(Brep source, int faceIndex, Brep target, double maxDistance)
        {
            BrepFace face = source.Faces[faceIndex];
            Point3d samplePoint;
            Vector3d normal;
            if (!FilletRepair.TryGetInteriorSample(face, out samplePoint, out normal))
                return;
            BrepFace brepFace = target.Faces[FilletRepair.FindClosestFace(source, faceIndex, target, 0.0, maxDistance)];
            if (FilletRepair.NormalAtClosest(face, samplePoint) * FilletRepair.NormalAtClosest(brepFace, samplePoint) < 0.0)
                target.Flip();
        }

        /// <summary>
        /// The ClosestPoint result is ignored; the normal is taken at whatever parameters it
        /// writes.
        /// </summary>
        private static Vector3d NormalAtClosest(BrepFace face, Point3d point)
        {
            face.ClosestPoint(point, out double t1, out double t2);
            return face.NormalAt(t1, t2);
        }

        /// <summary>
        /// Tries the parameter grid first and falls back to meshing only when no grid point lies
        /// inside the trimmed face.
        /// </summary>
        private static bool TryGetInteriorSample(
          BrepFace face,
          out Point3d point,
          out Vector3d normal)
        {
            return FilletRepair.TryGetSampleFromGrid(face, out point, out normal) || FilletRepair.TryGetSampleFromMesh(face, out point, out normal);
        }

        /// <summary>
        /// Meshes a copy of the face and keeps the centroid of the largest-area triangle whose
        /// closest point on the face is interior. It returns that point and the face normal there.
        /// It reads only vertices A, B and C, so a quad counts as its first triangle. When no
        /// triangle qualifies, the point stays Unset and the result is false.
        /// </summary>
        private static bool TryGetSampleFromMesh(BrepFace face, out Point3d point, out Vector3d normal)
        {
            point = Point3d.Unset;
            normal = Vector3d.Unset;
            using (Brep duplicate = face.DuplicateFace(false))
            {
                Mesh[] meshes = (object)duplicate == null ? (Mesh[])null : Mesh.CreateFromBrep(duplicate, MeshingParameters.QualityRenderMesh);
                double num = 0.0;
                if (meshes == null)
                    meshes = new Mesh[0];
                foreach (Mesh mesh in meshes)
                {
                    for (int faceIndex = 0; faceIndex < mesh.Faces.Count; ++faceIndex)
                    {
                        MeshFace meshFace = mesh.Faces[faceIndex];
                        Point3d Point3d1 = (Point3d)mesh.Vertices[meshFace.A];
                        Point3d Point3d2 = (Point3d)mesh.Vertices[meshFace.B];
                        Point3d Point3d3 = (Point3d)mesh.Vertices[meshFace.C];
                        // The area of triangle ABC is half the length of (B − A) × (C − A).
                        double length = 0.5 * Vector3d.CrossProduct(Point3d2 - Point3d1, Point3d3 - Point3d1).Length;
                        if (length > num && face.ClosestPoint((Point3d1 + Point3d2 + Point3d3) / 3.0, out double t1, out double t2) && face.IsPointOnFace(t1, t2) == PointFaceRelation.Interior)
                        {
                            num = length;
                            point = face.PointAt(t1, t2);
                            normal = face.NormalAt(t1, t2);
                        }
                    }
                }
                return point.IsValid && normal.Unitize();
            }
        }

        /// <summary>
        /// Walks a 13 × 13 grid over the face's surface parameter domain, which includes any
        /// trimmed-away parts. It keeps the interior point nearest the center of the trimmed
        /// bounding box. For a u domain of [0, 10], index 3 maps to 2.5. The method fails when
        /// every grid point falls outside the trims, for example on a narrow face lying between
        /// grid lines.
        /// </summary>
        private static bool TryGetSampleFromGrid(
          BrepFace face,
          out Point3d point,
          out Vector3d normal)
        {
            Point3d center = face.GetBoundingBox(true).Center;
            point = Point3d.Unset;
            normal = Vector3d.Unset;
            double num1 = double.MaxValue;
            Interval domain1 = face.Domain(0);
            Interval domain2 = face.Domain(1);
            for (int index1 = 0; index1 <= 12; ++index1)
            {
                for (int index2 = 0; index2 <= 12; ++index2)
                {
                    double num2 = domain1.ParameterAt((double)index1 / 12.0);
                    double num3 = domain2.ParameterAt((double)index2 / 12.0);
                    if (face.IsPointOnFace(num2, num3) == PointFaceRelation.Interior)
                    {
                        Point3d point3d = face.PointAt(num2, num3);
                        double num4 = point3d.DistanceTo(center);
                        if (num4 < num1)
                        {
                            num1 = num4;
                            point = point3d;
                            normal = face.NormalAt(num2, num3);
                        }
                    }
                }
            }
            return point.IsValid && normal.Unitize();
        }

        /// <summary>
        /// Performs a depth-first walk over face adjacency starting from faceIndex. It copies every
        /// reached face, joins the copies, and returns the first joined piece. A null Brep and a
        /// bad index both raise ArgumentOutOfRangeException. It also throws when the join yields
        /// nothing.
        /// </summary>
        public static Brep ExtractConnectedFaces(Brep brep, int faceIndex)
        {
            if (brep == null || faceIndex < 0 || faceIndex >= brep.Faces.Count)
                throw new ArgumentOutOfRangeException(StringTable.Dr(), StringTable.DS());
            HashSet<int> visited = new HashSet<int>();
            Stack<int> pending = new Stack<int>();
            List<int> collected = new List<int>();
            pending.Push(faceIndex);
            // Faces are marked visited when pushed, not when popped, so each face enters the stack
            // once.
            visited.Add(faceIndex);
            Brep[] joined;
            while (pending.Count > 0)
            {
                int current = pending.Pop();
                collected.Add(current);
                foreach (int num in brep.Faces[current].AdjacentFaces())
                {
                    if (!visited.Contains(num))
                    {
                        visited.Add(num);
                        pending.Push(num);
                    }
                }
            }
            Brep[] array = collected.Select<int, Brep>((Func<int, Brep>)(index => brep.Faces[index].DuplicateFace(false))).ToArray<Brep>();
            joined = Brep.JoinBreps((IEnumerable<Brep>)array, UnitSettings.AbsoluteTolerance());
            if (joined == null || joined.Length == 0)
                throw new InvalidOperationException(StringTable.Ds());
            return joined[0];
        }

        /// <summary>
        /// At the curve's midpoint, reads both face normals through the closest point on each
        /// untrimmed surface, falling back to a zero vector when the projection fails. A probe
        /// stepped 20 × absolute tolerance along tangent × first normal decides whether the tangent
        /// is reversed. The sign of SurfaceMath.SignedAngle about that tangent then picks Down for
        /// positive values and Up otherwise, zero included.
        /// </summary>
        public static BendDirection GetBendDirection(EdgeLink link)
        {
            Point3d point3d = link.GetCurve().PointAt(link.GetCurve().Domain.Mid);
            Vector3d tangent = link.GetCurve().TangentAt(link.GetCurve().Domain.Mid);
            FaceNode faceNode1 = link.GetFirstFace();
            FaceNode faceNode2 = link.GetSecondFace();
            double u1;
            double v1;
            Vector3d firstNormal = faceNode1.GetBrepFace().UnderlyingSurface().ClosestPoint(point3d, out u1, out v1) ? faceNode1.GetBrepFace().NormalAt(u1, v1) : Vector3d.Zero;
            double u2;
            double v2;
            Vector3d secondNormal = faceNode2.GetBrepFace().UnderlyingSurface().ClosestPoint(point3d, out u2, out v2) ? faceNode2.GetBrepFace().NormalAt(u2, v2) : Vector3d.Zero;
            Vector3d crossProduct = Vector3d.CrossProduct(tangent, firstNormal);
            Point3d probe = point3d + crossProduct * (UnitSettings.AbsoluteTolerance() * 20.0);
            double u3;
            double v3;
            faceNode1.GetBrepFace().ClosestPoint(probe, out u3, out v3);
            // The tangent is reversed when the probe lands inside the first face, so the sign of
            // the angle does not depend on which way the edge curve runs.
            if (faceNode1.GetBrepFace().IsPointOnFace(u3, v3, UnitSettings.AbsoluteTolerance()) == PointFaceRelation.Interior)
                tangent.Reverse();
            return SurfaceMath.SignedAngle(firstNormal, secondNormal, tangent) > 0.0 ? BendDirection.Down : BendDirection.Up;
        }

        /// <summary>
        /// Returns the per-edge values before FilletEdges filters them, with no radius override.
        /// Zero or negative values are therefore still included.
        /// </summary>
        internal static Dictionary<int, double> GetFilletRadii(Brep brep, double thickness, double radius)
        {
            return FilletRepair.ComputeBendCompensations(new FaceGraph(brep, 0).GetEdges(), thickness, radius, null);
        }

        /// <summary>
        /// Gives each link for which IsBelowLimit(AngleTolerance) is false a radius, taken from the
        /// override when it returns a value and from the default radius otherwise. Because of the
        /// swap below, a link that GetBendDirection reports as Down gets the radius, and one
        /// reported as Up gets thickness plus radius. With thickness 2 and radius 1, these are 1
        /// and 3. Any other direction gets 0. A repeated edge index makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<int, double> ComputeBendCompensations(
          List<EdgeLink> links,
          double thickness,
          double radius,
          Func<Curve, double?> radiusOverride = null)
        {
            Dictionary<int, double> dictionary = new Dictionary<int, double>();
            foreach (EdgeLink link in links)
            {
                // The direction is computed for every link, including those skipped by the limit
                // test below.
                BendDirection direction = FilletRepair.GetBendDirection(link);
                if (!link.IsBelowLimit(UnitSettings.AngleTolerance()))
                {
                    Func<Curve, double?> func = radiusOverride;
                    Curve c = link.GetCurve();
                    // A null from the override also falls back to the default radius.
                    double? nullable = func == null ? new double?() : func(c);
                    double num = nullable ?? radius;
                    // Swaps Up and Down, so the branches below give GetBendDirection's Down the
                    // plain radius and its Up the thickness plus radius.
                    if (direction == BendDirection.Up)
                        direction = BendDirection.Down;
                    else if (direction == BendDirection.Down)
                        direction = BendDirection.Up;
                    if (direction == BendDirection.Up)
                        dictionary.Add(link.GetEdgeIndex(), num);
                    else if (direction == BendDirection.Down)
                        dictionary.Add(link.GetEdgeIndex(), thickness + num);
                    else
                        dictionary.Add(link.GetEdgeIndex(), 0.0);
                }
            }
            return dictionary;
        }
    }
}
