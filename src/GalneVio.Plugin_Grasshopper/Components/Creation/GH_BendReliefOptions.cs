/*
 * Packs five Grasshopper inputs into one BendReliefOptions value that other components use as
 * their relief setting. The integer type is range-checked and then mapped to a BendReliefType.
 * Each numeric override that is zero or negative becomes null, so the downstream default applies;
 * a positive value replaces that default. The setback is passed through unchanged. The options
 * object leaves on a generic output, and the Non-Manifold to Sheet component unwraps it from its
 * optional "Relief Options" input.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core;
using GalneVio.Core.Creation.NonManifoldConversion.BendRelief;
using System;
using GalneVio.Plugin_Grasshopper.Components.Params;

namespace GalneVio.Plugin_Grasshopper.Components.Creation
{
    public class GH_BendReliefOptions : GH_Component
    {
        public GH_BendReliefOptions()
            : base("Bend Relief Options", "BRO",
                "Options for creating bend relief slots", "GalneVio", "Creation")
        {
        }

        public override Guid ComponentGuid => new Guid("094E4C68-1FA2-48D1-9536-66DBC57CA51F");

        protected override System.Drawing.Bitmap Icon => Properties.Resources.ReliefOptions;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Type", "T",
                "Specifies the type of bend relief. Options: None (-1), Flat (0), Filleted (1), Rounded (2). Default is Flat (0).",
                GH_ParamAccess.item, 0);
            // The cast assumes index 0 is the integer parameter registered just above. The named
            // values let users pick a relief type by name instead of typing the number.
            var param00 = pManager[0] as Grasshopper.Kernel.Parameters.Param_Integer; 
            param00.AddNamedValue("None", -1);
            param00.AddNamedValue("Flat", 0);
            param00.AddNamedValue("Filleted", 1);
            param00.AddNamedValue("Rounded", 2);
            // Because of the null mapping in SolveInstance, the default 0.0 on this input and on
            // Extension and Circular Radius means "no override" rather than a literal zero size.
            pManager.AddNumberParameter("Slot Width", "SW",
                "Custom width for the relief slot. If 0.0 (default), the width is (Material Thickness / 2). Values > 0 override this default.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Setback", "S",
                "Additional distance from the bend's edge to the end of the relief slot. Default is 1.0.",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Extension", "E",
                "Specifies the extension for internal bend reliefs, describing the distance away from the relief cut. Default is the material thickness. Values > 0 override this default.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Circular Radius", "CR",
                "Custom radius for 'Rounded' relief type. If 0.0 (default), the radius is (Slot Width / 2) * 1.6. Applies only if Type is 'Rounded'. Values > 0 override this default.",
                GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The options travel as a generic item, so a consumer has to unwrap them from a
            // GH_ObjectWrapper and cast them back to BendReliefOptions.
            pManager.AddGenericParameter("Relief Options", "RO", "Bend Relief Options", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int reliefTypeInput = 0;
            // If any input yields no data, the solve stops here and the output stays empty.
            if (!DA.GetData(0, ref reliefTypeInput))
                return;

            // Rejecting the value here, with a visible error, means the throwing default arm of
            // the switch below is not reached from this component.
            if (reliefTypeInput < -1 || reliefTypeInput > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Invalid relief type. Must be between -1 and 2 (inclusive).");
                return;
            }

            double reliefWidthOverrideInput = 0.0;
            if (!DA.GetData(1, ref reliefWidthOverrideInput))
                return;

            double reliefSetbackInput = 1.0;
            if (!DA.GetData(2, ref reliefSetbackInput))
                return;

            double innerReliefExtensionInput = 0.0;
            if (!DA.GetData(3, ref innerReliefExtensionInput))
                return;

            double circleRadiusOverrideInput = 0.0;
            if (!DA.GetData(4, ref circleRadiusOverrideInput))
                return;


            // The user-facing labels differ from the enum names: input 0 ("Flat") maps to Basic,
            // and 2 ("Rounded") maps to Circular.
            var reliefType = reliefTypeInput switch
            {
                0 => BendReliefType.Basic,
                1 => BendReliefType.Filleted,
                2 => BendReliefType.Circular,
                -1 => BendReliefType.None,
                _ => throw new ArgumentOutOfRangeException(nameof(reliefTypeInput), "Invalid relief type.")
            };

            // For example, Slot Width 0.0 or -1 gives ReliefWidthOverride = null, while 0.5 gives
            // 0.5. The setback is copied as given, even when it is zero or negative.
            var reliefOptions = new BendReliefOptions
            {
                Type = reliefType,
                ReliefWidthOverride = (reliefWidthOverrideInput > 0) ? reliefWidthOverrideInput : (double?)null,
                BendReliefSetback = reliefSetbackInput,
                InnerReliefExtensionOverride = (innerReliefExtensionInput > 0) ? innerReliefExtensionInput : (double?)null,
                CircleRadiusOverride = (circleRadiusOverrideInput > 0) ? circleRadiusOverrideInput : (double?)null
            };

            DA.SetData(0, reliefOptions);
        }
    }
}
