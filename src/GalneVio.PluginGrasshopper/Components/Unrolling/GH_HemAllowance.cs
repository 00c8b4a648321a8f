/*
 * Wraps an ordinary-bend compensation strategy in a HemAllowanceFunctionStrategy whose allowance
 * for a hem is the chosen multiple of material thickness. SolveInstance reads the generic
 * Compensation Strategy input and the Allowance, and rejects allowances of zero or less.
 * TryResolveInner then turns the supplied object into an inner strategy. Nothing plugged in gives
 * a constant K of 0.45, an existing strategy is used as is, and a number or numeric text between 0
 * and 1 becomes a constant K. Any other value posts an error and leaves the output empty.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// Adds a <see cref="HemAllowanceFunctionStrategy"/> in front of another compensation
    /// strategy, so a hem grows by your allowance instead of being developed from a radius it does not
    /// have yet.
    /// </summary>
    public class GH_HemAllowance : GH_Component
    {
        public GH_HemAllowance()
            : base("Hem Allowance", "HA",
                   "Sets how much a hem adds to the flat pattern. A hem is pressed flat, so it" +
                   " has no real bend radius and cannot be developed like an ordinary bend." +
                   " It gets a fixed allowance instead, and presses differ on that value." +
                   " Only flattened hems use it (inner radius up to half the thickness)." +
                   " Teardrop and rolled hems keep a real radius and unroll like ordinary bends." +
                   " Use this if your hems come out consistently long or short." +
                   " Wire a compensation strategy in and the result into the Unroller." +
                   " Ordinary bends are unchanged.",
                   "GalneVio", "Unroller")
        { }

        public override Guid ComponentGuid => new Guid("5C0A9E4B-3D7F-4A16-9E28-1B6F4D2C8A73");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon14Alt();

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // A modifier on top of a strategy: it adds nothing that can be drawn.
        public override bool IsPreviewCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "How ordinary bends are compensated: a K-factor, or the output of another" +
                " compensation component. Leave empty to use a K-factor of 0.45.",
                GH_ParamAccess.item);
            // Optional so an unwired input falls through to the 0.45 default instead of raising a
            // missing-input warning.
            pManager[0].Optional = true;
            // The value is a multiple of thickness, not a length, so one setting serves every
            // gauge.
            pManager.AddNumberParameter("Allowance", "A",
                "What one hem adds to the flat, as a multiple of material thickness." +
                " So 2.793 on 1 mm material adds 2.793 mm. Presses vary: measured machines" +
                " range from about 1.9 to 2.8. To find yours, bend a sample and compare" +
                " the blank to the finished part.",
                GH_ParamAccess.item, 2.793);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "The same compensation, now with your hem allowance. Wire into the Unroller.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var supplied = new GH_ObjectWrapper();
            // What is plugged in decides how the rest is computed, so a value of the wrong
            // type has no single right answer and is refused.
            DA.GetData(0, ref supplied);

            double fraction = 2.793;
            if (!DA.GetData(1, ref fraction)) return;
            // Zero and negatives are refused, so a bend-deduction value such as -1.5 wired here by
            // mistake stops with an error.
            if (fraction <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Allowance must be greater than zero, not {fraction:0.###}. A hem adds length to " +
                    "the flat. Bend deductions are negative and do not belong here.");
                return;
            }

            // The wrapper's underlying value, or null when nothing arrived, is matched by type in
            // TryResolveInner; on failure that method has already posted the error.
            if (!TryResolveInner(supplied?.ScriptVariable(), out var inner)) return;

            // The lambda captures fraction and scales it by each hem's thickness: 2.793 on 1.5 mm
            // material gives 4.1895 mm.
            DA.SetData(0, new HemAllowanceFunctionStrategy(inner, t => fraction * t));
        }

        /// <summary>
        /// Returns true with a usable strategy, or false with inner set to null after posting an
        /// error; cases are tried from top to bottom.
        /// </summary>
        private bool TryResolveInner(object supplied, out IBendCompensationStrategy inner)
        {
            switch (supplied)
            {
                // Nothing plugged in: the ordinary-bend default of 0.45.
                case null:
                    inner = new ConstantKFactorStrategy(0.45);
                    return true;
                // A strategy built by another component: put the allowance in front of it.
                case IBendCompensationStrategy strategy:
                    inner = strategy;
                    return true;
                // Only K-factors from 0 to 1 inclusive qualify; 1.2 falls through to the error.
                case GH_Number number when number.Value >= 0.0 && number.Value <= 1.0:
                    inner = new ConstantKFactorStrategy(number.Value);
                    return true;
                // Text is parsed with the current culture, so '0.4' only reads as 0.4 where the
                // period is the decimal separator; the result then faces the same 0 to 1 range.
                case GH_String text when double.TryParse(
                        text.Value, out var k) && k >= 0.0 && k <= 1.0:
                    inner = new ConstantKFactorStrategy(k);
                    return true;
            }

            // Reached by every other type and by out-of-range numbers or text.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Compensation Strategy must be a K-factor between 0 and 1, or the output of a" +
                " compensation component. Leave it empty for 0.45.");
            inner = null;
            return false;
        }
    }
}
