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
///     Grasshopper component for converting a valid sheet metal Brep into a Sheet data structure.
///     This component takes a Brep that represents a valid sheet metal geometry with consistent thickness
///     and converts it into a structured Sheet object that can be used for further sheet metal operations.
/// </summary>
public class OBSOLETE_SheetConverter_UntilV0_4 : GH_TaskCapableComponent<OBSOLETE_SheetConverter_UntilV0_4.SolveResults>
{
    #region Math

    public OBSOLETE_SheetConverter_UntilV0_4()
        : base("Sheet Converter", "SC",
            "Converts a valid sheet metal Brep into a Sheet data structure...",
            "GalneVio", "Creation")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override Bitmap Icon => Resources.BrepToSheet;

    public override Guid ComponentGuid => new("ce1b508d-3445-46b8-8675-0e9a86c6d317");

    /// <summary>
    /// The Sheet output is not a bakeable geometry type, so baking is disabled.
    /// </summary>
    public override bool IsBakeCapable => false;

    /// <summary>
    ///     Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Input Brep geometry",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Root Face Index", "RFI", "Root face index",
            GH_ParamAccess.item, -1);
        pManager.AddBooleanParameter("Merge Coplanar Faces", "MCF", "Merge coplanar",
            GH_ParamAccess.item, false);
    }

    /// <summary>
    ///     Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object",
            GH_ParamAccess.item);
    }

    /// <summary>
    ///     Main solution method for the component.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // In the pre-solve pass, inputs are read and one Compute task is queued per iteration.
        // Outputs are set on the later pass that collects the results.
        if (InPreSolve)
        {
            var brep = null as Brep;
            var rootFaceIndex = -1;
            var mergeCoplanar = false;

            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref rootFaceIndex)) return;
            if (!DA.GetData(2, ref mergeCoplanar)) return;

            var task = Task.Run(() => Compute(brep, rootFaceIndex, mergeCoplanar), CancelToken);
            TaskList.Add(task);
            return;
        }

        // GetSolveResults returns false when no task result exists for this iteration. In that
        // case the inputs are read again and Compute runs synchronously on the same inputs.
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

        if (result.Warning != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
        if (result.Sheet != null) DA.SetData(0, result.Sheet);
    }


    /// <summary>
    /// Failures are reported as warnings with a prefix. Sheet stays null, so the output is left
    /// empty.
    /// </summary>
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
            sr.Warning = $"Failed to convert Brep: {ex.Message}";
        }

        return sr;
    }

    /// <summary>
    /// Carries either a Sheet or a warning from a background task back to the output pass.
    /// </summary>
    public class SolveResults
    {
        public Sheet Sheet { get; set; }

        public string Warning { get; set; }
    }
    #endregion
}
