using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.Utils;
using GalneVio.Core.Graph;
using GalneVio.Core.Classification;
using GalneVio.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GalneVio.Core.Domain
{
    /// <summary>
    /// Factory for creating Sheet instances from Brep geometry.
    /// Consolidates the common pattern of: Brep -> TopologyGraph -> TopologyClassifier -> Sheet
    /// </summary>
    public static class SheetFactory
    {
        /// <summary>
        /// Creates a fully initialized Sheet from a Brep with optional root face specification.
        /// </summary>
        /// <param name="brep">The input Brep geometry</param>
        /// <param name="rootFaceIndex">Optional specific root face index. -1 when no root face is specified.</param>
        /// <param name="mergeCoplanarFaces">if true, merge coplanar faces before processing</param>
        /// <returns>Fully initialized Sheet with classified topology</returns>
        public static Sheet CreateSheet(Brep brep, int rootFaceIndex = -1, bool mergeCoplanarFaces = false)
        {
            // A null brep is rejected before any preparation.
            ValidationHelpers.ThrowIfNull(brep, "VALIDATE_001", "Input brep cannot be null");

            // The prepared brep may be a different instance from the argument, and all later steps
            // use it.
            brep = PrepareInputBrep(brep, mergeCoplanarFaces, strict: true);

            // Create topology graph
            var graph = new TopologyGraph(brep, rootFaceIndex);

            // Classify topology
            var classifier = new TopologyGraphClassifierService(graph);
            // Analysis and validation are built after classification, so they see the classified
            // graph.
            classifier.Classify();

            // Compute analysis data
            SheetAnalyzer sheetAnalyzer = new(graph);

            // Validate the graph structure
            var validator = new TopologyValidator(graph);
            validator.Validate();

            // Initialize the sheet
            Sheet sheet = new();
            // A rootFaceIndex of -1 is passed through unchanged.
            sheet.Initialize(brep, graph, rootFaceIndex, sheetAnalyzer);

            return sheet;
        }

        /// <summary>
        /// Debug-only graph construction: builds and classifies the topology graph but does not
        /// compute the analysis data or create/validate a Sheet. When a classifier fails, the
        /// graph is returned in whatever classification state it reached so the failure can be
        /// visualized. Per-stage timings are recorded.
        /// </summary>
        public static TopologyGraph CreateGraphForDebug(
            Brep brep, int rootFaceIndex,
            out string failedClassifier, out Exception failure,
            out List<(string Name, double Milliseconds)> timings,
            bool mergeCoplanarFaces = false)
        {
            failedClassifier = null;
            failure = null;
            timings = new List<(string Name, double Milliseconds)>();

            ValidationHelpers.ThrowIfNull(brep, "VALIDATE_001", "Input brep cannot be null");

            // Repair always runs; coplanar merging only when mergeCoplanarFaces is set.
            // Structural problems do not throw in this mode.
            var sw = Stopwatch.StartNew();
            brep = PrepareInputBrep(brep, mergeCoplanarFaces, strict: false);
            sw.Stop();
            timings.Add(("(preprocess: repair + heal)", sw.Elapsed.TotalMilliseconds));

            sw = Stopwatch.StartNew();
            var graph = new TopologyGraph(brep, rootFaceIndex);
            sw.Stop();
            timings.Add(("(graph construction)", sw.Elapsed.TotalMilliseconds));

            var classifier = new TopologyGraphClassifierService(graph);
            // Unlike CreateSheet, no SheetAnalyzer or TopologyValidator runs here, so the graph is
            // only classified.
            classifier.ClassifyForDebug(out failedClassifier, out failure, out var classifierTimings);
            timings.AddRange(classifierTimings);

            return graph;
        }

        /// <summary>
        /// Validates an input Brep against the GalneVio sheet-metal requirements: a valid,
        /// watertight (solid) brep with faces, positive volume. Returns a detailed result with
        /// per-issue error codes and user-facing messages.
        /// </summary>
        public static ValidationResult ValidateSheetMetalBrep(Brep brep, double tolerance = -1)
        {
            // Any negative tolerance, including the default -1, means RhinoMath.ZeroTolerance. A
            // tolerance of 0 is kept.
            if (tolerance < 0) tolerance = RhinoMath.ZeroTolerance;

            // The When arguments are all evaluated before Build, so every check after the first
            // guards against a null brep. A null brep therefore reports only VALIDATE_001.
            return new ValidationBuilder()
                .When(brep == null, "VALIDATE_001", "Input brep cannot be null")
                .When(brep != null && !brep.IsValid, "GEOM_002",
                    "Input brep geometry is not valid. Run Rhino's 'Check' command to identify geometry issues.")
                .When(brep != null && !brep.IsSolid, "GEOM_003",
                    "Input brep is not a closed solid. Sheet metal requires a watertight volume with no open edges.")
                .When(brep != null && (brep.Faces == null || brep.Faces.Count == 0), "GEOM_004",
                    "Input brep has no faces. Sheet metal geometry must have surface faces.")
                .When(brep != null && brep.GetVolume() <= tolerance, "GEOM_005",
                    "Input brep has zero or negative volume. Ensure the geometry has positive interior volume.")
                .Build();
        }

        /// <summary>
        /// Prepares a user input Brep for processing:
        /// • invalid breps get a Repair() attempt; in strict mode a failed repair throws
        /// • in strict mode breps that are not closed solids are rejected
        /// • solid breps get split cylinder faces merged and reflex cylinder faces split
        /// • on request, coplanar faces are merged (after the cylinder handling); in strict mode
        ///   a brep that fails validation afterwards throws
        /// • outward solid orientation is enforced (flips inward-oriented input)
        ///
        /// In non-strict (Debug graph build) mode these failures are tolerated — the goal there is
        /// to visualize partial classification, not to guarantee a processable brep.
        /// </summary>
        private static Brep PrepareInputBrep(Brep brep, bool mergeCoplanarFaces, bool strict)
        {
            // Repair invalid geometry so conversion can proceed. A geometry is only adopted when
            // it is valid after the repair.
            if (!brep.IsValid)
            {
                // Repair runs on a copy, so a failed or still-invalid repair leaves the caller's
                // brep unchanged.
                Brep repaired = brep.DuplicateBrep();
                if (repaired.Repair(Tolerances.AbsoluteTolerance) && repaired.IsValid)
                {
                    // In non-strict mode a failed repair falls through and continues with the
                    // invalid original.
                    brep = repaired;
                }
                else if (strict)
                {
                    throw new InvalidGeometryException("GEOM_002",
                        "Input brep geometry is not valid and could not be repaired. Run Rhino's 'Check' command to identify the geometry issues.");
                }
            }

            if (strict && !brep.IsSolid)
            {
                throw new InvalidGeometryException("GEOM_001",
                    "Input brep is not a closed solid. Sheet metal requires a watertight volume with no open edges.");
            }

            // Cylinder handling runs only for solids, so in non-strict mode an open brep skips it.
            // Split faces are merged before reflex faces are split.
            if (brep.IsSolid)
            {
                brep = brep.MergeSplitCylinderFaces();
                brep = brep.SplitReflexCylinderFaces();
            }

            // Optional pre-processing: coplanar faces are merged into one face per plane.
            // Cylinder faces were handled above.
            if (mergeCoplanarFaces)
            {
                // This changes the brep in place. An open, valid input in non-strict mode arrives
                // here as the caller's own brep.
                brep.MergeCoplanarFaces(Tolerances.AbsoluteTolerance, RhinoMath.ToRadians(Tolerances.AngleToleranceDegrees));

                // Validation runs in both modes, but only strict mode acts on its result.
                ValidationResult postMergeValidation = ValidateSheetMetalBrep(brep, -1);
                if (strict && !postMergeValidation.IsValid)
                {
                    string errorSummary = postMergeValidation.GetErrorSummary();
                    throw new InvalidGeometryException("GEOM_MERGE_FAILED",
                        "Geometry became invalid after merging coplanar faces. " +
                        "Try disabling 'Merge Coplanar Faces' or simplifying the input geometry.\n" + errorSummary);
                }
            }

            // Flip inward-oriented solids so downstream topology code sees an outward-facing solid.
            if (brep.SolidOrientation == BrepSolidOrientation.Inward)
            {
                // Flip also works in place, under the same condition as the merge above.
                brep.Flip();
            }

            return brep;
        }
    }
}
