/*
 * Builds plain-text diagnostic reports about a face graph, either after a successful run or after
 * a failure at a named stage. Each public entry point creates one StringBuilder and passes it
 * through the private Append helpers in a fixed order: header, timings, faces, edges, then
 * diagnostics. The error report also adds an exception block, per-face bend or hole details, and
 * bend and hole group listings. All visible text comes from StringTable, so this class only
 * decides the layout and order of sections and the numbers that fill them.
 */
using System.Linq;
using App.Resources;

namespace Nesting
{
    internal static class ReportBuilder
    {
        public static string BuildReport(
            FaceGraph graph,
            System.Collections.Generic.List<(string Stage, double Ms)> timings = null)
        {
            // A null graph yields a fixed placeholder report instead of an exception, so callers
            // can always print the result.
            if (graph == null)
                return StringTable.NoGraphReport();

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            AppendHeader(builder, graph, StringTable.SuccessTitle());
            global::Common.TimingSection.Append(builder, timings);
            // Passing false keeps the success report to one summary line per face, without the
            // bend and hole details.
            AppendFaces(builder, graph, false);
            AppendEdges(builder, graph);
            AppendDiagnostics(builder, graph);
            return builder.ToString();
        }

        public static string BuildErrorReport(
            global::Model.FaceTopology topology,
            string stage,
            System.Exception exception,
            System.Collections.Generic.List<(string Stage, double Ms)> timings = null)
        {
            if (topology == null)
                return StringTable.NoTopologyReport();

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // A null stage gives the plain failure title; otherwise the stage name is wrapped
            // between a prefix and a suffix.
            string title = stage == null ? StringTable.FailureTitle() : StringTable.FailureTitlePrefix() + stage + StringTable.FailureTitleSuffix();
            AppendHeader(builder, (FaceGraph)topology, title);

            if (exception != null)
            {
                builder.AppendLine(StringTable.ExceptionHeader());
                builder.AppendLine(StringTable.StageLabel() + (stage ?? StringTable.UnknownStage()));
                builder.AppendLine(StringTable.ExceptionTypeLabel() + exception.GetType().Name);
                // Splitting on '\n' and trimming a trailing '\r' handles both LF and CRLF
                // messages, so "a\r\nb" becomes two prefixed lines, "a" and "b", with no stray
                // carriage returns.
                string[] lines = (exception.Message ?? StringTable.NoMessage()).Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    builder.AppendLine(StringTable.MessageLinePrefix() + lines[i].TrimEnd('\r'));
                builder.AppendLine();
            }

            global::Common.TimingSection.Append(builder, timings);
            // The error report passes true so each face line carries its bend or hole details, and
            // it also adds group sections that the success report leaves out.
            AppendFaces(builder, (FaceGraph)topology, true);
            AppendEdges(builder, (FaceGraph)topology);
            AppendBendGroups(builder, topology);
            AppendHoleGroups(builder, topology);
            AppendDiagnostics(builder, (FaceGraph)topology);
            return builder.ToString();
        }

        private static void AppendHeader(System.Text.StringBuilder builder, FaceGraph graph, string title)
        {
            builder.AppendLine(StringTable.HeaderPrefix() + title + StringTable.HeaderSuffix());
            builder.AppendLine(string.Format(
                StringTable.ToleranceFormat(),
                global::Common.UnitSettings.AbsoluteTolerance(), global::Common.UnitSettings.AngleTolerance()));
            // The counts line and the skipped-counts line are concatenated into one output line:
            // face count, edge count and root face, followed by skipped face and skipped edge
            // counts.
            builder.AppendLine(
                string.Format(StringTable.CountsFormat(),
                    graph.GetFaceNodes().Count, graph.GetEdges().Count, graph.GetRootFace())
                + string.Format(StringTable.SkippedCountsFormat(),
                    graph.GetSkippedFaces().Count, graph.SkippedEdges.Count));
            builder.AppendLine();
        }

        private static void AppendFaces(
            System.Text.StringBuilder builder, FaceGraph graph, bool includeDetails)
        {
            builder.AppendLine(StringTable.FacesHeader());
            // Keys are sorted because dictionary enumeration order is not defined, and sorting
            // makes face lines appear by ascending id in every report.
            foreach (int key in System.Linq.Enumerable.OrderBy(
                graph.GetFaceNodes().Keys, (int id) => id))
            {
                GalneVio.Core.FaceNodes.FaceNode face = graph.GetFaceNodes()[key];
                builder.AppendLine(DescribeFace(face, includeDetails));
            }
            builder.AppendLine();
        }

        private static string DescribeFace(
            GalneVio.Core.FaceNodes.FaceNode face, bool includeDetails)
        {
            Rhino.Geometry.BoundingBox bounds = GetBounds(face);
            // An invalid box, as GetBounds returns on failure, prints a fixed placeholder instead
            // of centre and diagonal values.
            string boundsText = bounds.IsValid
                ? string.Format(StringTable.BoundsFormat(),
                    bounds.Center.X, bounds.Center.Y, bounds.Center.Z, bounds.Diagonal.Length)
                : StringTable.NoBounds();

            string typeName = face.GetType().Name;
            string rootTag = face.IsRootFace() ? StringTable.MarkedTag() : StringTable.EmptyText();
            // A group id of -1 means no group. Other ids are right-aligned to width 3, so 7
            // becomes "  7" and the columns stay aligned.
            string group = face.GetGroupId() == -1 ? StringTable.NoGroup() : face.GetGroupId().ToString().PadLeft(3);
            string label = string.IsNullOrEmpty(face.GetLabel()) ? StringTable.EmptyText() : StringTable.LabelPrefix() + face.GetLabel();

            string line = string.Format(StringTable.FaceLineFormat(),
                face.GetIndex(), typeName, group, rootTag, label, boundsText);

            if (includeDetails)
                line += DescribeFaceDetails(face);

            // Neighbours are listed in the order GetAdjacentFaces returns them, without sorting,
            // unlike the face list itself.
            string adjacent = string.Join(StringTable.ListSeparator(),
                System.Linq.Enumerable.Select(face.GetAdjacentFaces(), (GalneVio.Core.FaceNodes.FaceNode neighbor) => neighbor.GetIndex().ToString()));

            line = line + StringTable.NeighborsPrefix() + adjacent + StringTable.ClosingBracket();
            return line;
        }

        private static string DescribeFaceDetails(GalneVio.Core.FaceNodes.FaceNode face)
        {
            GalneVio.Core.FaceNodes.FaceNode current = face;

            // BendableFace is tested before HoleFace, and a HemFace is reported through this bend
            // branch with an extra hem tag.
            if (current is GalneVio.Core.FaceNodes.BendableFace bend)
            {
                // An invalid cylinder returns a fixed marker and skips the axis and radius
                // formatting below.
                if (!bend.GetBendCylinder().IsValid)
                    return StringTable.InvalidBendCylinder();

                Rhino.Geometry.Cylinder cylinder = bend.GetBendCylinder();
                Rhino.Geometry.Vector3d axis = cylinder.Axis;
                // Unitizing the axis makes the printed components a direction of length 1,
                // whatever the cylinder's stored axis length is.
                axis.Unitize();

                // The bend angle is converted from radians to degrees, so π/2 prints as 90.
                double angleDegrees  = bend.GetBendAngle() * 180.0 / System.Math.PI;
                double radius  = cylinder.Radius;

                string hemTag  = bend is GalneVio.Core.FaceNodes.HemFace ? StringTable.HemTag() : StringTable.EmptyText();
                // Only the first four characters of the Guid's 36-character string are shown, as a
                // short tag. Guid.Empty prints the no-id marker instead.
                string bendId  = bend.GetBendGroupId() == System.Guid.Empty ? StringTable.NoId() : bend.GetBendGroupId().ToString().Substring(0, 4);

                return string.Format(StringTable.BendDetailFormat(), axis.X, axis.Y, axis.Z, radius, angleDegrees, bend.GetIndex(), bendId, hemTag);
            }

            if (current is GalneVio.Core.FaceNodes.HoleFace hole)
            {
                string holeId  = hole.GetHoleGroupId() == System.Guid.Empty ? StringTable.NoId() : hole.GetHoleGroupId().ToString().Substring(0, 4);
                return StringTable.HoleIdPrefix() + holeId;
            }

            return StringTable.EmptyText();
        }

        private static Rhino.Geometry.BoundingBox GetBounds(
            GalneVio.Core.FaceNodes.FaceNode face)
        {
            try
            {
                // A face without a Brep face, or one whose bounding box call throws, gives
                // BoundingBox.Unset. DescribeFace then prints the no-bounds text, so one bad face
                // does not abort the report.
                return face.GetBrepFace()?.GetBoundingBox(true) ?? Rhino.Geometry.BoundingBox.Unset;
            }
            catch
            {
                return Rhino.Geometry.BoundingBox.Unset;
            }
        }

        private static void AppendEdges(System.Text.StringBuilder builder, FaceGraph graph)
        {
            builder.AppendLine(StringTable.EdgesHeader());
            // This is a running position in enumeration order, printed alongside the edge's own
            // GetEdgeIndex value, which can differ from it.
            int index = 0;
            foreach (EdgeLink edge in graph.GetEdges())
            {
                // An edge with no curve reports length 0.0 instead of failing.
                double length = edge.GetCurve()?.GetLength() ?? 0.0;

                string angleText = StringTable.AngleUnavailable();
                // Any exception while computing the angle leaves the "unavailable" text. An early
                // return inside ComputeEdgeAngle does not do this; it prints an angle of 0.
                try
                {
                    double angle ;
                    ComputeEdgeAngle(edge, out angle);
                    angleText = string.Format(StringTable.AngleFormat(), angle);
                }
                catch { }

                builder.AppendLine(string.Format(StringTable.EdgeLineFormat(),
                    index, edge.GetFirstFace().GetIndex(), edge.GetSecondFace().GetIndex(),
                    edge.GetRelationship(), angleText, length, edge.GetEdgeIndex()));
                index++;
            }
            builder.AppendLine();
        }

        private static void ComputeEdgeAngle(EdgeLink edge, out double angle)
        {
            angle = 0.0;
            // Missing faces or a missing curve leave the angle at 0.0. The same happens below when
            // either normal cannot be unitized, for example a zero vector.
            if (edge.GetFirstFace() == null || edge.GetSecondFace() == null || edge.GetCurve() == null) return;
            Rhino.Geometry.Vector3d first = edge.GetFirstFace().GetNormal();
            Rhino.Geometry.Vector3d second = edge.GetSecondFace().GetNormal();
            if (!first.Unitize() || !second.Unitize()) return;
            // Rounding can push the dot product of unit vectors slightly outside [-1, 1], where
            // Acos returns NaN, so the value is clamped. For normals (0,0,1) and (1,0,0), the dot
            // product is 0, which gives 90 degrees.
            double cosine = System.Math.Max(-1.0, System.Math.Min(1.0, first * second));
            angle = System.Math.Acos(cosine) * 180.0 / System.Math.PI;
        }

        private static void AppendBendGroups(System.Text.StringBuilder builder, global::Model.FaceTopology topology)
        {
            // Groups keep the order in which their first member appears in the face dictionary's
            // values. Only the members inside each group are sorted, below.
            var groups = topology.GetFaceNodes().Values
                .OfType<GalneVio.Core.FaceNodes.BendableFace>()
                .Where(face => face.GetBendGroupId() != System.Guid.Empty)
                .GroupBy(face => face.GetBendGroupId())
                .ToList();

            // With no assigned groups, the section is skipped entirely, including the unassigned
            // list further down.
            if (groups.Count == 0)
                return;

            builder.AppendLine(StringTable.BendGroupsHeader());

            foreach (var group in groups)
            {
                string members = string.Join(StringTable.ListSeparator(),
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Select(group, (GalneVio.Core.FaceNodes.BendableFace face) => face.GetIndex()),
                        (int id) => id));
                builder.AppendLine(StringTable.GroupLinePrefix()
                    + group.Key.ToString().Substring(0, 4)
                    + StringTable.GroupMembersPrefix()
                    + members
                    + StringTable.ClosingBracket());
            }

            // Bend faces with an empty group Guid are collected separately and listed in ascending
            // index order after the groups.
            var unassigned = System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(
                    topology.GetFaceNodes().Values
                        .OfType<GalneVio.Core.FaceNodes.BendableFace>()
                        .Where(face => face.GetBendGroupId() == System.Guid.Empty),
                    (GalneVio.Core.FaceNodes.BendableFace face) => face.GetIndex()),
                (int id) => id).ToList();

            if (unassigned.Count > 0)
                builder.AppendLine(StringTable.UnassignedBendsPrefix()
                    + string.Join(StringTable.ListSeparator(), unassigned)
                    + StringTable.ClosingBracket());

            builder.AppendLine();
        }

        private static void AppendHoleGroups(System.Text.StringBuilder builder, global::Model.FaceTopology topology)
        {
            // Mirrors the bend grouping, but faces with an empty hole group Guid are simply left
            // out, with no unassigned list.
            var groups = topology.GetFaceNodes().Values
                .OfType<GalneVio.Core.FaceNodes.HoleFace>()
                .Where(face => face.GetHoleGroupId() != System.Guid.Empty)
                .GroupBy(face => face.GetHoleGroupId())
                .ToList();

            if (groups.Count == 0)
                return;

            builder.AppendLine(StringTable.HoleGroupsHeader());

            foreach (var group in groups)
            {
                string members = string.Join(StringTable.ListSeparator(),
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Select(group, (GalneVio.Core.FaceNodes.HoleFace face) => face.GetIndex()),
                        (int id) => id));
                builder.AppendLine(StringTable.GroupLinePrefix()
                    + group.Key.ToString().Substring(0, 4)
                    + StringTable.GroupMembersPrefix()
                    + members
                    + StringTable.ClosingBracket());
            }

            builder.AppendLine();
        }

        private static void AppendDiagnostics(System.Text.StringBuilder builder, FaceGraph graph)
        {
            // The diagnostics section appears only when at least one face or edge was skipped.
            // BuildSummary supplies its body.
            if (graph.GetSkippedFaces().Count == 0 && graph.SkippedEdges.Count == 0)
                return;

            builder.AppendLine(StringTable.DiagnosticsHeader());
            builder.AppendLine(graph.BuildSummary());
            builder.AppendLine();
        }
    }
}
