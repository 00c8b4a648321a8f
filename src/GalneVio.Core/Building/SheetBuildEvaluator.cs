/*
 * Evaluates a build program by running each unsuppressed feature's Apply in list order, passing
 * the BuildState from one feature to the next and collecting any faults. The final working brep is
 * then handed, with the program globals and root face index, to NonManifoldToSheetConverter.
 * Conversion exceptions are caught and recorded as a ConversionFailed fault instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using GalneVio.Core.Building.Features;
using GalneVio.Core.Building.Results;
using GalneVio.Core.Building.State;
using GalneVio.Core.Creation.NonManifoldConversion;
using GalneVio.Core.Domain;
using RhBrep = Rhino.Geometry.Brep;

namespace GalneVio.Core.Building
{
    /// <summary>
    /// Evaluates a <see cref="SheetBuildProgram"/> feature by feature (suppressed features
    /// skipped), then converts the final working brep to a Sheet. Returns a
    /// <see cref="BuildResult"/> with collected faults rather than throwing.
    /// </summary>
    public sealed class SheetBuildEvaluator
    {
        public BuildResult Build(SheetBuildProgram program)
        {
            if (program == null) throw new ArgumentNullException(nameof(program));

            var faults = new List<FeatureFault>();
            // Stays null until a feature returns a state, normally the base surface feature at
            // index 0.
            BuildState state = null;

            foreach (SheetFeature feature in program.Features)
            {
                if (feature.Suppressed) continue;

                FeatureApplyResult applied = feature.Apply(state);
                // The returned state is taken even when the feature also reported a fault.
                state = applied.State;
                if (applied.Fault != null) faults.Add(applied.Fault);
            }

            if (state == null)
            {
                faults.Add(new FeatureFault(FeatureFaultKind.GeometryFailed, "No base surface produced a working model."));
                return new BuildResult(null, null, faults);
            }

            RhBrep resultBrep = state.WorkingBrep;

            Sheet sheet = null;
            try
            {
                NonManifoldPreprocessorOptions opts = program.Globals.ToPreprocessorOptions();
                // The converter gets a duplicate, so the resultBrep returned in the BuildResult is
                // a separate object from the one being converted.
                var converter = new NonManifoldToSheetConverter(
                    resultBrep.DuplicateBrep(),
                    program.Globals.Thickness,
                    program.Globals.BendRadius,
                    opts,
                    state.RootFaceIndex,
                    program.Globals.FlipOffset,
                    program.Globals.FlipBendDirection);
                sheet = converter.ConvertToSheet();
            }
            catch (Exception ex)
            {
                faults.Add(new FeatureFault(
                    FeatureFaultKind.ConversionFailed,
                    "Final non-manifold-to-sheet conversion failed: " + ex.Message));
            }

            // When conversion threw, sheet is still null here, but the working brep and all faults
            // are returned.
            return new BuildResult(sheet, resultBrep, faults);
        }
    }
}
