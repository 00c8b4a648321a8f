/*
 * Turns each face that sits between exactly two neighbouring faces into a curved bend strip whose
 * size follows the sheet thickness, and trims the two neighbours to match. Run first collects the
 * qualifying triples from the face graph. It then sends each triple through a fixed pipeline:
 * setup, slice building, cut-curve search, face splitting, trimming, validation, and finally
 * writing the new curves and faces back into the graph. The results list is the only state kept
 * between calls; each pipeline step passes its geometry on through the small holder classes at the
 * bottom of the class.
 */
namespace Flattening {
    /// <summary>
    /// Per-pair geometry failures are caught and turned into error results. Run still throws on the
    /// first of them, so callers see either a full run or an exception.
    /// </summary>
    internal class ThicknessBuilder {
        /// <summary>
        /// Graph whose nodes and edge links are read to find pairs and are changed in place by
        /// ApplyResults.
        /// </summary>
        private readonly global::Nesting.FaceGraph faceGraph;
        /// <summary>
        /// Values that a measured pair distance must match through
        /// BendPairValidator.IsDistanceAllowed; the constructor rejects an empty list.
        /// </summary>
        private readonly System.Collections.Generic.List<double> allowedWidths;
        /// <summary>
        /// Sheet thickness; always greater than zero after construction. Twice this value widens
        /// the distance limit in EvaluatePair.
        /// </summary>
        private readonly double thickness;
        /// <summary>
        /// One entry per processed pair, in processing order. Run clears it at the start of each
        /// call.
        /// </summary>
        private readonly System.Collections.Generic.List<FaceLookupResult> results = new System.Collections.Generic.List<FaceLookupResult>();

        /// <summary>
        /// Argument checks run in order: null graph, null list, non-positive thickness, empty list.
        /// The fields are assigned before the later checks throw.
        /// </summary>
        public ThicknessBuilder(global::Nesting.FaceGraph graph, System.Collections.Generic.List<double> angles, double sheetThickness) {
            faceGraph = graph ?? throw new System.ArgumentNullException(App.Resources.StringTable.GetCachedString481());
            allowedWidths = angles ?? throw new System.ArgumentNullException(App.Resources.StringTable.GetCachedString569());
            thickness = sheetThickness;
            if (sheetThickness <= 0d) {
                throw new System.ArgumentException(App.Resources.StringTable.GetCachedString570(), App.Resources.StringTable.GetThicknessParameterName());
            }
            if (angles.Count == 0) {
                throw new System.ArgumentException(App.Resources.StringTable.GetCachedString571(), App.Resources.StringTable.GetCachedString569());
            }
        }

        /// <summary>
        /// Exposes the live list rather than a copy, so it reflects the latest Run, including the
        /// failing entry when Run threw.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public System.Collections.Generic.IReadOnlyList<FaceLookupResult> Results() {
            return results;
        }

        /// <summary>
        /// Pair processing stops at the first failure. The failing result is added before the
        /// exception, and the graph changes from earlier successful pairs stay in place.
        /// </summary>
        public void Run() {
            results.Clear();
            // All pairs are found and checked before any geometry changes, so a throw from
            // EvaluatePair aborts the run with the graph untouched.
            foreach (BendPairInfo pair in this.FindBendPairs()) {
                FaceLookupResult result = this.ProcessPair(pair);
                results.Add(result);
                // ProcessPair never throws for geometry problems. This check turns its error
                // result into an exception carrying the node index and message.
                if (!result.IsFace()) {
                    throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString572(), result.Index(), result.Error()));
                }
            }
        }

        /// <summary>
        /// A face qualifies only when it has exactly two adjacent faces. A face with one or three
        /// neighbours is skipped without evaluation.
        /// </summary>
        private System.Collections.Generic.List<BendPairInfo> FindBendPairs() {
            System.Collections.Generic.List<BendPairInfo> pairs = new System.Collections.Generic.List<BendPairInfo>();
            foreach (System.Collections.Generic.KeyValuePair<int, GalneVio.Core.FaceNodes.FaceNode> entry in faceGraph.GetFaceNodes()) {
                GalneVio.Core.FaceNodes.FaceNode node = entry.Value;
                // The list order decides which neighbour is "first". That neighbour's normal
                // drives the direction test in EvaluatePair.
                if (node.GetAdjacentFaces().Count == 2) {
                    GalneVio.Core.FaceNodes.FaceNode firstNeighbour = node.GetAdjacentFaces()[0];
                    GalneVio.Core.FaceNodes.FaceNode secondNeighbour = node.GetAdjacentFaces()[1];
                    global::Nesting.EdgeLink firstEdge = node.GetEdge(firstNeighbour);
                    global::Nesting.EdgeLink secondEdge = node.GetEdge(secondNeighbour);
                    // The first neighbour is passed as the face whose normal is tested, together
                    // with the two edges the centre node shares with its neighbours.
                    System.ValueTuple<bool, double> evaluation = this.EvaluatePair(firstNeighbour, firstEdge, secondEdge);
                    bool accepted = evaluation.Item1;
                    double distance = evaluation.Item2;
                    if (accepted) {
                        pairs.Add(new BendPairInfo(node, firstNeighbour, secondNeighbour, firstEdge, secondEdge, distance));
                    }
                }
            }
            return pairs;
        }

        /// <summary>
        /// Returns (accepted, distance). Rejection returns (false, 0). A pair whose edges face each
        /// other too closely along the normal throws instead of being rejected. The exception
        /// escapes FindBendPairs, so it stops Run outright.
        /// </summary>
        private System.ValueTuple<bool, double> EvaluatePair(GalneVio.Core.FaceNodes.FaceNode face, global::Nesting.EdgeLink firstEdge, global::Nesting.EdgeLink secondEdge) {
            double distance;
            // Failed measurement and zero or negative distances are rejected, so every accepted
            // pair has a positive distance.
            if (!BendPairValidator.TryMeasureBend(firstEdge, secondEdge, out distance) || distance <= 0d) {
                return new System.ValueTuple<bool, double>(false, 0d);
            }
            // The limit is the scaled long-segment length plus twice the thickness. For example,
            // with a thickness of 2 and a segment length of 10, any normal-facing distance up to
            // 14 throws.
            if (PointsAlongNormal(face, firstEdge, secondEdge) && distance <= global::Common.UnitSettings.ScaledLongSegmentLength() + thickness * 2d) {
                // The four face indices from both edge links go into the message to identify the
                // offending geometry.
                int[] faceIndices = new int[] { firstEdge.GetFirstFace().GetIndex(), firstEdge.GetSecondFace().GetIndex(), secondEdge.GetFirstFace().GetIndex(), secondEdge.GetSecondFace().GetIndex() };
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString573(), distance) + string.Format(App.Resources.StringTable.GetCachedString574(), thickness * 2d) + App.Resources.StringTable.GetCachedString575() + string.Join<int>(App.Resources.StringTable.GetListSeparator(), faceIndices));
            }
            // Only distances the validator accepts against the allowed list survive. These are
            // later stored in BendPairInfo.
            if (!BendPairValidator.IsDistanceAllowed(distance, allowedWidths)) {
                return new System.ValueTuple<bool, double>(false, 0d);
            }
            return new System.ValueTuple<bool, double>(true, distance);
        }

        /// <summary>
        /// True when the face normal points from the first edge's midpoint toward the line through
        /// the second edge's endpoints.
        /// </summary>
        private static bool PointsAlongNormal(GalneVio.Core.FaceNodes.FaceNode face, global::Nesting.EdgeLink firstEdge, global::Nesting.EdgeLink secondEdge) {
            Rhino.Geometry.Point3d midpoint = firstEdge.GetCurve().PointAtNormalizedLength(0.5);
            // Passing false to ClosestPoint projects onto the infinite line, so a point beyond the
            // edge's ends still gives a perpendicular foot.
            Rhino.Geometry.Point3d closest = new Rhino.Geometry.Line(secondEdge.GetCurve().PointAtStart, secondEdge.GetCurve().PointAtEnd).ClosestPoint(midpoint, false);
            // The dot product of the normal and the offset decides the result. For example, normal
            // (0,0,1), midpoint (0,0,0) and closest (5,0,2) give 2, which is greater than 0, so
            // true. A sideways-only offset gives 0, so false.
            return face.GetNormal() * (closest - midpoint) > 0d;
        }

        /// <summary>
        /// The error index is the centre node's index. Every step throws on bad geometry, and the
        /// catch turns any exception into an error result.
        /// </summary>
        private FaceLookupResult ProcessPair(BendPairInfo pair) {
            int index = pair.FirstNode().GetIndex();
            try {
                CutSetup setup = this.CreateSetup(pair);
                SliceResult slice = this.BuildSlice(setup);
                CurvePair cutCurves = this.FindCutCurves(slice.Solid(), setup);
                FacePair splitFaces = this.SplitFaces(setup, cutCurves);
                Rhino.Geometry.BrepFace bendFace = this.TrimSolid(cutCurves, setup, slice);
                // Validation runs before ApplyResults, so a pair that fails any check leaves its
                // nodes and edge links unchanged.
                this.ValidateFaces(splitFaces, bendFace, index);
                // Writes back into the graph. Later pairs that share these nodes see the replaced
                // faces and curves.
                this.ApplyResults(pair, splitFaces, bendFace, cutCurves);
                return FaceLookupResult.ForFace(index, bendFace);
            } catch (System.Exception ex) {
                return FaceLookupResult.ForError(index, ex.Message);
            }
        }

        /// <summary>
        /// Takes the centre brep from FirstNode and the two side breps from SecondNode and
        /// ThirdNode. It takes the edge curves from FirstSurface and SecondSurface, and throws on
        /// any missing piece.
        /// </summary>
        private CutSetup CreateSetup(BendPairInfo pair) {
            Rhino.Geometry.Brep firstBrep = pair.SecondNode().GetBrepFace().Brep ?? throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString576(), pair.SecondNode().GetIndex()));
            Rhino.Geometry.Brep secondBrep = pair.ThirdNode().GetBrepFace().Brep ?? throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString577(), pair.ThirdNode().GetIndex()));
            Rhino.Geometry.Brep centerBrep = pair.FirstNode().GetBrepFace().Brep ?? throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString578(), pair.FirstNode().GetIndex()));
            Rhino.Geometry.Curve firstCurve = pair.FirstSurface().GetCurve() ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString579());
            Rhino.Geometry.Curve secondCurve = pair.SecondSurface().GetCurve() ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString580());
            Rhino.Geometry.Plane plane;
            // The centre face must be planar. Its plane normal later orients the offset and the
            // arc plane.
            if (!centerBrep.Faces[0].TryGetPlane(out plane)) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString581());
            }
            Rhino.Geometry.Vector3d axis = Rhino.Geometry.Vector3d.CrossProduct(firstCurve.TangentAtEnd, plane.Normal);
            // The pipe radius is half the in-plane spacing between the two edge curves. See
            // MeasureOffset for a worked example.
            double halfThickness = MeasureOffset(firstCurve, secondCurve, plane.Normal) / 2d;
            CutSetup setup = new CutSetup();
            setup.SetBrepA(firstBrep);
            setup.SetBrepB(secondBrep);
            setup.SetBrepC(centerBrep);
            setup.SetCurveA(firstCurve);
            setup.SetCurveB(secondCurve);
            setup.SetPlane(plane);
            setup.SetAxis(axis);
            setup.SetHalfThickness(halfThickness);
            setup.SetLineA(new Rhino.Geometry.Line(firstCurve.PointAtStart, firstCurve.PointAtEnd));
            setup.SetLineB(new Rhino.Geometry.Line(secondCurve.PointAtStart, secondCurve.PointAtEnd));
            return setup;
        }

        /// <summary>
        /// Builds a half-cylinder surface spanning the two cut lines. It bulges toward the centre
        /// face's side of the plane.
        /// </summary>
        private SliceResult BuildSlice(CutSetup setup) {
            MidpointSorter sorter = new MidpointSorter();
            double tolerance = global::Common.UnitSettings.AbsoluteTolerance();
            // Pipes of radius halfThickness around each edge curve. Intersecting a side brep with
            // a pipe gives curves lying halfThickness away from that edge.
            Rhino.Geometry.Brep firstPipe = this.CreatePipe(setup.CurveA(), setup.HalfThickness(), tolerance) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString582());
            Rhino.Geometry.Brep secondPipe = this.CreatePipe(setup.CurveB(), setup.HalfThickness(), tolerance) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString583());
            Rhino.Geometry.Curve[] firstCurves, secondCurves;
            Rhino.Geometry.Curve firstCut, secondCut;
            Rhino.Geometry.Line firstLine, secondLine;
            Rhino.Geometry.Polyline outline;
            Rhino.Geometry.Line firstEdge, secondEdge, diagonal;
            Rhino.Geometry.Point3d firstMid, secondMid;
            Rhino.Geometry.Vector3d offset;
            Rhino.Geometry.Plane arcPlane;
            Rhino.Geometry.Circle circle;
            double startParameter, endParameter;
            Rhino.Geometry.Curve[] arcs;
            Rhino.Geometry.Curve arc, arcCopy;
            Rhino.Geometry.Brep[] lofts;
            Rhino.Geometry.Point3d[] points;
            // The points output is reused for both calls and not read afterwards. Only the curve
            // arrays matter.
            Rhino.Geometry.Intersect.Intersection.BrepBrep(setup.BrepA(), firstPipe, tolerance, out firstCurves, out points);
            Rhino.Geometry.Intersect.Intersection.BrepBrep(setup.BrepB(), secondPipe, tolerance, out secondCurves, out points);
            if (firstCurves.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString584());
            }
            if (secondCurves.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString585());
            }
            // An intersection can yield several curves, for example one on each side of the edge.
            // The one whose midpoint is nearest the edge curve's midpoint wins.
            firstCut = this.SelectClosestCurve(firstCurves, setup.CurveA()) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString586());
            secondCut = this.SelectClosestCurve(secondCurves, setup.CurveB()) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString587());
            firstLine = new Rhino.Geometry.Line(firstCut.PointAtStart, firstCut.PointAtEnd);
            secondLine = new Rhino.Geometry.Line(secondCut.PointAtStart, secondCut.PointAtEnd);
            // Each chord is lengthened by 10% of its length at both ends. A 10-unit chord becomes
            // 12 units, so the rectangle and arcs overrun the faces before trimming.
            firstLine.Extend(firstLine.Length * 0.1, firstLine.Length * 0.1);
            secondLine.Extend(secondLine.Length * 0.1, secondLine.Length * 0.1);
            // Closed polyline of the rectangle corners in order (minX,minY), (maxX,minY),
            // (maxX,maxY), (minX,maxY), back to start. X runs along the first line and Y toward
            // the second.
            outline = BuildRectangle(firstLine, secondLine).ToPolyline();
            // Both edges run across the gap between the cut lines: firstEdge at maxX going up in
            // Y, secondEdge at minX going down.
            firstEdge = new Rhino.Geometry.Line(outline[1], outline[2]);
            secondEdge = new Rhino.Geometry.Line(outline[3], outline[0]);
            // Joins (maxX,minY) to (minX,maxY), so its midpoint is the rectangle centre.
            diagonal = new Rhino.Geometry.Line(firstEdge.From, secondEdge.From);
            sorter.midpoint = diagonal.ToNurbsCurve().PointAtNormalizedLength(0.5);
            firstMid = firstEdge.PointAt(0.5);
            secondMid = secondEdge.PointAt(0.5);
            // The centre is pushed halfThickness along the plane normal, on the side where the
            // centre face's bounding-box centre lies. The arc whose midpoint is nearest this point
            // then bulges that way.
            offset = this.OffsetTowardFace(firstMid, setup.Plane(), setup.BrepC().Faces[0], setup.HalfThickness());
            sorter.midpoint.Transform(Rhino.Geometry.Transform.Translation(offset));
            // The arc plane contains firstEdge and the face normal. A circle of radius half the
            // edge length, centred at its midpoint, passes through both edge ends.
            arcPlane = new Rhino.Geometry.Plane(firstMid, firstEdge.Direction, setup.Plane().ZAxis);
            circle = new Rhino.Geometry.Circle(arcPlane, firstEdge.Length / 2d);
            Rhino.Geometry.Curve circleCurve = circle.ToNurbsCurve();
            // Parameters of the edge endpoints on the circle. Splitting there yields the two
            // semicircles.
            circleCurve.ClosestPoint(firstEdge.From, out startParameter);
            circleCurve.ClosestPoint(firstEdge.To, out endParameter);
            arcs = circleCurve.Split(new double[] { startParameter, endParameter });
            if (arcs == null || arcs.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString588());
            }
            // Of the split pieces, the one whose midpoint is nearest the shifted centre is kept.
            arc = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(arcs, new System.Func<Rhino.Geometry.Curve, double>(sorter.DistanceToMidpoint)));
            arcCopy = arc.DuplicateCurve();
            // The copy is moved by the vector between the two edge midpoints, placing it over
            // secondEdge.
            arcCopy.Transform(Rhino.Geometry.Transform.Translation(secondMid - firstMid));
            // A straight loft between the arc and its moved copy gives a ruled half-cylinder. Only
            // the first brep is used.
            lofts = Rhino.Geometry.Brep.CreateFromLoft(new Rhino.Geometry.Curve[] { arc, arcCopy }, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.LoftType.Straight, false);
            if (lofts == null || lofts.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString589());
            }
            SliceResult slice = new SliceResult();
            slice.SetSolid(lofts[0]);
            slice.SetCenter(sorter.midpoint);
            slice.SetDirection(offset);
            slice.SetOutline(outline);
            slice.SetFirstEdge(firstEdge);
            slice.SetSecondEdge(secondEdge);
            return slice;
        }

        /// <summary>
        /// Repeats the pipe intersection and nearest-curve selection from BuildSlice and returns
        /// the two cut curves as a pair. The solid argument is not read.
        /// </summary>
        private CurvePair FindCutCurves(Rhino.Geometry.Brep solid, CutSetup setup) {
            double tolerance = global::Common.UnitSettings.AbsoluteTolerance();
            Rhino.Geometry.Brep firstPipe = this.CreatePipe(setup.CurveA(), setup.HalfThickness(), tolerance) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString590());
            Rhino.Geometry.Brep secondPipe = this.CreatePipe(setup.CurveB(), setup.HalfThickness(), tolerance) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString591());
            Rhino.Geometry.Curve[] firstCurves, secondCurves;
            Rhino.Geometry.Curve firstCut, secondCut;
            Rhino.Geometry.Point3d[] points;
            Rhino.Geometry.Intersect.Intersection.BrepBrep(setup.BrepA(), firstPipe, tolerance, out firstCurves, out points);
            Rhino.Geometry.Intersect.Intersection.BrepBrep(setup.BrepB(), secondPipe, tolerance, out secondCurves, out points);
            if (firstCurves.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString592());
            }
            if (secondCurves.Length == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString593());
            }
            firstCut = this.SelectClosestCurve(firstCurves, setup.CurveA()) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString594());
            secondCut = this.SelectClosestCurve(secondCurves, setup.CurveB()) ?? throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString595());
            CurvePair cutCurves = new CurvePair();
            cutCurves.SetFirstCurve(firstCut);
            cutCurves.SetSecondCurve(secondCut);
            return cutCurves;
        }

        /// <summary>
        /// Splits each side face along its cut curve. Fewer than two resulting faces means the
        /// curve did not cut the face, and the method throws.
        /// </summary>
        private FacePair SplitFaces(CutSetup setup, CurvePair cutCurves) {
            double tolerance = global::Common.UnitSettings.AbsoluteTolerance();
            Rhino.Geometry.Brep firstSplit = setup.BrepA().Faces[0].Split(new Rhino.Geometry.Curve[] { cutCurves.FirstCurve() }, tolerance);
            if (firstSplit == null || !firstSplit.IsValid || firstSplit.Faces.Count < 2) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString596());
            }
            // Keeps the piece whose bounding-box centre is farthest from the cut curve's midpoint,
            // as a detached copy.
            Rhino.Geometry.BrepFace firstFace = this.SelectClosestFace(firstSplit, cutCurves.FirstCurve());
            Rhino.Geometry.Brep secondSplit = setup.BrepB().Faces[0].Split(new Rhino.Geometry.Curve[] { cutCurves.SecondCurve() }, tolerance);
            if (secondSplit == null || !secondSplit.IsValid || secondSplit.Faces.Count < 2) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString597());
            }
            Rhino.Geometry.BrepFace secondFace = this.SelectClosestFace(secondSplit, cutCurves.SecondCurve());
            FacePair faces = new FacePair();
            faces.SetFirstFace(firstFace);
            faces.SetSecondFace(secondFace);
            return faces;
        }

        /// <summary>
        /// Cuts the half-cylinder with two planes. Each plane passes through matching ends of both
        /// cut curves and the first edge curve, so the bend strip ends flush with the faces.
        /// </summary>
        private Rhino.Geometry.BrepFace TrimSolid(CurvePair cutCurves, CutSetup setup, SliceResult slice) {
            BrepCenterSorter sorter = new BrepCenterSorter();
            // The second cut curve is reversed in place if needed, and then the first edge curve
            // too, so all three start points lie at the same end.
            this.AlignDirection(cutCurves.FirstCurve(), cutCurves.SecondCurve());
            this.AlignDirection(cutCurves.SecondCurve(), setup.CurveA());
            double tolerance = global::Common.UnitSettings.AbsoluteTolerance();
            Rhino.Geometry.Point3d firstStart = cutCurves.FirstCurve().PointAtStart;
            Rhino.Geometry.Point3d firstEnd = cutCurves.FirstCurve().PointAtEnd;
            Rhino.Geometry.Point3d secondStart = cutCurves.SecondCurve().PointAtStart;
            Rhino.Geometry.Point3d secondEnd = cutCurves.SecondCurve().PointAtEnd;
            Rhino.Geometry.Point3d edgeStart = setup.CurveA().PointAtStart;
            Rhino.Geometry.Point3d edgeEnd = setup.CurveA().PointAtEnd;
            // Three points define each plane. Collinear or coincident points make it invalid,
            // which throws.
            Rhino.Geometry.Plane startPlane = new Rhino.Geometry.Plane(firstStart, secondStart, edgeStart);
            Rhino.Geometry.Plane endPlane = new Rhino.Geometry.Plane(firstEnd, secondEnd, edgeEnd);
            if (!startPlane.IsValid) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString598());
            }
            if (!endPlane.IsValid) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString599());
            }
            // Reference point is the average of the two cut-curve midpoints, roughly the middle of
            // the strip that should survive.
            sorter.reference = 0.5 * (cutCurves.FirstCurve().PointAtNormalizedLength(0.5) + cutCurves.SecondCurve().PointAtNormalizedLength(0.5));
            Rhino.Geometry.BoundingBox bounds = slice.Solid().GetBoundingBox(false);
            double size = 0d;
            Rhino.Geometry.Brep startCutter, endCutter, trimmed;
            Rhino.Geometry.Brep[] startPieces, endPieces;
            // The cutter half-size is twice the longest bounding-box edge, so each planar cutter
            // fully crosses the solid.
            foreach (Rhino.Geometry.Line edge in bounds.GetEdges()) {
                if (size < edge.Length) {
                    size = edge.Length;
                }
            }
            size *= 2d;
            startCutter = new Rhino.Geometry.PlaneSurface(startPlane, new Rhino.Geometry.Interval(-size, size), new Rhino.Geometry.Interval(-size, size)).ToBrep();
            endCutter = new Rhino.Geometry.PlaneSurface(endPlane, new Rhino.Geometry.Interval(-size, size), new Rhino.Geometry.Interval(-size, size)).ToBrep();
            trimmed = slice.Solid();
            // When the split yields several pieces, the one whose box centre is nearest the
            // reference is kept. A null or empty result leaves the solid uncut.
            startPieces = trimmed.Split(startCutter, tolerance);
            if (startPieces != null && startPieces.Length > 1) {
                trimmed = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(startPieces, new System.Func<Rhino.Geometry.Brep, double>(sorter.DistanceToReference)));
            } else if (startPieces != null && startPieces.Length == 1) {
                trimmed = startPieces[0];
            }
            // The end cut applies to the result of the start cut, so the order of the two cuts
            // matters.
            endPieces = trimmed.Split(endCutter, tolerance);
            if (endPieces != null && endPieces.Length > 1) {
                trimmed = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(endPieces, new System.Func<Rhino.Geometry.Brep, double>(sorter.DistanceToReferenceCopy)));
            } else if (endPieces != null && endPieces.Length == 1) {
                trimmed = endPieces[0];
            }
            // Only the first face of the trimmed brep is returned as the bend face.
            if (trimmed.Faces.Count == 0) {
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString600());
            }
            return trimmed.Faces[0];
        }

        /// <summary>
        /// Reverses target in place when its start tangent points against the reference's. Null
        /// curves or zero tangents leave target unchanged.
        /// </summary>
        private void AlignDirection(Rhino.Geometry.Curve reference, Rhino.Geometry.Curve target) {
            if (reference == null || target == null) {
                return;
            }
            try {
                Rhino.Geometry.Vector3d referenceTangent = reference.TangentAtStart;
                Rhino.Geometry.Vector3d targetTangent = target.TangentAtStart;
                if (referenceTangent.IsZero || targetTangent.IsZero) {
                    return;
                }
                referenceTangent.Unitize();
                targetTangent.Unitize();
                // For unit tangents, a dot product below the negative angle tolerance counts as
                // opposed. For example, (1,0,0) and (-1,0,0) give -1, so target is reversed.
                if (Rhino.Geometry.Vector3d.Multiply(referenceTangent, targetTangent) < -global::Common.UnitSettings.AngleTolerance()) {
                    target.Reverse();
                }
            } catch (System.Exception ex) {
                // Wraps any geometry failure with the inner exception kept, so ProcessPair records
                // it as an error result.
                throw new System.InvalidOperationException(App.Resources.StringTable.GetCachedString601() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks null and validity first, then area. A null mass-properties result counts as zero
        /// area, so it fails the area test.
        /// </summary>
        private void ValidateFaces(FacePair faces, Rhino.Geometry.BrepFace bendFace, int index) {
            if (faces.FirstFace() == null || !faces.FirstFace().IsValid) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString602(), index));
            }
            if (faces.SecondFace() == null || !faces.SecondFace().IsValid) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString603(), index));
            }
            if (bendFace == null || !bendFace.IsValid) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString604(), index));
            }
            Rhino.Geometry.AreaMassProperties firstProperties = Rhino.Geometry.AreaMassProperties.Compute((Rhino.Geometry.Surface)faces.FirstFace());
            double firstArea;
            if (firstProperties == null) {
                firstArea = 0d;
            } else {
                firstArea = firstProperties.Area;
            }
            double secondArea = Rhino.Geometry.AreaMassProperties.Compute((Rhino.Geometry.Surface)faces.SecondFace())?.Area ?? 0d;
            double bendArea = Rhino.Geometry.AreaMassProperties.Compute((Rhino.Geometry.Surface)bendFace)?.Area ?? 0d;
            // Each face needs an area of at least the absolute tolerance. A sliver thinner than
            // that counts as a failed split or trim.
            if (firstArea < global::Common.UnitSettings.AbsoluteTolerance()) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString605(), index));
            }
            if (secondArea < global::Common.UnitSettings.AbsoluteTolerance()) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString606(), index));
            }
            if (bendArea < global::Common.UnitSettings.AbsoluteTolerance()) {
                throw new System.InvalidOperationException(string.Format(App.Resources.StringTable.GetCachedString607(), index));
            }
        }

        /// <summary>
        /// Replaces the edge link curves with the cut curves, the neighbour faces with the kept
        /// split pieces, and the centre face with the bend face.
        /// </summary>
        private void ApplyResults(BendPairInfo pair, FacePair faces, Rhino.Geometry.BrepFace bendFace, CurvePair cutCurves) {
            pair.FirstSurface().ReplaceCurve(cutCurves.FirstCurve());
            pair.SecondSurface().ReplaceCurve(cutCurves.SecondCurve());
            pair.SecondNode().ReplaceFace(faces.FirstFace());
            pair.ThirdNode().ReplaceFace(faces.SecondFace());
            pair.FirstNode().ReplaceFace(bendFace);
        }

        /// <summary>
        /// Extends the curve by 10% of its length at both ends with straight segments, then sweeps
        /// an uncapped pipe. The extension lets the pipe reach past the face boundary.
        /// </summary>
        private Rhino.Geometry.Brep CreatePipe(Rhino.Geometry.Curve curve, double radius, double tolerance) {
            double extension = curve.GetLength() * 0.1;
            Rhino.Geometry.Curve extended = curve.Extend(Rhino.Geometry.CurveEnd.Both, extension, Rhino.Geometry.CurveExtensionStyle.Line);
            Rhino.Geometry.Brep[] pipes = Rhino.Geometry.Brep.CreatePipe(extended, radius, false, Rhino.Geometry.PipeCapMode.None, false, tolerance, tolerance);
            return pipes?[0];
        }

        /// <summary>
        /// Returns the in-plane distance from the first chord's start to the second chord's
        /// infinite line.
        /// </summary>
        private static double MeasureOffset(Rhino.Geometry.Curve firstCurve, Rhino.Geometry.Curve secondCurve, Rhino.Geometry.Vector3d normal) {
            Rhino.Geometry.Line firstLine = new Rhino.Geometry.Line(firstCurve.PointAtStart, firstCurve.PointAtEnd);
            Rhino.Geometry.Line secondLine = new Rhino.Geometry.Line(secondCurve.PointAtStart, secondCurve.PointAtEnd);
            // The perpendicular to the first chord within the plane. For chord (0,0,0)-(10,0,0)
            // and normal (0,0,1) it is (0,-10,0).
            Rhino.Geometry.Vector3d perpendicular = Rhino.Geometry.Vector3d.CrossProduct(firstLine.Direction, normal);
            Rhino.Geometry.Line probe = new Rhino.Geometry.Line(firstLine.From, perpendicular, 1d);
            double probeParameter;
            Rhino.Geometry.Point3d hit;
            double otherParameter;
            // Both lines are treated as infinite, and the probe parameter may be negative. With
            // the second chord on y=4, the hit is (0,4,0), the distance is 4 and halfThickness is
            // 2.
            Rhino.Geometry.Intersect.Intersection.LineLine(probe, secondLine, out probeParameter, out otherParameter);
            hit = probe.PointAt(probeParameter);
            return hit.DistanceTo(firstLine.From);
        }

        /// <summary>
        /// Returns null when no candidate is usable. Otherwise it returns the usable curve whose
        /// midpoint is nearest the reference curve's midpoint.
        /// </summary>
        private Rhino.Geometry.Curve SelectClosestCurve(Rhino.Geometry.Curve[] candidates, Rhino.Geometry.Curve reference) {
            CurveMidpointSorter sorter = new CurveMidpointSorter();
            // The predicate delegate is created once and cached in a static field for later calls.
            System.Collections.Generic.List<Rhino.Geometry.Curve> usable = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(candidates, ValidCurveFilter.Filter ?? (ValidCurveFilter.Filter = new System.Func<Rhino.Geometry.Curve, bool>(ValidCurveFilter.Instance.IsUsable))));
            if (usable.Count == 0) {
                return null;
            }
            sorter.midpoint = reference.PointAtNormalizedLength(0.5);
            return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(usable, new System.Func<Rhino.Geometry.Curve, double>(sorter.DistanceToMidpoint)));
        }

        /// <summary>
        /// Orders faces by descending distance from their box centre to the reference midpoint, so
        /// the farthest face is returned. DuplicateFace wraps it in a new brep, and its single face
        /// is handed back.
        /// </summary>
        private Rhino.Geometry.BrepFace SelectClosestFace(Rhino.Geometry.Brep brep, Rhino.Geometry.Curve reference) {
            BrepFaceSorter sorter = new BrepFaceSorter();
            sorter.reference = reference.PointAtNormalizedLength(0.5);
            return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(brep.Faces, new System.Func<Rhino.Geometry.BrepFace, double>(sorter.DistanceToReference))).DuplicateFace(false).Faces[0];
        }

        /// <summary>
        /// Builds the smallest rectangle, in a plane spanned by the first line and the direction
        /// toward the second line's start, that holds all four endpoints.
        /// </summary>
        public static Rhino.Geometry.Rectangle3d BuildRectangle(Rhino.Geometry.Line firstLine, Rhino.Geometry.Line secondLine) {
            Rhino.Geometry.Vector3d xAxis = firstLine.Direction;
            xAxis.Unitize();
            Rhino.Geometry.Vector3d toSecond = secondLine.From - firstLine.From;
            // For lines (0,0,0)-(10,0,0) and (0,4,0)-(10,4,0), x is (1,0,0), the normal is (0,0,1)
            // and y is (0,1,0). The result spans X 0..10 and Y 0..4.
            Rhino.Geometry.Vector3d normal = Rhino.Geometry.Vector3d.CrossProduct(xAxis, toSecond);
            normal.Unitize();
            Rhino.Geometry.Vector3d yAxis = Rhino.Geometry.Vector3d.CrossProduct(normal, xAxis);
            yAxis.Unitize();
            Rhino.Geometry.Plane plane = new Rhino.Geometry.Plane(firstLine.From, xAxis, yAxis);
            double firstFromX, firstFromY;
            // The plane origin is firstLine.From, so its parameters are (0,0). The rectangle
            // therefore always touches that point.
            plane.ClosestParameter(firstLine.From, out firstFromX, out firstFromY);
            double firstToX, firstToY;
            plane.ClosestParameter(firstLine.To, out firstToX, out firstToY);
            double secondFromX, secondFromY;
            plane.ClosestParameter(secondLine.From, out secondFromX, out secondFromY);
            double secondToX, secondToY;
            plane.ClosestParameter(secondLine.To, out secondToX, out secondToY);
            double minX = System.Math.Min(System.Math.Min(firstFromX, firstToX), System.Math.Min(secondFromX, secondToX));
            double maxX = System.Math.Max(System.Math.Max(firstFromX, firstToX), System.Math.Max(secondFromX, secondToX));
            double minY = System.Math.Min(System.Math.Min(firstFromY, firstToY), System.Math.Min(secondFromY, secondToY));
            double maxY = System.Math.Max(System.Math.Max(firstFromY, firstToY), System.Math.Max(secondFromY, secondToY));
            return new Rhino.Geometry.Rectangle3d(plane, new Rhino.Geometry.Interval(minX, maxX), new Rhino.Geometry.Interval(minY, maxY));
        }

        /// <summary>
        /// Returns the plane normal scaled to distance, flipped if needed so it points to the side
        /// of the face's bounding-box centre.
        /// </summary>
        private Rhino.Geometry.Vector3d OffsetTowardFace(Rhino.Geometry.Point3d point, Rhino.Geometry.Plane plane, Rhino.Geometry.BrepFace face, double distance) {
            Rhino.Geometry.Vector3d toFace = face.GetBoundingBox(true).Center - point;
            Rhino.Geometry.Vector3d normal = plane.Normal;
            // A negative dot product means the face lies behind the plane. For example, normal
            // (0,0,1) and toFace (1,0,-3) give -3, so the normal flips to (0,0,-1).
            if (Rhino.Geometry.Vector3d.Multiply(normal, toFace) < 0d) {
                normal.Reverse();
            }
            normal.Unitize();
            return normal * distance;
        }

        /// <summary>
        /// Sets to exactly zero any coordinate whose magnitude is below tolerance. With tolerance
        /// 0.001, (0.0004, 2, -0.0009) becomes (0, 2, 0).
        /// </summary>
        public static Rhino.Geometry.Point3d SnapToZero(Rhino.Geometry.Point3d point, double tolerance = -1d) {
            // A negative tolerance, the default, selects the shared zero tolerance.
            if (tolerance < 0d) {
                tolerance = global::Common.UnitSettings.ZeroTolerance();
            }
            return new Rhino.Geometry.Point3d(
                System.Math.Abs(point.X) < tolerance ? 0d : point.X,
                System.Math.Abs(point.Y) < tolerance ? 0d : point.Y,
                System.Math.Abs(point.Z) < tolerance ? 0d : point.Z);
        }

        /// <summary>
        /// Inputs gathered by CreateSetup for one pair. BrepA and CurveA belong to the first side,
        /// BrepB and CurveB to the second, and BrepC to the centre face.
        /// </summary>
        private class CutSetup {
            private Rhino.Geometry.Brep brepA;
            private Rhino.Geometry.Brep brepB;
            private Rhino.Geometry.Brep brepC;
            private Rhino.Geometry.Curve curveA;
            private Rhino.Geometry.Curve curveB;
            private Rhino.Geometry.Plane plane;
            private Rhino.Geometry.Vector3d axis;
            /// <summary>
            /// Half the measured spacing between the two edge curves; used as pipe radius and
            /// offset distance.
            /// </summary>
            private double halfThickness;
            private Rhino.Geometry.Line lineA;
            private Rhino.Geometry.Line lineB;

            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Brep BrepA() { return brepA; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetBrepA(Rhino.Geometry.Brep value) { brepA = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Brep BrepB() { return brepB; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetBrepB(Rhino.Geometry.Brep value) { brepB = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Brep BrepC() { return brepC; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetBrepC(Rhino.Geometry.Brep value) { brepC = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Curve CurveA() { return curveA; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetCurveA(Rhino.Geometry.Curve value) { curveA = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Curve CurveB() { return curveB; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetCurveB(Rhino.Geometry.Curve value) { curveB = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Plane Plane() { return plane; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetPlane(Rhino.Geometry.Plane value) { plane = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Vector3d Axis() { return axis; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetAxis(Rhino.Geometry.Vector3d value) { axis = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public double HalfThickness() { return halfThickness; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetHalfThickness(double value) { halfThickness = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Line LineA() { return lineA; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetLineA(Rhino.Geometry.Line value) { lineA = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Line LineB() { return lineB; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetLineB(Rhino.Geometry.Line value) { lineB = value; }

            public CutSetup() { }
        }

        /// <summary>
        /// Output of BuildSlice. Solid is the lofted half-cylinder that TrimSolid cuts down.
        /// </summary>
        private class SliceResult {
            private Rhino.Geometry.Brep solid;
            private Rhino.Geometry.Point3d center;
            private Rhino.Geometry.Vector3d direction;
            private Rhino.Geometry.Polyline outline;
            private Rhino.Geometry.Line firstEdge;
            private Rhino.Geometry.Line secondEdge;

            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Brep Solid() { return solid; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetSolid(Rhino.Geometry.Brep value) { solid = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Point3d Center() { return center; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetCenter(Rhino.Geometry.Point3d value) { center = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Vector3d Direction() { return direction; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetDirection(Rhino.Geometry.Vector3d value) { direction = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Polyline Outline() { return outline; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetOutline(Rhino.Geometry.Polyline value) { outline = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Line FirstEdge() { return firstEdge; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetFirstEdge(Rhino.Geometry.Line value) { firstEdge = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Line SecondEdge() { return secondEdge; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetSecondEdge(Rhino.Geometry.Line value) { secondEdge = value; }

            public SliceResult() { }
        }

        /// <summary>
        /// The two cut curves. TrimSolid may reverse the second one in place before ApplyResults
        /// stores it.
        /// </summary>
        private class CurvePair {
            private Rhino.Geometry.Curve firstCurve;
            private Rhino.Geometry.Curve secondCurve;

            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Curve FirstCurve() { return firstCurve; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetFirstCurve(Rhino.Geometry.Curve value) { firstCurve = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.Curve SecondCurve() { return secondCurve; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetSecondCurve(Rhino.Geometry.Curve value) { secondCurve = value; }

            public CurvePair() { }
        }

        /// <summary>
        /// The kept split pieces of the first and second side faces. Each is a face of its own
        /// duplicated brep.
        /// </summary>
        private class FacePair {
            private Rhino.Geometry.BrepFace firstFace;
            private Rhino.Geometry.BrepFace secondFace;

            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.BrepFace FirstFace() { return firstFace; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetFirstFace(Rhino.Geometry.BrepFace value) { firstFace = value; }
            [System.Runtime.CompilerServices.SpecialName]
            public Rhino.Geometry.BrepFace SecondFace() { return secondFace; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetSecondFace(Rhino.Geometry.BrepFace value) { secondFace = value; }

            public FacePair() { }
        }

        /// <summary>
        /// Holds the curve predicate for SelectClosestCurve: a curve must be non-null, valid and at
        /// least the absolute tolerance in length.
        /// </summary>
        [System.Serializable]
        private sealed class ValidCurveFilter {
            /// <summary>
            /// Starts null and is filled on first use in SelectClosestCurve.
            /// </summary>
            public static System.Func<Rhino.Geometry.Curve, bool> Filter;
            public static readonly ValidCurveFilter Instance = new ValidCurveFilter();

            public ValidCurveFilter() { }

            internal bool IsUsable(Rhino.Geometry.Curve curve) {
                return curve != null && curve.IsValid && curve.GetLength() >= global::Common.UnitSettings.AbsoluteTolerance();
            }
        }

        /// <summary>
        /// Distance measure from a curve's midpoint by arc length to a set point. BuildSlice uses
        /// it to choose between semicircles.
        /// </summary>
        private sealed class MidpointSorter {
            public Rhino.Geometry.Point3d midpoint;

            public MidpointSorter() { }

            internal double DistanceToMidpoint(Rhino.Geometry.Curve curve) {
                return curve.PointAtNormalizedLength(0.5).DistanceTo(midpoint);
            }
        }

        /// <summary>
        /// Measures the distance from a brep's bounding-box centre to the reference point.
        /// TrimSolid uses it for both planar cuts.
        /// </summary>
        private sealed class BrepCenterSorter {
            public Rhino.Geometry.Point3d reference;

            public BrepCenterSorter() { }

            internal double DistanceToReference(Rhino.Geometry.Brep brep) {
                return brep.GetBoundingBox(false).Center.DistanceTo(reference);
            }

            /// <summary>
            /// Same measure as DistanceToReference; used for the end-plane cut.
            /// </summary>
            internal double DistanceToReferenceCopy(Rhino.Geometry.Brep brep) {
                return brep.GetBoundingBox(false).Center.DistanceTo(reference);
            }
        }

        /// <summary>
        /// Set to the reference curve's midpoint before ordering candidates in SelectClosestCurve.
        /// </summary>
        private sealed class CurveMidpointSorter {
            public Rhino.Geometry.Point3d midpoint;

            public CurveMidpointSorter() { }

            internal double DistanceToMidpoint(Rhino.Geometry.Curve curve) {
                return curve.PointAtNormalizedLength(0.5).DistanceTo(midpoint);
            }
        }

        /// <summary>
        /// Uses the tight bounding-box centre of a face. SelectClosestFace orders by this value in
        /// descending order.
        /// </summary>
        private sealed class BrepFaceSorter {
            public Rhino.Geometry.Point3d reference;

            public BrepFaceSorter() { }

            internal double DistanceToReference(Rhino.Geometry.BrepFace face) {
                Rhino.Geometry.Point3d center = face.GetBoundingBox(true).Center;
                return center.DistanceTo(reference);
            }
        }
    }
}
