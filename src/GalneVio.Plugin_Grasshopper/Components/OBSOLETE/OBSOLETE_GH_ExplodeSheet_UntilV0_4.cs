/*
 * Sorts a sheet's faces into seven Brep lists by face subtype, one per output. During
 * Grasshopper's pre-solve pass, SolveInstance reads the sheet, queues Compute on a background task
 * and returns. On the second pass it collects that task's ExplodeResult, or runs Compute inline
 * when no queued result exists, and writes the lists. Compute never throws to the caller: failures
 * and a missing sheet become the result's Error text, which is shown as a runtime error instead of
 * outputs.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Plugin_Grasshopper.Components.Params;
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

public class OBSOLETE_GH_ExplodeSheet_UntilV0_4 : GH_TaskCapableComponent<OBSOLETE_GH_ExplodeSheet_UntilV0_4.ExplodeResult>
{
    public OBSOLETE_GH_ExplodeSheet_UntilV0_4()
        : base("Explode Sheet", "Explode Sheet", "Separates a sheet into its constituent face types (flanges, bends, hems, holes, etc.).", "GalneVio", "Utilities")
    {
    }

    protected override Bitmap Icon => Resources.ExplodeSheet;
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
        // In the pre-solve pass the input is only read and the work queued; nothing is written to
        // the outputs until the following pass.
        if (InPreSolve)
        {
            // Retrieve input
            GH_Sheet ghSheet = null;
            if (!DA.GetData(0, ref ghSheet))
                return;

            // Schedule a background task to compute the exploded result
            var task = Task.Run(() =>
            {
                // The `as` cast yields null when the wrapped value is not a Sheet, and Compute
                // turns that into an error result rather than failing on the worker thread.
                var sheet = ghSheet?.ScriptVariable() as Sheet;
                return Compute(sheet);
            }, CancelToken);

            // The queued task's ExplodeResult is retrieved by GetSolveResults in the next pass of
            // SolveInstance.
            TaskList.Add(task);
            return;
        }

        // When no queued result is available, the same read and Compute run synchronously, so the
        // outputs are identical either way.
        if (!GetSolveResults(DA, out ExplodeResult result))
        {
            // If there’s no async result, fall back to synchronous compute:
            GH_Sheet ghSheet = null;
            if (!DA.GetData(0, ref ghSheet))
                return;

            var sheet = ghSheet?.ScriptVariable() as Sheet;
            result = Compute(sheet);
        }

        // Any error, including the null-sheet case, stops before the outputs are set, so all seven
        // stay empty for this iteration.
        if (!string.IsNullOrEmpty(result.Error))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
            return;
        }

        // Indices follow the registration order in RegisterOutputParams (NI-Holes is 4, C-Holes is
        // 5), not the order in which Compute fills the fields.
        DA.SetDataList(0, result.Flanges);
        DA.SetDataList(1, result.Bends);
        DA.SetDataList(2, result.Hems);
        DA.SetDataList(3, result.IsolatedHoles);
        DA.SetDataList(4, result.NonIsolatedHoles);
        DA.SetDataList(5, result.CountersinkHoles);
        DA.SetDataList(6, result.ThicknessFaces);
    }

    /// <summary>
    /// Encapsulates the actual work of unpacking a sheet's faces into categorized lists.
    /// Returns an ExplodeResult containing either valid outputs or an error message.
    /// </summary>
    private ExplodeResult Compute(Sheet sheet)
    {
        var er = new ExplodeResult();
        if (sheet == null)
        {
            er.Error = "Invalid or null Sheet.";
            return er;
        }

        try
        {
                // Each call rescans the whole face collection, so a sheet is walked seven times.
                // OfType also matches subclasses, so a face whose class derives from one of these
                // types lands in that list.
                er.Flanges = GetFacesOfType<FlangeFace>(sheet);
                er.Bends = GetFacesOfType<BendFace>(sheet);
                er.Hems = GetFacesOfType<HemFace>(sheet);
                er.IsolatedHoles = GetFacesOfType<IsolatedHoleFace>(sheet);
                er.CountersinkHoles = GetFacesOfType<CounterSinkHoleFace>(sheet);
                er.NonIsolatedHoles = GetFacesOfType<NonIsolatedHoleFace>(sheet);
                er.ThicknessFaces = GetFacesOfType<ThicknessFace>(sheet);
        }
        catch (Exception ex)
        {
            er.Error = $"Failed to explode sheet: {ex.Message}";
        }

        return er;
    }

    /// <summary>
    /// Helper to retrieve the Brep objects for all faces of a specific type (T) from a Sheet.
    /// </summary>
    /// <typeparam name="T">The FaceNode subtype to filter on (e.g. FlangeFace, BendFace, etc.)</typeparam>
    private List<Brep> GetFacesOfType<T>(Sheet sheet) where T : FaceNode
    {
        // Only the dictionary values are used; faces with no 3D face or a null Brep are silently
        // dropped, so a list can be shorter than the number of faces of that type.
        var allFaces = sheet.Faces
            .Select(f => f.Value)
            .OfType<T>()
            .Select(f => f.Face3D?.Brep)
            .Where(b => b != null)
            .ToList();

        return allFaces;
    }

    /// <summary>
    /// Capture everything we need to populate the outputs.
    /// </summary>
    public class ExplodeResult
    {
        /// <summary>
        /// Every list starts empty, so an error result still carries non-null lists. Error stays
        /// null on success, and SolveInstance treats null or empty as no error.
        /// </summary>
        public List<Brep> Bends = new List<Brep>();
        public List<Brep> CountersinkHoles = new List<Brep>();
        public string Error;
        public List<Brep> Flanges = new List<Brep>();

        public List<Brep> Hems = new List<Brep>();

        public List<Brep> IsolatedHoles = new List<Brep>();

        public List<Brep> NonIsolatedHoles = new List<Brep>();

        public List<Brep> ThicknessFaces = new List<Brep>();
    }
}
