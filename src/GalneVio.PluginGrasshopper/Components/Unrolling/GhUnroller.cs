/*
 * Grasshopper component that flattens a sheet into a flat pattern and its drawing curves.
 * SolveInstance reads seven inputs by index and builds UnrollSettings with an analytic face
 * unroller, an orientation and a bend compensation from ConfigureKFactor. During pre-solve it
 * queues Compute on a worker task; on the output pass it takes that task's bundle, or computes
 * inline when none exists. Compute settles how Orient, Reference 3D and Target Frame combine,
 * unrolls, optionally aligns between planes, builds the offset geometry and packs everything into
 * UnrollResults. SolveInstance then turns the bundle's texts into runtime messages and writes
 * seven outputs by index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;
using Model;
using Nesting;
using IGH_DataAccess = Grasshopper.Kernel.IGH_DataAccess;
using Rhino;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// The type argument is what each worker task returns, and what GetSolveResults hands back on
    /// the output pass.
    /// </summary>
    public class GhUnroller : GH_TaskCapableComponent<GhUnroller.UnrollResults>
    {
        public GhUnroller()
            : base("Unroller", "U",
                "Unfolds a sheet into its flat pattern. Bend lengths are compensated so the flat " +
                "folds back to the correct dimensions, using either a static K-factor or a " +
                "compensation strategy (K-factor table, bend correction table, or hem allowance). " +
                "Also returns bend axis lines and bend region outlines for drawings.",
                "GalneVio", "Unroller")
        {
        }

        /// <summary>
        /// Grasshopper identifies this component in saved documents by this GUID, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA");

        protected override System.Drawing.Bitmap Icon => Icons.Icon11Alt();

        public override GH_Exposure Exposure => GH_Exposure.primary;

        // Wrapper for the per-solve result bundle. GH_TaskCapableComponent holds results in a
        // GH_Structure<IGH_Goo>, walking any class that contains an IGH_Goo field to find
        // children. Without this wrapper the walker descends into UnrollResults, into
        // UnrollResult.OriginalSheet, into Sheet.SheetProgram, into List<GH_SheetProgram>,
        // and round-trips through Serialize/Deserialize on every solve - destroying runtime
        // bend IDs in the process. The wrapper presents no goo fields to the walker; the
        // component handles its own retrieval via GetSolveResults / SetData.
        public class UnrollResults
        {
            /// <summary>
            /// Stays null when no sheet was given or the solve failed before geometry was built;
            /// the Unrolled output is then empty.
            /// </summary>
            public Brep UnrolledBrep { get; set; }
            /// <summary>
            /// Both curve lists start empty, so an early return from Compute still yields empty
            /// output lists rather than null.
            /// </summary>
            public List<Curve> BendAxes { get; set; } = new List<Curve>();
            public List<Curve> BendRegions { get; set; } = new List<Curve>();
            /// <summary>
            /// Feeds the Unroll Result output and supplies the Finish Up and Finish Down texts.
            /// </summary>
            public UnrollerResult UnrollResult { get; set; }

            /// <summary>
            /// True when the flat pattern was produced from the back side of the sheet
            /// (Back Side Up / mirror propagation). User-facing output only.
            /// </summary>
            public bool IsBackSide { get; set; }

            /// <summary>
            /// Filled only when a debugger is attached. Carries the total and per-stage timings,
            /// which are shown as a remark.
            /// </summary>
            public string ProfileMessage { get; set; }
            /// <summary>
            /// Holds either the ConfigureKFactor message or the message of an exception caught in
            /// Compute. When it is set, SolveInstance skips the default K-factor remark.
            /// </summary>
            public string Error { get; set; }

            /// <summary>
            /// Shown as a warning when Reference 3D and Target Frame did not combine.
            /// Never fails the solve - the geometry is still correct without alignment.
            /// </summary>
            public string AlignmentWarning { get; set; }

            /// <summary>
            /// Shown as a warning when Thicken could not build a solid, typically a flat
            /// whose outline self-intersects. The surface is still returned.
            /// </summary>
            public string ThickenWarning { get; set; }

            /// <summary>
            /// Where the flat pattern overlaps itself. Empty when the flat can be cut as
            /// it is. Shown as points so the spots can be located - a message on its own
            /// does not say where to look when the flat is large.
            /// </summary>
            public List<Point3d> SelfIntersections { get; set; } = new List<Point3d>();

            /// <summary>
            /// Per-face timing diagnostics. Populated only if a Debugger is attached at solve time.
            /// </summary>
            public List<string> FaceDiagnostics { get; set; } = new List<string>();
        }

        /// <summary>
        /// Input order matters: SolveInstance and WarnIfHemAllowanceIsTheDefault read these inputs
        /// by index 0 to 6. Inserting or reordering a parameter means updating every GetData call.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to unroll.", GH_ParamAccess.item);

            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "A K-factor (0 to 1, usually 0.3 to 0.5), or the output of a compensation " +
                "component (K-factor table, bend correction table, hem allowance). Leave " +
                "empty to use K = 0.45.",
                GH_ParamAccess.item);
            // Index 1 is Compensation Strategy. When nothing is wired, ConfigureKFactor receives
            // null and keeps the settings' own compensation before hem wrapping.
            pManager[1].Optional = true;

            pManager.AddBooleanParameter("Back Side Up", "BSU",
                "Unrolls with the back of the root face up. The flat comes out mirrored.",
                GH_ParamAccess.item, false);

            pManager.AddBooleanParameter("Thicken", "T",
                "Gives the flat pattern its material thickness, as a solid. Takes longer to compute.",
                GH_ParamAccess.item, false);

            pManager.AddIntegerParameter("Orient", "O",
                "How the flat is placed. None keeps the frame inherited from the 3D part, " +
                "so identical parts mounted at different angles come out at different " +
                "angles. The other modes derive the pose from the flat itself, so " +
                "identical parts always land the same way round, with the bounding box " +
                "corner on the origin. Bend Axes lines the main fold direction up " +
                "horizontally and is the best choice for runs of the same profile. Min " +
                "Bounding Box gives the tightest box. Longest Edge lines up the longest " +
                "straight edge. Reference uses the Reference 3D and Target Frame planes.",
                GH_ParamAccess.item, 0);
            // Index 4 is Orient. ResolveOrientation casts the chosen integer straight to
            // FlatOrientation, so each number here must equal the enum member it is named after.
            Param_Integer orientParam = (Param_Integer)pManager[4];
            orientParam.AddNamedValue("None", 0);
            orientParam.AddNamedValue("Bend Axes", 1);
            orientParam.AddNamedValue("Min Bounding Box", 2);
            orientParam.AddNamedValue("Longest Edge", 3);
            orientParam.AddNamedValue("Reference", 4);

            pManager.AddPlaneParameter("Reference 3D", "R3D",
                "Optional plane on the 3D sheet. Its flat image is aligned to Target " +
                "Frame, which rotates and moves the whole layout. Used when Orient is " +
                "None or Reference.",
                GH_ParamAccess.item);
            // When not wired, the plane stays Plane.Unset, whose IsValid is false; that is how
            // Compute detects a missing plane.
            pManager[5].Optional = true;

            pManager.AddPlaneParameter("Target Frame", "TF",
                "Optional target plane for the flat layout. Supply together with " +
                "Reference 3D. Defaults to WorldXY if Reference 3D is given on its own.",
                GH_ParamAccess.item);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Outputs are written by index 0 to 6 in SolveInstance, so this order must match those
            // SetData and SetDataList calls.
            pManager.AddBrepParameter("Unrolled", "U",
                "The flat pattern as a BREP. A solid when Thicken is on, otherwise a surface.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Axes", "BA",
                "Bend centerline for each bend, on the flat pattern. Use as fold lines in drawings.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Regions", "BR",
                "Outline of each bend's flattened strip, as closed curves.",
                GH_ParamAccess.list);
            // Filled from UnrollResult.MirroredFinish; Finish Down uses UnmirroredFinish.
            pManager.AddTextParameter("Finish Up", "FU",
                "Surface finish on the face pointing up in this flat pattern, taken from the " +
                "sheet's properties. Already accounts for Back Side Up, so it names the face " +
                "that is actually up rather than a fixed side. Empty when no finish was set.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Down", "FD",
                "Surface finish on the face pointing down in this flat pattern. Empty when no " +
                "finish was set.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Unroll Result", "UR",
                "The full unroll result. Wire into Unroll Mapper, Reroll, Bend Info, or Nest Parts.",
                GH_ParamAccess.item);
            pManager.AddPointParameter("Overlap Points", "OP",
                "Where the flat pattern overlaps itself, one point per crossing of its " +
                "outline or holes. Empty when the flat can be cut as it is.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs twice per solve when tasks are in use. In pre-solve it only queues work; on the
        /// following pass it collects the result and writes the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                GH_ObjectWrapper compensationInput = new GH_ObjectWrapper();
                bool thicken = false;
                bool useBackSide = false;
                Plane reference3D = Plane.Unset;
                Plane targetFrame = Plane.Unset;
                int orient = 0;

                // GetData leaves the preset value in place when an input is empty, so empty planes
                // stay unset and the flags stay false.
                DA.GetData(0, ref ghSheet);
                DA.GetData(1, ref compensationInput);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref orient);
                DA.GetData(5, ref reference3D);
                DA.GetData(6, ref targetFrame);

                // Null when no sheet is wired or the wrapped object is not a Sheet. Compute then
                // returns an empty bundle with no error.
                Sheet sheet = ghSheet?.ScriptVariable() as Sheet;
                UnrollSettings settings = new UnrollSettings();
                settings.FaceUnroller = new AnalyticFaceUnroller();
                settings.Orientation = ResolveOrientation(orient);
                // The compensation input is resolved on the calling thread before the task starts.
                // Its error text is captured, and the task returns it instead of running Compute.
                string csError = ConfigureKFactor(
                    compensationInput?.ScriptVariable(),
                    settings);

                // The lambda captures this pass's locals, including a settings object built fresh
                // for this task. CancelToken lets the queued work be cancelled.
                Task<UnrollResults> task = Task.Run(() =>
                    {
                        if (csError != null)
                            return new UnrollResults { Error = csError };
                        return Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame);
                    },
                    CancelToken);

                // Pre-solve must return without setting outputs; they are written on the pass that
                // follows.
                TaskList.Add(task);
                return;
            }

            // GetSolveResults returns false when no task result is available. The inputs are then
            // read again and Compute runs synchronously with the same setup, so both blocks must
            // be kept in step.
            if (!GetSolveResults(DA, out UnrollResults res))
            {
                GH_Sheet ghSheet = null;
                GH_ObjectWrapper compensationInput = new GH_ObjectWrapper();
                bool thicken = false;
                bool useBackSide = false;
                Plane reference3D = Plane.Unset;
                Plane targetFrame = Plane.Unset;
                int orient = 0;

                DA.GetData(0, ref ghSheet);
                DA.GetData(1, ref compensationInput);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref orient);
                DA.GetData(5, ref reference3D);
                DA.GetData(6, ref targetFrame);

                Sheet sheet = ghSheet?.ScriptVariable() as Sheet;
                UnrollSettings settings = new UnrollSettings();
                settings.FaceUnroller = new AnalyticFaceUnroller();
                settings.Orientation = ResolveOrientation(orient);
                string csError = ConfigureKFactor(
                    compensationInput?.ScriptVariable(),
                    settings);

                res = csError != null ? new UnrollResults { Error = csError } : Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame);
            }

            // The null-conditional reads treat a null bundle as having no messages and no
            // geometry.
            if (!string.IsNullOrEmpty(res?.Error))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, res.Error);

            if (res?.IsBackSide == true)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "This flat is from the back side, so the geometry is mirrored.");

            // Runs whether or not the solve failed, and reads the Sheet and Compensation Strategy
            // inputs itself.
            WarnIfHemAllowanceIsTheDefault(DA);

            GH_ObjectWrapper strategyInput = new GH_ObjectWrapper();
            if (string.IsNullOrEmpty(res?.Error))
            {
                // The default K-factor remark appears only when the solve had no error and the
                // Compensation Strategy input is empty.
                if (!DA.GetData(1, ref strategyInput) || strategyInput == null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        ConstantKFactorStrategy.Description);
            }

            if (!string.IsNullOrEmpty(res?.AlignmentWarning))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, res.AlignmentWarning);

            // With a null bundle, the lifted comparison null > 0 is false, so no warning is added.
            if (res?.SelfIntersections.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"The flat pattern overlaps itself at {res.SelfIntersections.Count} point(s), " +
                    $"shown by Overlap Points. The flat cannot be cut as it is. Check the sheet " +
                    $"model, or add reliefs where flanges meet.");

            if (!string.IsNullOrEmpty(res?.ThickenWarning))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, res.ThickenWarning);

            if (!string.IsNullOrEmpty(res?.ProfileMessage))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, res.ProfileMessage);

            // With a null bundle, Unrolled gets null, the list outputs get empty lists and both
            // finish outputs get empty strings.
            DA.SetData(0, res?.UnrolledBrep);
            DA.SetDataList(1, res?.BendAxes ?? new List<Curve>());
            DA.SetDataList(2, res?.BendRegions ?? new List<Curve>());
            DA.SetData(3, res?.UnrollResult?.MirroredFinish ?? string.Empty);
            DA.SetData(4, res?.UnrollResult?.UnmirroredFinish ?? string.Empty);
            DA.SetData(5, res?.UnrollResult);
            DA.SetDataList(6, res?.SelfIntersections ?? new List<Point3d>());
        }

        /// <summary>
        /// Compute the unroll. Called either from a worker task during pre-solve, or from
        /// SolveInstance directly when no task result is available.
        /// </summary>
        private UnrollResults Compute(
            Sheet sheet,
            UnrollSettings settings,
            bool thicken,
            bool useBackSide,
            Plane reference3D,
            Plane targetFrame)
        {
            UnrollResults results = new UnrollResults();
            // A missing sheet gives an empty bundle without Error, so the component shows empty
            // outputs and no message.
            if (sheet == null)
                return results;

            // Unset planes report IsValid false, so these flags say whether each plane was
            // actually supplied.
            bool alignToRequested = reference3D.IsValid;
            bool targetFrameProvided = targetFrame.IsValid;

            // Cases: an Orient mode other than None or Reference, with either plane wired, warns
            // and drops both planes. Reference 3D alone gets WorldXY as its target. Target Frame
            // alone warns and does nothing. Both planes with None or Reference are aligned below.
            // No planes means no alignment and no warning.
            if (settings.Orientation != FlatOrientation.None
                && settings.Orientation != FlatOrientation.Reference
                && (alignToRequested || targetFrameProvided))
            {
                results.AlignmentWarning =
                    $"Orient is set to {settings.Orientation}, which places the flat on its own. " +
                    $"Reference 3D and Target Frame were ignored. Set Orient to Reference to use them.";
                alignToRequested = false;
                targetFrameProvided = false;
            }
            else if (alignToRequested && !targetFrameProvided)
            {
                targetFrame = Plane.WorldXY;
                targetFrameProvided = true;
            }
            else if (!alignToRequested && targetFrameProvided)
            {
                results.AlignmentWarning =
                    "Target Frame was given without Reference 3D, so it was ignored. " +
                    "Add a Reference 3D plane on the sheet to align the flat.";
            }

            try
            {
                // UnrollTimings is reset through a static call before the run and read back by
                // FormatStatistics for the profile message.
                UnrollTimings.ResetTimings();
                Stopwatch totalSw = Stopwatch.StartNew();

                Stopwatch ctorSw = Stopwatch.StartNew();
                FlatteningService unroller = new FlatteningService(sheet, settings, useBackSide);
                ctorSw.Stop();

                List<(string Name, double Ms)> stages = new List<(string Name, double Ms)>();
                Stopwatch unrollSw = Stopwatch.StartNew();
                // Unroll is given the stages list; its entries are read afterwards as a name and a
                // millisecond value for the profile message.
                UnrollerResult unrollResult = unroller.Engine().Unroll(stages);
                unrollSw.Stop();

                if (alignToRequested && targetFrameProvided)
                {
                    try
                    {
                        // On failure, unrollResult keeps the unaligned result, so geometry is
                        // still built. The warning replaces any earlier alignment warning.
                        unrollResult = unrollResult.UnrollBetweenPlanes(reference3D, targetFrame);
                    }
                    catch (Exception alignErr)
                    {
                        results.AlignmentWarning = $"Alignment failed: {alignErr.Message}";
                    }
                }

                Stopwatch geomSw = Stopwatch.StartNew();
                // GetOffsetOutcome supplies the Brep, the overlap points and the thicken error
                // text that are copied into the bundle below.
                UnrollOutcome geometry = unrollResult.GetOffsetOutcome(thicken);
                geomSw.Stop();

                totalSw.Stop();

                results.SelfIntersections = geometry.Points.ToList();
                results.ThickenWarning = geometry.ErrorMessage;
                results.UnrolledBrep = geometry.Brep;
                results.BendAxes = unrollResult.EdgeLineCurves().Curves.ToList();
                results.BendRegions = unrollResult.OutlineCurves().Curves.ToList();
                results.UnrollResult = unrollResult;
                // IsBackSide is taken from the result's IsMirrored flag, not from the useBackSide
                // input.
                results.IsBackSide = unrollResult.IsMirrored;

                results.FaceDiagnostics = Debugger.IsAttached ? BuildFaceDiagnostics(unrollResult) : new List<string>();

                if (Debugger.IsAttached)
                {
                    // Stages shorter than 0.1 ms are dropped: 0.04 ms is omitted, while 2.46 ms
                    // prints as "name=2.5ms".
                    string stagesText = string.Join(", ",
                        stages.Where(t => t.Ms >= 0.1)
                              .Select(t => $"{t.Name}={t.Ms:F1}ms"));
                    results.ProfileMessage =
                        $"Total={totalSw.Elapsed.TotalMilliseconds:F1}ms " +
                        $"(Ctor={ctorSw.Elapsed.TotalMilliseconds:F1}ms, " +
                        $"Unroll={unrollSw.Elapsed.TotalMilliseconds:F1}ms, " +
                        $"GetGeometry={geomSw.Elapsed.TotalMilliseconds:F1}ms) | " +
                        UnrollTimings.FormatStatistics() +
                        " | stages: " + stagesText;
                }
            }
            catch (Exception e)
            {
                // Any exception becomes the Error text. Bundle fields assigned before the throw
                // stay set and are still output.
                results.Error = e.Message;
            }

            return results;
        }

        /// <summary>
        /// Builds one text line per unrolled face, ordered by face index, with a summary line at
        /// the top. Returns an empty list when the result or its Faces map is null.
        /// </summary>
        private static List<string> BuildFaceDiagnostics(UnrollerResult unrollResult)
        {
            List<string> lines = new List<string>();
            if (unrollResult?.Faces == null)
                return lines;

            // Indices of faces that went through the fallback path. Each face's GetIndex is
            // checked against this set to label it [FALLBACK] or [analytic].
            HashSet<int> fallbackIds = new HashSet<int>();
            if (unrollResult.AnalyticFallbacks != null)
            {
                foreach (AnalyticFallback fb in unrollResult.AnalyticFallbacks)
                    fallbackIds.Add(fb.Index);
            }

            int analyticCount = 0;
            int nullCount = 0;
            int tinyCount = 0;

            foreach (var kv in unrollResult.Faces.OrderBy(k => k.Key.GetIndex()))
            {
                FaceNode face = kv.Key;
                UnrolledFace unroll = kv.Value;

                // Counts every entry in Faces, including the ones later reported as NULL.
                analyticCount++;
                string type = face.GetType().Name;
                string extra = "";
                if (face is BendableFace b)
                {
                    // Converts the bend angle from radians to degrees: π/2 prints as 90.0.
                    double angleDeg = b.GetBendAngle() * 180.0 / Math.PI;
                    // An invalid bend cylinder prints its radius as NaN instead of reading a
                    // radius from it.
                    double cylR = b.GetBendCylinder().IsValid ? b.GetBendCylinder().Radius : double.NaN;
                    extra = $" (angle={angleDeg:F1}° r_local={b.GetLocalBendRadius():F3} r_cyl={cylR:F3})";
                }

                string src = fallbackIds.Contains(face.GetIndex()) ? "[FALLBACK]" : "[analytic]";

                // A face with no result or no Brep gets a NULL line and skips the area checks.
                if (unroll?.Brep == null)
                {
                    nullCount++;
                    lines.Add($"Face {face.GetIndex()} {src} {type}{extra}: UnrolledFace=NULL");
                    continue;
                }

                Brep brep = unroll.Brep;
                // -1 marks a failed area. It stays when Compute throws or returns null, and sends
                // the face into the detailed dump branch.
                double area = -1;
                try
                {
                    var amp = AreaMassProperties.Compute(brep);
                    area = amp?.Area ?? -1;
                }
                catch { }

                // When the area is unknown, the line lists the XY bounding box size, the diagonal,
                // the face, loop and edge counts, validity, and each edge's XY start, end and
                // length.
                if (area < 0)
                {
                    BoundingBox bbox = brep.GetBoundingBox(false);
                    double diag = bbox.Diagonal.Length;
                    double dx = bbox.Max.X - bbox.Min.X;
                    double dy = bbox.Max.Y - bbox.Min.Y;
                    int faceCount = brep.Faces.Count;
                    int loopCount = brep.Loops.Count;
                    int edgeCount = brep.Edges.Count;
                    bool valid = brep.IsValid;

                    StringBuilder edgeDump = new StringBuilder();
                    for (int ei = 0; ei < brep.Edges.Count; ei++)
                    {
                        Curve ec = brep.Edges[ei].EdgeCurve;
                        if (ec == null) continue;
                        Point3d s = ec.PointAtStart;
                        Point3d e = ec.PointAtEnd;
                        edgeDump.Append($" E{ei}=[({s.X:F3},{s.Y:F3})→({e.X:F3},{e.Y:F3}) len={ec.GetLength():F3}]");
                    }

                    string validMsg = "";
                    // The validity log is requested only for an invalid Brep. Its newlines become
                    // " | " so the entry stays on one line.
                    if (!valid)
                        brep.IsValidWithLog(out validMsg);

                    lines.Add($"Face {face.GetIndex()} {src} {type}{extra}: AMP=FAIL bbox=({dx:F3}×{dy:F3}) diag={diag:F3} faces={faceCount} loops={loopCount} edges={edgeCount} valid={valid}{edgeDump}");
                    if (!string.IsNullOrWhiteSpace(validMsg))
                        lines.Add("  validity: " + validMsg.Trim().Replace("\n", " | "));
                }
                else if (area < 0.01)
                {
                    tinyCount++;
                    lines.Add($"Face {face.GetIndex()} {src} {type}{extra}: area={area:F4} mm² (TINY)");
                }
                else
                {
                    lines.Add($"Face {face.GetIndex()} {src} {type}{extra}: area={area:F2}");
                }
            }

            // The summary is inserted at the front after the loop, because the counts are only
            // known then.
            lines.Insert(0, $"Diagnostics: {analyticCount} faces unrolled, {nullCount} NULL, {tinyCount} TINY (<{0.01} mm²), {fallbackIds.Count} via fallback");
            return lines;
        }

        private static FlatOrientation ResolveOrientation(int value)
        {
            // Treat an out of range value as None rather than throwing, since
            // the component accepts this from an unvalidated integer input.
            return Enum.IsDefined(typeof(FlatOrientation), value)
                ? (FlatOrientation)value
                : FlatOrientation.None;
        }

        /// <summary>
        /// Warns when the sheet has hems but no hem allowance strategy was supplied,
        /// since the default falls back to a fixed 2.793 x thickness allowance that is
        /// often wrong for the material and tooling actually in use.
        /// </summary>
        private void WarnIfHemAllowanceIsTheDefault(IGH_DataAccess DA)
        {
            GH_Sheet ghSheet = null;
            // Returns quietly when the Sheet input is empty. The message is a remark, so it never
            // blocks the solve.
            if (!DA.GetData(0, ref ghSheet))
                return;

            Sheet sheet = ghSheet?.ScriptVariable() as Sheet;
            if (sheet == null || sheet.Bounds.Item2 == 0)
                return;

            // Counts only HemFace nodes whose local bend radius passes HemAllowance.IsWithinMaxGap
            // for the sheet thickness; other hems don't trigger the remark.
            int hemCount = sheet.GetFaceNodes().Values.OfType<HemFace>()
                .Count(h => HemAllowance.IsWithinMaxGap(h.GetLocalBendRadius(), sheet.Thickness));
            if (hemCount == 0)
                return;

            GH_ObjectWrapper compensationInput = new GH_ObjectWrapper();
            DA.GetData(1, ref compensationInput);

            // Any input implementing IHemAllowanceStrategy silences the remark.
            if (compensationInput?.ScriptVariable() is IHemAllowanceStrategy)
                return;

            double assumed = HemAllowance.ComputeHemAllowance(sheet.Thickness);
            // 2.793 is a literal in the text and is not read from ComputeHemAllowance, so the two
            // must be changed together. Format 0.### prints at most three decimals.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Hems use the default allowance: {2.793:0.###} x thickness " +
                $"= {assumed:0.###} per hem. Presses vary. Use the Hem Allowance component to set " +
                $"your own.");
        }

        /// <summary>
        /// Sets settings.BendCompensation from the Compensation Strategy input and returns null, or
        /// returns an error message and leaves the settings unwrapped. A strategy object is checked
        /// first, then a number, then text.
        /// </summary>
        private static string ConfigureKFactor(object kFactorObject, UnrollSettings settings)
        {
            if (kFactorObject != null)
            {
                if (kFactorObject is IBendCompensationStrategy strategy)
                {
                    settings.BendCompensation = strategy;
                }
                else if (kFactorObject is Grasshopper.Kernel.Types.GH_Number num
                    && IsKFactor(num.Value))
                {
                    // Example: 0.45 gives a constant K of 0.45, while 1.2 fails IsKFactor and
                    // falls through to the error.
                    settings.BendCompensation =
                        new ConstantKFactorStrategy(num.Value);
                }
                else if (kFactorObject is Grasshopper.Kernel.Types.GH_String str
                    && double.TryParse(str.Value, out double parsed)
                    && IsKFactor(parsed))
                {
                    // double.TryParse here uses the current culture, so whether "0.4" or "0,4" is
                    // accepted depends on regional settings; "abc" falls through to the error.
                    settings.BendCompensation = new ConstantKFactorStrategy(parsed);
                }
                else
                {
                    return "Compensation Strategy must be a K-factor between " +
                           "0 and 1, or the output of a compensation component.";
                }
            }

            // Every accepted input, including an empty one, ends here, and the result of
            // WrapWithHemAllowance replaces the chosen strategy.
            settings.BendCompensation = HemAllowance.WrapWithHemAllowance(settings.BendCompensation);
            return null;
        }

        /// <summary>
        /// Both ends are inclusive, so 0 and 1 are accepted.
        /// </summary>
        private static bool IsKFactor(double value) => value >= 0 && value <= 1;
    }
}
