/*
 * A Grasshopper parameter that holds sheet metal parts as persistent GH_Sheet values. It draws
 * them in the viewports through the base class's preview helpers and bakes them into a Rhino
 * document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GalneVio.PluginGrasshopper.Components.Params;

public class Param_Sheet : GH_PersistentGeometryParam<GH_Sheet>, IGH_PreviewObject, IGH_BakeAwareObject
{
    /// <summary>
    /// Hidden starts false, so the parameter's contents are previewed by default.
    /// </summary>
    public Param_Sheet() : base(new GH_InstanceDescription(
        name: "Sheet",
        abbr: "S",
        description: "A sheet metal part: geometry plus its classified faces, bends, and thickness.",
        category: "Params",
        subcategory: "Geometry")
    ) => Hidden = false;

    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    protected override Bitmap Icon => global::Common.Icons.Icon12();
    public override Guid ComponentGuid => new("{2FEEF1A2-A764-431d-8C78-9BF92C78BAE1}");

    /// <summary>
    /// Baking is offered only when the stored data holds at least one item.
    /// </summary>
    public bool IsBakeCapable => !m_data.IsEmpty;

    /// <summary>
    /// Forwards to the overload below with null attributes.
    /// </summary>
    public void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids)
        => BakeGeometry(doc, null, obj_ids);

    public void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
    {
        // The bake utility is tied to this parameter's owning document. The ids it bakes are
        // appended to the list the caller passes in.
        var util = new GH_BakeUtility(OnPingDocument());
        util.BakeObjects(m_data, att, doc);
        obj_ids.AddRange(util.BakedIds);
    }

    public bool Hidden { get; set; }
    public bool IsPreviewCapable => true;
    public BoundingBox ClippingBox => Preview_ComputeClippingBox();
    public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
    public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);

    protected override GH_Sheet InstantiateT() => new GH_Sheet();

    /// <summary>
    /// Only a Nesting.Sheet is wrapped directly, and any other input returns null here.
    /// </summary>
    protected override GH_Sheet? PreferredCast(object? data)
        => data is global::Nesting.Sheet s ? new GH_Sheet(s) : null;

    /// <summary>
    /// Picking sheets from the viewport is not supported, so both prompts cancel at once.
    /// </summary>
    protected override GH_GetterResult Prompt_Singular(ref GH_Sheet? value)
        => GH_GetterResult.cancel;

    protected override GH_GetterResult Prompt_Plural(ref List<GH_Sheet?>? values)
        => GH_GetterResult.cancel;
}
