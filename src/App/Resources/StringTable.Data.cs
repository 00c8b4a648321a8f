/*
 * Holds the texts of the App.Resources string table in two forms. The first is a byte blob read
 * once from the embedded resource App.Resources.StringTable.txt; Decrypt and cud cut UTF-8 slices
 * from it by offset and length and store each result in a fixed 930-slot array by index. The
 * second is a set of named members that return literal texts directly and never read the blob.
 * Many of these are composite format strings, whose placeholders must be filled by arguments at
 * the call site.
 */
using System.IO;
using System.Text;

namespace App.Resources
{
    /// <summary>
    /// The data part of the string table. The numbered wrappers (StringTable.cs, in two parts) read <c>length</c>
    /// UTF-8 bytes at <c>offset</c> of the embedded StringTable.txt; the named members return their text.
    /// </summary>
    internal partial class StringTable
    {
        /// <summary>
        /// Decrypt writes the slot at index, so every index passed in must lie in 0 to 929; 930 or
        /// more throws IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] Cache = new string[930];

        /// <summary>
        /// Filled by Load in the type initializer. If Load throws, the error reaches callers
        /// wrapped in a TypeInitializationException, and the type stays unusable for the rest of
        /// the process.
        /// </summary>
        private static readonly byte[] Blob = Load();

        private static byte[] Load()
        {
            // The manifest name must match the embedded resource exactly, namespace prefix
            // included; GetManifestResourceStream returns null for a name it does not know.
            using (Stream stream = typeof(StringTable).Assembly.GetManifestResourceStream("App.Resources.StringTable.txt"))
            using (MemoryStream memory = new MemoryStream())
            {
                // Copying into a MemoryStream reads the whole resource whether or not the stream
                // reports its length; ToArray then returns an array of exactly the bytes written.
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Offset and length count bytes, not characters: '°' takes two bytes in UTF-8 and '—'
        /// takes three, so any text containing them spans more bytes than characters. An offset and
        /// length that reach past the blob throw ArgumentOutOfRangeException, while malformed byte
        /// sequences decode to the replacement character instead of throwing.
        /// </summary>
        private static string Decrypt(int index, int offset, int length)
        {
            return Cache[index] = Encoding.UTF8.GetString(Blob, offset, length);
        }

        /// <summary>
        /// Passes its three arguments through unchanged, so it is bound by all of Decrypt's rules
        /// on index, offset and length.
        /// </summary>
        private static string cud(int index, int offset, int length)
        {
            return Decrypt(index, offset, length);
        }

        // 1_Dynamic_Wing_2026/Nesting/ReportBuilder.cs
        public static string AngleFormat() => "{0,6:F1}°";
        public static string AngleUnavailable() => "    ?";
        /// <summary>
        /// Takes eight arguments, {0} to {7}, and string.Format throws FormatException when fewer
        /// are passed. {5,-4} pads on the right, so face 7 becomes '7   '.
        /// </summary>
        public static string BendDetailFormat() => "  cyl_axis=({0,6:F3},{1,6:F3},{2,6:F3}) r={3,7:F3} angle={4,6:F1}° face={5,-4} group={6}{7}";
        public static string BendGroupsHeader() => "— BEND GROUPS —";
        public static string BoundsFormat() => "center=({0,8:F2},{1,8:F2},{2,8:F2}) diag={3,8:F2}";
        public static string ClosingBracket() => "]";
        public static string CountsFormat() => "Faces: {0}  Edges: {1}  Root: {2}  ";
        public static string DiagnosticsHeader() => "— GRAPH-CONSTRUCTION ISSUES —";
        /// <summary>
        /// Takes seven arguments, {0} to {6}. {1,-3} and {2,-3} left-align the face numbers, so
        /// faces 2 and 15 give 'F2  ↔F15 '.
        /// </summary>
        public static string EdgeLineFormat() => "[{0,3}] F{1,-3}↔F{2,-3} {3,-18} dihedral={4} len={5,8:F2} brepEdge={6}";
        public static string EdgesHeader() => "— EDGES —";
        public static string EmptyText() => "";
        public static string ExceptionHeader() => "— FAILURE —";
        public static string ExceptionTypeLabel() => "  Exception:  ";
        /// <summary>
        /// Takes six arguments. {1,-22} pads the kind name to 22 characters; alignment never
        /// truncates, so a longer name pushes the rest of the line to the right.
        /// </summary>
        public static string FaceLineFormat() => "[{0,3}] {1,-22} side={2}{3}{4}  {5}";
        public static string FacesHeader() => "— FACES —";
        public static string FailureTitle() => "Classified Graph Dump";
        /// <summary>
        /// With a stage name placed after it and FailureTitleSuffix after that, this reads
        /// Classified Graph Dump (FAILED at classifier 'X'); the closing quote and parenthesis live
        /// in the suffix.
        /// </summary>
        public static string FailureTitlePrefix() => "Classified Graph Dump (FAILED at classifier '";
        public static string FailureTitleSuffix() => "')";
        public static string GroupLinePrefix() => "  ";
        public static string GroupMembersPrefix() => ": faces=[";
        /// <summary>
        /// With HeaderSuffix after a title, SuccessTitle renders as '=== Raw AAG Dump ==='.
        /// </summary>
        public static string HeaderPrefix() => "=== ";
        public static string HeaderSuffix() => " ===";
        public static string HemTag() => " HEM";
        public static string HoleGroupsHeader() => "— HOLE GROUPS —";
        public static string HoleIdPrefix() => "  hole_group=";
        public static string InvalidBendCylinder() => "  cyl=<invalid>";
        public static string LabelPrefix() => " disp=";
        /// <summary>
        /// Joins without a space, unlike GetListSeparator, Cq and the other ', ' separators further
        /// down.
        /// </summary>
        public static string ListSeparator() => ",";
        public static string MarkedTag() => " *ROOT*";
        public static string MessageLinePrefix() => "    ";
        public static string NeighborsPrefix() => "  adj=[";
        public static string NoBounds() => "bbox=<invalid>";
        public static string NoGraphReport() => "<null AAG>";
        public static string NoGroup() => "  ?";
        public static string NoId() => "----";
        public static string NoMessage() => "<no message>";
        public static string NoTopologyReport() => "<null graph>";
        public static string SkippedCountsFormat() => "Skipped faces: {0}  Skipped edges: {1}";
        public static string StageLabel() => "  Classifier: ";
        public static string SuccessTitle() => "Raw AAG Dump";
        /// <summary>
        /// {0:F4} and {1:F6} give fixed decimals, so 0.001 and 0.0174533 format as 'absolute=0.0010
        /// angle=0.017453 rad'.
        /// </summary>
        public static string ToleranceFormat() => "Tolerances: absolute={0:F4}  angle={1:F6} rad";
        public static string UnassignedBendsPrefix() => "  UNASSIGNED bend faces: [";
        public static string UnknownStage() => "<unknown>";

        // Bending/BendGroupResolver.cs
        public static string GetListSeparator() => ", ";

        // Common/GrainDirection.cs
        public static string bj() => "The declared grain does not lie in any flange plane and was ignored.";
        public static string bK() => "The declared grain was ignored: the unroll has no analytic flat mapper.";

        // Common/PartMeshBuilder.cs
        public static string bL() => "The grain direction must not be zero or parallel to Z.";
        public static string bl() => "grainDirection";

        // Flattening/BrepConverter.cs
        public static string DN() => "\n";

        // GalneVio.Core/Nesting/Orchestrator/NestingEngine.cs
        public static string NestingPartListRequired() => "No parts to nest.";
        public static string NestingPartMaterialThicknessSeparator() => "/";
        public static string NestingPartNoMaterial() => "No stock for material/thickness ";
        public static string NestingPartNoSheetFit() => "stock exhausted";
        public static string NestingPartNoSheetFitNoFlip() => "larger than any available sheet";
        public static string NestingPartNoThickness() => "-";
        /// <summary>
        /// '0.####' drops trailing zeros and rounds to at most four decimals: 2 gives '2', 1.5
        /// gives '1.5' and 0.123456 gives '0.1235'.
        /// </summary>
        public static string NestingPartThicknessFormat() => "{0:0.####}";
        public static string NestingSheetListRequired() => "No stock sheets defined.";
        public static string Unknown() => "-";

        // GalneVio.Core/Nesting/Orchestrator/ShapeBuilder.cs
        public static string NestingClearanceOffsetFailure() => "Offsetting part '{0}' by {1:0.###} produced no geometry.";
        /// <summary>
        /// The text ends in an opening quote and NestingPartOutlineRequiresVertices starts with the
        /// closing one, so a part name placed between them reads Part 'A' has no valid outline
        /// polygon.
        /// </summary>
        public static string NestingPartOutlineInvalid() => "Part '";
        public static string NestingPartOutlineRequiresVertices() => "' has no valid outline polygon.";

        // GalneVio.RhinoFeature/FaceNodes/FaceNode.cs
        public static string GetFaceArgumentString() => "face";

        // GalneVio/Common/FlatPatternBuilder.cs
        public static string ae() => "result";
        public static string aH() => "Reroll requires the analytic flat mapper — the current result has none (likely a pure RhinoUnrollEngine run). Use the V2 Unroller.";
        public static string ah() => "Reroll requires at least one analytically mapped face with flat geometry — found none.";
        public static string aI() => "sourceCurve";
        public static string ai() => "At least one cutout curve is required.";
        public static string aJ() => "curves";
        public static string aj() => "Cutout curve {0} is null.";
        public static string aK() => "Cutout curve {0} is open — only closed curves can cut the solid.";
        public static string ak() => "Reroll cut discarded every piece — the cutouts cover the whole sheet, or piece classification failed.";
        public static string aL() => "Reroll cut removed no material — one or more cutters failed to split the solid. Check that every cutout lies inside the flat outline and crosses no fallback faces.";
        public static string al() => "Failed to loft a through-thickness cutter from a cutout curve.";

        // GalneVio/Common/ReportWriter.cs
        public static string aM() => "=== Unroller Debug Dump ===";
        /// <summary>
        /// Same text as ToleranceFormat, but as a separate member: changing one leaves the other as
        /// it is.
        /// </summary>
        public static string am() => "Tolerances: absolute={0:F4}  angle={1:F6} rad";
        public static string aN() => "OK";
        public static string an() => "PARTIAL FAILURE";
        public static string aO() => "FATAL ERROR";
        public static string ao() => "Status: {0}  Unrolled faces: {1}  Per-face failures: {2}";
        public static string aP() => "— FATAL EXCEPTION —";
        public static string ap() => "  ";
        public static string aq() => "— PER-FACE FAILURES —";
        public static string aR() => "  Face {0,3}  stage={1,-22}  {2}";
        public static string ar() => "— UNROLLED FACES —";
        public static string aS() => "NO ";
        public static string @as() => "YES";
        /// <summary>
        /// 0.45 formats as ' k=0.450'.
        /// </summary>
        public static string at() => " k={0:F3}";
        public static string aU() => "  [{0,3}] {1,-22} unrolled={2}{3}";

        // GalneVio/Flattening/BrepFlattener.cs
        public static string Cq() => ", ";

        // GalneVio/GalneVioComponent.cs
        public static string GetDistanceFormat() => "Input geometry is off-surface: worst sample distance from the unrolled side is {0:F4}, ";
        public static string GetFaceArgumentName() => "face";
        public static string GetMissingFaceFormat() => "Face {0} has no analytic flat map (likely routed to Rhino fallback).";
        public static string GetToleranceFormat() => "allowed maximum is {0:F4}.";

        // GalneVio/Schema/Building/Faults.cs
        public static string CandidateSeparator() => ", ";

        // GalneVio3/Library/Domain/MachiningStrategy.cs
        public static string bk() => "The unroll result has no analytic flat mapper.";

        // GalneVioGH/src/GalneVio/Meta/NestPart.cs
        public static string CK() => " (flipped)";
        /// <summary>
        /// Takes three arguments: 120.456, 80 and CK's text give '120.46×80 (flipped)', while an
        /// empty string as {2} leaves no suffix.
        /// </summary>
        public static string Ck() => "{0:0.##}×{1:0.##}{2}";

        // GalneVioGH/src/GalneVio/Nesting/PathConverter.cs
        public static string CL() => "polyline";

        // GalneVio_1_2/scripts/GalneVio_Mixte_205_compo_114/Nesting/Flattening/ThicknessBuilder.cs
        public static string GetThicknessParameterName() => "sheetThickness";

        // GhPlugin_New/Components/Core/BendFaceConstructor.cs
        public static string BendLineFailedPrefix() => "Failed to calculate bend axis: ";
        public static string EdgeCountTooLowFormat() => "Unrolled face has only {0} valid edge(s); need at least 2 to determine bend axis";
        public static string FlangeCurveFailedPrefix() => "Failed to extract bend region: ";
        public static string InvalidBendLine() => "Computed bend axis is degenerate (zero length); cannot project onto face";
        public static string NoFlangeCurves() => "Bend region has no flange edges";
        public static string NotEnoughProjectedPoints() => "Projected bend axis produced no usable endpoints";
        public static string ProjectionFailed() => "Failed to project bend axis onto face";
        public static string TooManyFlangeCurvesFormat() => "Bend region has {0} edges, expected 1 or 2";

        // GhPlugin_New/Components/Core/GeometricHelpers.cs
        public static string VectorParameterName() => "vector";
        public static string ZeroLengthVector() => "Cylinder axis is zero-length";

        // Nesting/FilletRepair.cs
        public static string aT() => "";
        public static string BL() => "brep";
        public static string cR() => ",";
        public static string DJ() => "Input brep cannot be null";
        public static string Dj() => "Input brep is not valid";
        public static string DK() => "Failed to create AttributedAdjacencyGraph";
        public static string Dk() => "Batch filleting failed for {0} edge(s). ";
        public static string DL() => "This may indicate geometry instability, tolerance issues, or incompatible bend radii.\n";
        public static string Dl() => "Filleting operation returned no results for {0} edge(s). ";
        /// <summary>
        /// Placeholder {1} takes the thickness and {0} the bend radius, the reverse of the order
        /// they appear in the text; swapping the arguments swaps the two numbers.
        /// </summary>
        public static string DM() => "The requested fillet radius likely does not fit the adjacent faces at thickness ({1}) and bend radius ({0}) - try a smaller bend radius, or check for flanges/reliefs ";
        public static string Dm() => "narrower than the resulting fillet radius.\n";
        /// <summary>
        /// Dn, DO, Do and DP read as one sentence, but each numbers its placeholders from {0}. Each
        /// piece must therefore be formatted with its own arguments before the pieces are joined.
        /// </summary>
        public static string Dn() => "  edges {0} and {1} share a face and are only ";
        public static string DO() => "{0:F4} apart, but need {1:F4} of combined fillet radius ";
        public static string Do() => "({0:F4} + {1:F4}) - the fillets would overlap. The face between ";
        public static string DP() => "them is too narrow for this bend radius at this thickness.";
        public static string Dp() => "Likely conflicting edge pairs:\n";
        public static string DQ() => "Could not sample an interior point on face {0}.";
        public static string Dq() => "Opposite face of face {0} not found in offset Brep.";
        public static string DR() => "No face of the target Brep matches face {0}.";
        public static string Dr() => "faceIndex";
        public static string DS() => "Invalid root face index.";
        public static string Ds() => "Failed to rebuild Brep based on connectivity.";

        // SMv2/Clean/FaceNodes/BendableFace.cs
        public static string GetSeparatorString() => ", ";

        // UnfoldingProcess/DecompositionCS/SolidOffsetBuilder.cs
        public static string BrepNullMessage() => "brep";
        public static string CurveOffsetFailedMessage() => "Failed to create second filled curves.";
        public static string CylinderDuplicateFailedMessage() => "Failed to duplicate cylinder brep for offset";
        public static string DuplicateFaceFailedFormat() => "Failed to duplicate face (ID: {0})";
        public static string ExtrusionFailedPrefix() => "Unexpected error during brep offset operation: ";
        public static string ExtrusionToBrepFailedMessage() => "Failed to create extrusion from joined curves.";
        public static string FaceNullMessage() => "Input face cannot be null";
        public static string FaceOffsetErrorFormat() => "Failed to offset face (ID: {0}): {1}";
        public static string FaceParameterName() => "face";
        public static string JoinFailedMessage() => "Failed to join offset breps.";
        public static string NoOffsetFacesMessage() => "No offset breps were created.";
        public static string OffsetFaceFailedFormat() => "Failed to create general offset for face (ID: {0})";
        public static string PlanarDuplicateFailedMessage() => "Failed to duplicate planar brep for offset";
        public static string PlanarNormalFailedMessage() => "Failed to get unit normal for planar face";
        public static string ProfileNotClosedMessage() => "Failed to join filleted curves.";
        public static string ProfileNotPlanarMessage() => "The base curve needs to be planar";
        public static string TranslatedBrepInvalidMessage() => "Planar offset operation resulted in an invalid brep";

        // Unroller/Strategies/AnalyticFlatPatternStrategy.cs
        public static string aQ() => ": ";

        // ixka/Rhino.Debug.Add.cs
        public static string GetTimingMeasureFormat() => "{0} took {1:F3} ms";
        public static string GetTimingSummaryFooter() => "==============================";
        public static string GetTimingSummaryHeader() => "=== Performance Timing Report ===";
        /// <summary>
        /// Takes six arguments: a name, a call count, then total, average, minimum and maximum in
        /// milliseconds, each with three decimals, so 12.3456 prints as 12.346.
        /// </summary>
        public static string GetTimingSummaryRowFormat() => "{0}: {1} calls, Total: {2:F3}ms, Avg: {3:F3}ms, Min: {4:F3}ms, Max: {5:F3}ms";
    }
}
