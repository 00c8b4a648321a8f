/*
 * Builds a Sheet from a polyline curve. It passes the polyline, thickness, offset side, reference
 * plane, bend radius and depth to PolylineToSheet.Convert, and also outputs the angles that call
 * returns. Input gathering is written out twice: once for the pre-solve pass, which queues Compute
 * on a Task, and once for the synchronous fallback used when GetSolveResults has no queued result.
 * Compute rejects curves that are not polylines, maps the side integer to an OffsetMode, and turns
 * exceptions into error text in SolveResults.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Creation;
using GalneVio.Core.Domain;
using GalneVio.Core.Geometry;
using GalneVio.Plugin_Grasshopper.Components.Params;

namespace GalneVio.Plugin_Grasshopper.Components.Creation;

public class GH_PolylineToSheet : GH_TaskCapableComponent<GH_PolylineToSheet.SolveResults>
{
    public override GH_Exposure Exposure { get; } = GH_Exposure.secondary;
    
    public GH_PolylineToSheet()
        : base("Polyline To Sheet", "PTS", "Converts a polyline to a sheet.", "GalneVio", "Creation")
    {
    }
    
    public override Guid ComponentGuid => new("E9FDF3AA-B321-4B76-A945-4826513B24E5");
    
    protected override System.Drawing.Bitmap? Icon => Properties.Resources.PolylineToSheet;
    
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Polyline", "P", "Polyline to convert to sheet ", GH_ParamAccess.item);
        pManager.AddNumberParameter("Thickness", "T", "Thickness of the sheet ", GH_ParamAccess.item);
        pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius of the sheet ", GH_ParamAccess.item);
        pManager.AddPlaneParameter("Reference Plane", "RP", "Reference plane for the sheet ", GH_ParamAccess.item, Plane.WorldXY);
        pManager.AddNumberParameter("Depth", "D", "Depth of the sheet ", GH_ParamAccess.item);
        
        // The side parameter is built as an object, so named values and a persistent default can
        // be attached before AddParameter registers it.
        var sideParam = new Param_Integer
        {
            Name = "Side",
            NickName = "S",
            Description = "Side of the polyline to create the sheet  from",
        };
        sideParam.AddNamedValue("Outside", 0);
        sideParam.AddNamedValue("Middle", 1);
        sideParam.AddNamedValue("Inside", 2);
        
        // The persistent value 1 makes "Middle" the default when nothing is connected, matching
        // the local default used in SolveInstance.
        sideParam.PersistentData.Append(new GH_Integer(1));
        pManager.AddParameter(sideParam, "Offset Type", "OT", "Offset type of the polyline", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(),"Sheet", "S", "Sheet", GH_ParamAccess.tree);
        pManager.AddNumberParameter("Angles", "A", "Angles between the segments", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // In the pre-solve pass, inputs are read and Compute is queued; no output is set until the
        // result is collected in the next pass.
        if (InPreSolve)
        {
            Curve? curve = null;
            if (!DA.GetData(0, ref curve))
                return;

            var thickness = 0.0;
            if (!DA.GetData(1, ref thickness))
                return;

            var bendRadius = 0.0;
            if (!DA.GetData(2, ref bendRadius))
                return;

            var referencePlane = Plane.WorldXY;
            // The return values for plane, depth and side are ignored, so a missing value leaves
            // the local default in place (WorldXY, 0.0 and 1).
            DA.GetData(3, ref referencePlane);

            var length = 0.0;
            DA.GetData(4, ref length);

            var type = 1; // Default to Middle
            DA.GetData(5, ref type);
            
            var task = Task.Run(() => Compute(curve, thickness, bendRadius, referencePlane, length, type), CancelToken);
            TaskList.Add(task);
            return;
        }
        
        // This block repeats the pre-solve input reading so that Compute can run directly when no
        // task result was queued for this iteration.
        if (!GetSolveResults(DA, out SolveResults? result))
        {
            Curve? curve = null;
            if (!DA.GetData(0, ref curve))
                return;

            var thickness = 0.0;
            if (!DA.GetData(1, ref thickness))
                return;

            var bendRadius = 0.0;
            if (!DA.GetData(2, ref bendRadius))
                return;

            var referencePlane = Plane.WorldXY;
            DA.GetData(3, ref referencePlane);

            var length = 0.0;
            DA.GetData(4, ref length);

            var type = 1; // Default to Middle
            DA.GetData(5, ref type);
            
            result = Compute(curve, thickness, bendRadius, referencePlane, length, type);
        }

        if (result.Warning != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
        if (result.Error != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
        // Angles are written only together with a sheet, so a failed conversion leaves both
        // outputs empty.
        if (result.Sheet != null)
        {
            DA.SetData(0, result.Sheet);
            DA.SetDataList(1, result.Angles);
        }
    }
    
    private SolveResults Compute(Curve curve, double thickness, double bendRadius, Plane referencePlane, double length, int type)
    {
        var result = new SolveResults();
    
        try
        {
            // A curve that cannot be read as a polyline produces an error result instead of an
            // exception.
            if (!curve.TryGetPolyline(out Polyline polyline))
            {
                result.Error = "Input curve is not a polyline";
                return result;
            }
        
            // Values outside 0–2 fall back to Centered; for example, 5 behaves like "Middle".
            var offsetType = type switch
            {
                0 => GeometryHelpers.OffsetMode.Outside,
                1 => GeometryHelpers.OffsetMode.Centered,
                2 => GeometryHelpers.OffsetMode.Inside,
                _ => GeometryHelpers.OffsetMode.Centered
            };

            var (sheet, angles) = PolylineToSheet.Convert(
                polyline,
                thickness,
                offsetType,
                referencePlane,
                bendRadius,
                length);

            result.Sheet = sheet;
            result.Angles = angles;
        }
        catch (Exception e)
        {
            // The prefix separates conversion failures from the "not a polyline" message above.
            result.Error = $"Failed to convert polyline: {e.Message}";
        }
    
        return result;
    }

    public class SolveResults
    {
        public Sheet? Sheet { get; set; }
        public List<double>? Angles { get; set; }
        public string? Warning { get; set; }
        public string? Error { get; set; }
    }
}
