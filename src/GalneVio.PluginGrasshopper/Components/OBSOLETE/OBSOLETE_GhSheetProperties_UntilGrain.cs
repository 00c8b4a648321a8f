/*
 * Reads a sheet's metadata, replaces the fields whose inputs are wired, and outputs the resulting
 * sheet along with every metadata field. All inputs after the sheet are optional, and IsConnected
 * decides which ones take part, so an unwired input never overwrites a stored value. Each With
 * call returns metadata that is assigned back to meta. The sheet is cloned with the result only
 * when meta is no longer the very object the sheet already holds. Allow Flip stays on both sides
 * so saved wiring still fits: the input can only raise a warning, and the output is always false.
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
    /// made of, how many are needed, what it is called, its part number, the finish on each
    /// side, and its nesting spacing. The Allow Flip input is kept but no longer sets anything.
    /// </summary>
    public class OBSOLETE_GhSheetProperties_UntilGrain : GH_Component
    {
        public OBSOLETE_GhSheetProperties_UntilGrain()
            : base("Sheet Properties", "SProp",
                  "Reads and sets the things a sheet cannot work out from its own shape: what it is made of, how many are needed, what it is called, its part number, the finish on each face, and how it may be laid out when nested. Connect an input to set that value; leave it unconnected to keep whatever is already there. Everything comes out again on the right, so you can use this to look at a sheet as well as to change one. Thickness and bend radius are measured from the shape itself and cannot be set here — see Sheet Info for those.",
                  "GalneVio", "Utilities")
        {
        }

        /// <summary>
        /// Saved definitions find this component by this GUID, so it has to stay fixed for them to
        /// load.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2E5C81B7-4A93-4D06-BF17-6C0A8E32D95F");
        protected override Bitmap Icon => Icons.Icon10();

        /// <summary>
        /// Hidden keeps it off the toolbar while definitions that reference it still open and can
        /// be upgraded.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool IsPreviewCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes the indices SolveInstance reads: the sheet is 0, and
            // Material through Spacing are 1 to 8.
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "The sheet whose details you want to read or change.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M",
                "What the part is made of, for example \"S235\" or \"AlMg3\". Together with the thickness this decides which parts may share a stock sheet, so parts of different materials are never nested together. Spelling has to match the stock sheets and the other parts exactly, give or take capitals and stray spaces: \"Aluminium\" and \"alu_1.0\" count as two different materials. Any text works, so a code from your own materials list is as good as a name.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. The nester makes this many copies, so the count stays with the part and you do not have to feed it a separate list.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N",
                "What to call this part. Used to label it in the nest and on drawings.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN",
                "The part's shop or drawing number, for example \"A-1042/B\". Treated as text, so dashes, slashes and leading zeros all survive.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Surface finish on the front of the part, for example \"brushed\" or \"RAL 7016\". Free text: it is carried through to the flat pattern and the shop paperwork, not interpreted. Front here means the side the sheet's Root Face is on, the face it was anchored on when it was built. Leave both finishes empty for a bare part.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Surface finish on the back of the part: the other side from Finish Side 0. Fill in just one of the two for a part coated on one side only. If the two differ, which one ends up facing up in the flat pattern depends on the unroll, so read Finish Up and Finish Down on the Unroller rather than assuming.",
                GH_ParamAccess.item);
            // Stays at index 7 so older wiring still lands on it; SolveInstance only checks it to
            // raise a warning.
            pManager.AddBooleanParameter("Allow Flip", "AF",
                "Lets the nester mirror this part to fit more on a sheet. Off unless you turn it on, because a mirrored part is nested face down: any finish, grain or engraving that belongs on one side ends up on the other. Safe only for a part that is symmetric and the same on both faces.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Spacing", "SP",
                "How much room to leave around this part when nesting, in model units. Leave it empty to use the nester's own gap, which it works out from the thickness. Set a larger value for a part that needs more clearance than its thickness suggests, such as one with long thin fingers that would distort from cutting heat.",
                GH_ParamAccess.item);

            // Everything after the sheet is optional: connect what you want to set.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The outputs use the same indices as the inputs, so the value at index i on the right
            // is the one index i on the left can set.
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "The same sheet, now carrying whatever you connected on the left. Pass this on rather than the original, or your changes go nowhere.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M", "What the part is made of. Empty when nothing was set.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. 0 when nothing was set, which the nester takes to mean one.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "What this part is called. Empty when nothing was set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN", "The part's shop or drawing number. Empty when nothing was set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Finish on the front of the part, the side its Root Face is on. Empty when nothing was set.", GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Finish on the back of the part. Empty when nothing was set.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Allow Flip", "AF",
                "Whether the nester may mirror this part. False unless it was turned on.", GH_ParamAccess.item);
            // Gets no data when the metadata has no spacing override, because SolveInstance skips
            // index 8 in that case.
            pManager.AddNumberParameter("Spacing", "SP",
                "The room to leave around this part when nesting. Empty when nothing was set, meaning the nester uses its own gap.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The solve ends with all outputs empty in two cases: GetData fails because the input
            // holds nothing, or the wrapper it yields has a null Value.
            var ghSheet = new GH_Sheet();
            if (!DA.GetData(0, ref ghSheet) || ghSheet?.Value == null)
                return;

            // A sheet with no metadata starts from SheetMetadata.Empty, so the With calls below
            // always have an object to work on.
            var meta = ghSheet.Value.Metadata ?? SheetMetadata.Empty;

            // Index 0 of this component is the sheet itself, so its i-th metadata input is
            // at i + 1. An input is only applied when connected, so nothing is overwritten
            // with a blank.
            if (IsConnected(1))
            {
                // Only the wire is checked, not its data. If the wire carries no item, GetData
                // leaves material as the empty string, and that empty string is still applied.
                var material = string.Empty;
                DA.GetData(1, ref material);
                meta = meta.WithMaterial(material);
            }
            if (IsConnected(2))
            {
                // By the same rule, a wire that carries no item applies a quantity of 0.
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
            if (IsConnected(7))
            {
                // Read only so that a true value can raise the warning; meta is not changed for
                // this input.
                var allowFlip = false;
                DA.GetData(7, ref allowFlip);

                // Nothing to set here any more: nesting owns it. The existing metadata
                // flows through untouched, and the message names the place to set it.
                if (allowFlip)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Allow Flip has moved to Nest Parts and does nothing here. Turn it on there, and upgrade this component.");
            }
            if (IsConnected(8))
            {
                // A spacing wire that carries no item still calls WithSpacingOverride, passing
                // 0.0.
                var spacing = 0.0;
                DA.GetData(8, ref spacing);
                meta = meta.WithSpacingOverride(spacing);
            }

            // Checked after every input has been applied, so the remark describes the finishes
            // that are about to be output, whether they were stored or just set.
            if (meta.HasSideFinish && meta.SidesDiffer)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "This part has a different finish on each side. Which face that means is fixed by the sheet's Root Face, so rebuilding the sheet on a different face swaps the two finishes over. To see which one faces up once the part is flattened, unroll it and read Finish Up.");
            }

            // Set the metadata copies the record; it never reaches into the shared shape.
            var output = (object)meta == ghSheet.Value.Metadata
                ? ghSheet.Value
                : ghSheet.Value.CloneWithMetadata(meta);

            // The output sheet is the original only when meta is the same reference as its
            // Metadata. For example, with nothing wired and metadata present, the original passes
            // through. With Metadata null, meta is SheetMetadata.Empty, which is not null, so a
            // clone carrying Empty is sent out.
            DA.SetData(0, new GH_Sheet(output));
            DA.SetData(1, meta.Material);
            DA.SetData(2, meta.Quantity);
            DA.SetData(3, meta.Name);
            DA.SetData(4, meta.PartNumber);
            DA.SetData(5, meta.FinishSide0);
            DA.SetData(6, meta.FinishSide1);
            // Always false, whatever the input or the metadata holds.
            DA.SetData(7, false);
            // With no override, index 8 gets no data and the output stays empty.
            if (meta.SpacingOverride.HasValue)
                DA.SetData(8, meta.SpacingOverride.Value);
        }

        /// <summary>True when a wire feeds the input at this index.</summary>
        private bool IsConnected(int index)
            => index < Params.Input.Count && Params.Input[index].SourceCount > 0;
    }
}
