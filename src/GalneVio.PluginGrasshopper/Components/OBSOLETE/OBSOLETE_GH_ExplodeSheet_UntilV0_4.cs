/*
 * Splits one sheet into lists of Breps grouped by face kind, using Grasshopper's task-capable
 * pattern. In the pre-solve pass each iteration reads its sheet and starts a Task that runs
 * Compute. In the output pass the stored result is fetched, or computed on this thread if none is
 * available, and copied into seven outputs. Compute never throws: a null sheet or any exception
 * becomes a message in ExplodeResult.Error, and the component then reports it instead of setting
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Common;
using Nesting;
using GalneVio.Core.FaceNodes;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_ExplodeSheet_UntilV0_4 : GH_TaskCapableComponent<OBSOLETE_GH_ExplodeSheet_UntilV0_4.ExplodeResult>
    {
        public OBSOLETE_GH_ExplodeSheet_UntilV0_4()
            : base(
                "Explode Sheet",
                "Explode Sheet",
                "Separates a sheet into its constituent face types (flanges, bends, hems, holes, etc.).",
                "GalneVio",
                "Utilities")
        {
        }

        protected override Bitmap Icon => Icons.Icon04Alt();

        public override Guid ComponentGuid => new Guid("4A0F6A29-F575-4A62-9668-227C439B17F0");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet to explode", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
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
            if (InPreSolve)
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet))
                {
                    // A missing input still adds an entry, so TaskList keeps one slot per
                    // iteration and later results line up with their iterations.
                    TaskList.Add(null);
                    return;
                }

                Task<ExplodeResult> task = Task.Run(() =>
                {
                    // A wrapped value that is not a Sheet becomes null here, and Compute turns
                    // that into an error message rather than an exception.
                    var sheet = ghSheet?.ScriptVariable() as Sheet;
                    return Compute(sheet);
                }, CancelToken);

                TaskList.Add(task);
                return;
            }

            // No stored result, for example when the solver is not running in parallel, so the
            // same work is done synchronously.
            if (!GetSolveResults(DA, out ExplodeResult result))
            {
                GH_Sheet ghSheet = null;
                if (!DA.GetData(0, ref ghSheet)) return;
                var sheet = ghSheet?.ScriptVariable() as Sheet;
                result = Compute(sheet);
            }

            if (result == null) return;

            // An error stops every output, so partial lists from a failed Compute are never
            // published.
            if (!string.IsNullOrEmpty(result.Error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }

            // Output indices follow RegisterOutputParams, where slot 4 is non-isolated holes and
            // slot 5 is countersink holes, the reverse of the order Compute fills them in.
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
                result.Error = "Invalid or null Sheet.";
                return result;
            }

            try
            {
                // Each call scans all face nodes of the sheet again, so a sheet is walked seven
                // times.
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
                result.Error = $"Failed to explode sheet: {ex.Message}";
            }
            return result;
        }

        /// <summary>
        /// OfType&lt;T&gt; also keeps subclasses of T. Each face yields the Brep that owns its
        /// BrepFace, and faces with no BrepFace are dropped. Several faces of one Brep therefore
        /// repeat that Brep in the list.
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
        /// The lists start empty, so when Compute fails early the result still holds no null lists.
        /// A null Error means success.
        /// </summary>
        public class ExplodeResult
        {
            public string Error;
            public List<Brep> Flanges = new List<Brep>();
            public List<Brep> Bends = new List<Brep>();
            public List<Brep> Hems = new List<Brep>();
            public List<Brep> IsolatedHoles = new List<Brep>();
            public List<Brep> CountersinkHoles = new List<Brep>();
            public List<Brep> NonIsolatedHoles = new List<Brep>();
            public List<Brep> ThicknessFaces = new List<Brep>();
        }
    }
}
