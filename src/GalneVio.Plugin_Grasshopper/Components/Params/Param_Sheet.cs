/*
 * A persistent Grasshopper parameter that stores, previews and bakes GH_Sheet items. Preview and
 * bake go through the base class's helpers for its stored data, and raw domain sheets are wrapped
 * by PreferredCast. Interactive picking is turned off, because both prompts cancel.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using GalneVio.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GalneVio.Plugin_Grasshopper.Components.Params;

public class Param_Sheet : GH_PersistentGeometryParam<GH_Sheet>, IGH_PreviewObject, IGH_BakeAwareObject
{
    public Param_Sheet()
    : base(new GH_InstanceDescription("Sheet", "S", "Contains a collection of Sheet objects", "Params", "Geometry"))
    {
        Hidden = false;
    }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    protected override Bitmap Icon => Resources.Sheet;

    /// <summary>
    /// This Guid identifies the parameter in saved Grasshopper definitions, so changing it breaks
    /// loading of existing files.
    /// </summary>
    public override Guid ComponentGuid => new("{2FEEF1A2-A764-431d-8C78-9BF92C78BAE1}");

    #region IGH_BakeAwareObject Members

    /// <summary>
    /// Baking is offered only while the parameter holds data.
    /// </summary>
    public bool IsBakeCapable => !m_data.IsEmpty;

    public void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids)
    {
        BakeGeometry(doc, null, obj_ids);
    }

    /// <summary>
    /// The bake utility bakes each stored item, and the ids of the baked objects are appended to
    /// the caller's list.
    /// </summary>
    public void BakeGeometry(Rhino.RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
    {
        // Use the built-in baking utility
        var bakeUtility = new GH_BakeUtility(OnPingDocument());
        bakeUtility.BakeObjects(m_data, att, doc);
        obj_ids.AddRange(bakeUtility.BakedIds);
    }

    #endregion

    #region IGH_PreviewObject Members

    public bool Hidden { get; set; }
    public bool IsPreviewCapable => true;
    /// <summary>
    /// Computed again on every request from the stored items' own clipping boxes.
    /// </summary>
    public BoundingBox ClippingBox => Preview_ComputeClippingBox();

    public void DrawViewportMeshes(IGH_PreviewArgs args)
    {
        Preview_DrawMeshes(args);
    }

    public void DrawViewportWires(IGH_PreviewArgs args)
    {
        Preview_DrawWires(args);
    }

    #endregion

    #region GH_PersistentGeometryParam<GH_Sheet> Implementation

    protected override GH_Sheet InstantiateT() { return new GH_Sheet(); }

    /// <summary>
    /// Only a domain Sheet is wrapped here, and null leaves any other input to the base class's
    /// casting.
    /// </summary>
    protected override GH_Sheet PreferredCast(object data)
    {
        if (data is GalneVio.Core.Domain.Sheet sheet)
            return new GH_Sheet(sheet);
        return null;
    }

    // Prompting is not supported
    protected override GH_GetterResult Prompt_Singular(ref GH_Sheet value)
    {
        // Both prompts cancel, so values can only arrive through wires or stored data.
        return GH_GetterResult.cancel;
    }

    protected override GH_GetterResult Prompt_Plural(ref List<GH_Sheet> values)
    {
        return GH_GetterResult.cancel;
    }

    #endregion
}
