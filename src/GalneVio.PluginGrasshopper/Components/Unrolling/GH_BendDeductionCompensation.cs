/*
 * Turns two parallel lists of bend deductions and angles into an angle-to-deduction dictionary. It
 * hands that dictionary, with the strict flag and an optional fallback K, to a
 * BendDeductionStrategy. Each row is checked for angle range, the sign of its deduction and a
 * duplicate angle before it is added, and the first bad row stops the solve with an error and no
 * output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// Takes a bend deduction table and produces a compensation strategy. Wire the output
    /// into the Unroller.
    /// </summary>
    public class GH_BendDeductionCompensation : GH_Component
    {
        // Kept out of the toolbar.
        public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;
        /// <summary>
        /// Registers names, description and the GalneVio / Unroller placement; the hidden exposure
        /// set above keeps it off the panel.
        /// </summary>
        public GH_BendDeductionCompensation()
            : base("Bend Deduction Compensation", "BDC",
                  "Builds a compensation strategy from a bend deduction table: one bend" +
                  " deduction per bend angle, measured to the virtual sharp." +
                  " Wire the output into the Unroller's Compensation Strategy input.",
                  "GalneVio", "Unroller")
        { }

        public override Guid ComponentGuid => new Guid("0C85E837-6B67-4DB5-948D-5B9E493867A0");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon01();

        // A lookup table has no view to preview.
        public override bool IsPreviewCapable { get; } = false;

        /// <summary>
        /// Inputs are read by position: deductions at 0, angles at 1, the strict flag at 2 and the
        /// fallback at 3.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Bend Deduction", "BD",
                "Bend deduction for each table row, in document units." +
                " Read in parallel with Angle.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Angle", "A",
                "Bend angle for each table row, in degrees.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Strict Mode", "SM",
                "On: a bend angle with no exact row fails. Off: values between rows are" +
                " interpolated.",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Fallback to Constant K", "C",
                "K-factor for folds under 0.5° or over 179°, where a deduction cannot be" +
                " turned into a K-factor. Leave empty: folds under 0.5° then get no" +
                " correction, and folds over 179° fail.",
                GH_ParamAccess.item);
            // Only the fallback is optional; leaving it empty passes null to the strategy instead
            // of a K-factor.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "Compensation strategy backed by this bend deduction table. Wire into the" +
                " Unroller's Compensation Strategy input.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var bendDeduction = new List<double>();
            var angles = new List<double>();
            // The parameter's default of false overwrites this seed whenever GetData delivers a
            // value; it stays true only if no value arrives.
            bool strictMode = true;
            double fallbackK = 0.0;

            if (!DA.GetDataList(0, bendDeduction)) return;
            if (!DA.GetDataList(1, angles)) return;
            DA.GetData(2, ref strictMode);

            bool hasFallback = DA.GetData(3, ref fallbackK);
            double? constantK = hasFallback ? fallbackK : (double?)null;

            // Rows pair by index, so three deductions with two angles stop here.
            if (bendDeduction.Count != angles.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Bend Deduction and Angle need the same number of values.");
                return;
            }

            // Keys are exact doubles: 90 and 90.0000001 count as different rows, unlike the
            // K-factor table components, which compare rounded angles.
            var table = new Dictionary<double, double>();
            for (int i = 0; i < bendDeduction.Count; i++)
            {
                // Both ends are inclusive, so 0 and 360 are accepted.
                if (angles[i] < 0.0 || angles[i] > 360.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Angle must be between 0 and 360 degrees.");
                    return;
                }
                // Zero is allowed; only a negative deduction is refused.
                if (bendDeduction[i] < 0.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Bend deduction cannot be negative.");
                    return;
                }
                // Dictionary indexing silently keeps the last duplicate instead of
                // erroring, which is the opposite of what a user wants.
                if (table.ContainsKey(angles[i]))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"The table has two rows for angle {angles[i]}°. Remove one.");
                    return;
                }
                // Add would throw on a duplicate key; the check above turns that case into a
                // readable message instead.
                table.Add(angles[i], bendDeduction[i]);
            }

            var strategy = new BendDeductionStrategy(table, constantK, strictMode);

            DA.SetData(0, strategy);
        }
    }
}
