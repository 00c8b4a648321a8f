/*
 * Turns a feature program into a flattened sheet in two stages. First it replays every non-skipped
 * feature in order to get the final sheet state. Then it hands that state's Brep to BrepFlattener,
 * with options taken from the program's parameters. Faults from both stages are collected into the
 * returned BuildResult rather than thrown; only a null program throws.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Nesting;
using Rhino;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Building;
using GalneVio.Core.Building.Results;

namespace Flattening
{
    /// <summary>
    /// Applies a build program's features in order and converts the resulting sheet Brep into a flattened sheet.
    /// </summary>
    internal sealed class SheetBuildConverter
    {
        public BuildResult BuildFromProgram(SheetBuildProgram program)
        {
            if (program == null)
            {
                throw new ArgumentNullException(StringTable.GetCachedString652());
            }

            List<BuildFault> features = new List<BuildFault>();
            // Starts null, so the first applied feature receives null as its parent.
            BrepFace2 state = null;
            foreach (SheetFeature feature in program.Features)
            {
                if (feature.IsSkipped)
                {
                    continue;
                }

                StepResult result = feature.ApplyTo(state);
                // Takes the step's model even when the step reported a fault, so that model feeds
                // the next feature.
                state = result.Model;

                if (result.Fault != null)
                {
                    features.Add(result.Fault);
                }
            }

            // Without a final state there is nothing to flatten, so the result carries neither
            // sheet nor Brep.
            if (state == null)
            {
                features.Add(new BuildFault(FeatureFaultKind.GeometryFailed, StringTable.GetCachedString653(), default, null));
                return new BuildResult(null, null, features);
            }

            // Build the flattened sheet Brep.
            Brep sheetBrep = state.Brep;

            Sheet nonManifoldResult = null;
            try
            {
                NonManifoldOptions options = program.Parameters.ToNonManifoldOptions();
                options.RootFace = state.RootFaceIndex;
                options.FlipOffset = program.Parameters.AllowOpenEdges;
                options.FlipBendDirection = program.Parameters.AllowOpenCorners;

                BrepFlattener builder = new BrepFlattener(sheetBrep, program.Parameters.Clearance, program.Parameters.Tolerance, options);
                nonManifoldResult = builder.Build();
            }
            catch (Exception ex)
            {
                // Any flattening exception becomes a ConversionFailed fault with the exception
                // message appended; the Brep is still returned alongside a null sheet.
                features.Add(new BuildFault(FeatureFaultKind.ConversionFailed, StringTable.GetCachedString654() + ex.Message, default, null));
            }

            return new BuildResult(nonManifoldResult, sheetBrep, features);
        }
    }
}
