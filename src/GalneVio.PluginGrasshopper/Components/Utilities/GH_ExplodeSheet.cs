/*
 * Splits a sheet into seven lists of face geometry by the runtime type of each face node, one
 * output per list. The work runs in Compute, either on a background task queued during
 * Grasshopper's pre-solve pass or directly in the second pass when no queued result is available.
 * Compute does not throw: it returns an ExplodeResult whose Error text, when set, suppresses all
 * outputs and becomes an error message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Nesting;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.FaceNodes;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    public class GH_ExplodeSheet : GH_TaskCapableComponent<GH_ExplodeSheet.ExplodeResult>
    {
        public GH_ExplodeSheet()
            : base("Explode Sheet", "ES",
                "Breaks a sheet apart into its individual faces, grouped by type: flanges, bends, hems, the three hole types, and thickness faces. Each output is a list of BREP faces, empty if the sheet has none of that type.",
                "GalneVio", "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("8E1B67AF-896D-4102-ABF4-A684A9CA8669");

        protected override Bitmap Icon => Icons.Icon04Alt();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to explode.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Flanges", "F", "The flat bearing faces of the sheet.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Bends", "B", "The curved faces where the sheet folds.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Hems", "H", "The tight bends where an edge is folded back on itself.", GH_ParamAccess.list);
            pManager.AddBrepParameter("I-Holes", "IH", "Isolated holes: holes that sit fully inside one face (a flange or a bend).", GH_ParamAccess.list);
            pManager.AddBrepParameter("NI-Holes", "NIH", "Non-isolated holes: holes that run across more than one face, for example over a bend.", GH_ParamAccess.list);
            pManager.AddBrepParameter("C-Holes", "CSH", "Countersink holes.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Thickness Faces", "TF", "The narrow side faces that give the sheet its thickness.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The first pass queues one task per iteration, and outputs are set later from the
            // task results.
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet))
                {
                    // A null entry still takes this iteration's place, keeping TaskList in step
                    // with the iterations of the second pass.
                    TaskList.Add(null);
                    return;
                }

                Task<ExplodeResult> task = Task.Run(() =>
                {
                    // Anything that is not a Sheet becomes null here, which Compute reports as the
                    // empty-sheet error.
                    Sheet sheet = ghSheet?.ScriptVariable() as Sheet;
                    return Compute(sheet);
                }, CancelToken);

                TaskList.Add(task);
                return;
            }

            // When no task result is available for this iteration, the sheet is read again and
            // computed on the current thread.
            if (!GetSolveResults(DA, out ExplodeResult result))
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet))
                {
                    return;
                }

                Sheet sheet = ghSheet?.ScriptVariable() as Sheet;
                result = Compute(sheet);
            }
            // A null result sets no outputs and raises no message.
            if (result == null)
            {
                return;
            }

            // Any error discards all lists, even those filled before the failure.
            if (!string.IsNullOrEmpty(result.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }

            DA.SetDataList(0, result.Flanges);
            DA.SetDataList(1, result.Bends);
            DA.SetDataList(2, result.Hems);
            DA.SetDataList(3, result.IsolatedHoles);
            DA.SetDataList(4, result.NonIsolatedHoles);
            DA.SetDataList(5, result.CountersinkHoles);
            DA.SetDataList(6, result.ThicknessFaces);
        }

        private ExplodeResult Compute(Sheet sheet)
        {
            var result = new ExplodeResult();

            if (sheet == null)
            {
                result.Error = "The sheet is empty. Connect a sheet from Manifold To Sheet or Non-Manifold To Sheet.";
                return result;
            }

            try
            {
                // Each call walks all face nodes again, and the order of the calls does not matter
                // because each fills its own field.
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
                result.Error = "Could not explode the sheet: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// OfType also matches subclasses of T, so a node whose class derives from another listed
        /// face class would appear in both lists. Nodes without a BrepFace, or whose Brep is null,
        /// are dropped, so an output can hold fewer entries than the sheet has faces of that type.
        /// </summary>
        private List<Brep> GetFacesOfType<T>(Sheet sheet) where T : FaceNode
        {
            return sheet.GetFaceNodes()
                .Select(f => f.Value)
                .OfType<T>()
                .Select(f => f.GetBrepFace()?.Brep)
                .Where(b => b != null)
                .ToList();
        }

        /// <summary>
        /// The lists start empty, so a sheet with no faces of a type yields an empty output rather
        /// than null, and Error stays null on success.
        /// </summary>
        public class ExplodeResult
        {
            public List<Brep> Flanges = new List<Brep>();
            public List<Brep> Bends = new List<Brep>();
            public List<Brep> Hems = new List<Brep>();
            public List<Brep> IsolatedHoles = new List<Brep>();
            public List<Brep> CountersinkHoles = new List<Brep>();
            public List<Brep> NonIsolatedHoles = new List<Brep>();
            public List<Brep> ThicknessFaces = new List<Brep>();
            public string Error;
        }
    }
}
