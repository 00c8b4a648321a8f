/*
 * Builds an angle-to-K-factor table from two parallel number lists and outputs it as a single item
 * wrapped in Goo_KFactorTable. Every solve first posts an error message pointing users elsewhere.
 * It then checks that the lists match in length and that each value lies in range. The first
 * failing check posts a warning and leaves the output empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GalneVio.Core;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_KFactorByAngle_UntilV0_3 : GH_Component
    {
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar.
        /// </summary>
        public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

        public OBSOLETE_GH_KFactorByAngle_UntilV0_3()
          : base("K Factor By Angle", "KFBA",
              "Structure for mapping different K factors to angle. The more values the better the interpolation",
              "GalneVio", "Unroller")
        {
        }

        protected override Bitmap Icon
        {
            get
            {
                return Icons.Icon05Alt();
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("80E06D9F-D8D8-4F4A-B129-27C127692DAB"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle", "A", "Angle in degrees",GH_ParamAccess.list);
            pManager.AddNumberParameter("K Factor", "K", "K Factor", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("K Factor Interpolator", "KFI", "K Factor Interpolator",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The error message is added before any input is read, so it appears even when the
            // inputs are missing, and solving still continues below it.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Use the Direction-Sensitive K-Factor or the KFactorTableDirection");
            var angles = new List<double>();
            var kFactors = new List<double>();

            if (!DA.GetDataList(0, angles)) return;
            if (!DA.GetDataList(1, kFactors)) return;

            // Angles and K factors are paired by position, so a length mismatch, e.g. 3 angles
            // against 2 factors, stops before any table is built.
            if (angles.Count != kFactors.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "The number of angles and K factors must be the same");
                return;
            }

            for (int i = 0; i < angles.Count; i++)
            {
                if (angles[i] < 0 || angles[i] > 360)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Angles must be between 0 and 180 degrees, not {angles[i]}");
                    return;
                }
            }

            for (int i = 0; i < kFactors.Count; i++)
            {
                // The range is inclusive: 0 and 0.5 pass, while 0.51 or -0.1 stop the solve with
                // no output.
                if (kFactors[i] < 0 || kFactors[i] > 0.5)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "K factors must be between 0 and 0.5");
                    return;
                }
            }

            Goo_KFactorTable kFactorTable = new Goo_KFactorTable(angles, kFactors);
            DA.SetData(0, kFactorTable);


        }
    }

}
