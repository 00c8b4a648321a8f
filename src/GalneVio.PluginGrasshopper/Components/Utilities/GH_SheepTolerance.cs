/*
 * Overrides the angle and absolute tolerances held by UnitSettings with this component's two
 * inputs. A solve first checks that the document holds no other copy of this component or of its
 * obsolete predecessor. It then validates both values, converts the angle to radians, pushes both
 * into UnitSettings and remembers them in _applied. The overrides live in UnitSettings rather than
 * on the component, so the lifecycle handlers clear them when the component is removed or its
 * document closes or unloads. When the document loads again, the handlers reapply the remembered
 * pair.
 */
using Grasshopper.Kernel;
using Rhino;
using Common;
using GalneVio.PluginGrasshopper.Components.OBSOLETE;
using System;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    public class GH_SheepTolerance : GH_Component
    {
        // A tolerance looks like this in degrees, which almost always means the value was
        // meant to be in radians.
        private const double RadiansLookingDegrees = 0.05;

        // What this component last applied, restored when its document is loaded again.
        private (double Angle, double Absolute)? _applied;

        public GH_SheepTolerance()
            : base(
                "Set Tolerances",
                "STol",
                "Sets the tolerances GalneVio uses. Meant for headless Rhino (for example rhino.compute), where there are no document tolerances. " +
                "Place at most one per document; it applies to every GalneVio operation in that document. " +
                "Without it, the Rhino document's tolerances are used, or 1° and 0.001 when there is no document.",
                "GalneVio",
                "Utilities")
        {
        }

        public override Guid ComponentGuid => new Guid("EFDEDB98-D067-4439-8A63-F5597CB98AC3");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Icons.Icon11();

        /// <summary>
        /// Whether the angle input is taken in radians rather than degrees. False for this
        /// component.
        /// </summary>
        protected virtual bool AngleInRadians => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Angle Tolerance",
                "ATol",
                "Angle tolerance in degrees for geometric calculations. Defaults to 1°.",
                GH_ParamAccess.item,
                1.0);

            pManager.AddNumberParameter(
                "Absolute Tolerance",
                "AT",
                "Absolute distance tolerance for geometric calculations, in document units. Defaults to 0.001.",
                GH_ParamAccess.item,
                0.001);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Status",
                "S",
                "The tolerances actually applied, so you can confirm what took effect.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Deleting the component drops both the remembered values and the overrides, so later
        /// operations see UnitSettings without any override.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _applied = null;
            UnitSettings.ClearOverrides();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);

            // Closing or unloading clears the overrides but keeps _applied, so the Loaded branch
            // below can restore the same values later; removal, by contrast, forgets them as well.
            if (context == GH_DocumentContext.Close || context == GH_DocumentContext.Unloaded)
            {
                UnitSettings.ClearOverrides();
            }
            else if (context == GH_DocumentContext.Loaded && _applied.HasValue)
            {
                // _applied has a value only once a solve has reached the apply step, so a
                // component that has never done so restores nothing here.
                var (angle, absolute) = _applied.Value;
                UnitSettings.SetAngleTolerance(angle);
                UnitSettings.SetAbsoluteToleranceOverride(absolute);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Only one tolerance component per document, counting obsolete versions too.
            var document = OnPingDocument();
            if (document != null)
            {
                // Each instance counts every match in the document, itself included. With two
                // present, both reach a count of 2 and both stop with the error, so neither
                // applies its values.
                int tolerancesInDocument = 0;
                foreach (var item in document.Objects)
                {
                    if (item is GH_SheepTolerance || item is OBSOLETE_GH_SheepTolerance_UntilV1_0)
                    {
                        tolerancesInDocument++;

                        if (tolerancesInDocument > 1)
                        {
                            AddRuntimeMessage(
                                GH_RuntimeMessageLevel.Error,
                                "Only one Set Tolerances component is allowed per Grasshopper document. Delete the extra ones.");
                            return;
                        }
                    }
                }
            }

            // Seeded with the current settings in the unit the input expects, then replaced by
            // whatever the inputs hold. A failed read stops the solve before anything is applied.
            double defaultAngle = AngleInRadians
                ? UnitSettings.AngleTolerance()
                : UnitSettings.AngleToleranceDegrees();
            double defaultAbsolute = UnitSettings.AbsoluteTolerance();

            if (!DA.GetData(0, ref defaultAngle))
            {
                return;
            }
            if (!DA.GetData(1, ref defaultAbsolute))
            {
                return;
            }

            // Zero or negative values stop here before UnitSettings or _applied change, so the
            // previously applied tolerances stay in effect.
            if (defaultAngle <= 0 || defaultAbsolute <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerances must be greater than zero.");
                return;
            }

            // The angle is held in radians from here on; for example, a degree input of 1 becomes
            // 1 × RadiansPerDegree. angleInDegrees converts it back for the warning and the status
            // text.
            double angleInRadians = AngleInRadians
                ? defaultAngle
                : defaultAngle * UnitSettings.RadiansPerDegree();
            double angleInDegrees = angleInRadians * UnitSettings.DegreesPerRadian();

            // An angle this small in degrees usually means the value was given in radians.
            if (!AngleInRadians && angleInDegrees < RadiansLookingDegrees)
            {
                // This is only a warning, and the tight value is still applied below. For example,
                // an input of 0.02 triggers it, while 0.05 does not.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"An angle tolerance of {angleInDegrees:G4}° is very tight. This input is in " +
                    "degrees: if the value is in radians, multiply it by 57.3.");
            }

            // UnitSettings always receives the angle in radians, whatever unit the input used.
            UnitSettings.SetAngleTolerance(angleInRadians);
            UnitSettings.SetAbsoluteToleranceOverride(defaultAbsolute);

            // Stored so that the Loaded document context can reapply exactly these values.
            _applied = (angleInRadians, defaultAbsolute);

            // The status reports the angle in both units, so a degree/radian mix-up is visible at
            // a glance.
            DA.SetData(
                0,
                $"Applied: angle {angleInRadians:G6} rad ({angleInDegrees:G6}°), " +
                $"absolute {defaultAbsolute:G6}.");
        }
    }
}
