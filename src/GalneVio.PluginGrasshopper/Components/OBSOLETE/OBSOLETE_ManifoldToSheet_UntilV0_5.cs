/*
 * Wraps SolidSheetFactory.BuildSheet as a Grasshopper component that turns a Brep, a root face
 * index and a merge-coplanar flag into a Sheet output. It runs in two passes. During pre-solve,
 * each iteration's inputs are read and Compute is queued on a background task. The later pass
 * collects that task's SolveResults, or computes synchronously when no task result is available.
 * Failures do not escape Compute: they come back as a warning string, surface as a remark and
 * leave the output empty.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Common;
using Grasshopper;
using Grasshopper.Kernel;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Task-capable component. Converts a Brep into a structured
    /// Sheet data object.
    /// </summary>
    public class OBSOLETE_ManifoldToSheet_UntilV0_5 : GH_TaskCapableComponent<OBSOLETE_ManifoldToSheet_UntilV0_5.SolveResults>
    {
        public bool SelectFaceButtonEnabled { get; private set; } = true;

        public OBSOLETE_ManifoldToSheet_UntilV0_5()
          : base("Manifold To Sheet", "MTS",
              "Converts a valid sheet  Brep into a structured Sheet object. The input Brep must " +
              "represent a valid sheet geometry with consistent thickness and well-defined faces.",
              "GalneVio", "Creation")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;


        public override Guid ComponentGuid
        {
            get { return new Guid("1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D"); }
        }

        protected override Bitmap Icon
        {
            get { return Icons.Icon02(); }
        }

        public override bool IsBakeCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "The input Brep geometry to be converted into a sheet  object. The Brep must have consistent thickness and represent valid sheet geometry.",
                GH_ParamAccess.item);
            // The default of -1 is passed through unchanged; per its description it asks the
            // factory to pick the biggest face.
            pManager.AddIntegerParameter("Root Face Index", "RFI",
                "The index of the root face to be used as the base for the sheet conversion. Use -1 to automatically select the biggest face.",
                GH_ParamAccess.item, -1);
            pManager.AddBooleanParameter("Merge Coplanar Faces", "MCF",
                "If true, coplanar faces in the Brep will be merged during the conversion process. This helps simplify the resulting sheet geometry.",
                GH_ParamAccess.item, false);
        }


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(),
                "Sheet",
                "S",
                "Sheet object",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                Brep brep = null;
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                // A null placeholder is still added when an input is missing so that TaskList
                // entries stay aligned with solve iterations; the matching iteration later
                // receives a null result and returns early.
                if (!DA.GetData(0, ref brep)) { TaskList.Add(null); return; }
                if (!DA.GetData(1, ref rootFaceIndex)) { TaskList.Add(null); return; }
                if (!DA.GetData(2, ref mergeCoplanar)) { TaskList.Add(null); return; }

                // The lambda captures this iteration's inputs, so each task works on its own
                // values. CancelToken can only stop a task that has not yet started, because
                // Compute does not check it.
                var task = Task.Run(() => Compute(brep, rootFaceIndex, mergeCoplanar), CancelToken);
                TaskList.Add(task);
                return;
            }

            // GetSolveResults reports false when no task result exists for this iteration, e.g.
            // when the component runs without parallel tasks. In that case the inputs are read
            // again and Compute runs on this thread.
            if (!GetSolveResults(DA, out SolveResults results))
            {
                Brep brep = null;
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                if (!DA.GetData(0, ref brep)) return;
                if (!DA.GetData(1, ref rootFaceIndex)) return;
                if (!DA.GetData(2, ref mergeCoplanar)) return;

                results = Compute(brep, rootFaceIndex, mergeCoplanar);
            }

            if (results == null) { return; }

            if (results.Warning != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, results.Warning);

            if (results.Sheet != null)
                DA.SetData(0, results.Sheet);
        }


        private SolveResults Compute(Brep brep, int rootFaceIndex, bool mergeCoplanar)
        {
            var solveResult = new SolveResults();
            try
            {
                var sheet = SolidSheetFactory.BuildSheet(brep, rootFaceIndex, mergeCoplanar);
                solveResult.Sheet = sheet;
            }
            catch (Exception e)
            {
                // The null-coalescing fallback keeps Warning non-null after any caught exception,
                // so a failure always posts a remark in SolveInstance.
                solveResult.Warning = e.Message ?? "";
            }
            return solveResult;
        }

        public class SolveResults
        {
            public string Warning { get; set; }
            public Sheet Sheet { get; set; }
        }
    }

}
