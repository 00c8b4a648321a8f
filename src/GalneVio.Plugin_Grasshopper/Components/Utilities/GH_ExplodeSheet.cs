/*
 * Splits a Sheet into separate lists of Breps, one list per face-node type, and outputs them on
 * seven outputs. The work runs through GH_TaskCapableComponent in two passes. In the pre-solve
 * pass, SolveInstance queues a background task that calls Compute. In the following pass, it
 * collects the result, or calls Compute synchronously when no task result is available. Compute
 * reports failure through the Error string of its result object rather than by throwing. Any error
 * suppresses all outputs.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Plugin_Grasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    /// <summary>
    /// The generic argument tells the task-capable base class which result type the queued tasks
    /// return and GetSolveResults gives back.
    /// </summary>
    public class GH_ExplodeSheet
        : GH_TaskCapableComponent<GH_ExplodeSheet.ExplodeResult>
    {
        public GH_ExplodeSheet()
            : base(
                  "Explode Sheet",
                  "Explode Sheet",
                  "Separates a sheet into its constituent face types (flanges, bends, hems, holes, etc.).",
                  "GalneVio",
                  "Utilities")
        { }

        /// <inheritdoc />
        public override Guid ComponentGuid => new Guid("8E1B67AF-896D-4102-ABF4-A684A9CA8669");
        protected override System.Drawing.Bitmap Icon => GalneVio.Properties.Resources.ExplodeSheet;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Sheet(),
                "Sheet",
                "S",
                "Sheet to explode",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The order of these outputs fixes the SetDataList indices below. These indices do not
            // follow the order in which Compute fills the lists.
            pManager.AddBrepParameter("Flanges", "F", "Flanges", GH_ParamAccess.list);
            pManager.AddBrepParameter("Bends", "B", "Bends", GH_ParamAccess.list);
            pManager.AddBrepParameter("Hems", "H", "Hems", GH_ParamAccess.list);
            pManager.AddBrepParameter("I-Holes", "IH", "Isolated Holes", GH_ParamAccess.list);
            pManager.AddBrepParameter("NI-Holes", "NIH", "Non-Isolated Holes", GH_ParamAccess.list);
            pManager.AddBrepParameter("C-Holes", "CSH", "Countersink Holes", GH_ParamAccess.list);
            pManager.AddBrepParameter("Thickness Faces", "TF", "Thickness Faces", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // During pre-solve, the only work done is to read the input and queue the task.
            // Outputs are written in the later pass.
            if (InPreSolve)
            {
                // 1) Get the GH_Sheet goo
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet))
                    return;

                // 2) Start our background Task
                var task = Task.Run(() =>
                {
                    // Extract the Sheet object from GH_Sheet
                    var sheet = ghSheet?.ScriptVariable() as Sheet;

                    // Call the heavy compute routine
                    return Compute(sheet);
                }, CancelToken);

                // Returning here leaves every output unset for this pass. The base class collects
                // the queued task before the next call.
                TaskList.Add(task);
                return;
            }

            // If not in PreSolve, we can get our results
            // from the base class's GH_TaskCapableComponent property:
            if (!GetSolveResults(DA, out ExplodeResult result))
            {
                // fallback to synchronous if needed
                GH_Sheet ghSheet = null;
                // Synchronous path, taken when GetSolveResults has no task result for this
                // iteration. It reads the input again, because the earlier goo only exists inside
                // the task closure.
                if (!DA.GetData(0, ref ghSheet))
                    return;

                var sheet = ghSheet?.ScriptVariable() as Sheet;
                // The same Compute runs on the UI thread here, so both paths produce identical
                // results.
                result = Compute(sheet);
            }

            // Now we can handle the final results
            if (!string.IsNullOrEmpty(result.Error))
            {
                // When Error is set, none of the seven lists are output, even lists filled before
                // a failure.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }

            // Output each list
            DA.SetDataList(0, result.Flanges);
            // Types with no matching faces give empty lists, because ExplodeResult creates every
            // list up front.
            DA.SetDataList(1, result.Bends);
            DA.SetDataList(2, result.Hems);
            DA.SetDataList(3, result.IsolatedHoles);
            DA.SetDataList(4, result.NonIsolatedHoles);
            DA.SetDataList(5, result.CountersinkHoles);
            DA.SetDataList(6, result.ThicknessFaces);
        }

        /// <summary>
        /// Does the actual heavy computation in a background thread.
        /// </summary>
        private ExplodeResult Compute(Sheet sheet)
        {
            // A fresh result is created per call, so concurrent tasks never share lists.
            var result = new ExplodeResult();

            // A missing input, or goo whose ScriptVariable is not a Sheet, ends up here.
            if (sheet == null)
            {
                result.Error = "Invalid or null Sheet.";
                return result;
            }

            try
            {
                // Each call enumerates sheet.Faces again, so the sheet is scanned seven times. An
                // exception in any call stops the remaining categories.
                result.Flanges = GetFacesOfType<FlangeFace>(sheet);
                result.Bends = GetFacesOfType<BendFace>(sheet);
                result.Hems = GetFacesOfType<HemFace>(sheet);
                result.IsolatedHoles = GetFacesOfType<IsolatedHoleFace>(sheet);
                result.CountersinkHoles = GetFacesOfType<CounterSinkHoleFace>(sheet);
                result.NonIsolatedHoles = GetFacesOfType<NonIsolatedHoleFace>(sheet);
                result.ThicknessFaces = GetFacesOfType<ThicknessFace>(sheet);
            }
            catch (Exception ex)
            {
                result.Error = "Failed to explode sheet: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Collects the BReps of all faces of the given face type.
        /// </summary>
        private List<Brep> GetFacesOfType<T>(Sheet sheet) where T : FaceNode
        {
            // OfType also matches subclasses of T. Faces with no Face3D or no Brep are dropped,
            // and the order follows the enumeration of Faces.
            return sheet.Faces
                .Select(f => f.Value)
                .OfType<T>()
                .Select(f => f.Face3D?.Brep)
                .Where(b => b != null)
                .ToList();
        }

        /// <summary>
        /// Simple carrier object holding lists of BReps for each category.
        /// </summary>
        public class ExplodeResult
        {
            /// <summary>
            /// Every list starts empty rather than null, so SetDataList always receives a list.
            /// </summary>
            public List<Brep> Bends = new List<Brep>();
            public List<Brep> CountersinkHoles = new List<Brep>();
            public List<Brep> Flanges = new List<Brep>();
            public List<Brep> Hems = new List<Brep>();
            public List<Brep> IsolatedHoles = new List<Brep>();
            public List<Brep> NonIsolatedHoles = new List<Brep>();
            public List<Brep> ThicknessFaces = new List<Brep>();
            /// <summary>
            /// Null means success. SolveInstance checks it with IsNullOrEmpty before writing any
            /// output.
            /// </summary>
            public string Error;
        }
    }
}
