/*
 * Builds a Sheet from thin surface geometry by reading five required inputs and three optional
 * ones, packing the relief and hem settings into a NonManifoldOptions, and passing them with
 * thickness, bend radius and root face to BrepFlattener. SolveInstance runs in two passes: in the
 * pre-solve pass it queues Compute as a background task, or a null placeholder when a required
 * input is missing, and in the later pass it collects that task's SolveResults or computes on the
 * spot. Compute catches every exception and turns its message into an error, so failures reach the
 * canvas as runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Flattening;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    /// <summary>
    /// Grasshopper component that converts non-manifold sheet metal geometry
    /// into manifold geometry, bends, hems, and other features.
    /// </summary>
    public partial class GH_NonManifoldToSheet : GH_TaskCapableComponent<GH_NonManifoldToSheet.SolveResults>
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="GH_NonManifoldToSheet"/> component.
        /// </summary>
        public GH_NonManifoldToSheet()
            : base(
                "Non-Manifold To Sheet",
                "NMTS",
                "Builds a Sheet from thin surface geometry, the most flexible way to create one. "
                    + "Sharp edges between surfaces become bends, the surfaces are offset by the "
                    + "material thickness to form a solid, and hems and reliefs are added. Start "
                    + "from joined surfaces with no thickness or fillets.",
                "GalneVio",
                "Creation"
            ) { }

        /// <summary>
        /// Gets the unique component identifier.
        /// </summary>
        public override Guid ComponentGuid =>
            new("B6D3F2A8-4C1E-4E7B-9A05-7F2C8D1E3B64");

        /// <summary>
        /// The Icon.
        /// </summary>
        protected override Bitmap Icon => Icons.Icon07Alt();

        /// <summary>
        /// Index that SolveInstance reads the root face from; 8 matches the eight shared inputs at
        /// 0 to 7 followed by the root face, so an override must match where the root face is
        /// actually registered.
        /// </summary>
        protected virtual int RootFaceInput => 8;

        /// <summary>
        /// Registers component input parameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Order matters: the shared inputs take indices 0 to 7, so the root face registered
            // next lands at 8.
            RegisterSharedInputs(pManager);
            RegisterRootFace(pManager);
        }

        /// <summary>
        /// Registers inputs at fixed positions that SolveInstance and ProcessOptionalParameters
        /// read by number, so inserting or reordering a parameter here shifts every later index.
        /// </summary>
        protected static void RegisterSharedInputs(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter(
                "Brep",
                "B",
                "Joined surfaces to convert into a sheet, with no thickness, fillets, or bends.",
                GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                "Thickness",
                "T",
                "Material thickness the surface is offset by, in document units. Must be above zero.",
                GH_ParamAccess.item,
                1.0
            );
            pManager.AddNumberParameter(
                "Bend Radius",
                "BR",
                "Inner radius of the bend made at each sharp edge, in document units. Edge reliefs "
                    + "need a radius above zero: for 0, set the edge relief Shape to None.",
                GH_ParamAccess.item,
                1.0
            );
            pManager.AddBooleanParameter(
                "Flip Offset",
                "FO",
                "If true, the thickness goes to the other side of the surface. "
                    + "The bend direction stays as it is.",
                GH_ParamAccess.item,
                false
            );
            pManager.AddBooleanParameter(
                "Flip Bend Direction",
                "FBD",
                "If true, reverses which way the bends count as bent, up or down. "
                    + "The thickness stays on the same side.",
                GH_ParamAccess.item,
                false
            );
            pManager.AddNumberParameter(
                "Hem Detection Widths",
                "HDW",
                "A hem is detected where two parallel edges sit this far apart, in document units. "
                    + "For each width given, (width - 2 * thickness) is also tried when it is above "
                    + "zero. Empty makes no hems.",
                GH_ParamAccess.list
            );
            pManager.AddGenericParameter(
                "Edge Relief Options",
                "ERO",
                "How the relief slots at the ends of bend lines are cut. Empty cuts Basic "
                    + "reliefs with automatic sizes. Use the Edge Relief Options component to "
                    + "change them.",
                GH_ParamAccess.item
            );
            pManager.AddGenericParameter(
                "Corner Relief Options",
                "CRO",
                "How corners are relieved, and the seams that open closed corners. Empty cuts "
                    + "no corner relief. Wire in the Corner Relief Options component to cut one "
                    + "at every corner.",
                GH_ParamAccess.item
            );

            // Hem widths, edge relief and corner relief may be left unwired;
            // ProcessOptionalParameters then falls back to an empty list or default option
            // objects.
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected static void RegisterRootFace(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter(
                "Root Face",
                "RF",
                "Index of the face the sheet is built outwards from. -1 picks the largest face (the "
                    + "lowest index on a tie).\n\nIf conversion fails because an opposite face could not "
                    + "be found, the root face is likely a narrow strip such as a hem. Pick a large, "
                    + "flat face instead.",
                GH_ParamAccess.item,
                0
            );

            // ParamCount - 1 is the parameter just added, so the root face is made optional
            // wherever it lands.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        /// <summary>
        /// Registers component output parameters.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Sheet(),
                "Sheet",
                "S",
                "The resulting structured Sheet object.",
                GH_ParamAccess.item
            );
        }

        /// <summary>
        /// Only the pre-solve pass queues tasks, so this adds a null placeholder there, giving this
        /// iteration an entry in TaskList even though nothing is computed; in the later pass it
        /// does nothing.
        /// </summary>
        private void SkipTask()
        {
            if (InPreSolve)
            {
                TaskList.Add(null);
            }
        }

        /// <summary>
        /// Main solve method for the component.
        /// </summary>
        /// <param name="DA">
        /// Grasshopper data access container used to retrieve inputs
        /// and assign outputs.
        /// </param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? brep = null;
            double thickness = 1.0;
            double bendRadius = 1.0;
            bool flipOffset = false;
            bool flipBendDirection = false;
            // Stays 0 when the root-face input yields no data, since its GetData result is not
            // checked.
            int rootFace = 0;

            // Each required input ends the iteration on failure, in both passes, before any
            // options are built.
            if (!DA.GetData(0, ref brep))
            {
                SkipTask();
                return;
            }

            if (!DA.GetData(1, ref thickness))
            {
                SkipTask();
                return;
            }

            if (!DA.GetData(2, ref bendRadius))
            {
                SkipTask();
                return;
            }

            if (!DA.GetData(3, ref flipOffset))
            {
                SkipTask();
                return;
            }

            if (!DA.GetData(4, ref flipBendDirection))
            {
                SkipTask();
                return;
            }

            // Read before the pass check so the pre-solve task and the synchronous fallback build
            // identical options from the same inputs.
            var (hemWidths, reliefOptions, cornerOptions ) = ProcessOptionalParameters(DA, thickness);
            DA.GetData(RootFaceInput, ref rootFace);

            // A fresh options object per iteration matters because Compute writes RootFace and the
            // flip flags onto it, so each task changes only its own instance.
            var nmPreprocessorOptions = new NonManifoldOptions
            {
                EdgeReliefOptions = reliefOptions,
                CornerReliefOptions = cornerOptions,
                HemDetectionWidths = hemWidths
            };

            if (InPreSolve)
            {
                // The lambda captures this iteration's locals, so later iterations cannot change
                // what the queued task computes with.
                Task<SolveResults> task = Task.Run(
                    () => Compute(brep!, thickness, bendRadius, flipOffset, flipBendDirection,
                        nmPreprocessorOptions, rootFace),
                    CancelToken
                );

                TaskList.Add(task);
                return;
            }

            // Retrieve task results.
            if (!GetSolveResults(DA, out SolveResults? results))
            {
                // When no background result is available for this iteration, the same conversion
                // runs synchronously on the current thread.
                results = Compute(
                    brep!,
                    thickness,
                    bendRadius,
                    flipOffset,
                    flipBendDirection,
                    nmPreprocessorOptions,
                    rootFace
                );
            }

            if (results == null)
                return;

            // Display warnings.
            if (results.Warning != null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    results.Warning
                );
            }

            // Display errors.
            if (results.Error != null)
            {
                // An error does not stop the Sheet check below, but Compute assigns Sheet only
                // when Build returns, so a failed run sets no output.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    results.Error
                );
            }

            // Assign successful result.
            if (results.Sheet != null)
            {
                DA.SetData(0, results.Sheet);
            }
        }

        /// <summary>
        /// Processes optional parameters, returning default values if not set.
        /// </summary>
        private (List<double>, EdgeReliefOptions, CornerReliefOptions) ProcessOptionalParameters(IGH_DataAccess DA, double thickness)
        {
            // Stays empty when the input is unwired, which gives the flattener no hem widths.
            var hemDetectionWidths = new List<double>();

            // Each width is also tried with twice the thickness taken off, when that stays above zero.
            if (DA.GetDataList(5, hemDetectionWidths))
            {
                // Originals go first and derived widths are appended, so with thickness 1 the
                // input [5, 1.5] becomes [5, 1.5, 3]: 5 - 2 = 3 is kept, while 1.5 - 2 = -0.5 is
                // dropped.
                var widthList = new List<double>();
                widthList.AddRange(hemDetectionWidths);

                // Enumerates the original list while adding to a separate one, so the loop never
                // modifies the collection it walks.
                foreach (var width in hemDetectionWidths)
                {
                    double widthWithThickness = width - 2 * thickness;
                    if (widthWithThickness > 0)
                        widthList.Add(widthWithThickness);
                }

                hemDetectionWidths = widthList;
            }

            GH_ObjectWrapper? reliefObj = null;
            DA.GetData(6, ref reliefObj);
            // ScriptVariable unwraps the wrapper; a wired value of any other type makes the cast
            // yield null, and default edge relief options are used without a message.
            var reliefOptions = reliefObj?.ScriptVariable() as EdgeReliefOptions ?? new EdgeReliefOptions();

            GH_ObjectWrapper? cornerObj = null;
            DA.GetData(7, ref cornerObj);
            // Same fallback as edge reliefs: a missing or mismatched value becomes default corner
            // relief options.
            var cornerOptions = cornerObj?.ScriptVariable() as CornerReliefOptions ?? new CornerReliefOptions();

            return (hemDetectionWidths, reliefOptions, cornerOptions);
        }

        /// <summary>
        /// Performs the core geometry conversion.
        /// </summary>
        private SolveResults Compute(
            Brep brep,
            double thickness,
            double bendRadius,
            bool flipOffset,
            bool flipBendDirection,
            NonManifoldOptions processingOptions,
            int rootFace
        )
        {
            var results = new SolveResults();

            try
            {
                // Per-run settings are written onto the options here, while thickness and bend
                // radius go to BrepFlattener as separate arguments.
                processingOptions.RootFace = rootFace;
                processingOptions.FlipOffset = flipOffset;
                processingOptions.FlipBendDirection = flipBendDirection;

                var builder = new BrepFlattener(
                    brep,
                    thickness,
                    bendRadius,
                    processingOptions
                );

                results.Sheet = builder.Build();
            }
            catch (Exception ex)
            {
                // Every exception, including one from the flattener constructor, becomes an error
                // string; the null-coalesce keeps Error non-null so SolveInstance reports it.
                results.Error = ex.Message ?? "";
            }

            return results;
        }

        /// <summary>
        /// Results.
        /// </summary>
        public partial class SolveResults
        {
            /// <summary>
            /// An informational warning (not a failure), or <see langword="null"/>.
            /// </summary>
            public string? Warning { get; set; }

            /// <summary>
            /// Gets or sets the error.
            /// </summary>
            public string Error { get; set; }
        }
    }
}
