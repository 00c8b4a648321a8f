/*
 * Unrolls a sheet into a flat layout inside Grasshopper using the analytic unroll engine, and
 * outputs the flat brep, bend axes, bend regions and the unroll result object. SolveInstance runs
 * in two passes. In the pre-solve pass it reads the inputs and queues Compute on a task. In the
 * later pass it takes the task's result, or reads the inputs again and runs Compute inline if no
 * result is available. Compute builds a SheetUnroller, unrolls, optionally aligns the result from
 * Reference 3D to Target Frame, and extracts geometry. It fills an UnrollResults with outputs,
 * timings, per-face diagnostics and error or warning text, which SolveInstance turns into messages
 * and outputs. ConfigureKFactor maps the second input onto the per-call options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.Engines;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// GH component for unrolling sheet models.
    /// </summary>
    public class GhUnrollerV2 : GH_TaskCapableComponent<GhUnrollerV2.UnrollResults>
    {
        public GhUnrollerV2()
          : base("Unroller V2", "U2",
              "Unrolls a sheet model using the analytic unroll engine. Side-by-side sibling of the V1 Unroller for A/B testing.",
              "GalneVio", "Unroller")
        {
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this fixed GUID to identify the component in saved documents, so
            // changing it makes existing definitions treat it as a different component.
            get { return new Guid("4F8E2B1C-7A3D-4D9E-9C6F-2A1B3C4D5E6F"); }
        }

        protected override Bitmap Icon
        {
            get { return Properties.Resources.Unroller2; }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order sets the input indices used by DA.GetData: 0 Sheet, 1
            // compensation, 2 back side, 3 thicken, 4 reference plane, 5 target frame.
            pManager.AddParameter(new Param_Sheet(),  "Sheet", "S", "Sheet to be unrolled", GH_ParamAccess.item);
            pManager.AddGenericParameter("Compensation Strategy", "CS", "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Back Side Up", "BSU", "If true the opposite side of the root face will be used for unrolling. Resulting also in a flipped unrolled sheet.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Thicken", "T", "Thickens the unrolled sheet. This will increase computation time", GH_ParamAccess.item, false);
            pManager.AddPlaneParameter(
                "Reference 3D",
                "R3D",
                "Optional 3D plane on the sheet whose flat image will be aligned to Target Frame. Supply together with Target Frame to rotate/translate the unrolled layout post-hoc.",
                GH_ParamAccess.item);
            // Index 4 refers to the Reference 3D plane by position, so inserting an input before
            // it would mark the wrong parameter optional.
            pManager[4].Optional = true;
            pManager.AddPlaneParameter(
                "Target Frame",
                "TF",
                "Optional target plane in the flat layout. The flat image of Reference 3D will be rotated and translated to land on this plane. Supply together with Reference 3D. Defaults to WorldXY when Reference 3D is supplied without a Target Frame.",
                GH_ParamAccess.item);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 3 match the SetData and SetDataList calls at the end of
            // SolveInstance.
            pManager.AddBrepParameter("Unrolled", "U", "Unrolled Sheet", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Axes", "BA", "Bend Axes", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Regions", "BR", "Bend Regions", GH_ParamAccess.list);
            pManager.AddGenericParameter("Unroll Result", "UR", "Unroll Result", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Pre-solve pass: only gather inputs and schedule work; no outputs are set here, and
            // the method returns before the reporting code below.
            if (InPreSolve)
            {
                // Collect inputs
                GH_Sheet sheetWrapper = null;
                GH_ObjectWrapper kFactorObject = new GH_ObjectWrapper();
                var thicken = false;
                var useBackSide = false;
                // Plane.Unset is the default so that an unconnected optional plane arrives in
                // Compute with IsValid false and counts as absent.
                var reference3D = Plane.Unset;
                var targetFrame = Plane.Unset;

                DA.GetData(0, ref sheetWrapper);
                DA.GetData(1, ref kFactorObject);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref reference3D);
                DA.GetData(5, ref targetFrame);

                // If the input is empty or does not unwrap to a Sheet, sheet is null and Compute
                // returns empty results without an error.
                var sheet = sheetWrapper?.ScriptVariable() as Sheet;

                // Setup per-call UnrollOptions (parallel-safe).
                var options = new UnrollOptions { UnrollEngine = new AnalyticUnrollEngine() };

                // Configure K-factor
                var kFactorValue = kFactorObject?.ScriptVariable();
                // With no compensation input, the options keep whatever strategy UnrollOptions has
                // by default.
                if (kFactorValue != null)
                {
                    ConfigureKFactor(kFactorValue, options);
                }

                // The task receives CancelToken, and its result is picked up in the next pass
                // through GetSolveResults.
                var task = Task.Run(() => Compute(sheet, options, thicken, useBackSide, reference3D, targetFrame), CancelToken);
                TaskList.Add(task);
                return;
            }

            // GetSolveResults returns false when no task result exists for this iteration. This
            // block then repeats the pre-solve input collection and runs Compute synchronously, so
            // both blocks must be kept in step.
            if (!GetSolveResults(DA, out UnrollResults result))
            {
                // Run sequentially
                GH_Sheet sheetWrapper = null;
                GH_ObjectWrapper kFactorObject = new GH_ObjectWrapper();
                var thicken = false;
                var useBackSide = false;
                var reference3D = Plane.Unset;
                var targetFrame = Plane.Unset;

                DA.GetData(0, ref sheetWrapper);
                DA.GetData(1, ref kFactorObject);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref reference3D);
                DA.GetData(5, ref targetFrame);

                var sheet = sheetWrapper?.ScriptVariable() as Sheet;

                // Setup per-call UnrollOptions (parallel-safe).
                var options = new UnrollOptions { UnrollEngine = new AnalyticUnrollEngine() };

                // Configure K-factor
                var kFactorValue = kFactorObject?.ScriptVariable();
                if (kFactorValue != null)
                {
                    ConfigureKFactor(kFactorValue, options);
                }

                result = Compute(sheet, options, thicken, useBackSide, reference3D, targetFrame);
            }

            // All Error, back-side and alignment messages are raised here from the result fields,
            // whichever path produced the result.
            if (!string.IsNullOrEmpty(result?.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
            }

            if (result?.IsBackSide == true)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "This flat is from the back side — geometry is mirrored.");
            }

            if (!string.IsNullOrEmpty(result?.AlignmentWarning))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.AlignmentWarning);
            }

            // A null result yields a null brep and result, while the list outputs fall back to
            // empty lists.
            DA.SetData(0, result?.UnrolledBrep);
            DA.SetDataList(1, result?.BendAxes ?? new List<Curve>());
            DA.SetDataList(2, result?.BendRegions ?? new List<Curve>());
            DA.SetData(3, result?.UnrollResult);
        }

        private UnrollResults Compute(
            Sheet sheet,
            UnrollOptions settings,
            bool thicken,
            bool useBackSide,
            Plane reference3D,
            Plane targetFrame)
        {
            // Starts with a null brep and empty lists, so a missing sheet produces empty outputs
            // and no message.
            var results = new UnrollResults();

            if (sheet == null)
            {
                return results;
            }

            // R3D + TF alignment resolution. Reference 3D without Target Frame
            // defaults to WorldXY. Target Frame without Reference 3D is ignored
            // with a warning — there's no source plane to align from.
            var hasReference = reference3D.IsValid;
            var hasTarget = targetFrame.IsValid;

            // Resolution table: both planes present aligns to the target; reference only aligns to
            // WorldXY; target only sets a warning and skips alignment; neither skips alignment.
            if (hasReference && !hasTarget)
            {
                targetFrame = Plane.WorldXY;
                hasTarget = true;
            }
            else if (!hasReference && hasTarget)
            {
                results.AlignmentWarning = "Target Frame was supplied without Reference 3D. Ignoring alignment.";
            }

            // Any exception thrown from construction through summary building becomes the Error
            // text. An AlignmentWarning set before the throw is kept.
            try
            {
                // Reset the running per-stage profile before this solve so the
                // summary line reflects only this run.
                BendUnrollProfile.Reset();

                // End-to-end Stopwatch covering constructor + Unroll +
                // GetUnrolledGeometry.
                var swTotal = Stopwatch.StartNew();

                // Constructor timing, kept separate from the Unroll call.
                var swConstructor = Stopwatch.StartNew();
                var sheetModel = new SheetUnroller(sheet, settings, useBackSide);
                swConstructor.Stop();

                // Stage breakdown for the profile summary.
                var stageTimings = new List<(string Name, double Ms)>();
                var swUnroll = Stopwatch.StartNew();
                // stageTimings is handed to Unroll, and its (Name, Ms) entries are read afterwards
                // for the summary's stages section.
                var unrollerResult = sheetModel.Advanced.Unroll(stageTimings);
                swUnroll.Stop();

                // Apply R3D/TF alignment after unrolling but before geometry
                // extraction so bend axes, regions, and the flat brep all
                // share the aligned placement.
                if (hasReference && hasTarget)
                {
                    try
                    {
                        // AlignTo returns a result that replaces the unaligned one. If it throws,
                        // the unaligned result is kept and the warning text is overwritten with
                        // the failure message.
                        unrollerResult = unrollerResult.AlignTo(reference3D, targetFrame);
                    }
                    catch (Exception alignEx)
                    {
                        results.AlignmentWarning = $"Alignment failed: {alignEx.Message}";
                    }
                }

                var swGetGeom = Stopwatch.StartNew();
                // The thicken flag only affects this geometry extraction step; the bend axes and
                // regions below come straight from the result.
                var unrollGeometry = unrollerResult.GetUnrolledGeometry(thicken);
                swGetGeom.Stop();

                // Total end-to-end for this Compute call: ctor + unroll +
                // geometry extraction.
                swTotal.Stop();

                // This warning is raised from Compute itself, so on the parallel path it is added
                // from the task rather than from SolveInstance.
                if (unrollGeometry.IsSelfIntersecting)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unrolled geometry is self-intersecting. Please check the sheet model.");
                }

                results.UnrolledBrep = unrollGeometry.Geometry;
                // ToList copies the axes and regions into the List<Curve> properties that
                // SolveInstance sends to the list outputs.
                results.BendAxes = unrollerResult.GetBendAxes().Axes.ToList();
                results.BendRegions = unrollerResult.GetBendRegions().Regions.ToList();
                results.UnrollResult = unrollerResult;
                results.IsBackSide = unrollerResult.IsBackSide;
                results.FaceDiagnostics = BuildFaceDiagnostics(unrollerResult);

                // Single-line summary: total + ctor + Unroll + GetUnrolledGeometry
                // wall-clock, then the BendUnrollProfile breakdown, then every
                // stage taking at least 0.1 ms in stageTimings.
                var stagesText = string.Join(", ", stageTimings
                    .Where(t => t.Ms >= 0.1)
                    .Select(t => $"{t.Name}={t.Ms:F1}ms"));

                results.ProfileMessage =
                    $"Total={swTotal.Elapsed.TotalMilliseconds:F1}ms " +
                    $"(Ctor={swConstructor.Elapsed.TotalMilliseconds:F1}ms, " +
                    $"Unroll={swUnroll.Elapsed.TotalMilliseconds:F1}ms, " +
                    $"GetGeometry={swGetGeom.Elapsed.TotalMilliseconds:F1}ms) | " +
                    $"{BendUnrollProfile.Format()} | " +
                    $"stages: {stagesText}";
            }
            catch (Exception ex)
            {
                results.Error = "Error during unrolling: " + ex.Message;
            }

            return results;
        }

        /// <summary>
        /// Builds diagnostic info about unroll results per face.
        /// </summary>
        private static List<string> BuildFaceDiagnostics(UnrollerResult unrollResult)
        {
            // Returns one line per face result ordered by face index, with a summary line inserted
            // first. A result without FaceResults yields an empty list.
            var diagnostics = new List<string>();

            if (unrollResult?.FaceResults == null)
            {
                return diagnostics;
            }

            // Build fallback lookup
            var fallbackIndices = new HashSet<int>();
            if (unrollResult.AnalyticFallbacks != null)
            {
                foreach (var ev in unrollResult.AnalyticFallbacks)
                    fallbackIndices.Add(ev.FaceIndex);
            }

            int unrolledCount = 0;
            int nullCount = 0;
            int tinyCount = 0;

            // Sorting by FaceIndex gives stable, readable output regardless of the dictionary's
            // enumeration order.
            foreach (var kvp in unrollResult.FaceResults.OrderBy(f => f.Key.FaceIndex))
            {
                var faceNode = kvp.Key;
                var faceResult = kvp.Value;
                // Incremented before any checks, so unrolledCount equals the number of FaceResults
                // entries, including NULL ones.
                unrolledCount++;

                var typeName = faceNode.GetType().Name;
                var extra = "";

                if (faceNode is BendableFace bendable)
                {
                    // Radians to degrees: a bending angle of π/2 gives 90.0°.
                    var angleDeg = bendable.BendingAngleRad * 180.0 / Math.PI;
                    // An invalid underlying cylinder prints r_cyl as NaN instead of a radius.
                    var cylRadius = bendable.UnderlyingCylinder.IsValid
                        ? bendable.UnderlyingCylinder.Radius
                        : double.NaN;
                    extra = $" (angle={angleDeg:F1}° r_local={bendable.LocalBendRadius:F3} r_cyl={cylRadius:F3})";
                }

                var wasFallback = fallbackIndices.Contains(faceNode.FaceIndex);
                var tag = wasFallback ? "[FALLBACK]" : "[analytic]";

                // A null face result and a result with a null UnrolledFace are both reported as
                // NULL and skip the area check.
                if (faceResult?.UnrolledFace == null)
                {
                    nullCount++;
                    diagnostics.Add($"Face {faceNode.FaceIndex} {tag} {typeName}{extra}: UnrolledFace=NULL");
                    continue;
                }

                double area;
                try
                {
                    // -1 marks failure both when AreaMassProperties.Compute returns null and when
                    // it throws, so both cases reach the deep dump below.
                    area = AreaMassProperties.Compute(faceResult.UnrolledFace)?.Area ?? -1;
                }
                catch
                {
                    area = -1;
                }

                if (area < 0)
                {
                    // AMP failed — dump deep diagnostics
                    var brep = faceResult.UnrolledFace;
                    var bbox = brep.GetBoundingBox(false);
                    var diag = bbox.Diagonal.Length;
                    // Only the X and Y extents are reported as width and height; the Z extent
                    // appears only through the diagonal.
                    var w = bbox.Max.X - bbox.Min.X;
                    var h = bbox.Max.Y - bbox.Min.Y;
                    var faces = brep.Faces.Count;
                    var loops = brep.Loops.Count;
                    var edges = brep.Edges.Count;
                    var valid = brep.IsValid;

                    // Per-edge endpoints and lengths
                    var sbEdges = new System.Text.StringBuilder();
                    for (int ei = 0; ei < brep.Edges.Count; ei++)
                    {
                        var crv = brep.Edges[ei].EdgeCurve;
                        if (crv != null)
                        {
                            var s = crv.PointAtStart;
                            var e = crv.PointAtEnd;
                            // Edges without an EdgeCurve are skipped, so the E indices in the
                            // output can have gaps.
                            sbEdges.Append($" E{ei}=[({s.X:F3},{s.Y:F3})→({e.X:F3},{e.Y:F3}) len={crv.GetLength():F3}]");
                        }
                    }

                    var validLog = "";
                    if (!valid)
                    {
                        // The validity log is gathered only for invalid breps; for valid ones
                        // validLog stays empty and no validity line is added.
                        brep.IsValidWithLog(out validLog);
                    }

                    diagnostics.Add($"Face {faceNode.FaceIndex} {tag} {typeName}{extra}: AMP=FAIL bbox=({w:F3}×{h:F3}) diag={diag:F3} faces={faces} loops={loops} edges={edges} valid={valid}{sbEdges}");
                    if (!string.IsNullOrWhiteSpace(validLog))
                    {
                        // Newlines in the log are replaced with " | " so each diagnostic entry
                        // stays on a single line.
                        diagnostics.Add($"  validity: {validLog.Trim().Replace("\n", " | ")}");
                    }
                }
                else if (area < 0.01)
                {
                    tinyCount++;
                    diagnostics.Add($"Face {faceNode.FaceIndex} {tag} {typeName}{extra}: area={area:F4} mm² (TINY)");
                }
                else
                {
                    diagnostics.Add($"Face {faceNode.FaceIndex} {tag} {typeName}{extra}: area={area:F2}");
                }
            }

            // Inserted at index 0 after the loop, so it can carry the final counts, for example "3
            // faces unrolled, 1 NULL, 0 TINY (<0.01 mm²), 1 via fallback". The fallback count
            // comes from the event set, not from the faces listed.
            diagnostics.Insert(0, $"Diagnostics: {unrolledCount} faces unrolled, {nullCount} NULL, {tinyCount} TINY (<{0.01} mm²), {fallbackIndices.Count} via fallback");

            return diagnostics;
        }

        /// <summary>
        /// Configures the compensation strategy on the given settings based on the input type.
        /// Accepts: GH_Number (constant K), GH_String (parsed as double), or any IBendCompensationStrategy.
        /// </summary>
        private void ConfigureKFactor(object kFactorObject, UnrollOptions settings)
        {
            switch (kFactorObject)
            {
                // The strategy case is checked first, so any object implementing
                // IBendCompensationStrategy is used as is.
                case IBendCompensationStrategy strategy:
                    settings.BendCompensationStrategy = strategy;
                    break;

                case GH_Number ghNumber:
                    // The GH_Number value is passed to ConstantKFactorStrategy as given; only the
                    // string case below checks the 0 to 1 range.
                    settings.BendCompensationStrategy = new ConstantKFactorStrategy(ghNumber.Value);
                    break;

                case GH_String ghString:
                    // double.TryParse uses the current culture, so the decimal separator follows
                    // system settings. "0.44" becomes 0.44, while "1.5" or "abc" raise the error
                    // and leave the options' strategy unchanged.
                    if (double.TryParse(ghString.Value, out double parsed) && parsed >= 0.0 && parsed <= 1.0)
                    {
                        settings.BendCompensationStrategy = new ConstantKFactorStrategy(parsed);
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
                    }
                    break;

                // Any other input type only raises an error; the options keep their existing
                // strategy and the unroll still runs.
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
                    break;
            }
        }

        /// <summary>
        /// Carries everything from Compute back to SolveInstance. The lists start empty so that an
        /// early return or an exception still leaves non-null lists.
        /// </summary>
        public class UnrollResults
        {
            public Brep UnrolledBrep { get; set; }
            public List<Curve> BendAxes { get; set; } = new();
            public List<Curve> BendRegions { get; set; } = new();
            public UnrollerResult UnrollResult { get; set; }
            public bool IsBackSide { get; set; }
            public List<string> FaceDiagnostics { get; set; } = new();
            public string ProfileMessage { get; set; }
            public string Error { get; set; }
            public string AlignmentWarning { get; set; }
        }
    }
}
