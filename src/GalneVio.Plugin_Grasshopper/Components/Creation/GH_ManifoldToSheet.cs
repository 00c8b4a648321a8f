/*
 * Turns one Brep into a Sheet by passing the Brep, a root face index and a merge flag to
 * SheetFactory.CreateSheet, then reports the outcome on the canvas. The work follows Grasshopper's
 * task-capable pattern. In the pre-solve pass, each set of inputs starts a background Compute
 * task. In the later pass, the finished SolveResults are collected in the same order and turned
 * into messages or output. When no queued result is waiting, the same inputs are read again and
 * Compute runs on the calling thread. Compute does not throw: every failure it catches comes back
 * inside SolveResults.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Plugin_Grasshopper.Components.Params;
using System;
using System.Threading.Tasks;

namespace GalneVio.Plugin_Grasshopper.Components.Creation
{
    public class GH_ManifoldToSheet : GH_TaskCapableComponent<GH_ManifoldToSheet.SolveResults>
    {
        public GH_ManifoldToSheet()
            : base("Manifold To Sheet", "MTS",
                  "Converts a valid sheet  Brep into a structured Sheet object. The input Brep must represent a valid sheet geometry with consistent thickness and well-defined faces.",
                  "GalneVio", "Creation")
        { }

        public override Guid ComponentGuid => new Guid("118c9285-eba4-40dd-b8b3-aedc1002bea5");

        protected override System.Drawing.Bitmap Icon => Properties.Resources.BrepToSheet;

        public override bool IsBakeCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "The input Brep geometry to be converted into a sheet  object. The Brep must have consistent thickness and represent valid sheet geometry.",
                GH_ParamAccess.item);

            // This input has no default and is not optional, so leaving it unconnected makes
            // GetData fail and the iteration ends with no output; the value, including -1, is
            // passed to the factory unchanged.
            pManager.AddIntegerParameter("Root Face Index", "RFI",
                "The index of the root face to be used as the base for the sheet conversion. Use -1 to automatically select the biggest face.",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter("Merge Coplanar Faces", "MCF",
                "If true, coplanar faces in the Brep will be merged during the conversion process. This helps simplify the resulting sheet geometry.",
                GH_ParamAccess.item, false);

        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Pre-solve pass: only reads inputs and queues work, because outputs are written in
            // the second pass after the tasks finish.
            if (InPreSolve)
            {
                Brep brep = null;
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                if (!DA.GetData(0, ref brep)) return;
                if (!DA.GetData(1, ref rootFaceIndex)) return;
                if (!DA.GetData(2, ref mergeCoplanar)) return;

                // Passing CancelToken lets a task that has not started yet be skipped when the
                // solution is cancelled.
                var task = Task.Run(() => Compute(brep, rootFaceIndex, mergeCoplanar), CancelToken);
                TaskList.Add(task);
                return;
            }

            // GetSolveResults returns false when no task result is waiting for this iteration, as
            // when the component runs without multithreading, so the inputs are read again and
            // computed inline.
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

            if (results.Warning != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, results.Warning);
            }

            if (results.ErrorMessage != null)
            {
                // Validation, geometry and topology failures are shown as errors; any other
                // failure, including the unexpected exceptions wrapped by Compute, is shown only
                // as a warning.
                var level = results.Exception is ValidationException or InvalidGeometryException or TopologyException
                    ? GH_RuntimeMessageLevel.Error
                    : GH_RuntimeMessageLevel.Warning;

                AddRuntimeMessage(level, results.ErrorMessage);

                if (!string.IsNullOrEmpty(results.ErrorCode))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Error Code: {results.ErrorCode}");
                }

                // Returning here leaves the Sheet output empty for this iteration.
                return;
            }

            if (results.Sheet != null)
            {
                DA.SetData(0, results.Sheet);
            }
        }

        /// <summary>
        /// Runs on a worker thread in the pre-solve pass, so it only uses its arguments and returns
        /// a fresh SolveResults instead of writing to the component.
        /// </summary>
        private SolveResults Compute(Brep brep, int rootFaceIndex, bool mergeCoplanar)
        {
            try
            {
                var sheet = SheetFactory.CreateSheet(brep, rootFaceIndex, mergeCoplanar);

                return new SolveResults
                {
                    Sheet = sheet
                };
            }
            catch (SheetMetalException ex)
            {
                // SheetMetalException carries a code and a category; they are copied so
                // SolveInstance can add the code as a remark.
                return new SolveResults
                {
                    Sheet = null,
                    ErrorMessage = ex.Message,
                    ErrorCode = ex.Code,
                    ErrorCategory = ex.Category,
                    Exception = ex
                };
            }
            catch (Exception ex)
            {
                // Any other exception keeps only its message, with a prefix that sets it apart
                // from domain errors, and has no code or category.
                return new SolveResults
                {
                    Sheet = null,
                    ErrorMessage = $"Unexpected error: {ex.Message}",
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Carries one iteration's outcome from Compute to SolveInstance: Sheet is set on success,
        /// and ErrorMessage with Exception on failure.
        /// </summary>
        public class SolveResults
        {
            public Sheet Sheet { get; set; }
            public string Warning { get; set; }
            public string ErrorMessage { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorCategory { get; set; }
            public Exception Exception { get; set; }
        }
    }
}
