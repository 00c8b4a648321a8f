/*
 * Grasshopper component that takes a BREP and a root face index, builds a face topology with its
 * classifiers through SolidSheetFactory.BuildTopologyTimed, and outputs the failed classifier name
 * and a text report. Failures in the build come back through out parameters, not exceptions. A
 * report from ReportBuilder is written whenever a graph comes back, so a partial graph still
 * yields a dump. An exception during construction instead gives an error message and a placeholder
 * output.
 */
using Grasshopper.Kernel;
using Model;
using Nesting;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace GalneVio.PluginGrasshopper.Components.Analysis
{
    public class GH_ManifoldDebug : GH_Component
    {
        public GH_ManifoldDebug()
            : base("Manifold Debug", "MDebug",
                "Builds the topology graph from a manifold BREP and runs classification step-by-step. " +
                "Outputs a diagnostic dump showing the partially-classified state when a classifier fails. " +
                "Paste the diagnostic text into chat when reporting issues.",
                "GalneVio", "Analysis") { }

        public override Guid ComponentGuid => new Guid("9C6CAB2D-4E5F-4F3B-AD82-3B3D3B3D3B3D");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Manifold (closed solid) BREP. Wire the Offset Brep output from GH_NonManifoldDebug here to debug classification.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Root Face", "RF", "Index of the root flange face. Use -1 to auto-detect (largest face).", GH_ParamAccess.item, -1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Failed Classifier", "FC", "Name of the classifier that failed, or empty if all classifiers ran successfully.", GH_ParamAccess.item);
            pManager.AddTextParameter("Diagnostic", "D", "Textual dump of the topology graph after classification (partial state if a classifier failed). Paste into chat for debugging.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            int rootFaceIndex = -1;
            // Without a Brep the solve stops here and both outputs stay unset.
            if (!DA.GetData(0, ref brep)) return;
            // The return value is ignored, so with no root face input the index keeps its -1
            // default and is passed on unchanged.
            DA.GetData(1, ref rootFaceIndex);

            FaceTopology graph = null;
            string failedClassifier = null;
            Exception failedException = null;
            List<(string name, double elapsedMs)> timings = null;

            string diag = "";
            try
            {
                // A classifier failure does not throw: its name, exception and the per-step
                // timings come back through the out parameters.
                graph = SolidSheetFactory.BuildTopologyTimed(
                    brep, rootFaceIndex,
                    out failedClassifier, out failedException,
                    out timings, false);
            }
            catch (Exception ex)
            {
                diag = "Graph construction failed: " + ex.GetType().Name + "\n" + ex.Message + "\n";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                // The first output gets a placeholder rather than a classifier name, and the
                // method returns before any report is built.
                DA.SetData(0, "<graph construction failed>");
                DA.SetData(1, diag);
                return;
            }

            // If no graph comes back and nothing is thrown, the diagnostic stays an empty string.
            if (graph != null)
            {
                diag = ReportBuilder.BuildErrorReport(graph, failedClassifier, failedException, timings);
            }

            if (failedClassifier != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Classifier '{failedClassifier}' failed: {failedException?.Message ?? "<no message>"}");
            }

            // A null name becomes an empty string, so an empty first output means every classifier
            // ran.
            DA.SetData(0, failedClassifier ?? "");
            DA.SetData(1, diag);
        }
    }
}
