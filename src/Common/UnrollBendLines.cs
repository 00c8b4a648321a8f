/*
 * Derives a straight bend line for a bendable face from the outlines of its flange neighbors.
 * TryCollectFlangeCurves gathers those outlines from the records dictionary. TryUnrollBendLine
 * averages one or two of them into a midline with TryGetMidLine and projects it onto the brep
 * along world Z. If that fails, it averages the brep's two longest edges instead. AlignEndpoints
 * makes paired segments run the same way before averaging, and TryProjectLine reduces the
 * projection to its longest chord.
 */
namespace Common
{
    internal static class UnrollBendLines
    {
        /// <summary>
        /// Returns true with bendLine set on success. usedFallback tells the caller that the
        /// edge-based path ran, and any exception is caught and reported through error instead of
        /// thrown.
        /// </summary>
        public static bool TryUnrollBendLine(GalneVio.Core.FaceNodes.BendableFace face, Rhino.Geometry.Brep brep, System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Curve> flangeCurves, double extension, out Rhino.Geometry.Line bendLine, out bool usedFallback, out string error)
        {
            bendLine = Rhino.Geometry.Line.Unset;
            usedFallback = false;
            error = null;
            try
            {
                if (TryGetMidLine(flangeCurves, out var midLine))
                {
                    if (TryProjectLine(midLine, brep, extension, out bendLine, out error))
                    {
                        return true;
                    }
                    // A failed projection of the flange midline is not reported; its error is
                    // cleared so only the fallback's outcome reaches the caller.
                    error = null;
                }
                // Fallback when there is no usable midline or its projection failed: use the line
                // halfway between the two longest edges of the brep.
                usedFallback = true;
                var edgeCurves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
                for (int i = 0; i < brep.Edges.Count; i++)
                {
                    var edgeCurve = brep.Edges[i].DuplicateCurve();
                    if (edgeCurve != null) edgeCurves.Add(edgeCurve);
                }
                // Edges whose DuplicateCurve returns null are skipped, so this count can be below
                // Edges.Count.
                if (edgeCurves.Count < 2)
                {
                    error = string.Format(App.Resources.StringTable.EdgeCountTooLowFormat(), edgeCurves.Count);
                    return false;
                }
                // Sorts by descending length, since y is compared to x, so indexes 0 and 1 hold
                // the two longest edges.
                edgeCurves.Sort((x, y) => y.GetLength().CompareTo(x.GetLength()));
                var first = edgeCurves[0];
                var second = edgeCurves[1];
                var firstStart = first.PointAtStart;
                var firstEnd = first.PointAtEnd;
                var secondStart = second.PointAtStart;
                var secondEnd = second.PointAtEnd;
                // Without alignment, opposite-running edges average to a collapsed line; e.g.
                // (0,0)-(10,0) and (10,2)-(0,2) would give (5,1)-(5,1), while after the swap they
                // give (0,1)-(10,1).
                AlignEndpoints(firstStart, firstEnd, ref secondStart, ref secondEnd);
                var midStart = (firstStart + secondStart) / 2.0;
                var midEnd = (firstEnd + secondEnd) / 2.0;
                return TryProjectLine(new Rhino.Geometry.Line(midStart, midEnd), brep, extension, out bendLine, out error);
            }
            catch (System.Exception ex)
            {
                error = App.Resources.StringTable.BendLineFailedPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Extends the line by twice the extension at each end and projects it along world Z onto
        /// the brep. Returns the segment between the two farthest-apart endpoints of all projected
        /// pieces, so gaps between pieces are spanned.
        /// </summary>
        private static bool TryProjectLine(Rhino.Geometry.Line line, Rhino.Geometry.Brep brep, double extension, out Rhino.Geometry.Line result, out string error)
        {
            result = Rhino.Geometry.Line.Unset;
            error = null;
            // Line is a struct parameter, so extending it changes only this local copy; the
            // validity check and the NURBS curve both use the extended line.
            line.Extend(extension * 2, extension * 2);
            var lineCurve = line.ToNurbsCurve();
            // The length check also rejects lines whose averaged endpoints coincided within
            // tolerance.
            if (lineCurve == null || !line.IsValid || line.Length <= UnitSettings.AbsoluteTolerance())
            {
                error = App.Resources.StringTable.InvalidBendLine(); return false;
            }
            var projected = Rhino.Geometry.Curve.ProjectToBrep(lineCurve, brep, Rhino.Geometry.Vector3d.ZAxis, UnitSettings.AbsoluteTolerance());
            if (projected == null || projected.Length == 0)
            {
                error = App.Resources.StringTable.ProjectionFailed(); return false;
            }
            var points = new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
            foreach (var curve in projected)
            {
                if (curve != null)
                {
                    points.Add(curve.PointAtStart);
                    points.Add(curve.PointAtEnd);
                }
            }
            if (points.Count < 2)
            {
                error = App.Resources.StringTable.NotEnoughProjectedPoints(); return false;
            }
            // Compares every pair of projected endpoints; squared distances suffice because only
            // their order matters, and starting at -1 makes the first pair win even when all
            // points coincide.
            var bestStart = points[0];
            var bestEnd = points[1];
            double bestDistance = -1.0;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    double distance = points[i].DistanceToSquared(points[j]);
                    if (distance > bestDistance) { bestDistance = distance; bestStart = points[i]; bestEnd = points[j]; }
                }
            result = new Rhino.Geometry.Line(bestStart, bestEnd); return true;
        }

        /// <summary>
        /// Reverses otherStart and otherEnd in place when the other segment runs opposite to
        /// start→end; start and end themselves are never changed.
        /// </summary>
        private static void AlignEndpoints(Rhino.Geometry.Point3d start, Rhino.Geometry.Point3d end, ref Rhino.Geometry.Point3d otherStart, ref Rhino.Geometry.Point3d otherEnd)
        {
            var direction = end - start;
            var otherDirection = otherEnd - otherStart;
            // A direction this short gives no reliable sign, so proximity decides instead: swap
            // when start is nearer otherEnd than otherStart.
            if (direction.Length <= UnitSettings.AbsoluteTolerance() || otherDirection.Length <= UnitSettings.AbsoluteTolerance())
            {
                if (start.DistanceTo(otherStart) > start.DistanceTo(otherEnd)) { var newStart = otherEnd; var newEnd = otherStart; otherStart = newStart; otherEnd = newEnd; }
                return;
            }
            // Opposite directions give a negative dot product; perpendicular ones give zero and
            // are left unswapped.
            if (direction * otherDirection < 0)
            {
                var newEnd = otherEnd; var newStart = otherStart; otherStart = newEnd; otherEnd = newStart;
            }
        }

        /// <summary>
        /// One non-null curve gives its own chord as the midline; two give the line joining the
        /// midpoints of their aligned endpoints. Any other count, or a result no longer than
        /// tolerance, returns false.
        /// </summary>
        private static bool TryGetMidLine(System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Curve> curves, out Rhino.Geometry.Line midLine)
        {
            midLine = Rhino.Geometry.Line.Unset;
            if (curves == null) return false;
            var valid = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(curves, curve => curve != null));
            if (valid.Count == 1) { var single = new Rhino.Geometry.Line(valid[0].PointAtStart, valid[0].PointAtEnd); if (single.Length > UnitSettings.AbsoluteTolerance()) { midLine = single; return true; } return false; }
            if (valid.Count == 2)
            {
                var firstStart = valid[0].PointAtStart; var firstEnd = valid[0].PointAtEnd;
                var secondStart = valid[1].PointAtStart; var secondEnd = valid[1].PointAtEnd;
                AlignEndpoints(firstStart, firstEnd, ref secondStart, ref secondEnd); // align
                // Curves lying on top of each other, with a mean endpoint gap within tolerance,
                // are rejected rather than averaged.
                if (0.5 * (firstStart.DistanceTo(secondStart) + firstEnd.DistanceTo(secondEnd)) <= UnitSettings.AbsoluteTolerance()) return false;
                var middle = new Rhino.Geometry.Line((firstStart + secondStart) / 2.0, (firstEnd + secondEnd) / 2.0);
                if (middle.Length > UnitSettings.AbsoluteTolerance()) { midLine = middle; return true; }
            }
            return false;
        }

        /// <summary>
        /// Collects the recorded outlines of the edges this face shares with adjacent Flange faces.
        /// Neighbors with no edge, no record or a null outline are skipped silently.
        /// </summary>
        public static bool TryCollectFlangeCurves(GalneVio.Core.FaceNodes.BendableFace face, System.Collections.Generic.Dictionary<Nesting.EdgeLink, CurveRecord> records, out System.Collections.Generic.List<Rhino.Geometry.Curve> curves, out string error)
        {
            curves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            error = null;
            try
            {
                foreach (var neighbor in face.GetAdjacentFaces())
                {
                    if (neighbor.GetFaceType() == GalneVio.Core.FaceNodes.Enums.FaceType.Flange)
                    {
                        var edge = face.GetEdge(neighbor);
                        if (edge != null && records.TryGetValue(edge, out var record) && record.Outline != null)
                            curves.Add(record.Outline);
                    }
                }
                if (curves.Count == 0) { error = App.Resources.StringTable.NoFlangeCurves(); return false; }
                // Succeeds only with one or two curves, the counts TryGetMidLine can average.
                if (curves.Count > 2) { error = string.Format(App.Resources.StringTable.TooManyFlangeCurvesFormat(), curves.Count); return false; }
                return true;
            }
            catch (System.Exception ex) { error = App.Resources.StringTable.FlangeCurveFailedPrefix() + ex.Message; return false; }
        }
    }
}
