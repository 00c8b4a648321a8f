/*
 * Builds a K-factor-by-angle lookup strategy from parallel lists of angles and K-factors, an
 * optional fallback K and an interpolation switch. SolveInstance validates the fallback before
 * reading the switch. It then checks the list lengths, and for each row the angle range, the K
 * range and a duplicate angle. The first failure posts an error and leaves the output unset.
 * Duplicates are judged on angles rounded to four decimals, while the dictionary keeps the angles
 * exactly as entered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// Takes a K-factor table and produces a compensation strategy. Wire the output into
    /// the Unroller.
    /// </summary>
    public class GH_KFactorTable : GH_Component
    {
        /// <summary>
        /// Secondary exposure puts the component in the second group of its panel.
        /// </summary>
        public override GH_Exposure Exposure { get; } = GH_Exposure.secondary;
        public GH_KFactorTable()
            : base("K-Factor Table (By Angle)", "KFT",
                  "Maps bend angle to K-factor using a lookup table, for materials whose neutral" +
                  " axis shifts with the angle. Supply parallel lists of angles (in degrees) and" +
                  " K-factors, optionally interpolating between entries. Wire the output into the" +
                  " Unroller's Compensation Strategy input. Use K-Factor Table (By Angle +" +
                  " Direction) if the material behaves differently folding up versus down.",
                  "GalneVio", "Unroller")
        { }

        public override Guid ComponentGuid => new Guid("92AAE2BD-32D3-449C-80A2-33E95AF42B24");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon05Alt();

        // A lookup table has no view to preview.
        public override bool IsPreviewCapable { get; } = false;

        /// <summary>
        /// Indices used by SolveInstance: angles at 0, K-factors at 1, the fallback at 2 and the
        /// interpolation switch at 3.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle", "A",
                "Bend angle in degrees (0-360°).",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("K Factor", "K",
                "Neutral axis position (0-1), where 0 is the inside surface and 0.5 is" +
                " mid-thickness.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Fallback", "FB",
                "K-factor for an angle inside the table that matches no row while interpolation" +
                " is off. Leave empty to make such a bend fail instead. An angle outside the" +
                " table always fails.",
                GH_ParamAccess.item);
            // Targets the fallback just added, so an empty fallback is not a missing-input
            // warning.
            pManager[pManager.ParamCount - 1].Optional = true;
            // Defaults to false, so an unwired switch means exact matches or the Fallback.
            pManager.AddBooleanParameter("Allow Interpolation", "AI",
                "If true, interpolate between table entries for angles that aren't listed;" +
                " otherwise use the Fallback.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "Compensation strategy backed by this K-factor table. Wire into the Unroller's" +
                " Compensation Strategy input.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var angles = new List<double>();
            var kFactors = new List<double>();
            double fallbackK = 0.0;
            bool hasFallback;
            bool allowInterpolation = false;

            if (!DA.GetDataList(0, angles)) return;
            if (!DA.GetDataList(1, kFactors)) return;
            // False when the optional input is empty; fallbackK then stays 0.0 but goes unused,
            // since the strategy receives null.
            hasFallback = DA.GetData<double>(2, ref fallbackK);

            // Checked only when a fallback was given; 0 and 1 themselves pass.
            if (hasFallback && (fallbackK < 0.0 || fallbackK > 1.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Fallback must be a K-factor between 0 and 1.");
                return;
            }

            // The switch has a default of false, so this read normally succeeds; if no value
            // arrives, the solve stops.
            if (!DA.GetData(3, ref allowInterpolation)) return;

            // Rows pair by index; the message reports both counts, e.g. 5 angles and 4 K-factors.
            if (angles.Count != kFactors.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Angle and K Factor need the same number of values." +
                    $" Got {angles.Count} angles and {kFactors.Count} K-factors.");
                return;
            }

            var table = new Dictionary<double, double>();
            // Holds rounded angles apart from the table, so near-identical entries are caught even
            // though the table keys are unrounded.
            var seenAngles = new HashSet<double>();
            for (int i = 0; i < angles.Count; i++)
            {
                // Both ends are inclusive, so 0 and 360 are accepted.
                if (angles[i] < 0.0 || angles[i] > 360.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Angle must be between 0 and 360 degrees.");
                    return;
                }
                if (kFactors[i] < 0.0 || kFactors[i] > 1.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Every K-factor must be between 0 and 1.");
                    return;
                }
                // Dictionary indexing silently keeps the last duplicate instead of
                // erroring, which is the opposite of what a user wants.
                if (!seenAngles.Add(Math.Round(angles[i], 4)))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"The table has two rows for angle {angles[i]}°. Remove one.");
                    return;
                }
                // The raw angle is the key; because the rounded values are already unique, this
                // assignment never overwrites an earlier row. For example, 45.00001 then 45.00002
                // both round to 45.0, and the second stops at the duplicate check.
                table[angles[i]] = kFactors[i];
            }

            // An empty fallback reaches the strategy as null rather than 0.0.
            var strategy = new LookupTableKFactorStrategy(table, hasFallback ? fallbackK : (double?)null, allowInterpolation, false);
            DA.SetData(0, strategy);
        }
    }
}
