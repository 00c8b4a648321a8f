/*
 * Wraps a SheetBuildProgram as Grasshopper data so it can pass between components and be stored in
 * a document. Write saves it as one JSON string under the "ProgramJson" key, and Read rebuilds it
 * from that string. A wrapper holding a null program counts as invalid and writes nothing.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Building;
using GalneVio.Core.Building.Serialization;

namespace GalneVio.PluginGrasshopper.Components.Params
{
    public class GH_SheetProgram : GH_Goo<SheetBuildProgram>
    {
        public GH_SheetProgram()
        {
            this.Value = null;
        }

        public GH_SheetProgram(SheetBuildProgram program)
        {
            this.Value = program;
        }

        /// <summary>
        /// Copies the reference, so the duplicate and the original share one program object. A null
        /// source gives an empty wrapper.
        /// </summary>
        public GH_SheetProgram(GH_SheetProgram other)
        {
            this.Value = other != null ? other.Value : null;
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "Sheet Build Program";

        public override string TypeDescription =>
            "An editable list of build steps that make a sheet, applied in order.";

        public override IGH_Goo Duplicate()
        {
            return new GH_SheetProgram(this);
        }

        public override string ToString()
        {
            if (Value == null)
                return "Null Sheet Build Program";

            // The shown count is one less than Features().Count: 3 features display as "2
            // features", and 2 display as "1 feature".
            int n = Value.Features().Count - 1;
            return $"Sheet Build Program ({n} feature{(n == 1 ? "" : "s")}, " +
                   $"t={Value.Frame().Thickness()}, r={Value.Frame().Radius()})";
        }

        public override bool Write(GH_IWriter writer)
        {
            if (Value == null)
                return false;

            writer.SetString("ProgramJson", SheetProgramJson.Serialize(Value));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            try
            {
                if (!reader.ItemExists("ProgramJson"))
                    return false;

                // Value is replaced only after deserialization succeeds. On a missing key or any
                // exception, the previous value is kept and false is returned.
                string json = reader.GetString("ProgramJson");
                this.Value = SheetProgramJson.Deserialize(json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
