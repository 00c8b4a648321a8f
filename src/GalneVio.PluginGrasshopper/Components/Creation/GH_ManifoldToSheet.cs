using System;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.PluginGrasshopper.Components.Params;
using Common;
using Nesting;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    /// <summary>
    /// Grasshopper component that converts closed, manifold solid representations
    /// of sheet metal into the structured <see cref="Sheet"/> format used by
    /// GalneVio for manufacturing workflows.
    /// </summary>
    /// <remarks>
    /// This component expects valid sheet metal geometry represented as a
    /// closed manifold solid with consistent thickness.
    /// </remarks>
    public partial class GH_ManifoldToSheet : GH_TaskCapableComponent<GH_ManifoldToSheet.SolveResults>
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="GH_ManifoldToSheet"/> component.
        /// </summary>
        public GH_ManifoldToSheet()
            : base(
                "Manifold To Sheet",
                "MTS",
                "Turns a closed solid BREP that already looks like sheet metal into a "
                    + "structured Sheet object, classifying its faces into flanges, bends, "
                    + "hems, holes, and thickness faces. The input must be a watertight "
                    + "solid of consistent thickness with no branching walls or T-junctions. "
                    + "Use Non-Manifold To Sheet instead if you are starting from a surface "
                    + "without thickness.",
                "GalneVio",
                "Creation"
            ) { }

        /// <summary>
        /// Gets the unique component identifier.
        /// </summary>
        public override Guid ComponentGuid =>
            new("118c9285-eba4-40dd-b8b3-aedc1002bea5");

        /// <summary>
        /// Gets the component icon displayed within Grasshopper.
        /// </summary>
        protected override Bitmap Icon => Icons.Icon02();

        /// <summary>
        /// Determines whether baking is supported.
        /// </summary>
        public override bool IsBakeCapable => false;

        /// <summary>
        /// Registers component input parameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter(
                "Brep",
                "B",
                "A closed, manifold solid BREP of consistent thickness "
                    + "that represents valid sheet metal.",
                GH_ParamAccess.item
            );
            pManager.AddIntegerParameter(
                "Root Face",
                "RF",
                "Index of the face the sheet is anchored on: it stays put while the rest "
                    + "unfolds. -1 picks the largest face (the lowest index on a tie). "
                    + "Required, because face 0 of a solid is often a poor anchor. With Merge "
                    + "Coplanar Faces on, the index counts the merged faces.",
                GH_ParamAccess.item
            );
            pManager.AddBooleanParameter(
                "Merge Coplanar Faces",
                "MCF",
                "If true, adjacent faces that lie in the same plane are merged before "
                    + "analysis, which can fix classification on geometry that was split into "
                    + "extra faces. Leave off unless you need it, as it adds processing time.",
                GH_ParamAccess.item,
                false
            );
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
        /// Main solve method for the component.
        /// </summary>
        /// <param name="DA">
        /// Grasshopper data access container used to retrieve inputs
        /// and assign outputs.
        /// </param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Pre-solve pass. Each iteration adds exactly one TaskList entry, a null placeholder
            // when an input is missing, so every iteration keeps its own slot.
            if (InPreSolve)
            {
                Brep? brep = null;
                // The -1 here is only a local initial value. Root Face has no default, so an empty
                // input makes GetData fail and no task is queued.
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                if (!DA.GetData(0, ref brep))
                {
                    TaskList.Add(null);
                    return;
                }

                if (!DA.GetData(1, ref rootFaceIndex))
                {
                    TaskList.Add(null);
                    return;
                }

                if (!DA.GetData(2, ref mergeCoplanar))
                {
                    TaskList.Add(null);
                    return;
                }

                // GetData succeeded above, so brep is set by the time the task runs.
                Task<SolveResults> task = Task.Run(
                    () => Compute(brep!, rootFaceIndex, mergeCoplanar),
                    CancelToken
                );

                TaskList.Add(task);
                return;
            }

            // Retrieve task results.
            if (!GetSolveResults(DA, out SolveResults? results))
            {
                // Inline fallback when no queued result exists. It applies the same input rules as
                // the pre-solve pass.
                Brep? brep = null;
                int rootFaceIndex = -1;
                bool mergeCoplanar = false;

                if (!DA.GetData(0, ref brep))
                    return;
                if (!DA.GetData(1, ref rootFaceIndex))
                    return;
                if (!DA.GetData(2, ref mergeCoplanar)) return;

                results = Compute(brep!, rootFaceIndex, mergeCoplanar);
            }

            // A missing input leaves no result, and the Sheet output then stays unset.
            if (results == null)
                return;
            

            // Display warnings.
            if (results.Warning != null)
            {
                // Warnings are shown even when a sheet is produced.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    results.Warning
                );
            }

            // Display errors.
            if (results.ErrorMessage != null)
            {
                // Validation, geometry and topology failures show as errors. Every other failure,
                // including unexpected exceptions, shows only as a warning.
                GH_RuntimeMessageLevel level = results.Exception is ValidationException or InvalidGeometryException or TopologyException
                    ? GH_RuntimeMessageLevel.Error
                    : GH_RuntimeMessageLevel.Warning;
                
                AddRuntimeMessage(level, results.ErrorMessage);
                
                // Only failures raised as SheetMetalException carry a code, so the code line is
                // posted only for them.
                if (!string.IsNullOrEmpty(results.ErrorCode))
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Blank,
                        $"Error Code: {results.ErrorCode}"
                    );
                }
                
                // After a failure the Sheet output is left unset.
                return;
            }

            // Assign successful result.
            if (results.Sheet != null)
            {
                DA.SetData(0, results.Sheet);
            }
        }

        /// <summary>
        /// Performs the core geometry conversion.
        /// </summary>
        private SolveResults Compute(Brep brep, int rootFaceIndex, bool mergeCoplanar)
        {
            try
            {
                // Every exception from building the sheet is turned into a result here, so the
                // background task never faults and the message reaches the canvas.
                var sheet = SolidSheetFactory.BuildSheet(brep, rootFaceIndex, mergeCoplanar);
                // All sheet warnings are joined into one message, one per line.
                string? warning = sheet.Warnings.Count > 0
                    ? string.Join("\n", sheet.Warnings)
                    : null;

                return new SolveResults
                {
                    Sheet = sheet,
                    Warning = warning
                };
            }
            catch (SheetMetalException ex)
            {
                // The exception's Phase becomes the error code and its Stage becomes the category.
                return new SolveResults
                {
                    Sheet = null,
                    ErrorMessage = ex.Message,
                    ErrorCode = ex.Phase,
                    ErrorCategory = ex.Stage,
                    Exception = ex
                };
            }
            catch (Exception ex)
            {
                // Other exceptions get an "Unexpected error" prefix and no code.
                return new SolveResults
                {
                    Sheet = null,
                    ErrorMessage = $"Unexpected error: {ex.Message}",
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Stores the outcome of the background computation so the result
        /// survives long enough to be picked up.
        /// </summary>
        public partial class SolveResults
        {
            /// <summary>
            /// An informational warning (not a failure), or <see langword="null"/>.
            /// </summary>
            public string? Warning { get; set; }

            /// <summary>
            /// Gets or sets the error message.
            /// </summary>
            public string? ErrorMessage { get; set; }

            /// <summary>
            /// Gets or sets the structured error code, when the failure carried one.
            /// </summary>
            public string? ErrorCode { get; set; }

            /// <summary>
            /// Gets or sets the coarse category of the failure, when carried.
            /// </summary>
            public string? ErrorCategory { get; set; }

            /// <summary>
            /// Gets or sets the original exception.
            /// </summary>
            public Exception Exception { get; set; }
        }
    }
}
