/*
 * Finds Brep vertices where bends meet and classifies each by how the face wedges around it add
 * up. BuildCorners fetches per-edge bend radii, and AnalyzeVertex tags each edge at a vertex as
 * bend or free, collects each face's angular wedge between consecutive trims, then retags edges or
 * splits wedges where seam lines cross the vertex. Vertices lacking two bends, or one bend and a
 * seam, are dropped. The rest have their wedges chained into a ring or open fan and summed.
 * Classify turns that total plus collected problems and notes into a class and text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;

namespace Flattening
{
    // Corner classifier.
    internal static class CornerClassifier
    {
        // Angle between face normals (150 degrees) above which an unfolded edge is reported.
        private const double SharpEdgeAngle = 2.6179938779914944;

        /// <summary>
        /// Radii are looked up by Brep edge index, and an edge only becomes a bend with a positive
        /// entry. Corners come back in vertex order, without the vertices AnalyzeVertex rejects.
        /// </summary>
        public static List<BrepCorner> BuildCorners(Brep brep, double thickness, double radius, IReadOnlyList<Line> seamLines)
        {
            Dictionary<int, double> bendRadii = FilletRepair.GetFilletRadii(brep, thickness, radius);
            List<BrepCorner> corners = new List<BrepCorner>();
            foreach (BrepVertex vertex in brep.Vertices)
            {
                BrepCorner corner = AnalyzeVertex(brep, vertex, bendRadii, seamLines);
                if (corner != null)
                {
                    corners.Add(corner);
                }
            }
            return corners;
        }

        private static BrepCorner AnalyzeVertex(Brep brep, BrepVertex vertex, Dictionary<int, double> bendRadii, IReadOnlyList<Line> seamLines)
        {
            double tolerance = UnitSettings.AbsoluteTolerance();
            double angleTolerance = UnitSettings.AngleTolerance();
            int vertexIndex = vertex.VertexIndex;
            BrepCorner corner = new BrepCorner
            {
                VertexIndex = vertexIndex,
                Position = vertex.Location
            };
            Point3d location = corner.Position;
            List<string> problems = new List<string>();
            // Maps a Brep edge index to its slot in corner.Edges, so face trims found later can be
            // turned into slot numbers.
            Dictionary<int, int> edgeSlots = new Dictionary<int, int>();
            foreach (int edgeIndex in vertex.EdgeIndices())
            {
                BrepEdge brepEdge = brep.Edges[edgeIndex];
                // A closed edge at this vertex is reported and left out, so it gets no slot and no
                // wedge can reference it.
                if (brepEdge.StartVertex.VertexIndex == vertexIndex && brepEdge.EndVertex.VertexIndex == vertexIndex)
                {
                    problems.Add($"Edge {edgeIndex} starts and ends at the vertex (vertex loop).");
                    continue;
                }
                // Every edge starts Free; Direction points away from the vertex and Point is the
                // edge's far end.
                CornerEdgeInfo edgeInfo = new CornerEdgeInfo
                {
                    Kind = CornerEdgeKind.Free,
                    Direction = EdgeDirectionFrom(brepEdge, vertexIndex),
                    Index = edgeIndex,
                    Point = ((brepEdge.StartVertex.VertexIndex == vertexIndex) ? brepEdge.PointAtEnd : brepEdge.PointAtStart),
                    Length = brepEdge.GetLength()
                };
                int[] adjacentFaces = brepEdge.AdjacentFaces();
                // More than two faces leaves the edge Free but makes the corner Unsupported via
                // the problem list; a naked edge with one face stays Free with no problem.
                if (adjacentFaces.Length > 2)
                {
                    problems.Add($"The corner touches the non-manifold edge {edgeIndex} (adjacent to {adjacentFaces.Length} faces).");
                }
                else if (adjacentFaces.Length == 2)
                {
                    // Angle between the two face normals at the vertex, e.g. about π/2 for a
                    // right-angle fold and 0 for coplanar faces.
                    edgeInfo.Angle = Vector3d.VectorAngle(FaceNormalAt(brep.Faces[adjacentFaces[0]], location), FaceNormalAt(brep.Faces[adjacentFaces[1]], location));
                    // A bend needs a fold angle above the angle tolerance and a positive radius; a
                    // coplanar pair or a missing radius is recorded as a problem instead.
                    if (!(edgeInfo.Angle <= angleTolerance) && bendRadii.TryGetValue(edgeIndex, out var bendRadius) && !(bendRadius <= 0.0))
                    {
                        edgeInfo.Kind = CornerEdgeKind.Bend;
                        edgeInfo.Radius = bendRadius;
                    }
                    else
                    {
                        problems.Add($"Edge {edgeIndex} has an unknown or invalid fold angle.");
                    }
                }
                // The slot is recorded before the Add, so it equals the new element's index.
                edgeSlots[edgeIndex] = corner.Edges.Count;
                corner.Edges.Add(edgeInfo);
            }
            List<FaceRecord> sectors = CollectFaceSectors(brep, vertex, edgeSlots, problems);
            // Seams are resolved before counting, so seam edges created by splitting count toward
            // the keep test below.
            SplitSectorsAtSeams(corner, sectors, seamLines, tolerance, angleTolerance);
            int bendCount = corner.Edges.Count((CornerEdgeInfo edge) => edge.Kind == CornerEdgeKind.Bend);
            int seamCount = corner.Edges.Count((CornerEdgeInfo edge) => edge.Kind == CornerEdgeKind.Seam);
            // Keeps two or more bends, or exactly one bend plus a seam; one bend and no seam
            // returns null, discarding any problems already collected.
            if (bendCount < 2 && (bendCount != 1 || seamCount <= 0))
            {
                return null;
            }
            // An error here does not stop analysis; FaceLoop may stay empty or partial, and the
            // angle sum below reflects that.
            string loopProblem = BuildFaceLoop(corner, sectors);
            if (loopProblem != null)
            {
                problems.Add(loopProblem);
            }
            List<string> notes = new List<string>();
            // Notes only matter in Classify when the corner is neither flat nor overlapping.
            foreach (CornerEdgeInfo sharpEdge in corner.Edges.Where((CornerEdgeInfo edge) => edge.Kind == CornerEdgeKind.Bend && edge.Angle > SharpEdgeAngle))
            {
                notes.Add($"Bend edge {sharpEdge.Index} folds by {FormatDegrees(sharpEdge.Angle)}.");
            }
            // Flags a wedge of nearly a half turn or more between two non-free edges, e.g. a 180°
            // sector bounded by two bends.
            foreach (FaceRecord wedge in corner.FaceLoop.Where((FaceRecord sector) => sector.AngleSpan >= System.Math.PI - angleTolerance && corner.Edges[sector.StartEdge].Kind != CornerEdgeKind.Free && corner.Edges[sector.EndEdge].Kind != CornerEdgeKind.Free))
            {
                notes.Add($"Face {wedge.FaceIndex} is a back-to-back sheet with a thickness wedge of {FormatDegrees(wedge.AngleSpan)}.");
            }
            for (int i = 0; i < corner.Edges.Count; i++)
            {
                CornerEdgeInfo edge = corner.Edges[i];
                List<FaceRecord> touchingSectors = corner.FaceLoop.Where((FaceRecord sector) => sector.StartEdge == i || sector.EndEdge == i).ToList();
                // Only seams that were real Brep edges and sit between exactly two wedges get a
                // flip flag.
                if (edge.Kind == CornerEdgeKind.Seam && edge.Index >= 0 && touchingSectors.Count == 2)
                {
                    // True when the second wedge's in-plane direction away from the seam points to
                    // the same side as the first face's normal.
                    edge.IsFlipped = FaceNormalAt(brep.Faces[touchingSectors[0].FaceIndex], location) * touchingSectors[1].ComputeCrossDirection(i, edge.Direction) > 0.0;
                }
            }
            // Total angle around the vertex; four 90° wedges sum to 2π.
            corner.Angle = corner.FaceLoop.Sum((FaceRecord sector) => sector.AngleSpan);
            Classify(corner, problems, notes, seamCount, angleTolerance);
            return corner;
        }

        /// <summary>
        /// A face's corner here is where one trim ends at the vertex and the next trim in the same
        /// loop starts there.
        /// </summary>
        private static List<FaceRecord> CollectFaceSectors(Brep brep, BrepVertex vertex, Dictionary<int, int> edgeSlots, List<string> problems)
        {
            double tolerance = UnitSettings.AbsoluteTolerance();
            int vertexIndex = vertex.VertexIndex;
            List<FaceRecord> sectors = new List<FaceRecord>();
            foreach (BrepFace face in brep.Faces)
            {
                foreach (BrepLoop loop in face.Loops)
                {
                    // Singular and edgeless trims are dropped so neighbours are real edges; the
                    // modulo pairs the last trim with the first.
                    List<BrepTrim> trims = loop.Trims.Where((BrepTrim trim) => trim.TrimType != BrepTrimType.Singular && trim.Edge != null).ToList();
                    for (int i = 0; i < trims.Count; i++)
                    {
                        BrepTrim incomingTrim = trims[i];
                        BrepTrim outgoingTrim = trims[(i + 1) % trims.Count];
                        if (incomingTrim.EndVertex?.VertexIndex != vertexIndex || outgoingTrim.StartVertex?.VertexIndex != vertexIndex)
                        {
                            continue;
                        }
                        // Non-planarity is only recorded; the wedge is still built if both edges
                        // have slots.
                        if (!face.IsPlanar(tolerance))
                        {
                            problems.Add($"The corner touches the non-planar surface face {face.FaceIndex}.");
                        }
                        // StartEdge is the outgoing trim's edge and EndEdge the incoming one; a
                        // wedge touching an edge without a slot, such as a closed edge, is
                        // skipped.
                        if (edgeSlots.TryGetValue(outgoingTrim.Edge.EdgeIndex, out var startSlot) && edgeSlots.TryGetValue(incomingTrim.Edge.EdgeIndex, out var endSlot))
                        {
                            face.ClosestPoint(vertex.Location, out var u, out var v);
                            // This normal sets the rotation sense for AngleSpan and for later
                            // wedge splitting.
                            Vector3d normal = face.UnderlyingSurface().NormalAt(u, v);
                            normal.Unitize();
                            // AngleSpan runs about Normal from the outgoing to the incoming edge:
                            // outgoing +X, incoming +Y and Normal +Z give π/2, while Normal −Z
                            // gives 3π/2.
                            sectors.Add(new FaceRecord
                            {
                                FaceIndex = face.FaceIndex,
                                Normal = normal,
                                StartEdge = startSlot,
                                EndEdge = endSlot,
                                AngleSpan = SignedAngle(EdgeDirectionFrom(brep.Edges[outgoingTrim.Edge.EdgeIndex], vertexIndex), EdgeDirectionFrom(brep.Edges[incomingTrim.Edge.EdgeIndex], vertexIndex), normal)
                            });
                        }
                    }
                }
            }
            return sectors;
        }

        // Marks a free edge as a seam when a seam line runs along it; otherwise splits the face sector
        // the seam line passes through and adds the seam as a new corner edge.
        private static void SplitSectorsAtSeams(BrepCorner corner, List<FaceRecord> sectors, IReadOnlyList<Line> seamLines, double tolerance, double angleTolerance)
        {
            Point3d location = corner.Position;
            foreach (Line seamLine in seamLines)
            {
                // A seam line through the vertex yields up to two directions, one per endpoint.
                if (seamLine.DistanceTo(location, limitToFiniteSegment: true) > tolerance)
                {
                    continue;
                }
                Point3d[] endPoints = new Point3d[2] { seamLine.From, seamLine.To };
                foreach (Point3d point in endPoints)
                {
                    // An endpoint at the vertex gives no direction, so a seam starting here
                    // contributes only its far end.
                    if (point.DistanceTo(location) <= tolerance)
                    {
                        continue;
                    }
                    Vector3d direction = point - location;
                    direction.Unitize();
                    // A Brep edge within angle tolerance takes the seam; a bend or seam there
                    // keeps its kind, and no wedge is split.
                    CornerEdgeInfo match = corner.Edges.FirstOrDefault((CornerEdgeInfo edge) => edge.Index >= 0 && Vector3d.VectorAngle(edge.Direction, direction) <= angleTolerance);
                    if (match != null)
                    {
                        if (match.Kind == CornerEdgeKind.Free)
                        {
                            match.Kind = CornerEdgeKind.Seam;
                            match.Segment = seamLine;
                        }
                        continue;
                    }
                    for (int sectorIndex = 0; sectorIndex < sectors.Count; sectorIndex++)
                    {
                        FaceRecord sector = sectors[sectorIndex];
                        // The seam direction must lie in the wedge's plane, at most
                        // sin(angleTolerance) out of it.
                        if (System.Math.Abs(direction * sector.Normal) > System.Math.Sin(angleTolerance))
                        {
                            continue;
                        }
                        // Measured from the wedge's start edge like AngleSpan; only a split clear
                        // of both edges by the tolerance is used.
                        double splitAngle = SignedAngle(corner.Edges[sector.StartEdge].Direction, direction, sector.Normal);
                        if (!(splitAngle <= angleTolerance) && !(splitAngle >= sector.AngleSpan - angleTolerance))
                        {
                            // The new seam edge takes the next slot; its Index is not assigned,
                            // unlike edges taken from the Brep.
                            int newSlot = corner.Edges.Count;
                            corner.Edges.Add(new CornerEdgeInfo
                            {
                                Kind = CornerEdgeKind.Seam,
                                Direction = direction,
                                Point = point,
                                Length = point.DistanceTo(location),
                                Segment = seamLine
                            });
                            // A 90° wedge split at 30° becomes 30° from StartEdge to the seam and
                            // 60° from the seam to EndEdge; the break keeps the appended half from
                            // being tested again.
                            sectors[sectorIndex] = new FaceRecord
                            {
                                FaceIndex = sector.FaceIndex,
                                Normal = sector.Normal,
                                StartEdge = sector.StartEdge,
                                EndEdge = newSlot,
                                AngleSpan = splitAngle
                            };
                            sectors.Add(new FaceRecord
                            {
                                FaceIndex = sector.FaceIndex,
                                Normal = sector.Normal,
                                StartEdge = newSlot,
                                EndEdge = sector.EndEdge,
                                AngleSpan = sector.AngleSpan - splitAngle
                            });
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when all wedges join one chain, otherwise an error text; FaceLoop and
        /// IsClosed are only set once both branching checks pass.
        /// </summary>
        private static string BuildFaceLoop(BrepCorner corner, List<FaceRecord> sectors)
        {
            Dictionary<int, List<FaceRecord>> sectorsByEdge = new Dictionary<int, List<FaceRecord>>();
            foreach (FaceRecord sector in sectors)
            {
                int[] edgeSlots = new int[2] { sector.StartEdge, sector.EndEdge };
                foreach (int key in edgeSlots)
                {
                    if (!sectorsByEdge.TryGetValue(key, out var bucket))
                    {
                        sectorsByEdge[key] = bucket = new List<FaceRecord>();
                    }
                    bucket.Add(sector);
                }
            }
            // Three or more wedges on one slot would make the next-wedge choice in the walk
            // ambiguous.
            if (sectorsByEdge.Values.Any((List<FaceRecord> attached) => attached.Count > 2))
            {
                return "A sector edge connects to more than two rim sectors.";
            }
            // Each bend or seam slot must border exactly two wedges; a free slot may border one,
            // marking an open end.
            if (corner.Edges.Select((CornerEdgeInfo edge, int index) => (edge: edge, index: index)).Any(((CornerEdgeInfo edge, int index) pair) => pair.edge.Kind != CornerEdgeKind.Free && (!sectorsByEdge.TryGetValue(pair.index, out var attached) || attached.Count != 2)))
            {
                return "A rim edge has missing or branching sectors.";
            }
            // An open fan starts at a wedge on a one-wedge slot; with none, the wedges are walked
            // as a ring from the first.
            FaceRecord start = sectors.FirstOrDefault((FaceRecord sector) => sectorsByEdge[sector.StartEdge].Count == 1) ?? sectors.FirstOrDefault((FaceRecord sector) => sectorsByEdge[sector.EndEdge].Count == 1);
            corner.IsClosed = start == null;
            if (start == null)
            {
                start = sectors.FirstOrDefault();
            }
            // Reached only with no wedges at all, with IsClosed already true.
            if (start == null)
            {
                return "No face sectors are available.";
            }
            List<FaceRecord> faceLoop = new List<FaceRecord>();
            FaceRecord current = start;
            // The walk leaves the start wedge through the slot opposite its open end; a ring
            // leaves through EndEdge.
            int previousEdge = ((sectorsByEdge[start.StartEdge].Count == 1 || corner.IsClosed) ? start.StartEdge : start.EndEdge);
            // Stops at an open end, where no other wedge shares the slot, or on reaching a visited
            // wedge, which closes a ring.
            while (current != null && !faceLoop.Contains(current))
            {
                faceLoop.Add(current);
                int nextEdge = ((current.StartEdge == previousEdge) ? current.EndEdge : current.StartEdge);
                current = sectorsByEdge[nextEdge].FirstOrDefault((FaceRecord sector) => sector != current);
                previousEdge = nextEdge;
            }
            corner.FaceLoop = faceLoop;
            // Wedges not reachable from the start, e.g. two separate fans, make the counts differ;
            // FaceLoop keeps the partial chain.
            if (faceLoop.Count != sectors.Count)
            {
                return "The face sectors do not form one closed ring.";
            }
            return null;
        }

        /// <summary>
        /// Problems outrank all else; flat and overlap tests ignore notes, which only make an
        /// under-full corner Unsupported.
        /// </summary>
        private static void Classify(BrepCorner corner, List<string> problems, List<string> notes, int seamCount, double angleTolerance)
        {
            double angle = corner.Angle;
            if (problems.Count > 0)
            {
                MarkUnsupported(corner, problems);
                return;
            }
            double fullTurn = 2.0 * System.Math.PI;
            string faceList = string.Join(", ", corner.FaceLoop.Select((FaceRecord sector) => sector.FaceIndex).Distinct());
            // A closed ring summing to a full turn, e.g. four 90° wedges.
            if (corner.IsClosed && System.Math.Abs(angle - fullTurn) <= angleTolerance)
            {
                corner.Classification = CornerClass.Flat;
                corner.Description = "A fully flat corner with no thickness wedge.";
                corner.Details = "The " + FormatPoint(corner.Position) + " corner is folded across " + faceList + ".";
            }
            else if ((corner.IsClosed && angle > fullTurn + angleTolerance) || (!corner.IsClosed && angle >= fullTurn - angleTolerance))
            {
                // Reached for a ring over a full turn or an open fan reaching one, e.g. open
                // wedges of 200° and 160°.
                corner.Classification = CornerClass.Overlap;
                corner.Description = "A fully flat corner with no thickness wedge.";
                corner.Details = "The " + FormatPoint(corner.Position) + " corner is folded across " + faceList + ", but the folds use " + FormatDegrees(angle) + " of material while the corner only provides " + FormatDegrees(angle - fullTurn) + " of material.";
            }
            else if (notes.Count > 0)
            {
                MarkUnsupported(corner, notes);
            }
            else if (!corner.IsClosed)
            {
                // Open fans under a full turn get no Description or Details here.
                corner.Classification = CornerClass.Open;
            }
            else
            {
                // A closed ring short of a full turn, e.g. three 90° wedges; text is only set when
                // no seam was involved.
                corner.Classification = CornerClass.Seam;
                if (seamCount == 0)
                {
                    IEnumerable<string> edgeList = from edge in corner.Edges
                        where edge.Index >= 0 && !(edge.Kind == CornerEdgeKind.Free)
                        select $"{edge.Index} from {FormatPoint(corner.Position)} to {FormatPoint(edge.Point)}";
                    corner.Description = "A seam corner that does not close a full turn.";
                    corner.Details = "The " + FormatPoint(corner.Position) + " corner is folded by " + FormatDegrees(angle) + " and does not close a full turn across " + string.Join(", ", edgeList) + ".";
                }
            }
        }

        /// <summary>
        /// Repeated reasons appear once in Details.
        /// </summary>
        private static void MarkUnsupported(BrepCorner corner, List<string> reasons)
        {
            corner.Classification = CornerClass.Unsupported;
            corner.Description = "The corner has faces that do not meet at a shared point.";
            corner.Details = "The " + FormatPoint(corner.Position) + " corner cannot be grouped or trimmed as a fixed fan because of " + string.Join(" + ", reasons.Distinct()) + ".";
        }

        /// <summary>
        /// Atan2 of the cross product along axis and the dot product lies in (−π, π]; negatives
        /// shift by 2π into [0, 2π), e.g. −π/2 becomes 3π/2.
        /// </summary>
        private static double SignedAngle(Vector3d from, Vector3d to, Vector3d axis)
        {
            double angle = System.Math.Atan2(Vector3d.CrossProduct(from, to) * axis, from * to);
            if (!(angle < 0.0))
            {
                return angle;
            }
            return angle + System.Math.PI * 2.0;
        }

        /// <summary>
        /// Unit tangent pointing away from the vertex: the start tangent when the edge starts
        /// there, otherwise the reversed end tangent.
        /// </summary>
        private static Vector3d EdgeDirectionFrom(BrepEdge edge, int vertexIndex)
        {
            Vector3d direction = ((edge.StartVertex.VertexIndex == vertexIndex) ? edge.TangentAtStart : (-edge.TangentAtEnd));
            direction.Unitize();
            return direction;
        }

        private static Vector3d FaceNormalAt(BrepFace face, Point3d point)
        {
            face.ClosestPoint(point, out var u, out var v);
            Vector3d normal = face.NormalAt(u, v);
            normal.Unitize();
            return normal;
        }

        /// <summary>
        /// Up to three decimals in invariant culture, e.g. π/2 gives "90".
        /// </summary>
        internal static string FormatDegrees(double radians)
        {
            return (radians * 180.0 / System.Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator.
        /// </summary>
        internal static string FormatPoint(Point3d point)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", point.X, point.Y, point.Z);
        }
    }
}
