/*
 * Unrolls a Sheet into a flat brep with the analytic face unroller, taking optional bend
 * compensation, a back-side flag, thickening and an optional alignment between a 3D reference
 * plane and a flat target plane. SolveInstance runs twice per solution. In the pre-solve pass it
 * reads the inputs, builds UnrollSettings and queues Compute on a background task. In the output
 * pass it collects that task's UnrollResults, or runs Compute inline when none is available, then
 * turns the result's error, warning and profile strings into runtime messages before setting the
 * four outputs. Compute catches every exception into the Error string. ConfigureKFactor maps the
 * second input onto the settings' bend compensation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.FaceNodes;
using GalneVio.Core;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using Common;
using Model;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Unroller V2 - unrolls a sheet using the analytic unroll engine.
    /// Side-by-side sibling of the V1 Unroller for A/B comparison.
    /// </summary>
    public class OBSOLETE_GhUnroller_UntilOrient : GH_TaskCapableComponent<OBSOLETE_GhUnroller_UntilOrient.UnrollResults>
    {
        /// <summary>
        /// Carries everything Compute produces from the background task to the output pass,
        /// including the strings that become runtime messages.
        /// </summary>
        public class UnrollResults
        {
            public Brep UnrolledBrep { get; set; }
            /// <summary>
            /// Initialised to empty so a result returned early, such as for a null sheet, still
            /// yields empty output lists.
            /// </summary>
            public List<Curve> BendAxes { get; set; } = new List<Curve>();
            public List<Curve> BendRegions { get; set; } = new List<Curve>();
            public UnrollerResult UnrollResult { get; set; }
            public bool IsBackSide { get; set; }
            public bool IsSelfIntersecting { get; set; }
            public string ProfileMessage { get; set; }
            public string Error { get; set; }
            public string AlignmentWarning { get; set; }
            public List<string> FaceDiagnostics { get; set; } = new List<string>();
        }

        public OBSOLETE_GhUnroller_UntilOrient()
            : base("Unroller V2",
                  "U2",
                  "Unrolls a sheet model using the analytic unroll engine. Side-by-side sibling of the V1 Unroller for A/B testing.",
                  "GalneVio",
                  "Unroller")
        {
        }

        public override Guid ComponentGuid => new Guid("4F8E2B1C-7A3D-4D9E-9C6F-2A1B3C4D5E6F");

        protected override Bitmap Icon => Icons.Icon11Alt();

        public override GH_Exposure Exposure => GH_Exposure.hidden; // Hidden by default

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to be unrolled", GH_ParamAccess.item);
            // Generic because the value may be a compensation strategy object, a number or a
            // numeric string; ConfigureKFactor decides which.
            pManager.AddGenericParameter("Compensation Strategy", "CS", "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Back Side Up", "BSU", "If true the opposite side of the root face will be used for unrolling. Resulting also in a flipped unrolled sheet.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Thicken", "T", "Thickens the unrolled sheet. This will increase computation time", GH_ParamAccess.item, false);
            pManager.AddPlaneParameter(
                "Reference 3D", "R3D",
                "Optional 3D plane on the sheet whose flat image will be aligned to Target Frame. " +
                "Supply together with Target Frame to rotate/translate the unrolled layout post-hoc.",
                GH_ParamAccess.item);
            // With the plane optional, a missing value leaves Plane.Unset in place, and its
            // IsValid being false is how Compute detects absence.
            pManager[4].Optional = true;
            pManager.AddPlaneParameter(
                "Target Frame", "TF",
                "Optional target plane in the flat layout. The flat image of Reference 3D will be " +
                "rotated and translated to land on this plane. Supply together with Reference 3D. " +
                "Defaults to WorldXY when Reference 3D is supplied without a Target Frame.",
                GH_ParamAccess.item);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Unrolled", "U", "Unrolled Sheet", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Axes", "BA", "Bend Axes", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Regions", "BR", "Bend Regions", GH_ParamAccess.list);
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // PRE-SOLVE: Called on main thread before background task
            if (InPreSolve)
            {
                // If any GetData call fails, the defaults here stay; a missing sheet reaches
                // Compute as null and produces an empty result.
                GH_Sheet sheetParam = null;
                var kkFactorParam = new GH_ObjectWrapper();
                bool thicken = false;
                bool useBackSide = false;
                Plane reference3D = Plane.Unset;
                Plane targetFrame = Plane.Unset;

                DA.GetData(0, ref sheetParam);
                DA.GetData(1, ref kkFactorParam);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref reference3D);
                DA.GetData(5, ref targetFrame);

                var sheet = sheetParam?.ScriptVariable() as Sheet;

                var settings = new UnrollSettings();
                // Every run uses the analytic face unroller whatever the other inputs say.
                settings.FaceUnroller = new AnalyticFaceUnroller();

                var spObj = kkFactorParam?.ScriptVariable();
                if (spObj != null)
                {
                    // A rejected compensation value only adds an error message; the unroll still
                    // runs with the settings as created.
                    ConfigureKFactor(spObj, settings);
                }

                // Compute runs off the UI thread with the captured inputs and the component's
                // cancel token. Adding the task to TaskList lets Grasshopper collect its result in
                // the second pass, so this pass returns without setting outputs.
                var task = Task.Run(() => Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame), CancelToken);
                TaskList.Add(task);
                return;
            }

            // Get results from previous solve
            if (!GetSolveResults(DA, out UnrollResults results))
            {
                // Fallback: synchronous execution
                GH_Sheet sheetParam = null;
                // This block mirrors the pre-solve input reading; any change to inputs or settings
                // must be made in both places.
                var kkFactorParam = new GH_ObjectWrapper();
                bool thicken = false;
                bool useBackSide = false;
                Plane reference3D = Plane.Unset;
                Plane targetFrame = Plane.Unset;

                DA.GetData(0, ref sheetParam);
                DA.GetData(1, ref kkFactorParam);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref reference3D);
                DA.GetData(5, ref targetFrame);

                var sheet = sheetParam?.ScriptVariable() as Sheet;

                var settings = new UnrollSettings();
                settings.FaceUnroller = new AnalyticFaceUnroller();

                var spObj = kkFactorParam?.ScriptVariable();
                if (spObj != null)
                {
                    ConfigureKFactor(spObj, settings);
                }

                results = Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame);
            }

            // Messages are added only in the output pass, so warnings and the profile remark
            // gathered on the background task show up on the component.
            if (!string.IsNullOrEmpty(results?.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, results.Error);
            }
            if (results?.IsBackSide == true)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "This flat is from the back side — geometry is mirrored.");
            }
            if (!string.IsNullOrEmpty(results?.AlignmentWarning))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, results.AlignmentWarning);
            }
            if (results?.IsSelfIntersecting == true)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unrolled geometry is self-intersecting. Please check the sheet model.");
            }
            if (!string.IsNullOrEmpty(results?.ProfileMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, results.ProfileMessage);
            }

            // Output indices follow the registration order in RegisterOutputParams.
            DA.SetData(0, results?.UnrolledBrep);
            DA.SetDataList(1, results?.BendAxes ?? new List<Curve>());
            DA.SetDataList(2, results?.BendRegions ?? new List<Curve>());
            DA.SetData(3, results?.UnrollResult);
        }

        private UnrollResults Compute(Sheet sheet, UnrollSettings settings, bool thicken, bool useBackSide,
            Plane reference3D, Plane targetFrame)
        {
            var result = new UnrollResults();

            // With no sheet every property keeps its default: a null brep, empty curve lists and
            // no messages.
            if (sheet == null)
            {
                return result;
            }

            // Resolve the alignment inputs:
            //   - Reference 3D without Target Frame → target defaults to WorldXY.
            //   - Target Frame without Reference 3D → alignment is ignored with a warning.
            bool hasReference = reference3D.IsValid;
            // Plane.Unset is not valid, so an unconnected optional plane reads as missing here.
            bool hasTarget = targetFrame.IsValid;

            // A reference supplied alone is aligned onto WorldXY, so the flat image of the
            // reference plane lands at the world origin.
            if (hasReference && !hasTarget)
            {
                targetFrame = Plane.WorldXY;
                hasTarget = true;
            }
            else if (!hasReference && hasTarget)
            {
                // Only the warning is recorded here; hasReference stays false, so the alignment
                // step below is skipped.
                result.AlignmentWarning = "Target Frame was supplied without Reference 3D. Ignoring alignment.";
            }

            try
            {
                // Timing statistics are cleared before this unroll so that the FormatStatistics
                // text appended to ProfileMessage starts from this call.
                UnrollTimings.ResetTimings();
                var totalSw = Stopwatch.StartNew();

                // Stage 1: construct the flattening service
                var ctorSw = Stopwatch.StartNew();
                // The back-side flag goes into the service; whether the flat is actually mirrored
                // is read back later from IsMirrored.
                var analyticUnroller = new FlatteningService(sheet, settings, useBackSide);
                ctorSw.Stop();

                // Stage 2+3: Unroll + GetGeometry with per-stage diagnostics
                var stageData = new System.Collections.Generic.List<(string Name, double Ms)>();

                var unrollSw = Stopwatch.StartNew();
                // Unroll appends a name and a millisecond time for each internal stage to
                // stageData, and these are formatted into the profile message.
                UnrollerResult unrollResult = analyticUnroller.Engine().Unroll(stageData);
                unrollSw.Stop();

                // Align the flat layout when both planes are known. A failure keeps
                // the un-aligned layout and is reported as a warning.
                if (hasReference && hasTarget)
                {
                    try
                    {
                        // The result is replaced only on success. If the call throws, the
                        // un-aligned unrollResult from the step before stays in use, and the
                        // warning overwrites any earlier one.
                        unrollResult = unrollResult.UnrollBetweenPlanes(reference3D, targetFrame);
                    }
                    catch (Exception ex)
                    {
                        result.AlignmentWarning = "Alignment failed: " + ex.Message;
                    }
                }

                var getGeomSw = Stopwatch.StartNew();
                // Thickening happens here. HasPoints on the outcome drives the self-intersection
                // warning, and Brep becomes the main output.
                var geomResult = unrollResult.GetOffsetOutcome(thicken);
                getGeomSw.Stop();

                totalSw.Stop();

                result.IsSelfIntersecting = geomResult.HasPoints;
                result.UnrolledBrep = geomResult.Brep;
                // Edge-line curves become the Bend Axes output and outline curves become the Bend
                // Regions output.
                result.BendAxes = unrollResult.EdgeLineCurves().Curves.ToList();
                result.BendRegions = unrollResult.OutlineCurves().Curves.ToList();
                result.UnrollResult = unrollResult;
                // The back-side remark follows the result's IsMirrored flag rather than the raw
                // input flag.
                result.IsBackSide = unrollResult.IsMirrored;

                // Per-face diagnostics, only when a debugger is attached
                result.FaceDiagnostics = System.Diagnostics.Debugger.IsAttached
                    ? BuildFaceDiagnostics(unrollResult)
                    : new List<string>();

                // Format per-stage diagnostics
                var stagesNonTrivial = string.Join(", ", stageData
                    .Where(t => t.Ms >= 0.1)
                    .Select(t => $"{t.Name}={t.Ms:F1}ms"));

                result.ProfileMessage = $"Total={totalSw.Elapsed.TotalMilliseconds:F1}ms " +
                    $"(Ctor={ctorSw.Elapsed.TotalMilliseconds:F1}ms, " +
                    $"Unroll={unrollSw.Elapsed.TotalMilliseconds:F1}ms, " +
                    $"GetGeometry={getGeomSw.Elapsed.TotalMilliseconds:F1}ms) | " +
                    UnrollTimings.FormatStatistics() +
                    $" | stages: {stagesNonTrivial}";
            }
            catch (Exception ex)
            {
                // Properties assigned before the throw keep their values, and the output pass
                // reports this string as an error.
                result.Error = $"Error during unrolling: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Builds per-face diagnostic rows: face index, whether the face came from
        /// the analytic path or a fallback, face type, and the unrolled area
        /// (plus bbox, topology counts and edges when the area cannot be computed).
        /// Sorted by face index.
        /// </summary>
        private static List<string> BuildFaceDiagnostics(UnrollerResult unrollResult)
        {
            var diagnostics = new List<string>();
            if (unrollResult?.Faces == null) return diagnostics;

            // Build the fallback set once so each face row can mark whether it
            // produced its geometry via the analytic path or a fallback.
            var fallbackFaceIds = new HashSet<int>();
            // The face indices of analytic fallbacks are gathered into a set, so each row below
            // can be tagged with a single lookup.
            if (unrollResult.AnalyticFallbacks != null)
                foreach (var fc in unrollResult.AnalyticFallbacks)
                    fallbackFaceIds.Add(fc.Index);

            int totalFaces = 0, nullGeoFaces = 0, tinyAreaFaces = 0;

            // Rows are emitted in ascending face index, so the output is stable regardless of the
            // dictionary's order.
            foreach (var kvp in unrollResult.Faces.OrderBy(k => k.Key.GetIndex()))
            {
                var node = kvp.Key;
                var info = kvp.Value;
                totalFaces++;

                string faceType = node.GetType().Name;
                string extra = "";
                if (node is BendableFace bf)
                {
                    double angleDeg = bf.GetBendAngle() * 180.0 / Math.PI;
                    // An invalid bend cylinder yields NaN, which prints as "NaN" in the r_cyl
                    // field.
                    double cylR = bf.GetBendCylinder().IsValid ? bf.GetBendCylinder().Radius : double.NaN;
                    extra = $" (angle={angleDeg:F1}° r_local={bf.GetLocalBendRadius():F3} r_cyl={cylR:F3})";
                }

                string source = fallbackFaceIds.Contains(node.GetIndex()) ? "[FALLBACK]" : "[analytic]";

                if (info?.Brep == null)
                {
                    nullGeoFaces++;
                    diagnostics.Add($"Face {node.GetIndex()} {source} {faceType}{extra}: UnrolledFace=NULL");
                }
                else
                {
                    double actualArea;
                    // Minus one is used as a marker for a failed area computation, whether Compute
                    // returned null or threw.
                    try { actualArea = Rhino.Geometry.AreaMassProperties.Compute(info.Brep)?.Area ?? -1.0; }
                    catch { actualArea = -1.0; }

                    // When the area cannot be computed, the row records the bounding-box size,
                    // topology counts, validity and each edge's endpoints and length in its place.
                    if (actualArea < 0)
                    {
                        var brep = info.Brep;
                        var bbox = brep.GetBoundingBox(false);
                        double bboxDiag = bbox.Diagonal.Length;
                        double width = bbox.Max.X - bbox.Min.X;
                        double height = bbox.Max.Y - bbox.Min.Y;
                        int fCount = brep.Faces.Count, lCount = brep.Loops.Count, eCount = brep.Edges.Count;
                        bool isValid = brep.IsValid;

                        // List each edge's endpoints and length.
                        var edgePath = new System.Text.StringBuilder();
                        for (int e = 0; e < brep.Edges.Count; e++)
                        {
                            var ec = brep.Edges[e].EdgeCurve;
                            if (ec != null)
                            {
                                var s = ec.PointAtStart;
                                var en = ec.PointAtEnd;
                                edgePath.Append($" E{e}=[({s.X:F3},{s.Y:F3})→({en.X:F3},{en.Y:F3}) len={ec.GetLength():F3}]");
                            }
                        }

                        string vr = "";
                        // The validity log is requested only for invalid breps; for valid ones vr
                        // stays empty and no validity row is added.
                        if (!isValid) brep.IsValidWithLog(out vr);

                        diagnostics.Add($"Face {node.GetIndex()} {source} {faceType}{extra}: AMP=FAIL bbox=({width:F3}×{height:F3}) diag={bboxDiag:F3} faces={fCount} loops={lCount} edges={eCount} valid={isValid}" +
                            edgePath);
                        if (!string.IsNullOrWhiteSpace(vr))
                            diagnostics.Add("  validity: " + vr.Trim().Replace("\n", " | "));
                    }
                    else if (actualArea < 0.01)
                    {
                        tinyAreaFaces++;
                        diagnostics.Add($"Face {node.GetIndex()} {source} {faceType}{extra}: area={actualArea:F4} mm² (TINY)");
                    }
                    else
                    {
                        diagnostics.Add($"Face {node.GetIndex()} {source} {faceType}{extra}: area={actualArea:F2}");
                    }
                }
            }

            // Insert summary at the beginning
            diagnostics.Insert(0, $"Diagnostics: {totalFaces} faces unrolled, {nullGeoFaces} NULL, {tinyAreaFaces} TINY (<{0.01} mm²), {fallbackFaceIds.Count} via fallback");

            return diagnostics;
        }

        /// <summary>
        /// Checks run in order: a strategy object is used as is; a GH_Number becomes a constant
        /// K-factor with no range check; a string must parse as a double (in the current culture)
        /// and lie in [0, 1]. For example, "0.4" becomes ConstantKFactorStrategy(0.4), while "1.5"
        /// and "abc" fall through to the error.
        /// </summary>
        private void ConfigureKFactor(object kFactorObject, UnrollSettings settings)
        {
            if (kFactorObject is IBendCompensationStrategy strategy)
            {
                settings.BendCompensation = strategy;
                return;
            }

            if (kFactorObject is GH_Number ghNum)
            {
                settings.BendCompensation = new ConstantKFactorStrategy(ghNum.Value);
                return;
            }

            if (kFactorObject is GH_String ghStr &&
                double.TryParse(ghStr.Value, out double kVal) &&
                kVal >= 0.0 && kVal <= 1.0)
            {
                settings.BendCompensation = new ConstantKFactorStrategy(kVal);
                return;
            }

            // Reaching here leaves settings.BendCompensation unchanged, so Compute still runs with
            // it as UnrollSettings was constructed.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
        }
    }
}
