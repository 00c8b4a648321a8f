/*
 * A persistent parameter for GH_SheetStock is hidden and listed under Params > Geometry. Both
 * prompts return cancel, so stock can arrive only through wires or stored data, never by being set
 * from the parameter's menu.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GalneVio.PluginGrasshopper.Components.Params
{
    /// <summary>
    /// Hidden param for sheet stock. Stock is never typed in, so both prompts cancel.
    /// </summary>
    public class Param_SheetStock : GH_PersistentParam<GH_SheetStock>
    {
        public Param_SheetStock() : base(new GH_InstanceDescription(
            "Sheet Stock", "Stock", "One stock sheet the nester may draw from.",
            "Params", "Geometry"))
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => global::Common.Icons.Icon14();

        /// <summary>
        /// Saved files find this parameter by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B62E9D41-08F5-4A73-BC10-5D8E27A6F394");

        /// <summary>
        /// Cancel means the parameter's menu cannot set a stock value.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_SheetStock value)
        {
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_SheetStock> values)
        {
            return GH_GetterResult.cancel;
        }
    }
}
