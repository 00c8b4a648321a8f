/*
 * Builds a bend-correction compensation strategy from a table that arrives as four parallel number
 * lists, where index i of thickness, inner radius, angle and correction forms one row.
 * SolveInstance reads every input first. It then checks, in order, the flange measure, the list
 * lengths, emptiness and the fallback K range, and the first failure posts an error and leaves the
 * output unset. The virtual HasFlangeMeasure decides whether the Flange Measure input exists.
 * RegisterInputParams and SolveInstance both move Fallback K from index 5 to 4 when that input is
 * absent, so the two must stay in step. Exceptions thrown while building the strategy become error
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// Takes a press-brake correction table and produces a compensation strategy: for each
    /// thickness / inner-radius / angle / correction row it describes how much a bend's
    /// flange lengths must be trimmed. Wire its output into the Unroller.
    /// </summary>
    public class GH_BendCorrectionTable : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname and description, and the GalneVio / Unroller tab
        /// and panel where the component appears.
        /// </summary>
        public GH_BendCorrectionTable()
            : base("Bend Correction Table", "BCT",
                  "Builds an unroll compensation strategy from a press-brake correction table." +
                  " Each row describes one tooling and material combination: a thickness, an" +
                  " inner bend radius, a bend angle, and the length correction to apply." +
                  " The flat length of a bend is the sum of the adjacent flange lengths plus that" +
                  " correction, which is normally negative because real bends shorten the" +
                  " developed length. Each bend uses the rows measured at its thickness and inner" +
                  " radius, interpolated along the angle. A bend with no rows at its thickness and" +
                  " radius fails to unroll. Wire the output into the Unroller's Compensation" +
                  " Strategy input.",
                  "GalneVio", "Unroller")
        { }

        /// <summary>
        /// Grasshopper matches saved definitions to this component by this GUID, so changing it
        /// orphans every placed instance.
        /// </summary>
        public override Guid ComponentGuid => new Guid("707AB3C3-792A-407C-8A88-5826C14FAC86");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon01();

        /// <summary>
        /// Secondary exposure puts the component in the second group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // A table of numbers has no view.
        public override bool IsPreviewCapable => false;

        /// <summary>
        /// Whether this component offers the Flange Measure input.
        /// </summary>
        protected virtual bool HasFlangeMeasure => true;

        /// <summary>
        /// Input order fixes the indices SolveInstance reads: the four lists at 0 to 3, Flange
        /// Measure at 4 when present, and Fallback K always last.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Thickness", "T",
                "Material thickness for each table row, in document units. Together with Inner" +
                " Radius this picks the row used for a bend.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Inner Radius", "R",
                "Inner bend radius for each table row, in document units. This usually matches" +
                " your punch radius for the row's tooling.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Angle", "A",
                "Bend angle for each table row, in degrees. Many press-brake tables sample" +
                " every 5° from a small angle up to 180°.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Correction", "C",
                "Length correction for each table row, in document units. Added to the sum of" +
                " the adjacent flange lengths to obtain the flat-pattern length for the bend;" +
                " real bends shorten the developed length, so values are typically negative." +
                " These four lists (T, R, A, C) are read in parallel: index i defines one row" +
                " of the table.",
                GH_ParamAccess.list);
            // When a subclass turns this off, the parameter is never registered and Fallback K
            // moves to index 4.
            if (HasFlangeMeasure)
            {
                // Named so the value reads as a word in the panel.
                var measure = new Param_Integer();
                // Named values let the integers 0 and 1 show as words; the enum casts keep them
                // equal to the values SolveInstance validates.
                measure.AddNamedValue("Virtual Sharp", (int)FlangeMeasure.VirtualSharp);
                measure.AddNamedValue("DIN 6935", (int)FlangeMeasure.Din6935);
                // Persistent data makes an unwired input deliver DIN 6935 rather than nothing.
                measure.PersistentData.Append(new GH_Integer((int)FlangeMeasure.Din6935));
                pManager.AddParameter(measure, "Flange Measure", "FM",
                    "Where the table's flange lengths are measured to. DIN 6935 (1, the default):" +
                    " to the virtual sharp below 90° and to the outside tangent of the bend from" +
                    " 90° on, as in Jorns and HiCAD tables. Virtual Sharp (0): to the virtual sharp" +
                    " at every angle, as in US bend deduction tables.",
                    GH_ParamAccess.item);
            }
            pManager.AddNumberParameter("Fallback K", "FB",
                "K-factor for folds under 0.5° or over 179°, where a correction cannot be" +
                " turned into a K-factor. Leave empty: folds under 0.5° then get no" +
                " correction, and folds over 179° fail. Flattened hems are not affected: they" +
                " use the hem allowance.",
                GH_ParamAccess.item);
            // ParamCount - 1 targets Fallback K at whichever index it landed on, so leaving it
            // empty raises no missing-input warning and GetData simply returns false.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "Compensation strategy backed by this correction table. Wire it into the" +
                " Unroller's compensation input to use these values when flattening the sheet.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var thicknesses = new List<double>();
            var innerRadii = new List<double>();
            var angles = new List<double>();
            var corrections = new List<double>();

            // A missing list ends the solve with no output and no error of its own.
            if (!DA.GetDataList(0, thicknesses)) return;
            if (!DA.GetDataList(1, innerRadii)) return;
            if (!DA.GetDataList(2, angles)) return;
            if (!DA.GetDataList(3, corrections)) return;

            // Without the Flange Measure input the fallback follows the four lists and the
            // measure stays Virtual Sharp.
            int next = 4;
            // Virtual Sharp stands when the input is absent; when the input exists, a read that
            // yields nothing also leaves this value in place, because the return of GetData is not
            // checked.
            int measure = (int)FlangeMeasure.VirtualSharp;
            if (HasFlangeMeasure)
            {
                DA.GetData(4, ref measure);
                next = 5;
            }

            double fallback = 0.0;
            // An empty fallback becomes null rather than 0.0, so the strategy can tell 'no
            // fallback' from a K-factor of zero.
            double? constantK = DA.GetData(next, ref fallback) ? fallback : (double?)null;

            // Casting any integer to an enum succeeds in C#, so a value such as 2 is only caught
            // here.
            if (!Enum.IsDefined(typeof(FlangeMeasure), measure))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Flange Measure must be 0 (Virtual Sharp) or 1 (DIN 6935).");
                return;
            }

            // Rows are matched by index, so every list must be the same length; for example T=4,
            // R=4, A=4, C=3 stops here and reports all four counts.
            if (thicknesses.Count != innerRadii.Count ||
                thicknesses.Count != angles.Count ||
                thicknesses.Count != corrections.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"All four lists must have the same length. Got T={thicknesses.Count}, " +
                    $"R={innerRadii.Count}, A={angles.Count}, C={corrections.Count}.");
                return;
            }
            // Checked after the length test, so reaching here means all four lists are empty.
            if (thicknesses.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Bend correction table cannot be empty.");
                return;
            }
            // Both ends are accepted: 0.0 and 1.0 pass, 1.01 fails.
            if (constantK.HasValue && (constantK.Value < 0.0 || constantK.Value > 1.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Fallback K must be between 0 and 1.");
                return;
            }

            // The strategy constructor may throw on the table's contents; its message becomes the
            // component error and no output is set.
            try
            {
                var strategy = new BendCorrectionTableStrategy(
                    thicknesses, innerRadii, angles, corrections,
                    (FlangeMeasure)measure, constantK);
                DA.SetData(0, strategy);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }
    }
}
