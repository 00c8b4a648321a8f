using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Nesting;

/// <summary>
/// Describes one kind of sheet you can cut from: its size, how thick it is, what it is
/// made of, how many you actually have, and whether it is stock or an offcut you already
/// own. Connect a few of these and wire them to a Nest Parts component to lay out a whole
/// rack.
/// </summary>
public class GhSheetStock : GH_Component
{
    public GhSheetStock()
        : base(
            "Sheet Stock",
            "Stock",
            "Describes one sheet you can cut from: its size, how thick it is, how many "
                + "you have, and whether it is an offcut. Feed several into Nest Parts to "
                + "describe a whole rack.",
            "GalneVio",
            "Nesting"
        )
    {
    }

    /// <summary>Changing this GUID would orphan instances already placed on a canvas.</summary>
    public override Guid ComponentGuid => new("4D07B93C-15EA-4826-9F51-8C63A0E74B2D");

    protected override Bitmap Icon => Icons.Icon14();

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override bool IsPreviewCapable => false;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Shape",
            "S",
            "The sheet, as a rectangle or a closed curve. A curve lets you describe an "
                + "offcut with its real outline. Note that parts are currently packed "
                + "inside the shape's bounding box, so a concave offcut is treated as the "
                + "rectangle around it.",
            GH_ParamAccess.item
        );
        pManager.AddNumberParameter(
            "Thickness",
            "T",
            "How thick this stock is, in document units. Parts are only nested onto stock "
                + "of their own thickness. 0 (default) means the stock serves any thickness.",
            GH_ParamAccess.item,
            0.0
        );
        pManager.AddTextParameter(
            "Material",
            "M",
            "What this stock is made of, for example \"S235\". Parts are only nested onto "
                + "stock of their own material, spelled the same (capitals do not matter). "
                + "Leave empty for stock that serves any material.",
            GH_ParamAccess.item,
            string.Empty
        );
        pManager.AddIntegerParameter(
            "Quantity",
            "Q",
            "How many sheets of this kind you have. 0 or less means as many as needed "
                + "(default), which is what you want for stock you can reorder.",
            GH_ParamAccess.item,
            0
        );
        pManager.AddBooleanParameter(
            "Remnant",
            "R",
            "Marks this as a leftover offcut you already have, rather than fresh stock. "
                + "When a new sheet is needed, remnants are tried before standard stock, so "
                + "offcuts leave the rack instead of sitting there (default false).",
            GH_ParamAccess.item,
            false
        );
        pManager.AddNumberParameter(
            "Margin",
            "Mg",
            "Unusable border along this sheet's edge, in document units, if it differs "
                + "from the Margin on Nest Parts. Leave unset to use that value.",
            GH_ParamAccess.item
        );
        // Margin is the only input without a default, so it must be optional or the component
        // would not run until it is wired. The index must stay in step with the registration order
        // above.
        pManager[5].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new Param_SheetStock(),
            "Stock",
            "S",
            "One stock sheet, ready for the Stock input of Nest Parts.",
            GH_ParamAccess.item
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        IGH_Goo? shape = null;
        // A missing shape stops quietly without an error, leaving the output empty.
        if (!DA.GetData(0, ref shape) || shape == null)
            return;

        var stock = ToStock(shape);
        if (stock == null)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Shape must be a rectangle or a closed planar curve."
            );
            return;
        }
        // A flat shape drawn standing up, for example in the XZ plane, has a Y extent of zero and
        // is rejected here.
        if (stock.Width() <= 0 || stock.Height() <= 0)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Shape has no area. Draw it flat in the XY plane."
            );
            return;
        }

        double thickness = 0.0;
        DA.GetData(1, ref thickness);
        // NaN and negative values fall back to 0, which means the stock serves any thickness.
        if (double.IsNaN(thickness) || thickness < 0)
            thickness = 0.0;

        string material = string.Empty;
        DA.GetData(2, ref material);
        // Blank text becomes empty, meaning any material. Trimming lets " S235 " match "S235".
        string normalised = string.IsNullOrWhiteSpace(material) ? string.Empty : material.Trim();

        int quantity = 0;
        DA.GetData(3, ref quantity);
        bool remnant = false;
        DA.GetData(4, ref remnant);

        var margin = double.NaN;
        var hasMargin = DA.GetData(5, ref margin);

        stock.Thickness(thickness);
        stock.Material(normalised);
        // Zero or less is stored as null, meaning an unlimited supply.
        stock.Quantity(quantity > 0 ? quantity : (int?)null);
        stock.IsRemnant(remnant);
        // Null means the Margin on Nest Parts applies. An unset input or a NaN value both lead
        // here.
        stock.Margin(hasMargin && !double.IsNaN(margin) ? margin : (double?)null);

        if (stock.HasDetailedOutline())
        {
            // Worth saying out loud: a concave offcut placed inside its bounding box can
            // be "filled" beyond its real edge, so the displayed layout may overlap.
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Blank,
                "This stock has a shaped outline. Parts are packed inside its bounding "
                    + "box, so a concave offcut can be filled beyond its real edge. Check "
                    + "the layout before cutting."
            );
        }

        DA.SetData(0, new GH_SheetStock(stock));
    }

    /// <summary>
    /// Accepts a native Rectangle3d (arriving wrapped in a different Goo) as well as a
    /// proper closed curve.
    /// </summary>
    private static NestPart? ToStock(IGH_Goo shape)
    {
        // A rectangle is tried first because its Width and Height are measured in its own plane,
        // so a rotated rectangle keeps its true sides instead of the world-aligned box that
        // FromCurve would give.
        if (
            new GH_Rectangle() is GH_Rectangle rectGoo
            && rectGoo.CastFrom(shape)
            && rectGoo.Value.IsValid
        )
        {
            return new NestPart(rectGoo.Value.Width, rectGoo.Value.Height);
        }

        if (
            new GH_Curve() is GH_Curve curveGoo
            && curveGoo.CastFrom(shape)
            && curveGoo.Value != null
        )
        {
            // An open curve returns null, so the caller reports the shape error.
            return curveGoo.Value.IsClosed ? FromCurve(curveGoo.Value) : null;
        }

        // Some sources supply a raw script-side value directly rather than Grasshopper
        // Goo. Handle that here too, rather than only failing at the Grasshopper layer.
        object? raw = shape?.ScriptVariable();
        if (raw is Rectangle3d r)
            return new NestPart(r.Width, r.Height);
        if (raw is Curve c && c.IsClosed)
            return FromCurve(c);

        return null;
    }

    private static NestPart FromCurve(Curve curve)
    {
        // The extents are measured along world X and Y, not the curve's own plane. A 100 x 50
        // rectangle drawn as a curve and turned 45 degrees becomes a sheet of about 106 x 106.
        var bbox = curve.GetBoundingBox(accurate: true);
        var stock = new NestPart(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);

        // A polyline outline is stored as-is.
        if (curve.TryGetPolyline(out var polyline))
            stock.Outline(polyline);

        return stock;
    }
}
