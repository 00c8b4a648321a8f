/*
 * Converts a Brep into a sheet object through BrepFlattener inside a hidden, task-capable
 * Grasshopper component that has separate flips for offset and bend direction. SolveInstance reads
 * the five required inputs in both passes and calls SkipTask on the first one that is missing.
 * ProcessOptionalParameters then derives the hem widths and edge relief options from inputs 5 and
 * 6. The pre-solve pass queues Compute as a task; the second pass fetches that task's result or,
 * if none is available, runs Compute synchronously. Compute copies the flags into the options,
 * builds the sheet and converts any exception into an error string that SolveInstance reports.
 */
using Common;
using Flattening;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Contracts.Creation;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public partial class OBSOLETE_NonManifoldToSheet_UntilV0_7
        : GH_TaskCapableComponent<OBSOLETE_NonManifoldToSheet_UntilV0_7.SolveResults>
    {
        public OBSOLETE_NonManifoldToSheet_UntilV0_7()
            : base("Non-Manifold to Sheet (Legacy)", "NM2Sheet",
                "OBSOLETE: Use the updated NonManifoldToSheet component with separate Edge and Corner Relief Options.", "GalneVio",
                "Creation")
        {
        }

        /// <summary>
        /// Saved definitions locate the component by this GUID, so changing it would stop existing
        /// files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F17CDA80-0168-4E3F-9AAA-26B6B76EB17D");

        protected override Bitmap Icon => Icons.Icon07Alt();

        /// <summary>
        /// Hidden exposure removes it from the toolbar but still lets documents that already
        /// contain it load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "Input non-manifold Brep geometry to convert into a sheet. Can be any surface-based geometry without thickness, fillets, or bends. The conversion will analyze the topology and generate a sheet representation.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "ST",
                "Sheet thickness to be used for the conversion. This value is used to determine the sheet properties and is essential for accurate topology graph generation.",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Bend Radius", "BR",
                "Bend radius to be used for the conversion. This value is used to determine the bend properties and is essential for accurate topology graph generation.",
                GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Flip Offset", "FO",
                "If true, reverses the offset direction when generating the sheet. It does not affect the bend direction",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Flip Bend Direction", "FBD",
                "If true, reverses the bend direction when generating the sheet. It does not affect the offset direction",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Hem Detection Widths", "HDW",
                "List of width values used to identify hem features in the sheet model. A hem is detected when the distance between two parallel edges matches one of these specified widths. These values represent the width of surfaces that should be recognized as hem surfaces. For each width value provided, an additional adjusted width (width-2*thickness) will be automatically calculated and used if greater than zero.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Relief Options", "RO",
                "Options for creating bend relief slots. This parameter allows you to specify the type of relief slot to be created during the conversion process.",
                GH_ParamAccess.item);

            // Index 5 is Hem Detection Widths and index 6 is Relief Options, following
            // registration order; inputs 0 to 4 rely on their defaults instead.
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object", GH_ParamAccess.item);
        }

        /// <summary>
        /// Keeps TaskList at one entry per iteration by adding a null placeholder during pre-solve;
        /// in the second pass nothing is queued, so it only returns.
        /// </summary>
        private void SkipTask()
        {
            if (InPreSolve)
                TaskList.Add(null);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? brep = null;
            var thickness = 1.0;
            var bendRadius = 1.0;
            var flipOffset = false;
            var flipBendDirection = false;


            // Inputs are read the same way in both passes, and each failure returns right after
            // SkipTask, so later inputs are not read.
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

            // Thickness goes in because the hem width adjustment subtracts twice its value, so it
            // has to be read before this call.
            var (hemDetectionWidths, reliefOptions) = ProcessOptionalParameters(DA, thickness);

            // A new options object is built for every iteration, because Compute writes RootFace
            // and both flips into it while other tasks may be running.
            var nmPreprocessorOptions = new NonManifoldOptions
            {
                EdgeReliefOptions = reliefOptions,
                HemDetectionWidths = hemDetectionWidths
            };

            // Only the pre-solve pass queues work. The lambda captures the prepared values, and
            // CancelToken allows the task to be abandoned when a new solution starts.
            if (InPreSolve)
            {
                var task = Task.Run(
                    () => Compute(brep, thickness, bendRadius, flipOffset, flipBendDirection, nmPreprocessorOptions),
                    CancelToken);
                TaskList.Add(task);
                return;
            }

            // When no queued result exists for this iteration, the same prepared inputs are
            // flattened on the calling thread.
            if (!GetSolveResults(DA, out SolveResults results))
            {
                results = Compute(brep, thickness, bendRadius, flipOffset, flipBendDirection, nmPreprocessorOptions);
            }

            // A null result, such as the one for a skipped iteration's slot, ends the call with
            // nothing reported.
            if (results == null)
                return;

            if (results.Warning != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, results.Warning);
            if (results.Error != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, results.Error);
            if (results.Sheet != null)
                DA.SetData(0, results.Sheet);
        }

        /// <summary>
        /// Both values fall back to defaults when their optional inputs give nothing: an empty list
        /// and a new EdgeReliefOptions.
        /// </summary>
        private (List<double> hemDetectionWidths, EdgeReliefOptions reliefOptions) ProcessOptionalParameters(
            IGH_DataAccess DA, double thickness)
        {
            var hemDetectionWidths = new List<double>();
            // Each original width is kept, and width minus twice the thickness is appended after
            // them when positive. For example, widths 8 and 2 with thickness 1.5 give 8, 2, 5,
            // since 2 - 3 is dropped.
            if (DA.GetDataList(5, hemDetectionWidths))
            {
                var adjustedWidths = new List<double>();
                adjustedWidths.AddRange(hemDetectionWidths);
                foreach (var width in hemDetectionWidths)
                {
                    var adjustedWidth = width - 2 * thickness;
                    if (adjustedWidth > 0)
                    {
                        adjustedWidths.Add(adjustedWidth);
                    }
                }

                hemDetectionWidths = adjustedWidths;
            }

            GH_ObjectWrapper reliefOptionsWrapper = null;
            var reliefOptions = new EdgeReliefOptions();
            // Only a wrapper whose unwrapped value is an EdgeReliefOptions replaces the default;
            // any other type is ignored without a message.
            if (DA.GetData(6, ref reliefOptionsWrapper) && reliefOptionsWrapper != null)
            {
                if (reliefOptionsWrapper.ScriptVariable() is EdgeReliefOptions options)
                {
                    reliefOptions = options;
                }
            }

            return (hemDetectionWidths, reliefOptions);
        }

        private SolveResults Compute(Brep brep, double thickness, double bendRadius, bool flipOffset,
            bool flipBendDirection, NonManifoldOptions processingOptions)
        {
            var result = new SolveResults();


            try
            {
                // Face index 0 is the root, and both flips are written into the options just
                // before the object is handed to BrepFlattener.
                processingOptions.RootFace = 0;
                processingOptions.FlipOffset = flipOffset;
                processingOptions.FlipBendDirection = flipBendDirection;


                var sheet  = new BrepFlattener(brep, thickness, bendRadius, processingOptions);

                result.Sheet = sheet.Build();
            }
            catch (Exception ex)
            {
                // An exception from constructing or building the sheet is stored as Error and
                // Sheet stays null, so the task never faults.
                result.Error = ex.Message ?? "";
            }


            return result;
        }

        public partial class SolveResults
        {
            /// <summary>
            /// Carries one iteration's outcome; SolveInstance reports Warning and Error and writes
            /// Sheet, each only when it is not null.
            /// </summary>
            public global::Nesting.Sheet Sheet { get; set; }
            public string Warning { get; set; }
            public string Error { get; set; }
        }
    }
}
