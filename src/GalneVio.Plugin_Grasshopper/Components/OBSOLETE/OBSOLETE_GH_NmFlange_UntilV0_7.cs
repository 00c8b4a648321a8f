/*
 * Builds a flange on one edge of a Brep. NmFeatureBuilder.GetEdgeByIndex looks up the edge by
 * index, and NmFeatureBuilder.CreateFlangeFeature receives it together with the height, an angle
 * in radians, start and end offsets and a flip flag. The component is hidden and computes
 * synchronously, writing either the resulting Brep or an error message for each iteration.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.FeatureCreation;
using System;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_NmFlange_UntilV0_7 : GH_Component
    {
        public OBSOLETE_GH_NmFlange_UntilV0_7()
          : base("None-Manifold Flange", "NMF",
              "Creates a flange feature on a non-manifold sheet object",
              "GalneVio", "Creation")
        { }

        public override Guid ComponentGuid => new Guid("56E2D672-1682-44F9-BD01-1460CD63ED33");

        protected override System.Drawing.Bitmap Icon => Properties.Resources.NmFlange;

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter(
                "Brep", "B",
                "Input Brep geometry to apply the flange feature",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Edge Index", "EI",
                "Index of the edge to apply the flange feature",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Flange Height", "FH",
                "Height of the flange feature",
                GH_ParamAccess.item);

            // Registered as an angle parameter, whose default of Pi/2 is in radians; the user can
            // switch the parameter to degrees, which SolveInstance handles.
            pManager.AddAngleParameter(
                "Angle", "A",
                "Angle of the flange feature in degrees",
                GH_ParamAccess.item, Math.PI / 2); // default value Pi/2

            // From Start and From End default to 0.0, which passes zero offsets at both ends of
            // the edge to the builder.
            pManager.AddNumberParameter(
                "From Start", "FS",
                "Distance from the start of the edge to begin the flange feature",
                GH_ParamAccess.item, 0.0);

            pManager.AddNumberParameter(
                "From End", "FE",
                "Distance from the end of the edge to end the flange feature",
                GH_ParamAccess.item, 0.0);

            pManager.AddBooleanParameter(
                "Flip", "F",
                "If true, flip the direction of the flange feature",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Flange", "F", "Resulting none-manifold flange", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            int edgeIndex = -1;
            double flangeHeight = 0.0;
            double angleRad = Math.PI / 2;
            double fromStart = 0.0;
            double fromEnd = 0.0;
            bool flip = false;

            // Each GetData call ends the iteration on failure; Brep, edge index and height have no
            // defaults, so leaving any of them unconnected leaves the output empty.
            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref edgeIndex)) return;
            if (!DA.GetData(2, ref flangeHeight)) return;
            if (!DA.GetData(3, ref angleRad)) return;
            if (!DA.GetData(4, ref fromStart)) return;
            if (!DA.GetData(5, ref fromEnd)) return;
            if (!DA.GetData(6, ref flip)) return;

            // In degree mode the value arrives as typed, for example 90, and becomes about 1.5708
            // radians here; in radian mode it is used as is, because the builder takes radians.
            if ((Params.Input[3] as Grasshopper.Kernel.Parameters.Param_Number).UseDegrees) { angleRad = Rhino.RhinoMath.ToRadians(angleRad); }

            try
            {
                // Any exception from the edge lookup or from the flange builder is caught below
                // and shown as an error, and the output stays empty.
                Brep featured = NmFeatureBuilder.CreateFlangeFeature(NmFeatureBuilder.GetEdgeByIndex(brep, edgeIndex), flangeHeight, angleRad, fromStart, fromEnd, flip);

                DA.SetData(0, featured);
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
            }
        }
    }
}
