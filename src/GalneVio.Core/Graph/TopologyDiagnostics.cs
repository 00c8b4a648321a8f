/*
 * Builds plain-text diagnostic reports of a face/edge adjacency graph, either raw after
 * construction or after classification. Both public entry points fill a fresh StringBuilder by
 * calling the private Append helpers in a fixed order: header, an optional failure block, timings,
 * face table, edge table, group summaries (classified only), and construction issues. A
 * TopologyGraph is passed straight into helpers typed for AttributedAdjacencyGraph. Geometry
 * queries are wrapped so that a dump can still be produced from a partial or broken graph. Nothing
 * is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Graph
{
    /// <summary>
    /// Diagnostic dump of an AttributedAdjacencyGraph and (optionally) a TopologyGraph,
    /// with an optional timing breakdown.
    /// </summary>
    public static class TopologyDiagnostics
    {
        // -------------------------------------------------------------------
        // Public API
        // -------------------------------------------------------------------

        /// <summary>
        /// Dump the raw AAG immediately after building, BEFORE classification.
        /// If timings is supplied, includes a breakdown of where build time was spent.
        /// </summary>
        public static string DumpAag(
            AttributedAdjacencyGraph aag,
            List<(string Name, double Ms)> timings = null)
        {
            // A null graph yields a placeholder string instead of an exception, so callers can log
            // the result unconditionally.
            if (aag == null) { return "<null AAG>"; }

            var sb = new StringBuilder();
            AppendHeader(sb, aag, "Raw AAG Dump");
            AppendTimings(sb, timings);
            // Passing false leaves out the per-type cylinder and hole columns, which are only
            // written for the classified dump.
            AppendFaceTable(sb, aag, includeClassification: false);
            AppendEdgeTable(sb, aag);
            AppendSkippedSummary(sb, aag);
            return sb.ToString();
        }

        /// <summary>
        /// Dump after classification. If failedClassifier is non-null, this dump
        /// represents a partial state from a classifier that threw — pass that
        /// classifier's name and exception so the output makes it tractable.
        /// </summary>
        public static string DumpClassified(
            TopologyGraph graph,
            string failedClassifier,
            Exception failure,
            List<(string Name, double Ms)> timings = null)
        {
            if (graph == null) { return "<null graph>"; }

            var sb = new StringBuilder();
            // A null classifier name selects the normal title. Any non-null name, even an empty
            // one, marks the dump as a failed run.
            string title = failedClassifier == null
                ? "Classified Graph Dump"
                : $"Classified Graph Dump (FAILED at classifier '{failedClassifier}')";
            AppendHeader(sb, graph, title);

            // The failure block is written before timings, so the exception appears near the top.
            // It can appear with a null classifier name, which is then shown as "<unknown>".
            if (failure != null)
            {
                sb.AppendLine("— FAILURE —");
                sb.AppendLine($"  Classifier: {failedClassifier ?? "<unknown>"}");
                sb.AppendLine($"  Exception:  {failure.GetType().Name}");
                // The message is split on '\n' and each piece loses a trailing '\r', so CRLF and
                // LF messages both come out as indented lines.
                foreach (var line in (failure.Message ?? "<no message>").Split('\n'))
                {
                    sb.AppendLine($"    {line.TrimEnd('\r')}");
                }
                sb.AppendLine();
            }

            AppendTimings(sb, timings);
            AppendFaceTable(sb, graph, includeClassification: true);
            AppendEdgeTable(sb, graph);
            // Bend and hole group summaries only appear in the classified dump. Each summary
            // writes nothing when no face carries a non-empty group id.
            AppendBendGroupSummary(sb, graph);
            AppendHoleGroupSummary(sb, graph);
            AppendSkippedSummary(sb, graph);
            return sb.ToString();
        }

        // -------------------------------------------------------------------
        // Timing breakdown
        // -------------------------------------------------------------------

        private static void AppendTimings(StringBuilder sb, List<(string Name, double Ms)> timings)
        {
            // Null or empty timings produce no section at all, not even a header.
            if (timings == null || timings.Count == 0) { return; }

            sb.AppendLine("— TIMINGS —");
            double total = 0.0;
            int maxNameLen = 0;
            // The first pass gathers the total for the percentages and the longest name, which is
            // used to pad every row into one column.
            foreach (var t in timings)
            {
                total += t.Ms;
                if (t.Name.Length > maxNameLen) { maxNameLen = t.Name.Length; }
            }

            foreach (var t in timings)
            {
                string name = t.Name;
                double ms = t.Ms;
                // A zero total gives 0% instead of dividing by zero.
                double pct = total > 0 ? (ms / total) * 100.0 : 0.0;
                // The bar has one block per 2.5% and is capped at 40 blocks. For example, 37%
                // gives 14.8, which rounds to 15 blocks.
                string bar = new string('█', Math.Min(40, (int)Math.Round(pct / 2.5)));
                sb.AppendLine($"  {name.PadRight(maxNameLen)}  {ms,8:F1} ms  ({pct,5:F1}%)  {bar}");
            }
            sb.AppendLine($"  {"TOTAL".PadRight(maxNameLen)}  {total,8:F1} ms");
            sb.AppendLine();
        }

        // -------------------------------------------------------------------
        // Shared formatting helpers
        // -------------------------------------------------------------------

        private static void AppendHeader(StringBuilder sb, AttributedAdjacencyGraph aag, string title)
        {
            sb.AppendLine($"=== {title} ===");
            sb.AppendLine(
                $"Tolerances: absolute={Utils.Tolerances.AbsoluteTolerance:F4}  angle={Utils.Tolerances.AngleToleranceRadians:F6} rad");
            sb.AppendLine(
                $"Faces: {aag.Faces.Count}  Edges: {aag.Edges.Count}  Root: {aag.RootFaceIndex}  " +
                $"Skipped faces: {aag.SkippedFaces.Count}  Skipped edges: {aag.SkippedEdges.Count}");
            sb.AppendLine();
        }

        private static void AppendFaceTable(StringBuilder sb, AttributedAdjacencyGraph aag, bool includeClassification)
        {
            sb.AppendLine("— FACES —");
            // Keys are sorted so that the output order does not depend on dictionary enumeration.
            // The printed index comes from the face itself, not from the key.
            foreach (var idx in aag.Faces.Keys.OrderBy(i => i))
            {
                var face = aag.Faces[idx];
                sb.AppendLine(FormatFace(face, includeClassification));
            }
            sb.AppendLine();
        }

        private static string FormatFace(FaceNode face, bool includeClassification)
        {
            var bbox = SafeBoundingBox(face);
            string bboxStr = bbox.IsValid
                ? $"center=({bbox.Center.X,8:F2},{bbox.Center.Y,8:F2},{bbox.Center.Z,8:F2}) diag={bbox.Diagonal.Length,8:F2}"
                : "bbox=<invalid>";

            string typePart = face.GetType().Name;
            string rootTag = face.IsRootFace ? " *ROOT*" : "";
            // A SideIndex of -1 is shown as "?", right-aligned in the same three-character width
            // as real indices.
            string sideStr = face.SideIndex == -1 ? "  ?" : face.SideIndex.ToString().PadLeft(3);
            string dispStr = string.IsNullOrEmpty(face.DisplayId) ? "" : (" disp=" + face.DisplayId);

            string line = $"[{face.FaceIndex,3}] {typePart,-22} side={sideStr}{rootTag}{dispStr}  {bboxStr}";

            if (includeClassification)
            {
                line += FormatClassificationDetails(face);
            }

            // Adjacency is informational but useful — which faces does this one touch.
            string adjFaces = string.Join(",", face.AdjacentFaces.Select(a => a.FaceIndex.ToString()));
            line += $"  adj=[{adjFaces}]";
            return line;
        }

        private static string FormatClassificationDetails(FaceNode face)
        {
            // HemFace faces are matched by the BendableFace case, because the HEM flag is tested
            // inside it. A face that is neither type adds nothing.
            switch (face)
            {
                case BendableFace bf:
                    {
                        // An invalid cylinder stops the line here, so no axis, radius, angle or
                        // group is printed for that face.
                        if (!bf.UnderlyingCylinder.IsValid)
                        {
                            return "  cyl=<invalid>";
                        }
                        var cyl = bf.UnderlyingCylinder;
                        var axis = cyl.Axis;
                        // Unitize works on a local copy of the axis, so the face's stored cylinder
                        // is not modified.
                        axis.Unitize();
                        // The sign is kept when converting. For example, -1.5708 rad prints as
                        // -90.0°.
                        double signedDeg = bf.BendingAngleRad * 180.0 / Math.PI;
                        double r = cyl.Radius;
                        string flag = bf is HemFace ? " HEM" : "";
                        // Only the first four characters of the Guid's text are shown. Guid.Empty,
                        // meaning no group, is shown as "----".
                        string groupId = bf.BendGroupId == Guid.Empty
                            ? "----"
                            : bf.BendGroupId.ToString().Substring(0, 4);
                        return $"  cyl_axis=({axis.X,6:F3},{axis.Y,6:F3},{axis.Z,6:F3}) r={r,7:F3} angle={signedDeg,6:F1}° dir={bf.BendDirection,-7} group={groupId}{flag}";
                    }
                case HoleFace hf:
                    {
                        string groupId = hf.HoleGroupId == Guid.Empty
                            ? "----"
                            : hf.HoleGroupId.ToString().Substring(0, 4);
                        return $"  hole_group={groupId}";
                    }
                default:
                    return "";
            }
        }

        private static BoundingBox SafeBoundingBox(FaceNode face)
        {
            try
            {
                // A missing Face3D or any exception gives BoundingBox.Unset. It is not valid, so
                // FormatFace prints "bbox=<invalid>".
                return face.Face3D?.GetBoundingBox(accurate: true) ?? BoundingBox.Unset;
            }
            catch
            {
                return BoundingBox.Unset;
            }
        }

        private static void AppendEdgeTable(StringBuilder sb, AttributedAdjacencyGraph aag)
        {
            sb.AppendLine("— EDGES —");
            int i = 0;
            foreach (var edge in aag.Edges)
            {
                // An edge without a curve reports length 0.
                double len = edge.EdgeCurve?.GetLength() ?? 0.0;
                string dihedralStr = "    ?";
                try
                {
                    // Any exception is swallowed, which leaves the "?" placeholder in that edge's
                    // row.
                    BrepHelpersDihedral(edge, out double dihedralDeg);
                    dihedralStr = $"{dihedralDeg,6:F1}°";
                }
                catch
                {
                }
                sb.AppendLine(
                    $"[{i,3}] F{edge.FaceA.FaceIndex,-3}↔F{edge.FaceB.FaceIndex,-3} " +
                    $"{edge.Relationship,-18} dihedral={dihedralStr} len={len,8:F2} brepEdge={edge.BrepEdgeId}");
                i++;
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Returns the unsigned angle between the two face normals, from 0 to 180. For example,
        /// perpendicular normals give a dot product of 0 and therefore 90°. The result is 0 when a
        /// face or the curve is missing, or when either normal cannot be unitized.
        /// </summary>
        private static void BrepHelpersDihedral(EdgeNode edge, out double deg)
        {
            deg = 0.0;
            if (edge.FaceA == null || edge.FaceB == null || edge.EdgeCurve == null) { return; }
            var nA = edge.FaceA.FaceNormal;
            var nB = edge.FaceB.FaceNormal;
            if (!nA.Unitize() || !nB.Unitize()) { return; }
            // The dot product is clamped to [-1, 1] because rounding can push it slightly past 1,
            // and Acos would then return NaN.
            double dot = Math.Max(-1.0, Math.Min(1.0, nA * nB));
            deg = Math.Acos(dot) * 180.0 / Math.PI;
        }

        private static void AppendBendGroupSummary(StringBuilder sb, TopologyGraph graph)
        {
            var groups = graph.Faces.Values
                .OfType<BendableFace>()
                .Where(b => b.BendGroupId != Guid.Empty)
                .GroupBy(b => b.BendGroupId)
                .ToList();
            // When no bend face has a group, the whole section is skipped, including the
            // unassigned list below.
            if (groups.Count == 0) { return; }

            sb.AppendLine("— BEND GROUPS —");
            foreach (var g in groups)
            {
                // Face indices are sorted within each group. The groups themselves follow the
                // order in which they are first met in graph.Faces.Values.
                var faces = string.Join(",", g.Select(b => b.FaceIndex).OrderBy(i => i));
                sb.AppendLine($"  {g.Key.ToString().Substring(0, 4)}: faces=[{faces}]");
            }

            var ungrouped = graph.Faces.Values
                .OfType<BendableFace>()
                .Where(b => b.BendGroupId == Guid.Empty)
                .Select(b => b.FaceIndex)
                .OrderBy(i => i)
                .ToList();
            if (ungrouped.Count > 0)
            {
                sb.AppendLine($"  UNASSIGNED bend faces: [{string.Join(",", ungrouped)}]");
            }
            sb.AppendLine();
        }

        private static void AppendHoleGroupSummary(StringBuilder sb, TopologyGraph graph)
        {
            // Hole groups are collected the same way as bend groups, but hole faces with an empty
            // id are not listed.
            var groups = graph.Faces.Values
                .OfType<HoleFace>()
                .Where(h => h.HoleGroupId != Guid.Empty)
                .GroupBy(h => h.HoleGroupId)
                .ToList();
            if (groups.Count == 0) { return; }

            sb.AppendLine("— HOLE GROUPS —");
            foreach (var g in groups)
            {
                var faces = string.Join(",", g.Select(h => h.FaceIndex).OrderBy(i => i));
                sb.AppendLine($"  {g.Key.ToString().Substring(0, 4)}: faces=[{faces}]");
            }
            sb.AppendLine();
        }

        private static void AppendSkippedSummary(StringBuilder sb, AttributedAdjacencyGraph aag)
        {
            // The section appears only when some face or edge was skipped. Its body is whatever
            // GetDiagnosticSummary returns.
            if (aag.SkippedFaces.Count == 0 && aag.SkippedEdges.Count == 0) { return; }

            sb.AppendLine("— GRAPH-CONSTRUCTION ISSUES —");
            sb.AppendLine(aag.GetDiagnosticSummary());
            sb.AppendLine();
        }
    }
}
