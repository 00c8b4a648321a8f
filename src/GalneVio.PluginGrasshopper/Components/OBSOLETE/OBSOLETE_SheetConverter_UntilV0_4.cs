/*
 * Turns a Brep, a root face index and a merge-coplanar flag into a Sheet output by calling
 * SolidSheetFactory.BuildSheet. The call runs either on a background task queued in the pre-solve
 * pass or inline when no task result is available. Compute catches every exception from the
 * factory and returns it as a prefixed warning, which SolveInstance shows as a remark with no
 * Sheet output.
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
    /// Task-capable component.
    /// Converts a Brep into a structured Sheet data object.
    /// </summary>
    public class OBSOLETE_SheetConverter_UntilV0_4 : GH_TaskCapableComponent<OBSOLETE_SheetConverter_UntilV0_4.SolveResults>
    {
        public OBSOLETE_SheetConverter_UntilV0_4()
          : base("Sheet Converter", "SC",
              "Converts a valid sheet metal Brep into a Sheet data structure...",
              "GalneVio", "Creation")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon
        {
            get { return Icons.Icon02(); }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("ce1b508d-3445-46b8-8675-0e9a86c6d317"); }
        }

        public override bool IsBakeCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Input Brep geometry", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Root Face Index", "RFI", "Root face index", GH_ParamAccess.item, -1);
            pManager.AddBooleanParameter("Merge Coplanar Faces", "MCF", "Merge coplanar", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                Brep brep = null;
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                // Adding null for a missing input keeps one TaskList entry per iteration, so
                // results stay matched to the right iteration in the collecting pass.
                if (!DA.GetData(0, ref brep)) { TaskList.Add(null); return; }
                if (!DA.GetData(1, ref rootFaceIndex)) { TaskList.Add(null); return; }
                if (!DA.GetData(2, ref mergeCoplanar)) { TaskList.Add(null); return; }

                // Compute runs on a thread-pool thread here, so it only reads the captured inputs
                // and returns a fresh SolveResults instead of touching the component's outputs.
                var task = Task.Run(() => Compute(brep, rootFaceIndex, mergeCoplanar), CancelToken);
                TaskList.Add(task);
                return;
            }

            // Without a stored task result, the same inputs are read again and Compute runs
            // synchronously, so both paths produce results the same way.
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

            // A null result comes from the placeholder queued for an iteration whose inputs were
            // missing.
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
                // Wrapping the message gives a non-null Warning for every failure, e.g. "Failed to
                // convert Brep: " followed by the exception text. Sheet stays null, so nothing is
                // output.
                solveResult.Warning = $"Failed to convert Brep: {e.Message}";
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
