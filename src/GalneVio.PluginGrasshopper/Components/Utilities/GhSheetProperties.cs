/*
 * Passes a Sheet through while reading, and optionally replacing, the metadata that is not derived
 * from its geometry. For each optional input, the code checks for an incoming wire. When one is
 * present, the value replaces that field through a With… call that returns the updated metadata;
 * when none is, the field is left as it was. The sheet is cloned with the new metadata only when
 * the metadata object differs from the one the sheet already carried. Every field is then sent to
 * the matching output, so the component also works as a reader. A derived variant can switch on a
 * legacy Allow Flip input, which shifts the Spacing and Grain indices up by one.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Contracts.Domain;
using SheetMetadata = GalneVio.Core.Domain.SheetMetadata;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;
using Nesting;
using System;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Reads and writes the pieces of a <see cref="GH_Sheet"/> that no geometry operation can
    /// work out for itself: what the part is made of, how many copies the job needs, what it
    /// is called, and which way its grain runs. Everything that can be derived from the shape
    /// stays derived.
    /// </summary>
    public class GhSheetProperties : GH_Component
    {
        /// <summary>
        /// False here, which gives nine inputs and nine outputs. A derived class returning true
        /// must register an Allow Flip parameter at index 7 on both sides for the indices below to
        /// line up.
        /// </summary>
        protected virtual bool HasAllowFlip => false;

        // Spacing and Grain come after the legacy Allow Flip input when it is present.
        private int SpacingIndex => HasAllowFlip ? 8 : 7;
        /// <summary>
        /// Example: without Allow Flip, Spacing is 7 and Grain is 8; with it, they become 8 and 9.
        /// The same indices serve both inputs and outputs, whose order matches.
        /// </summary>
        private int GrainIndex => SpacingIndex + 1;

        public GhSheetProperties()
            : base(
                "Sheet Properties",
                "SProp",
                "Reads and sets the things a sheet cannot work out from its own shape: what it is made of, how many are needed, what it is called, its part number, the finish on each face, which way its grain runs, and how much room it needs when nested. " +
                "Connect an input to set that value; leave it unconnected to keep whatever is already there. Everything comes out again on the right, so you can use this to look at a sheet as well as to change one. " +
                "Thickness and bend radius are measured from the shape itself and cannot be set here. See Sheet Info for those.",
                "GalneVio",
                "Utilities")
        {
        }

        public override Guid ComponentGuid => new Guid("625D3143-1764-41EE-A712-E49A1E9B87EF");
        protected override System.Drawing.Bitmap Icon => Icons.Icon10();
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override bool IsPreviewCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "The sheet whose details you want to read or change.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M",
                "What the part is made of, for example \"S235\" or \"AlMg3\". " +
                "Together with the thickness this decides which parts may share a stock sheet, so parts of different materials are never nested together. " +
                "Spelling has to match the stock sheets and the other parts exactly, ignoring capitals and spaces at the ends: \"Aluminium\" and \"alu_1.0\" count as two different materials. " +
                "Any text works, so a code from your own materials list is as good as a name.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. " +
                "The nester makes this many copies, so the count stays with the part and you do not have to feed it a separate list. " +
                "Quantities wired into Nest Parts win over this value.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N",
                "What to call this part, for example in the nester's Unplaced list. Part Number is used there when this is empty.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN",
                "The part's shop or drawing number, for example \"A-1042/B\". Treated as text, so dashes, slashes and leading zeros all survive.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Surface finish on the front of the part, for example \"brushed\" or \"RAL 7016\". " +
                "Free text: it is carried through to the flat pattern and the shop paperwork, not interpreted. " +
                "Front here means the side the sheet's Root Face is on, the face it was anchored on when it was built. " +
                "Leave both finishes empty for a bare part.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Surface finish on the back of the part: the other side from Finish Side 0. " +
                "Fill in just one of the two for a part coated on one side only. " +
                "If the two differ, which one ends up facing up in the flat pattern depends on the unroll, so read Finish Up and Finish Down on the Unroller rather than assuming.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Spacing", "SP",
                "How much room to leave around this part when nesting, in document units. " +
                "Leave it empty to use the Gap on Nest Parts, or its automatic gap from the thickness. " +
                "Set a larger value for a part that needs more clearance than its thickness suggests, such as one with long thin fingers that would distort from cutting heat. " +
                "Between two parts with different spacing, the gap is the average of the two.",
                GH_ParamAccess.item);
            pManager.AddVectorParameter("Grain", "G",
                "Which way the material's grain or brushing runs, as a direction on the folded part, for example vertical on a facade panel. " +
                "It is read on the flange it lies in, or lies closest to. " +
                "Leave it empty to run the grain across the bend lines, which is how sheet is bent to avoid cracking, or along the long side of a part with no bends.",
                GH_ParamAccess.item);

            // Starts at 1 so that only the Sheet input is required and every other input may be
            // left unwired.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S",
                "The same sheet, now carrying whatever you connected on the left. " +
                "Pass this on rather than the original, or your changes go nowhere.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M",
                "What the part is made of. Empty when nothing was set.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q",
                "How many of this part the job needs. 0 when nothing was set, which the nester takes to mean one.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N",
                "What this part is called. Empty when nothing was set.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Part Number", "PN",
                "The part's shop or drawing number. Empty when nothing was set.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 0", "F0",
                "Finish on the front of the part, the side its Root Face is on. Empty when nothing was set.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Finish Side 1", "F1",
                "Finish on the back of the part. Empty when nothing was set.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Spacing", "SP",
                "The room to leave around this part when nesting. Empty when nothing was set, meaning the nester's Gap is used.",
                GH_ParamAccess.item);
            pManager.AddVectorParameter("Grain", "G",
                "The declared grain direction. Empty when nothing was set, meaning it is worked out from the bends when the part is unrolled.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var input = new GH_Sheet();
            // The preset GH_Sheet gives GetData a target to fill; a sheet whose wrapped value is
            // null ends the solve with no outputs.
            if (!DA.GetData(0, ref input) || input?.Value == null)
                return;

            // A sheet without metadata starts from SheetMetadata.Empty. That object is not the
            // sheet's own, so such a sheet is always cloned below.
            var metadata = input.Value.Metadata ?? SheetMetadata.Empty;

            // Empty is a valid value for every one of these, so connectedness rather than
            // content decides whether it was set.
            if (IsConnected(1))
            {
                string material = string.Empty;
                // A wired input that delivers no value leaves the empty string, so an empty source
                // passes "" to WithMaterial instead of keeping the old material.
                DA.GetData(1, ref material);
                metadata = metadata.WithMaterial(material);
            }
            if (IsConnected(2))
            {
                int quantity = 0;
                // The same rule applies to numbers: a wired input without data passes a quantity
                // of 0, which the Quantity output describes as meaning one copy to the nester.
                DA.GetData(2, ref quantity);
                metadata = metadata.WithQuantity(quantity);
            }
            if (IsConnected(3))
            {
                string name = string.Empty;
                DA.GetData(3, ref name);
                // A wired but empty Name passes "" on, the same as the material above.
                metadata = metadata.WithName(name);
            }
            if (IsConnected(4))
            {
                string partNumber = string.Empty;
                DA.GetData(4, ref partNumber);
                // The part number is kept as text, so a value such as "007" keeps its leading
                // zeros.
                metadata = metadata.WithPartNumber(partNumber);
            }
            if (IsConnected(5))
            {
                string finish = string.Empty;
                DA.GetData(5, ref finish);
                // A wired but empty finish passes "" on, which describes a bare front side.
                metadata = metadata.WithFinishSide0(finish);
            }
            if (IsConnected(6))
            {
                string finish = string.Empty;
                DA.GetData(6, ref finish);
                metadata = metadata.WithFinishSide1(finish);
            }
            // The legacy input is read only to warn. Its value is never stored, and its output is
            // always false.
            if (HasAllowFlip && IsConnected(7))
            {
                bool allowFlip = false;
                DA.GetData(7, ref allowFlip);
                if (allowFlip)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Allow Flip has moved to Nest Parts and does nothing here. Turn it on there, and upgrade this component.");
                }
            }
            if (IsConnected(SpacingIndex))
            {
                // A wired Spacing input without data passes 0 to WithSpacingOverride.
                double spacing = 0;
                DA.GetData(SpacingIndex, ref spacing);
                metadata = metadata.WithSpacingOverride(spacing);
            }
            if (IsConnected(GrainIndex))
            {
                // Likewise, Vector3d.Zero goes to WithGrainDirection when the wire carries
                // nothing.
                Vector3d grain = Vector3d.Zero;
                DA.GetData(GrainIndex, ref grain);
                metadata = metadata.WithGrainDirection(grain);
            }

            // Noted rather than changed.
            if (metadata.HasSideFinish && metadata.SidesDiffer)
            {
                // Raised only when at least one side has a finish and the two sides differ; the
                // finishes themselves stay exactly as entered.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "This part has a different finish on each side. Which face that means is fixed by the sheet's Root Face, " +
                    "so rebuilding the sheet on a different face swaps the two finishes over. " +
                    "To see which one faces up once the part is flattened, unroll it and read Finish Up.");
            }

            // With nothing wired and metadata present, metadata is still the sheet's own object,
            // so the original Sheet passes through unchanged. Any With… call that produced a new
            // object sends the sheet through CloneWithMetadata instead.
            Sheet output = ReferenceEquals(metadata, input.Value.Metadata)
                ? input.Value
                : input.Value.CloneWithMetadata(metadata);

            // The text and quantity outputs are always set, even when they are empty or 0.
            DA.SetData(0, new GH_Sheet(output));
            DA.SetData(1, metadata.Material);
            DA.SetData(2, metadata.Quantity);
            DA.SetData(3, metadata.Name);
            DA.SetData(4, metadata.PartNumber);
            DA.SetData(5, metadata.FinishSide0);
            DA.SetData(6, metadata.FinishSide1);
            if (HasAllowFlip)
                DA.SetData(7, false);
            // Spacing and Grain are set only when a value is present, so an unset field leaves its
            // output empty rather than producing 0 or a zero vector.
            if (metadata.SpacingOverride.HasValue)
                DA.SetData(SpacingIndex, metadata.SpacingOverride.Value);
            if (metadata.GrainDirection.HasValue)
                DA.SetData(GrainIndex, metadata.GrainDirection.Value);
        }

        /// <summary>
        /// Only wires count: a value stored in the parameter itself, with no source, leaves the
        /// field unchanged. An index past the registered inputs counts as unconnected instead of
        /// throwing.
        /// </summary>
        private bool IsConnected(int index)
        {
            return index < Params.Input.Count && Params.Input[index].SourceCount > 0;
        }
    }
}
