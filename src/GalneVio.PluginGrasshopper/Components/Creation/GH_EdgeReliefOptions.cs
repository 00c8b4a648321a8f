/*
 * Collects edge relief settings into one EdgeReliefOptions object for Non-Manifold To Sheet.
 * SolveInstance first checks the shape code and maps it to EdgeReliefShape. It then reads each
 * size through ReadSize and rejects a non-positive slot width before building the options. Empty
 * sizes become null and are left for the consumer to derive; a subclass can widen what counts as
 * empty through ZeroMeansAutomatic. Whenever an input is rejected, the output stays unset.
 */
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using System;
using System.Drawing;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    public class GH_EdgeReliefOptions : GH_Component
    {
        public GH_EdgeReliefOptions() : base(
            "Edge Relief Options",
            "ERO",
            "Configures the relief slots cut at the ends of bend lines, which keep the material from tearing where a bend meets an edge. Wire the output into the Edge Relief Options input of Non-Manifold To Sheet. Leave a size empty to work it out from the thickness and bend geometry. A value you give is used as is, so 0 means zero. Reliefs need a bend radius above zero: use Shape None for sharp bends.",
            "GalneVio",
            "Creation")
        { }

        public override Guid ComponentGuid => new Guid("41781CE8-2E36-4248-B458-BD96C5E801F9");

        protected override Bitmap Icon => Icons.Icon08Alt();

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        // Makes any input of zero or less empty: it then means automatic
        // instead of a slot with no width.
        protected virtual bool ZeroMeansAutomatic => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The named values give this integer input a pick list. Their codes match the arms of
            // the switch in SolveInstance.
            pManager.AddIntegerParameter("Shape", "S", "Relief shape. None (-1) cuts no reliefs. Basic (0) is a square-ended slot. Filleted (1) is a slot with a round end. Circular (2) is a slot ending in a circle of Circle Radius.", GH_ParamAccess.item, 0);
            ((Param_Integer)pManager[0]).AddNamedValue("None", -1);
            ((Param_Integer)pManager[0]).AddNamedValue("Basic", 0);
            ((Param_Integer)pManager[0]).AddNamedValue("Filleted", 1);
            ((Param_Integer)pManager[0]).AddNamedValue("Circular", 2);

            pManager.AddNumberParameter("Slot Width", "W", "Width of the relief slot, in document units. Must be above zero. Leave empty for half the thickness.", GH_ParamAccess.item);
            // Each size is marked optional right after it is added, by indexing the last
            // parameter, so each mark stays with its own input.
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter("Setback", "SB", "How far the relief reaches past the bend zone, in document units. Leave empty for half the thickness.", GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter("Inner Extension", "IE", "Extra length for reliefs where the flange borders a hole, in document units. Leave empty for the material thickness.", GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter("Circle Radius", "CR", "Radius of the relief circle, in document units. Only used when Shape = Circular. Leave empty for 1.2 times the slot width.", GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter("Relief Depth", "RD", "How far the slot cuts into the material, in document units. A value here replaces the depth that the setback and bend geometry would give. Leave empty to derive it.", GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Edge Relief Options", "ERO", "Edge relief configuration. Wire into the Edge Relief Options input of Non-Manifold To Sheet.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int shapeInput = 0;
            // Shape has a default of 0 (Basic), so this return is taken only when its source
            // supplies no usable value.
            if (!DA.GetData(0, ref shapeInput))
                return;

            // Codes outside -1..2 are stopped here with a message, so the throwing arm of the
            // switch below is not reached on this path.
            if (shapeInput < -1 || shapeInput > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Shape must be -1 (None), 0 (Basic), 1 (Filleted) or 2 (Circular).");
                return;
            }

            double? width = ReadSize(DA, 1);
            // Comparing a null width gives false, so an empty Slot Width passes through as
            // automatic; only a given 0 or negative value stops the solve. When ZeroMeansAutomatic
            // is true, ReadSize has already turned such values into null, so this check never
            // fires.
            if (width <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slot Width must be greater than zero. Leave it empty for half the thickness.");
                return;
            }

            // The other sizes are not range-checked here and go on exactly as read, so a given 0
            // stays 0.
            double? setback = ReadSize(DA, 2);
            double? innerExtension = ReadSize(DA, 3);
            double? circleRadius = ReadSize(DA, 4);
            double? depth = ReadSize(DA, 5);

            EdgeReliefShape shape = shapeInput switch
            {
                0 => EdgeReliefShape.Basic,
                1 => EdgeReliefShape.Filleted,
                2 => EdgeReliefShape.Circular,
                -1 => EdgeReliefShape.None,
                _ => throw new ArgumentOutOfRangeException(nameof(shapeInput), "Invalid relief shape.")
            };

            // CenterSlot is always false from this component; every other field comes from the
            // inputs.
            var options = new EdgeReliefOptions
            {
                Shape = shape,
                Width = width,
                Setback = setback,
                InnerExtension = innerExtension,
                CircleRadius = circleRadius,
                Depth = depth,
                CenterSlot = false
            };
            DA.SetData(0, options);
        }

        // An empty input gives null, which means automatic. Where
        // ZeroMeansAutomatic is set, a value of zero or less does too.
        private double? ReadSize(IGH_DataAccess DA, int index)
        {
            double value = 0;
            if (!DA.GetData(index, ref value))
                return null;

            if (ZeroMeansAutomatic && value <= 0)
                return null;

            return value;
        }
    }
}
