// Stand-in for Grasshopper (the host program): value list, relay, panel and button objects. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { DropDown, CheckList, Sequence, Cycle }

    /// <summary>A named item whose expression is an integer, a number, true/false, or quoted text.</summary>
    public partial class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        public IGH_Goo Value
        {
            get
            {
                // Only literal values are read here, and anything else throws FormatException;
                // Grasshopper evaluates the expression, so an item such as a formula that works
                // there fails in this stub.
                var e = Expression?.Trim() ?? "";
                if (int.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return new GH_Integer(i);
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                throw new FormatException($"Grasshopper stand-in: value list expression '{Expression}' is not a literal");
            }
        }
    }

    /// <summary>Outputs the values of its selected items (a drop-down with none selected gives its first item).</summary>
    public partial class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input")) { }
        public override Guid ComponentGuid => new Guid("00027467-0D24-4FA7-B178-8DC0AC5F42EC");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public IEnumerable<GH_ValueListItem> SelectedItems
        {
            get
            {
                var sel = ListItems.Where(i => i.Selected).ToList();
                if (ListMode != GH_ValueListMode.CheckList) return sel.Take(1).DefaultIfEmpty(ListItems.FirstOrDefault()).Where(i => i != null);
                return sel;
            }
        }
        public override void CollectData()
        {
            m_data.Clear();
            ClearRuntimeMessages();
            foreach (var item in SelectedItems) m_data.Append(item.Value, new GH_Path(0));
        }
    }

    /// <summary>Passes its sources' data through unchanged.</summary>
    public partial class GH_Relay : GH_Param<IGH_Goo>
    {
        public GH_Relay() : base(new GH_InstanceDescription("Relay", "Relay", "A wire relay object", "Params", "Util")) { }
        public override Guid ComponentGuid => new Guid("C3F0A4C6-2B69-4B4B-9F5B-2E7C7E1A4B21");
    }

    /// <summary>Shows its sources' data; with none, outputs its text.</summary>
    public partial class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base(new GH_InstanceDescription("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input")) { }
        public override Guid ComponentGuid => new Guid("59E0B89A-E487-49F8-BAB8-B5BAB16BE14C");
        public string UserText { get; set; } = "";
        public override void CollectData()
        {
            base.CollectData();
            if (SourceCount == 0 && !string.IsNullOrEmpty(UserText)) m_data.Append(new GH_String(UserText), new GH_Path(0));
        }
    }

    /// <summary>Outputs true while pressed (ButtonDown), false otherwise.</summary>
    public partial class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public GH_ButtonObject() : base(new GH_InstanceDescription("Button", "Button", "Button object with two values", "Params", "Input")) { }
        public override Guid ComponentGuid => new Guid("A8B97322-2D53-47CD-905E-B932C3CCD74E");
        public bool ButtonDown { get; set; }
        public override void CollectData()
        {
            m_data.Clear();
            ClearRuntimeMessages();
            m_data.Append(new GH_Boolean(ButtonDown), new GH_Path(0));
        }
    }
}
