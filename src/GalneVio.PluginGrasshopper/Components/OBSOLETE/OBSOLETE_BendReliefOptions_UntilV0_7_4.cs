/*
 * A hidden legacy component turns five bend-relief inputs into one EdgeReliefOptions. It first
 * checks the integer type and maps it to an EdgeReliefShape. It then stores the slot width, inner
 * extension and circle radius, and it stores zero or negative values as null. Setback is passed
 * through unchanged.
 */
using Grasshopper.Kernel;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using System;


namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Obsolete Bend Relief Options, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_BendReliefOptions_UntilV0_7_4 : GH_Component
    {
        public OBSOLETE_BendReliefOptions_UntilV0_7_4()
          : base("Bend Relief Options", "BRO",
                "Options for creating bend relief slots", "GalneVio", "Creation")
        {
        }

        /// <summary>
        /// Saved files find this component by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("094E4C68-1FA2-48D1-9536-66DBC57CA51F");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon08Alt();

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Type", "T", "Specifies the type of bend relief. Options: " +
                "None (-1), Flat (0), Filleted (1), Rounded (2). Default is Flat (0).",
                GH_ParamAccess.item, 0);

            // This cast holds because port 0 was just added as an integer parameter. The named
            // values let users pick a type from a menu instead of typing the number.
            var typeParam = (Grasshopper.Kernel.Parameters.Param_Integer)pManager[0];
            typeParam.AddNamedValue("None", -1);
            typeParam.AddNamedValue("Flat", 0);
            typeParam.AddNamedValue("Filleted", 1);
            typeParam.AddNamedValue("Rounded", 2);

            pManager.AddNumberParameter("Slot Width", "SW", "Custom width for the relief slot. " +
                "If 0.0 (default), the width is (Material Thickness / 2). Values > 0 override this default.",
                GH_ParamAccess.item, 0.0);

            pManager.AddNumberParameter("Setback", "S", "Additional distance from the bend's edge to the " +
                "end of the relief slot. Default is 1.0.", GH_ParamAccess.item, 1.0);

            pManager.AddNumberParameter("Extension", "E", "Specifies the extension for internal bend reliefs, " +
                "describing the distance away from the relief cut. Default is the material thickness. " +
                "Values > 0 override this default.", GH_ParamAccess.item, 0.0);

            pManager.AddNumberParameter("Circular Radius", "CR", "Custom radius for 'Rounded' relief type. If 0.0 (default), " +
                "the radius is (Slot Width / 2) * 1.6. Applies only if Type is 'Rounded'. Values > 0 override this default.",
                GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Relief Options", "RO", "Bend Relief Options",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int reliefTypeUser = 0;
            // Each GetData failure returns without output, which also happens when an input cannot
            // be converted.
            if (!DA.GetData(0, ref reliefTypeUser)) return;
            // The range check runs before the switch, so the switch's throwing arm cannot be
            // reached from user input.
            if (reliefTypeUser < -1 || reliefTypeUser > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid relief type. Must be between -1 and 2 (inclusive).");
                return;
            }

            double slotWidth = 0.0;
            if (!DA.GetData(1, ref slotWidth)) return;

            double setback = 1.0;
            if (!DA.GetData(2, ref setback)) return;

            double innerExtension = 0.0;
            if (!DA.GetData(3, ref innerExtension)) return;

            double circularRadius = 0.0;
            if (!DA.GetData(4, ref circularRadius)) return;

            // For example, 1 maps to Filleted and -1 maps to None.
            var shape = reliefTypeUser switch
            {
                0 => EdgeReliefShape.Flat,
                1 => EdgeReliefShape.Filleted,
                2 => EdgeReliefShape.Rounded,
                -1 => EdgeReliefShape.None,
                _ => throw new ArgumentOutOfRangeException("reliefTypeInput", "Invalid relief type.")
            };

            var options = new EdgeReliefOptions
            {
                Shape = shape
            };

            // Zero and negative values both become null, so a slot width of -2 behaves like the
            // default 0.
            options.Width = slotWidth > 0 ? slotWidth : null;
            // Setback has no positivity test; 0 or a negative value is stored as given.
            options.Setback = setback;
            options.InnerExtension = innerExtension > 0 ? innerExtension : null;
            options.CircleRadius = circularRadius > 0 ? circularRadius : null;

            DA.SetData(0, options);
        }
    }
}
