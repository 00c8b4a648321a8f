/*
 * Unrolls a sheet into a flat pattern inside a Grasshopper component that can run its work on a
 * background task. SolveInstance reads the seven inputs and builds an UnrollSettings with an
 * analytic face unroller, the chosen orientation and the bend compensation, then hands everything
 * to Compute. In the parallel pre-solve pass that call is queued as a task, and its result is
 * collected on the next pass. Otherwise it runs inline. Compute catches failures and stores them
 * as strings and flags in an UnrollResults, which SolveInstance turns into runtime messages and
 * four outputs.
 */
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Model;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// The generic argument is the type each queued task produces and GetSolveResults hands back,
    /// so Compute must return an UnrollResults.
    /// </summary>
    public class OBSOLETE_GhUnroller_UntilFinish : GH_TaskCapableComponent<OBSOLETE_GhUnroller_UntilFinish.UnrollResults>
    {
        #region "Constructors"
        public OBSOLETE_GhUnroller_UntilFinish()
          : base("Unroller", "U", "Unfolds a sheet into its flat pattern. Bend lengths are compensated so the flat folds back to the correct dimensions, using either a static K-factor or a compensation strategy (K-factor table, bend deduction, or press-brake correction table). Also returns bend axis lines and bend region outlines for drawings.", "GalneVio", "Unroller")
        {
        }
        #endregion

        #region "Overridden properties and methods"

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so changing it
        /// stops existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7B3A5C9E-1D64-4E27-B8F0-3C5A9E6D204B");
        protected override Bitmap Icon => Icons.Icon11Alt();
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar while still letting documents that
        /// already contain it load and solve.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to be unrolled.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Compensation Strategy", "CS", "Either supply a static K-factor (between 0 and 1) or one of the compensation strategies.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Back Side Up", "BSU", "Unrolls from the opposite side of the root face; the resulting flat is mirrored.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Thicken", "T", "Thickens the unrolled sheet. This will increase computation time.", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Orient", "O", "How the flat is placed. None keeps the frame inherited from the 3D part, so identical parts mounted at different angles come out at different angles. The other modes derive the pose from the flat itself, so identical parts always land the same way round, with the bounding box corner on the origin. Bend Axes lines the main fold direction up horizontally and is the best choice for runs of the same profile. Min Bounding Box gives the tightest box. Longest Edge lines up the longest straight edge. Reference uses the Reference 3D and Target Frame planes.", GH_ParamAccess.item, (int)FlatOrientation.None);
            // Index 4 is Orient only because it is the fifth parameter registered above, so
            // reordering or inserting inputs before it breaks this cast.
            var orientParam = (Grasshopper.Kernel.Parameters.Param_Integer)pManager[4];
            orientParam.AddNamedValue("None", (int)FlatOrientation.None);
            orientParam.AddNamedValue("Bend Axes", (int)FlatOrientation.BendAxes);
            orientParam.AddNamedValue("Min Bounding Box", (int)FlatOrientation.MinBoundingBox);
            orientParam.AddNamedValue("Longest Edge", (int)FlatOrientation.LongestEdge);
            orientParam.AddNamedValue("Reference", (int)FlatOrientation.Reference);
            pManager.AddPlaneParameter("Reference 3D", "R3D", "Optional plane on the 3D sheet. Its flat image is aligned to Target Frame, which rotates and moves the whole layout. Used when Orient is None or Reference.", GH_ParamAccess.item);
            // Marked optional so an unwired plane does not block the solve; it stays Plane.Unset,
            // which Compute detects through IsValid.
            pManager[5].Optional = true;
            pManager.AddPlaneParameter("Target Frame", "TF", "Optional target plane for the flat layout. Supply together with Reference 3D. Defaults to WorldXY if Reference 3D is given on its own.", GH_ParamAccess.item);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Unrolled", "U", "The flat pattern as a BREP. A solid when Thicken is on, otherwise a surface.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Axes", "BA", "Bend centerline for each bend, on the flat pattern. Use as fold lines in drawings.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Regions", "BR", "Outline of each bend's flattened strip, as closed curves.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Unroll Result", "UR", "The full unroll result. Wire into Unroll Mapper, Reroll, Unrolled Bend Info, or Nest.", GH_ParamAccess.item);
        }

        #endregion

        /// <summary>
        /// Both branches below read inputs identically and end in Compute, so serial and parallel
        /// runs give the same outputs only while the two copies stay in step.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // In the pre-solve pass nothing is written to outputs; the task is only registered,
            // and its result is picked up by GetSolveResults on the following pass.
            if (InPreSolve)
            {
                GH_Sheet sheetGoo = null;
                GH_ObjectWrapper kFactorGoo = new GH_ObjectWrapper();
                var thicken = false;
                var useBackSide = false;
                var reference3D = Plane.Unset;
                var targetFrame = Plane.Unset;
                var orientRaw = 0;
                // GetData return values are not checked; a missing or unreadable sheet leaves
                // sheetGoo null, and Compute then returns an empty result without an error.
                DA.GetData(0, ref sheetGoo);
                DA.GetData(1, ref kFactorGoo);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref orientRaw);
                DA.GetData(5, ref reference3D);
                DA.GetData(6, ref targetFrame);

                // The as-cast yields null for anything that is not a Sheet, which takes the same
                // empty-result path as no input.
                var sheet = sheetGoo?.ScriptVariable() as Sheet;
                var settings = new UnrollSettings();
                settings.FaceUnroller = new AnalyticFaceUnroller();
                settings.Orientation = ResolveOrientation(orientRaw);

                // With no compensation input the settings keep whatever bend compensation
                // UnrollSettings starts with.
                var kFactorObject = kFactorGoo?.ScriptVariable();
                if (kFactorObject != null)
                {
                    // This runs on the solving thread before the task is queued, so the error
                    // message it may raise is never added from the worker.
                    ConfigureKFactor(kFactorObject, settings);
                }

                // The lambda captures these locals, so each queued task owns its own settings and
                // plane values; CancelToken lets Grasshopper abandon it when the solution is
                // cancelled.
                var task = Task.Run(() => Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame), CancelToken);
                TaskList.Add(task);
                return;
            }

            // GetSolveResults returns false when no task result is waiting for this iteration,
            // which is the serial case, so the work is redone inline here.
            if (!GetSolveResults(DA, out UnrollResults results))
            {
                GH_Sheet sheetGoo = null;
                GH_ObjectWrapper kFactorGoo = new GH_ObjectWrapper();
                var thicken = false;
                var useBackSide = false;
                var reference3D = Plane.Unset;
                var targetFrame = Plane.Unset;
                var orientRaw = 0;
                DA.GetData(0, ref sheetGoo);
                DA.GetData(1, ref kFactorGoo);
                DA.GetData(2, ref useBackSide);
                DA.GetData(3, ref thicken);
                DA.GetData(4, ref orientRaw);
                DA.GetData(5, ref reference3D);
                DA.GetData(6, ref targetFrame);

                var sheet = sheetGoo?.ScriptVariable() as Sheet;
                var settings = new UnrollSettings();
                settings.FaceUnroller = new AnalyticFaceUnroller();
                settings.Orientation = ResolveOrientation(orientRaw);

                var kFactorObject = kFactorGoo?.ScriptVariable();
                if (kFactorObject != null)
                {
                    ConfigureKFactor(kFactorObject, settings);
                }

                results = Compute(sheet, settings, thicken, useBackSide, reference3D, targetFrame);
            }

            // Messages are raised here from the collected strings, on the solving thread, rather
            // than from inside Compute while it may be on a worker.
            if (!string.IsNullOrEmpty(results?.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, results.Error);
            }

            if (results?.IsBackSide == true)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "This flat is from the back side, so the geometry is mirrored.");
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

            // A null results object yields a null Brep and empty curve lists, so downstream
            // components receive empty data instead of failing.
            DA.SetData(0, results?.UnrolledBrep);
            DA.SetDataList(1, results?.BendAxes ?? new List<Curve>());
            DA.SetDataList(2, results?.BendRegions ?? new List<Curve>());
            DA.SetData(3, results?.UnrollResult);
        }

        /// <summary>
        /// Builds a fresh UnrollResults per call, and exceptions thrown inside the try block end up
        /// in Error rather than escaping into the task.
        /// </summary>
        private UnrollResults Compute(Sheet sheet, UnrollSettings settings, bool thicken, bool useBackSide, Plane reference3D, Plane targetFrame)
        {
            var results = new UnrollResults();

            if (sheet == null)
            {
                // A null sheet gives a result with no error, a null Brep and empty lists.
                return results;
            }

            // Reference3D / TargetFrame only apply when Orient is None or Reference.
            // Any other mode places the flat on its own, so if these were supplied they
            // would be ignored - say so rather than failing silently.
            var hasReference3D = reference3D.IsValid;
            var hasTargetFrame = targetFrame.IsValid;
            // Worked cases: Orient=Min Bounding Box with Reference 3D wired gives the warning and
            // both planes are dropped; Orient=None with only Reference 3D sets Target Frame to
            // WorldXY; only Target Frame wired gives the other warning and leaves alignment off.
            if (settings.Orientation != FlatOrientation.None && settings.Orientation != FlatOrientation.Reference && (hasReference3D || hasTargetFrame))
            {
                results.AlignmentWarning = $"Orient is set to {settings.Orientation}, which places the flat on its own. " +
                                   "Reference 3D and Target Frame were ignored. Set Orient to Reference to use them.";
                hasReference3D = false;
                hasTargetFrame = false;
            }
            else if (hasReference3D && !hasTargetFrame)
            {
                targetFrame = Plane.WorldXY;
                hasTargetFrame = true;
            }
            else if (!hasReference3D && hasTargetFrame)
            {
                results.AlignmentWarning = "Target Frame was supplied without Reference 3D. Ignoring alignment.";
            }

            try
            {
                // Clear the shared timing counters so the profile message reflects only this invocation.
                UnrollTimings.ResetTimings();

                // totalSw spans construction, unrolling, the optional alignment and geometry
                // building, so Total can exceed Ctor plus Unroll plus GetGeometry.
                var totalSw = Stopwatch.StartNew();
                var ctorSw = Stopwatch.StartNew();
                // The back-side flag goes into the service constructor; the engine's Unroll then
                // appends named stage durations into stageTimings.
                var unroller = new FlatteningService(sheet, settings, useBackSide);
                ctorSw.Stop();

                var stageTimings = new List<(string Name, double Ms)>();
                var unrollSw = Stopwatch.StartNew();
                var result = unroller.Engine().Unroll(stageTimings);
                unrollSw.Stop();
                // Alignment runs only when both planes survived the checks above, and a failure is
                // not fatal: the unaligned result is kept and only a warning is recorded.
                if (hasReference3D && hasTargetFrame)
                {
                    try
                    {
                        result = result.UnrollBetweenPlanes(reference3D, targetFrame);
                    }
                    catch (Exception alignEx)
                    {
                        results.AlignmentWarning = $"Alignment failed: {alignEx.Message}";
                    }
                }

                var geomSw = Stopwatch.StartNew();
                // HasPoints on the offset outcome is what drives the self-intersection warning;
                // thicken selects a solid rather than a surface.
                var geom = result.GetOffsetOutcome(thicken);
                geomSw.Stop();
                totalSw.Stop();
                results.IsSelfIntersecting = geom.HasPoints;
                results.UnrolledBrep = geom.Brep;
                // The collection spreads copy the curves into new lists owned by this results
                // object.
                results.BendAxes = [.. result.EdgeLineCurves().Curves];
                results.BendRegions = [.. result.OutlineCurves().Curves];
                results.UnrollResult = result;
                // The back-side remark follows the result's own IsMirrored flag, not the Back Side
                // Up input.
                results.IsBackSide = result.IsMirrored;
                // Diagnostics are guarded because iterating the unroll map runs area queries
                // on every face, with Brep.IsValid, edge-length reads and string
                // formatting on every tiny face. A debugger-only path has no business costing the
                // component anything in release.
                results.FaceDiagnostics = Debugger.IsAttached ? BuildFaceDiagnostics(result) : [];
                // Stages under 0.1 ms are left out and the rest print with one decimal, so a 0.04
                // ms stage is dropped and a 12.36 ms stage shows as 12.4ms.
                if (Debugger.IsAttached)
                {
                    var stages = string.Join(", ", stageTimings.Where(t => t.Ms >= 0.1).Select(t => $"{t.Name}={t.Ms:F1}ms"));
                    results.ProfileMessage =
                        $"Total={totalSw.Elapsed.TotalMilliseconds:F1}ms " +
                        $"(Ctor={ctorSw.Elapsed.TotalMilliseconds:F1}ms, " +
                        $"Unroll={unrollSw.Elapsed.TotalMilliseconds:F1}ms, " +
                        $"GetGeometry={geomSw.Elapsed.TotalMilliseconds:F1}ms) | " +
                        UnrollTimings.FormatStatistics() +
                        " | stages: " + stages;
                }
            }
            catch (Exception ex)
            {
                // Fields assigned before the exception keep their values, so a failure after
                // UnrolledBrep is set still outputs that Brep alongside the error.
                results.Error = $"Error during unrolling: {ex.Message}";
            }

            return results;
        }

        /// <summary>
        /// Produces one line per unrolled face, ordered by face index, and then inserts a summary
        /// line at the front once the counts are known.
        /// </summary>
        private static List<string> BuildFaceDiagnostics(UnrollerResult unrollResult)
        {
            var messages = new List<string>();
            if (unrollResult?.Faces == null)
            {
                return messages;
            }

            // Faces whose index appears among the analytic fallbacks are tagged [FALLBACK]; all
            // others are tagged [analytic].
            var fallbackFaceIds = new HashSet<int>();
            if (unrollResult.AnalyticFallbacks != null)
            {
                foreach (var ff in unrollResult.AnalyticFallbacks)
                    fallbackFaceIds.Add(ff.Index);
            }

            var totalFaces = 0;
            var nullFaces = 0;
            var tinyFaces = 0;

            foreach (var kvp in unrollResult.Faces.OrderBy(k => k.Key.GetIndex()))
            {
                var face = kvp.Key;
                var uf = kvp.Value;
                totalFaces++;
                var typeName = face.GetType().Name;
                var extra = "";
                if (face is GalneVio.Core.FaceNodes.BendableFace bfDiag)
                {
                    // Converts radians to degrees, so a bend angle of π/2 prints as 90.0.
                    var angleDeg = bfDiag.GetBendAngle() * 180.0 / Math.PI;
                    // An invalid bend cylinder prints its radius as NaN instead of a number.
                    var rCyl = bfDiag.GetBendCylinder().IsValid ? bfDiag.GetBendCylinder().Radius : double.NaN;
                    extra = $" (angle={angleDeg:F1}\u00b0 r_local={bfDiag.GetLocalBendRadius():F3} r_cyl={rCyl:F3})";
                }
                var kind = fallbackFaceIds.Contains(face.GetIndex()) ? "[FALLBACK]" : "[analytic]";

                // Faces without an unrolled Brep are counted and reported, then skipped before any
                // area query.
                if (uf?.Brep == null)
                {
                    nullFaces++;
                    messages.Add($"Face {face.GetIndex()} {kind} {typeName}{extra}: UnrolledFace=NULL");
                    continue;
                }

                // Minus one is the sentinel for both a null mass-property result and a thrown
                // exception, and it routes the face to the detailed dump below.
                double area;
                try
                {
                    var mp = AreaMassProperties.Compute(uf.Brep);
                    area = mp?.Area ?? -1;
                }
                catch
                {
                    area = -1;
                }

                if (area < 0)
                {
                    var b = uf.Brep;
                    var bbox = b.GetBoundingBox(false);
                    var diag = bbox.Diagonal.Length;
                    var w = bbox.Max.X - bbox.Min.X;
                    var h = bbox.Max.Y - bbox.Min.Y;
                    var faces = b.Faces.Count;
                    var loops = b.Loops.Count;
                    var edges = b.Edges.Count;
                    var valid = b.IsValid;
                    // Include actual edge geometry so we can see overlapping/degenerate edges.
                    var edgeInfo = new System.Text.StringBuilder();
                    // Each edge is printed with its start and end X and Y and its length, so a
                    // zero-length or overlapping edge shows up in the text.
                    for (int ei = 0; ei < b.Edges.Count; ei++)
                    {
                        var e = b.Edges[ei];
                        var crv = e.EdgeCurve;
                        if (crv != null)
                        {
                            var s = crv.PointAtStart;
                            var en = crv.PointAtEnd;
                            edgeInfo.Append($" E{ei}=[({s.X:F3},{s.Y:F3})\u2192({en.X:F3},{en.Y:F3}) len={crv.GetLength():F3}]");
                        }
                    }
                    var vreason = "";
                    if (!valid)
                    {
                        // The validity log is only requested for invalid Breps, so vreason stays
                        // empty and no validity line is added for valid ones.
                        b.IsValidWithLog(out vreason);
                    }
                    messages.Add($"Face {face.GetIndex()} {kind} {typeName}{extra}: AMP=FAIL bbox=({w:F3}\u00d7{h:F3}) diag={diag:F3} faces={faces} loops={loops} edges={edges} valid={valid}{edgeInfo}");
                    if (!string.IsNullOrWhiteSpace(vreason))
                    {
                        // The log is multi-line, so newlines are replaced with " | " to keep each
                        // diagnostic entry on one line.
                        messages.Add($"  validity: {vreason.Trim().Replace("\n", " | ")}");
                    }
                }
                else if (area < 0.01)
                {
                    // The tiny threshold is 0.01, so an area of 0.004 counts as TINY while 0.02
                    // takes the plain branch.
                    tinyFaces++;
                    messages.Add($"Face {face.GetIndex()} {kind} {typeName}{extra}: area={area:F4} mm\u00b2 (TINY)");
                }
                else
                {
                    messages.Add($"Face {face.GetIndex()} {kind} {typeName}{extra}: area={area:F2}");
                }
            }

            // For example, 12 faces with one null and two tiny ones give "Diagnostics: 12 faces
            // unrolled, 1 NULL, 2 TINY (<0.01 mm²), …" as the first line.
            messages.Insert(0, $"Diagnostics: {totalFaces} faces unrolled, {nullFaces} NULL, {tinyFaces} TINY (<{0.01} mm\u00b2), {fallbackFaceIds.Count} via fallback");
            return messages;
        }

        private static FlatOrientation ResolveOrientation(int value)
        {
            // Integers that are not defined members fall back to None, so an out-of-range value
            // such as 99 places the flat as None.
            return Enum.IsDefined(typeof(FlatOrientation), value) ? (FlatOrientation)value : FlatOrientation.None;
        }

        /// <summary>
        /// A strategy object is checked first, then a Grasshopper number, then a string that must
        /// parse to a value from 0 to 1, so "0.44" is accepted while "1.5" or "abc" raises the
        /// error and leaves the compensation unchanged.
        /// </summary>
        private void ConfigureKFactor(object kFactorObject, UnrollSettings settings)
        {
            if (kFactorObject is IBendCompensationStrategy strategy)
            {
                settings.BendCompensation = strategy;
            }
            else if (kFactorObject is GH_Number gHNumber)
            {
                settings.BendCompensation = new ConstantKFactorStrategy(gHNumber.Value);
            }
            else if (kFactorObject is GH_String gHString && double.TryParse(gHString.Value, out var dkFactor) && dkFactor is >= 0 and <= 1)
            {
                settings.BendCompensation = new ConstantKFactorStrategy(dkFactor);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid K Factor. Must be a number between 0 and 1, or an interpolator.");
            }
        }

        /// <summary>
        /// Carries everything from Compute back to SolveInstance; the lists start empty so an early
        /// return still gives empty outputs rather than null ones.
        /// </summary>
        public class UnrollResults
        {
            public Brep UnrolledBrep { get; set; }
            public List<Curve> BendAxes { get; set; } = [];
            public List<Curve> BendRegions { get; set; } = [];
            public UnrollerResult UnrollResult { get; set; }
            public bool IsBackSide { get; set; }
            public bool IsSelfIntersecting { get; set; }
            public List<string> FaceDiagnostics { get; set; } = [];
            public string ProfileMessage { get; set; }
            public string Error { get; set; }
            public string AlignmentWarning { get; set; }
        }
    }
}
