using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.Geometry;
using GalneVio.Core.Utils;
using GalneVio.Plugin_Grasshopper.Components.Params;
using GalneVio.Properties;
using Brep = Rhino.Geometry.Brep;
using Curve = Rhino.Geometry.Curve;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

/// <summary>
///     Grasshopper component for converting curves to sheet metals
/// </summary>
public class OBSOLETE_GH_PolylineToSheet_UntilV0_4 : GH_Component
{
    #region Fields

    /// <summary>
    /// Holds the last successfully thickened Brep so ClippingBox can bound the preview. It starts
    /// as an empty Brep, so the box is empty until a solve succeeds.
    /// </summary>
    private Brep sheets = new();

    #endregion

    #region Constructor

    /// <summary>
    ///     Initializes a new instance of the OBSOLETE_GH_PolylineToSheet_UntilV0_4 class.
    /// </summary>
    public OBSOLETE_GH_PolylineToSheet_UntilV0_4()
        : base("Polyline To Sheet", "PTS",
            "Converts a polyline to a sheet.",
            "GalneVio", "Creation")
    {
    }

    /// <summary>
    /// Hidden keeps the component off the toolbar while saved definitions that use it still load.
    /// </summary>
    public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;
    protected override Bitmap Icon => Resources.PolylineToSheet;

    #endregion


    #region Properties

    /// <summary>
    ///     Gets the unique identifier for this component.
    /// </summary>
    public override Guid ComponentGuid => new("12e846e1-0acb-4815-9d62-c87e1c1d938e");

    /// <summary>
    ///     Gets the clipping box for this component, representing the visible geometry.
    /// </summary>
    public override BoundingBox ClippingBox => sheets.GetBoundingBox(false);

    #endregion


    #region Methods

    /// <summary>
    ///     Registers all the input parameters for this component.
    /// </summary>
    /// <param name="pManager">The parameter manager to register input parameters with.</param>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Polyline", "P", "Polyline to convert to sheet metal", GH_ParamAccess.item);
        pManager.AddNumberParameter("Thickness", "T", "Thickness of the sheet metal", GH_ParamAccess.item);
        pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius of the sheet metal", GH_ParamAccess.item);
        pManager.AddPlaneParameter("Reference Plane", "RP", "Reference plane for the sheet metal",
            GH_ParamAccess.item, Plane.WorldXY);
        pManager.AddNumberParameter("Depth", "D", "Depth of the sheet metal", GH_ParamAccess.item);
        var offsetTypeParam = new Param_Integer
        {
            Name = "Side",
            NickName = "S",
            Description = "Side of the polyline to create the sheet metal from"
        };
        // Values 0, 1 and 2 must match the switch in SolveInstance. Any other integer falls back
        // to Centered there.
        offsetTypeParam.AddNamedValue("Outside", 0);
        offsetTypeParam.AddNamedValue("Middle", 1);
        offsetTypeParam.AddNamedValue("Inside", 2);
        // Defaults to Middle (1), matching the fallback used when the input cannot be read.
        offsetTypeParam.PersistentData.Append(new GH_Integer(1));
        pManager.AddParameter(offsetTypeParam, "Offset Type", "OT", "Offset type of the polyline", GH_ParamAccess.item);
    }

    /// <summary>
    ///     Registers all the output parameters for this component.
    /// </summary>
    /// <param name="pManager">The parameter manager to register output parameters with.</param>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet", GH_ParamAccess.tree);
        pManager.AddNumberParameter("Angles", "A", "Angles between the segments", GH_ParamAccess.list);
    }

    /// <summary>
    ///     This is the main solution function of the component.
    /// </summary>
    /// <param name="DA">The data access object used to read inputs and write outputs.</param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Curve curve = null;
        if (!DA.GetData(0, ref curve))
            return;

        var thickness = 0.0;
        if (!DA.GetData(1, ref thickness))
            return;

        var bendRadius = 0.0;
        if (!DA.GetData(2, ref bendRadius))
            return;

        var referencePlane = Plane.WorldXY;
        // The plane is optional. If GetData fails, WorldXY stays in place.
        DA.GetData(3, ref referencePlane);

        var depth = 0.0;
        // Depth is not checked. If it is missing, depth stays 0 and the extrusion vector has zero
        // length.
        DA.GetData(4, ref depth);

        var offsetType = 1;
        DA.GetData(5, ref offsetType);

        var mode = offsetType switch
        {
            0 => GeometryHelpers.OffsetMode.Outside,
            1 => GeometryHelpers.OffsetMode.Centered,
            2 => GeometryHelpers.OffsetMode.Inside,
            _ => GeometryHelpers.OffsetMode.Centered
        };


        // A) Convert the polyline into segments 
        curve.TryGetPolyline(out var polylineGeo);
        var segments = GeometryHelpers.OffsetPolyline(polylineGeo, thickness, mode, referencePlane, -1.0)
            .ToNurbsCurve().DuplicateSegments();

        // Angles and fillets are computed on straight segments only, so any curved segment stops
        // the solve before step B.
        if (segments.Any(s => !s.IsLinear()))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Polyline must be composed of only linear segments.");
            return;
        }

        // B) Compute segment angles 
        var segmentAngles = GeometryHelpers.GetAllSegmentAngles(segments, referencePlane);

        // C) Fillet the polylines based on angles and the sheet thickness 
        var filletRadius = bendRadius + thickness;
        // The fillet radius includes the thickness on top of the bend radius. For example, bend
        // radius 2 and thickness 1 give a fillet radius of 3.
        var filletedSegments =
            GeometryHelpers.CreateFilletedPolyline(segments, segmentAngles, filletRadius, bendRadius);

        // D) Extrude the segments in the normal direction 
        var extrusionVector = referencePlane.Normal * depth;
        var extrudedSheets = CreateMultiFaceExtrude(filletedSegments, extrusionVector);

        // E) Offset (thicken) the extruded faces by the thickness 
        var offsetSheets = Brep.CreateOffsetBrep(extrudedSheets, thickness, true,
            true, Tolerances.AbsoluteTolerance, out _, out _);

        // F) If offset fails, return the extrusions, otherwise return the sheet 
        if (offsetSheets == null || offsetSheets.Length == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Offset (thickening) failed. Returning the non-thickened extrusions.");
            // The fallback outputs the raw extruded Brep instead of a Sheet. The angles are still
            // written so the list output stays populated.
            DA.SetData(0, extrudedSheets);
            DA.SetDataList(1, segmentAngles);
            return;
        }

        // Only the first offset Brep is used. It is flipped and its kinked faces are split before
        // it becomes a Sheet.
        var obj = offsetSheets[0];
        obj.Flip();
        obj.Faces.SplitKinkyFaces(Tolerances.AngleToleranceRadians, true);


        // Root face index 0 and no coplanar merging are fixed here.
        var sheet = SheetFactory.CreateSheet(obj, 0, false);

        // The preview Brep is updated only on this path, so after the fallback the previous
        // preview remains.
        sheets = obj;
        DA.SetData(0, sheet);
        DA.SetDataList(1, segmentAngles);
    }

    /// <summary>
    /// Extrudes each curve into a surface, skips curves whose extrusion fails, and joins the rest.
    /// Only the first joined Brep is returned. If nothing joins, the method reports an error and
    /// returns null.
    /// </summary>
    private Brep CreateMultiFaceExtrude(List<Curve> curve, Vector3d extrusionVector)
    {
        var extrudedBreps = new List<Brep>();

        foreach (var crv in curve)
        {
            var surface = Surface.CreateExtrusion(crv, extrusionVector);

            var brep = surface?.ToBrep();
            if (brep != null) extrudedBreps.Add(brep);
        }

        var joinedBreps = Brep.JoinBreps(extrudedBreps, Tolerances.AbsoluteTolerance);

        if (joinedBreps == null || joinedBreps.Length == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Failed to join extruded segments.");
            return null;
        }

        // If the pieces join into several Breps, every piece after the first is dropped.
        return joinedBreps[0];
    }
    #endregion
}
