/*
 * Wraps SheetFactory.CreateSheet in a hidden, task-capable Grasshopper component that turns one
 * Brep into a Sheet. SolveInstance runs in two passes. The pre-solve pass reads the Brep, the root
 * face index and the merge flag, then queues Compute on a background task. The later pass collects
 * that task's result, or, when GetSolveResults yields none, reads the same inputs and calls
 * Compute inline. Compute catches every exception and stores its message as the Warning, so
 * SolveInstance reports either that warning or outputs the Sheet.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using GalneVio.Core.Domain;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Properties;
using Brep = Rhino.Geometry.Brep;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

/// <summary>
///     Grasshopper component for converting a valid sheet  Brep into a Sheet data structure.
///     This component takes a Brep that represents a valid sheet  geometry with consistent thickness
///     and converts it into a structured Sheet object that can be used for further sheet  operations.
/// </summary>
public class OBSOLETE_ManifoldToSheet_UntilV0_5 : GH_TaskCapableComponent<OBSOLETE_ManifoldToSheet_UntilV0_5.SolveResults>
{
    #region Math
    public OBSOLETE_ManifoldToSheet_UntilV0_5()
        : base("Manifold To Sheet", "MTS",
            "Converts a valid sheet  Brep into a structured Sheet object. " +
            "The input Brep must represent a valid sheet geometry with consistent thickness and well-defined faces.",
            "GalneVio", "Creation")
    {
    }

    public bool SelectFaceButtonEnabled { get; private set; } = true;

    public override GH_Exposure Exposure => GH_Exposure.hidden;


    public override Guid ComponentGuid => new("1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D");

    protected override Bitmap Icon => Resources.BrepToSheet;

    public override bool IsBakeCapable => false;


    /// <summary>
    ///     Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter(
            "Brep",
            "B",
            "The input Brep geometry to be converted into a sheet  object. " +
            "The Brep must have consistent thickness and represent valid sheet geometry.",
            GH_ParamAccess.item);

        // The default -1 is forwarded unchanged to SheetFactory.CreateSheet, and so is any other
        // integer, so checking the index range is left to the factory.
        pManager.AddIntegerParameter(
            "Root Face Index",
            "RFI",
            "The index of the root face to be used as the base for the sheet conversion. " +
            "Use -1 to automatically select the biggest face.",
            GH_ParamAccess.item,
            -1);

        pManager.AddBooleanParameter(
            "Merge Coplanar Faces",
            "MCF",
            "If true, coplanar faces in the Brep will be merged during the conversion process. " +
            "This helps simplify the resulting sheet geometry.",
            GH_ParamAccess.item,
            false);
    }

    /// <summary>
    ///     Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_Sheet(),
            "Sheet",
            "S",
            "Sheet object",
            GH_ParamAccess.item);
    }

    /// <summary>
    ///     Main solution method for the component.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // First pass: if any input is missing, the early return queues no task, and this iteration
        // produces no Sheet.
        if (InPreSolve)
        {
            var brep = null as Brep;
            var rootFaceIndex = -1;
            var mergeCoplanar = false;

            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref rootFaceIndex)) return;
            if (!DA.GetData(2, ref mergeCoplanar)) return;

            // The lambda captures this iteration's locals, so each queued task works on its own
            // inputs; CancelToken lets Grasshopper cancel tasks when the solution is aborted.
            var task = Task.Run(() => Compute(brep, rootFaceIndex, mergeCoplanar), CancelToken);
            TaskList.Add(task);
            return;
        }

        // Second pass: GetSolveResults takes the next queued result. When it returns false, for
        // example when no task was queued, the inputs are read again and Compute runs
        // synchronously.
        if (!GetSolveResults(DA, out SolveResults result))
        {
            var brep = null as Brep;
            var rootFaceIndex = -1;
            var mergeCoplanar = false;
            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref rootFaceIndex)) return;
            if (!DA.GetData(2, ref mergeCoplanar)) return;

            result = Compute(brep, rootFaceIndex, mergeCoplanar);
        }

        // Compute sets at most one of Warning and Sheet, so a failed conversion shows a warning
        // and leaves the output empty.
        if (result.Warning != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
        if (result.Sheet != null) DA.SetData(0, result.Sheet);
    }

    private SolveResults Compute(Brep brep, int rootFaceIndex, bool mergeCoplanar)
    {
        var sr = new SolveResults();
        try
        {
            var sheet = SheetFactory.CreateSheet(brep, rootFaceIndex, mergeCoplanar);

            sr.Sheet = sheet;
        }
        catch (Exception ex)
        {
            // A failure is reported as a warning, not an error; an exception without a message
            // still yields a non-null Warning, so a warning is raised.
            sr.Warning = ex.Message ?? "";
        }

        return sr;
    }

    /// <summary>
    /// Carries one Compute outcome from the background task back to SolveInstance; Sheet stays null
    /// when the conversion threw.
    /// </summary>
    public class SolveResults
    {
        public Sheet Sheet { get; set; }

        public string Warning { get; set; }
    }
    #endregion
}
