/*
 * Reads a sheet's metadata, replaces each field whose input is wired, and outputs the resulting
 * sheet along with material, quantity, name, part number and both side finishes. Every input after
 * the sheet is optional, and IsConnected decides which ones apply, so a value already on the sheet
 * survives unless a wire feeds that field. The With calls return metadata that is assigned back to
 * meta. The sheet is cloned only when meta ends up as a different object from the one the sheet
 * holds. The component is hidden and stays so saved definitions that use its GUID still load.
 */
using System;
using System.Drawing;
using System.Linq;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.PluginGrasshopper.Components.Params;
using GalneVio.Core.Domain;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Reads and edits the metadata a sheet cannot work out for itself: the material it is
    /// made of, how many are needed, what it is called, its part number, and the finish on
    /// each side.
    /// </summary>
    public class OBSOLETE_GhSheetProperties_UntilNesting : GH_Component
    {
        public OBSOLETE_GhSheetProperties_UntilNesting()
            : base("Sheet Properties", "SProp",
                  "Reads and sets the details a sheet cannot measure about itself: material, quantity, name, part number and the finish on each side. Leave an input empty to read the value that is already there; connect one to set it. The same values come out again, so this component both reports and edits. Thickness and bend radius are measured from the geometry and stay read-only: see Sheet Info for those.",
                  "GalneVio", "Utilities")
        {
        }

        /// <summary>
        /// Saved definitions are matched to this class by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7B3D91E4-06AC-4F52-9D18-C4A7E5028B6F");
        protected override Bitmap Icon => Icons.Icon10();

        /// <summary>
        /// Hidden keeps it off the toolbar without breaking definitions that already contain it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool IsPreviewCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order sets the indices SolveInstance reads: the sheet is 0, and the six
            // metadata fields are 1 to 6.
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "Sheet to read from, or to write the connected values onto.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M",
                "Material name, for example \"S235\" or \"AlMg3\".", GH_ParamAccess.item);
            // An integer parameter, so a wired decimal value reaches SolveInstance already
            // converted to an int by Grasshopper.
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. Nesting reads this, so the count travels with the part instead of being lined up by hand.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "Display name for the part.", GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN",
                "Shop or drawing identifier, for example \"A-1042/B\". Text, so separators and leading zeros survive.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Surface finish on side 0: the side holding the root face. Leave both finishes empty for an uncoated part.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Surface finish on side 1: the side opposite the root face. Set this and Finish Side 0 differently for a part coated on one side only.",
                GH_ParamAccess.item);

            // Everything after the sheet is optional: connect what you want to set.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs mirror the input indices, so output i reports the field that input i can
            // set.
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "The sheet, carrying whatever was connected on the input side.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M", "Material name. Empty when not set.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. 0 when not set, which nesting reads as 1.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "Display name. Empty when not set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN", "Shop identifier. Empty when not set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Finish on the root face's side. Empty when not set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Finish on the side opposite the root face. Empty when not set.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var ghSheet = new GH_Sheet();
            // The solve stops with every output empty when the sheet input has no item or the
            // wrapper's Value is null.
            if (!DA.GetData(0, ref ghSheet) || ghSheet?.Value == null)
                return;

            // A sheet without metadata starts from SheetMetadata.Empty, so each With call has an
            // object to work on.
            var meta = ghSheet.Value.Metadata ?? SheetMetadata.Empty;

            // Index 0 of this component is the sheet itself, so its i-th metadata input is
            // at i + 1.
            if (IsConnected(1))
            {
                // Only the wire is tested. If a wired input carries no item, GetData leaves the
                // empty string in place, and that empty string is still written.
                var material = string.Empty;
                DA.GetData(1, ref material);
                meta = meta.WithMaterial(material);
            }
            if (IsConnected(2))
            {
                // The same applies here: a wire that carries no item writes a quantity of 0.
                var quantity = 0;
                DA.GetData(2, ref quantity);
                meta = meta.WithQuantity(quantity);
            }
            if (IsConnected(3))
            {
                var name = string.Empty;
                DA.GetData(3, ref name);
                meta = meta.WithName(name);
            }
            if (IsConnected(4))
            {
                var partNumber = string.Empty;
                DA.GetData(4, ref partNumber);
                meta = meta.WithPartNumber(partNumber);
            }
            if (IsConnected(5))
            {
                var finish = string.Empty;
                DA.GetData(5, ref finish);
                meta = meta.WithFinishSide0(finish);
            }
            if (IsConnected(6))
            {
                var finish = string.Empty;
                DA.GetData(6, ref finish);
                meta = meta.WithFinishSide1(finish);
            }

            // Evaluated after all six inputs are applied, so the remark reflects the final
            // finishes, whether they were stored or just set.
            if (meta.HasSideFinish && meta.SidesDiffer)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "The two sides are finished differently. Side 0 is the side holding the root face, so rebuilding this sheet with a different root face swaps which face each finish describes. Unroll and read Finish Up to see which side ends up facing up in the flat pattern.");
            }

            // Set the metadata copies the record; it never reaches into the shared shape.
            var output = (object)meta == ghSheet.Value.Metadata
                ? ghSheet.Value
                : ghSheet.Value.CloneWithMetadata(meta);

            // The sheet passes through unchanged only when meta is the same reference as its
            // Metadata. When Metadata was null, meta is SheetMetadata.Empty rather than null, so a
            // clone is made even with no input wired.
            DA.SetData(0, new GH_Sheet(output));
            DA.SetData(1, meta.Material);
            DA.SetData(2, meta.Quantity);
            DA.SetData(3, meta.Name);
            DA.SetData(4, meta.PartNumber);
            DA.SetData(5, meta.FinishSide0);
            DA.SetData(6, meta.FinishSide1);
        }

        /// <summary>True when a wire feeds the input at this index.</summary>
        private bool IsConnected(int index)
            => index < Params.Input.Count && Params.Input[index].SourceCount > 0;
    }
}
