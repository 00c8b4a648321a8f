/*
 * Reads a BREP, a thickness, a bend radius, two flip flags, optional hem widths and optional edge
 * and corner relief options, runs them through BrepFlattener with the root face fixed at 0, and
 * outputs the resulting offset BREP. When flattening returns a BREP, a FaceGraph is built from it,
 * and ReportBuilder turns the graph and the collected step timings into the diagnostic text.
 * Failures in either stage are caught and written into that same text. Once the BREP input is
 * read, the Diagnostic output is therefore always set, while Offset Brep is set only when
 * flattening returned a BREP.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Flattening;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
    /// <summary>
    /// Runs the non-manifold preprocessing pipeline and surfaces the offset BREP plus a
    /// textual topology diagnostic without going through the full sheet builder.
    /// </summary>
    public class GH_NonManifoldDebug : GH_Component
    {
        public GH_NonManifoldDebug()
            : base("Non-Manifold Debug",
                   "NMDebug",
                   "Runs the non-manifold preprocessing pipeline and outputs the offset BREP plus a topology diagnostic dump. The diagnostic text is paste-friendly. Share it when reporting issues.",
                   "GalneVio", "Analysis") { }

        /// <summary>
        /// The fixed GUID is how saved Grasshopper definitions find this component again, so
        /// changing it orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8B5B9A1C-3F4D-4E2A-9C71-2A2C2A2C2A2C");
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Input non-manifold BREP geometry.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "ST", "Sheet thickness.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius.", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Flip Offset", "FO", "If true, reverses the offset direction.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Flip Bend Direction", "FBD", "If true, reverses the bend direction.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Hem Detection Widths", "HDW", "Optional hem detection widths.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Edge Relief Options", "ERO", "Optional edge relief options.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Corner Relief Options", "CRO", "Optional corner relief options.", GH_ParamAccess.item);
            // Indices 5–7 are the hem widths and the edge and corner relief inputs. Marking them
            // optional lets the component solve while they are unconnected, and SolveInstance then
            // falls back to an empty list or default options objects.
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Offset Brep", "OB", "Manifold BREP after preprocessing, the input that would be fed into SheetFactory.CreateSheet.", GH_ParamAccess.item);
            pManager.AddTextParameter("Diagnostic", "D", "Textual dump of the AAG built from the offset BREP. Paste into chat for debugging.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            double thickness = 1.0;
            double radius = 1.0;
            bool flipOffset = false;
            bool flipBendDirection = false;

            // Only the BREP is required. Without it the method returns before any output is set.
            if (!DA.GetData(0, ref brep)) return;
            DA.GetData(1, ref thickness);
            DA.GetData(2, ref radius);
            DA.GetData(3, ref flipOffset);
            DA.GetData(4, ref flipBendDirection);

            var hemWidths = new List<double>();
            DA.GetDataList(5, hemWidths);

            GH_ObjectWrapper wrapper = null;
            DA.GetData(6, ref wrapper);
            // ScriptVariable unwraps the connected object. An unwired input or an object of
            // another type makes the `as` cast yield null, so a default EdgeReliefOptions is used
            // instead.
            var edgeRelief = (wrapper?.ScriptVariable() as EdgeReliefOptions) ?? new EdgeReliefOptions();

            // Clears the wrapper before reading input 7, so the corner options depend only on what
            // that input supplies.
            wrapper = null;
            DA.GetData(7, ref wrapper);
            var cornerRelief = (wrapper?.ScriptVariable() as CornerReliefOptions) ?? new CornerReliefOptions();

            var options = new NonManifoldOptions
            {
                EdgeReliefOptions = edgeRelief,
                CornerReliefOptions = cornerRelief,
                HemDetectionWidths = hemWidths
            };

            Brep offsetBrep = null;
            var message = "";
            // The same list is filled by FlattenBrep, then gets the graph-construction time
            // appended, and is finally handed whole to ReportBuilder.
            var timings = new List<(string, double)>();
            try
            {
                // The root face is pinned at index 0, matching the root index the FaceGraph is
                // later built with.
                options.RootFace = 0;
                options.FlipOffset = flipOffset;
                options.FlipBendDirection = flipBendDirection;

                var flattener = new BrepFlattener(brep, thickness, radius, options);
                offsetBrep = flattener.FlattenBrep(timings);
            }
            catch (Exception ex)
            {
                // On failure offsetBrep stays null, so the graph stage below is skipped and this
                // text is the entire diagnostic.
                message = $"Preprocessing failed: {ex.GetType().Name}\n{ex.Message}\n";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }

            if (offsetBrep != null)
            {
                // Build the AAG from the offset brep and append its report, including the timing of its construction.
                try
                {
                    // The stopwatch brackets only the FaceGraph constructor, so report building is
                    // not included in the timing entry.
                    var sw = Stopwatch.StartNew();
                    var graph = new FaceGraph(offsetBrep, 0);
                    sw.Stop();
                    timings.Add(("(AAG construction)", sw.Elapsed.TotalMilliseconds));
                    message += ReportBuilder.BuildReport(graph, timings);
                }
                catch (Exception ex)
                {
                    message += $"\nFailed to build AAG from offset BREP: {ex.GetType().Name}\n{ex.Message}\n";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Offset BREP produced but AAG construction failed: {ex.Message}");
                }

                // The offset BREP is still output when graph construction failed, so the geometry
                // can be inspected alongside the warning.
                DA.SetData(0, offsetBrep);
            }

            DA.SetData(1, message);
        }
    }
}
