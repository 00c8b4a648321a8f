/*
 * A Grasshopper component that builds a sheet from a brep of thin joined surfaces, using a
 * thickness, a bend radius and two flip flags, by handing everything to BrepFlattener.
 * SolveInstance reads the inputs, and ProcessOptionalParameters expands the hem widths and fills
 * in default relief options. In the pre-solve pass, Compute is queued as a background task under
 * CancelToken. In the output pass, the task's SolveResults is collected, or Compute runs
 * synchronously if none is available. Compute turns exceptions into SolveResults.Error, and
 * SolveInstance turns that into a runtime message and outputs the sheet only when one was built.
 */
using Common;
using Flattening;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Grasshopper component for converting non-manifold breps to sheet format
    /// </summary>
    public partial class OBSOLETE_NonManifoldToSheet_UntilV0_9 : GH_TaskCapableComponent<OBSOLETE_NonManifoldToSheet_UntilV0_9.SolveResults>
    {
        /// <summary>
        /// Passes the display name, nickname, description, tab "GalneVio" and panel "Creation" to
        /// the base component; the body adds nothing.
        /// </summary>
        public OBSOLETE_NonManifoldToSheet_UntilV0_9()
            : base("Non-Manifold to Sheet", "NM2Sheet", "Builds a Sheet from thin surface geometry — the most flexible way to create one. It rounds the sharp edges between surfaces into bends, offsets everything by the material thickness to make a solid, detects hems, optionally cuts edge and corner reliefs, and then classifies the result into a Sheet. Start from joined surfaces with no thickness or fillets; use the relief and flip options to control the output.", "GalneVio", "Creation")
        {

        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new("70AE26CC-B96A-4DF4-9952-C21C3A8EF64B");
        protected override Bitmap Icon => Icons.Icon07Alt();
        /// <summary>
        /// Hidden keeps the component off the toolbar while definitions that already contain it
        /// still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Main geometry inputs
            pManager.AddBrepParameter("Brep", "B", "Input non-manifold Brep geometry to convert into a sheet. Can be any surface-based geometry without thickness, fillets, or bends. The conversion will analyze the topology and generate a sheet representation.", GH_ParamAccess.item);
            // Thickness and bend radius default to 1 when nothing is connected, so GetData still
            // succeeds for them.
            pManager.AddNumberParameter("Thickness", "ST", "Sheet thickness to be used for the conversion. This value is used to determine the sheet properties and is essential for accurate topology graph generation.", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius to be used for the conversion. This value is used to determine the bend properties and is essential for accurate topology graph generation.", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Flip Offset", "FO", "If true, reverses the offset direction when generating the sheet. It does not affect the bend direction", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Flip Bend Direction", "FBD", "If true, reverses the bend direction when generating the sheet. It does not affect the offset direction", GH_ParamAccess.item, false);

            // Additional configuration options
            pManager.AddNumberParameter("Hem Detection Widths", "HDW", "List of width values used to identify hem features in the sheet model. A hem is detected when the distance between two parallel edges matches one of these specified widths. These values represent the width of surfaces that should be recognized as hem surfaces. For each width value provided, an additional adjusted width (width-2*thickness) will be automatically calculated and used if greater than zero.", GH_ParamAccess.list);
            // Inputs are read back by index (0 to 8) in SolveInstance and
            // ProcessOptionalParameters, so reordering these registrations changes which value
            // each read gets.
            pManager.AddGenericParameter("Edge Relief Options", "ERO", "Options for creating edge relief slots at bend lines. Use the Edge Relief Options component to configure.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Corner Relief Options", "CRO", "Options for creating corner relief slots where multiple bends meet. Use the Corner Relief Options component to configure.", GH_ParamAccess.item);

            // Processing-control inputs
            pManager.AddIntegerParameter("Unjoin Edges", "UE", "Indices of edges to split apart before processing. Required when three or more surfaces meet along a shared edge: that edge must be split first, otherwise the bend fillet cannot be created there.", GH_ParamAccess.list);

            // Make select inputs optional
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "The resulting structured Sheet object.", GH_ParamAccess.item);
        }

        /// <summary>
        /// In the pre-solve pass a null task is still added for a skipped iteration, so TaskList
        /// keeps one entry per iteration and later results stay paired with their own iteration.
        /// </summary>
        private void SkipTask()
        {
            if (InPreSolve)
            {
                TaskList.Add(null);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare variables for all inputs
            Brep brep = null;
            double thickness = 1.0;
            double bendRadius = 1.0;
            bool flipOffset = false;
            bool flipBendDirection = false;
            List<int> unjoinedEdges = new List<int>();

            // Get required inputs
            if (!DA.GetData(0, ref brep)) { SkipTask(); return; }
            if (!DA.GetData(1, ref thickness)) { SkipTask(); return; }
            if (!DA.GetData(2, ref bendRadius)) { SkipTask(); return; }
            if (!DA.GetData(3, ref flipOffset)) { SkipTask(); return; }
            if (!DA.GetData(4, ref flipBendDirection)) { SkipTask(); return; }

            // Get optional inputs with defaults
            var optionalResults = ProcessOptionalParameters(DA, thickness);
            var hemDetectionWidths = optionalResults.Item1;
            var edgeReliefOptions = optionalResults.Item2;
            var cornerReliefOptions = optionalResults.Item3;

            // The list is read only to warn when it is non-empty; its values are not passed to the
            // conversion.
            DA.GetDataList(8, unjoinedEdges);
            if (unjoinedEdges.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unjoin Edges is ignored since 1.0. Draw these edges as Seams on Corner Relief Options.");

            // Create preprocessor options
            var nmPreprocessorOptions = new NonManifoldOptions
            {
                EdgeReliefOptions = edgeReliefOptions,
                CornerReliefOptions = cornerReliefOptions,
                HemDetectionWidths = hemDetectionWidths
            };

            if (InPreSolve)
            {
                // Build the task data and run the computation on a background thread
                var task = Task.Run(() => Compute(
                    brep, thickness, bendRadius, flipOffset, flipBendDirection,
                    nmPreprocessorOptions
                ), CancelToken);
                TaskList.Add(task);
                return;
            }
            // When no task result is available for this iteration, the same computation runs on
            // the calling thread, so the output is the same either way.
            if (!GetSolveResults(DA, out SolveResults sr))
            {
                // Fallback: run synchronously if task results are not available
                sr = Compute(
                    brep, thickness, bendRadius, flipOffset, flipBendDirection,
                    nmPreprocessorOptions
                );
            }

            // Compute always returns an object, so a null here can only come from the task list.
            if (sr is null) return;

            if (sr.Warning is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, sr.Warning);
            // Compute sets Error whenever BrepFlattener throws, and in that case Sheet stays null,
            // so only the error message is shown.
            if (sr.Error is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, sr.Error);

            // The output is left empty when no sheet was built.
            if (sr.Sheet != null) DA.SetData(0, sr.Sheet);
        }

        /// <summary>
        /// Processes optional input parameters and returns normalized results
        /// </summary>
        private (List<double>, EdgeReliefOptions, CornerReliefOptions) ProcessOptionalParameters(
            IGH_DataAccess DA, double thickness)
        {
            var hemDetectionWidths = new List<double>();
            EdgeReliefOptions edgeReliefOptions;
            CornerReliefOptions cornerReliefOptions;

            // Get hem detection widths list and calculate additional adjusted values
            if (DA.GetDataList(5, hemDetectionWidths) && hemDetectionWidths.Count > 0)
            {
                var expandedHemDetectionWidths = new List<double>();

                // Add original width values to the list
                expandedHemDetectionWidths.AddRange(hemDetectionWidths);

                // For each width, add an additional adjusted width value (width-2*thickness) if greater than zero
                foreach (var width in hemDetectionWidths)
                {
                    double adjustedWidth = width - 2 * thickness;
                    if (adjustedWidth > 0)
                    {
                        expandedHemDetectionWidths.Add(adjustedWidth);
                    }
                }

                // Replace the original list with the expanded list
                hemDetectionWidths = expandedHemDetectionWidths;
            }

            // Get Edge Relief Options component
            var edgeReliefObj = (GH_ObjectWrapper)null;
            // The GetData result is ignored: an unconnected input, or an object of another type,
            // falls through to a default EdgeReliefOptions.
            DA.GetData(6, ref edgeReliefObj);
            edgeReliefOptions = (edgeReliefObj?.ScriptVariable() as EdgeReliefOptions) ?? new EdgeReliefOptions();

            // Get Corner Relief Options component
            var cornerReliefObj = (GH_ObjectWrapper)null;
            DA.GetData(7, ref cornerReliefObj);
            // Works the same way as the edge relief input: anything other than a
            // CornerReliefOptions gives the default options.
            cornerReliefOptions = (cornerReliefObj?.ScriptVariable() as CornerReliefOptions) ?? new CornerReliefOptions();

            return (hemDetectionWidths, edgeReliefOptions, cornerReliefOptions);
        }

        private SolveResults Compute(Brep brep, double thickness, double bendRadius, bool flipOffset, bool flipBendDirection, NonManifoldOptions processingOptions)
        {
            var result = new SolveResults();
            try
            {
                // Set additional options
                processingOptions.RootFace = 0;
                processingOptions.FlipOffset = flipOffset;
                processingOptions.FlipBendDirection = flipBendDirection;

                // The flattener gets the brep, thickness, bend radius and the completed options,
                // and Build produces the sheet placed in the result.
                var converter = new BrepFlattener(
                    brep,
                    thickness,
                    bendRadius,
                    processingOptions);

                result.Sheet = converter.Build();
            }
            catch (Exception ex)
            {
                // Only the message is kept. The fallback to an empty string keeps Error non-null,
                // so SolveInstance still raises an error message even when the text is empty.
                result.Error = ex.Message ?? "";
            }

            return result;
        }

        public partial class SolveResults
        {
            /// <summary>
            /// The full name is needed because this Sheet type lives in the Nesting namespace,
            /// which is not imported at the top of the file.
            /// </summary>
            public global::Nesting.Sheet Sheet { get; set; }
            public string Warning { get; set; }
            public string Error { get; set; }
        }
    }
}
