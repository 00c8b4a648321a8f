/*
 * Turns one Brep, a thickness, a bend radius and a normal-flip flag into a sheet object inside a
 * hidden Grasshopper component that can run its work on background tasks. In the pre-solve pass,
 * SolveInstance reads and prepares the inputs and queues one Compute task per iteration. In the
 * second pass, it collects that task's SolveResults. When no queued result is available, it reads
 * the same inputs again and calls Compute directly. Compute fills the flattening options, runs
 * BrepFlattener and turns any exception into an error string; SolveInstance then reports messages
 * and writes the sheet to output 0.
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
    public partial class OBSOLETE_NonManifoldToSheet_UntilV0_5 : GH_TaskCapableComponent<OBSOLETE_NonManifoldToSheet_UntilV0_5.SolveResults>
    {
        public OBSOLETE_NonManifoldToSheet_UntilV0_5()
            : base("Non-Manifold to Sheet", "NM2Sheet", "Converts a non-manifold Brep into a sheet  object with specified thickness and bend properties", "GalneVio",
                "Creation")
        {
        }

        /// <summary>
        /// Saved Grasshopper definitions find this component by its GUID, so the value has to stay
        /// unchanged for existing files to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("CD1721AD-8F34-4EC6-AC64-D7420113019B");

        protected override Bitmap Icon => Icons.Icon07Alt();

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar, while documents that already
        /// contain it can still load and run it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "Input Brep geometry to convert into a sheet  topology graph. Must be a valid sheet  geometry with constant thickness, well-defined flanges and bends. Non-sheet  Breps will generate errors.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "ST",
                "Sheet thickness to be used for the conversion. This value is used to determine the sheet  properties and is essential for accurate topology graph generation.",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Bend Radius", "BR",
                "Bend radius to be used for the conversion. This value is used to determine the bend properties and is essential for accurate topology graph generation.",
                GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Flip Normals", "FN",
                "When true, the normals of the input Brep will be flipped before conversion. This is useful for ensuring that the sheet  properties are correctly applied.",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Hem Detection Widths", "HDW",
                "List of width values used to identify hem features in the sheet  model. A hem is detected when the distance between two parallel edges matches one of these specified widths. These values represent the width of surfaces that should be recognized as hem surfaces. For each width value provided, an additional adjusted width (width-2*thickness) will be automatically calculated and used if greater than zero.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Relief Options", "RO",
                "Options for creating bend relief slots. This parameter allows you to specify the type of relief slot to be created during the conversion process.",
                GH_ParamAccess.item);

            // Indices follow registration order, so 4 is Hem Detection Widths and 5 is Relief
            // Options; the inputs before them are required but carry default values.
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Pre-solve pass: TaskList needs exactly one entry per iteration, even when inputs are
            // missing, so that the second pass pairs each result with the right data.
            if (InPreSolve)
            {
                Brep? brep = null;
                var thickness = 1.0;
                var bendRadius = 1.0;
                var flipNormals = false;
                GH_ObjectWrapper reliefOptionsWrapper = null;
                var hemDetectionWidths = new List<double>();


                // The || chain stops at the first input that cannot be read, and the null entry
                // keeps this iteration's slot in TaskList.
                if (!DA.GetData(0, ref brep) || !DA.GetData(1, ref thickness) || !DA.GetData(2, ref bendRadius) ||
                    !DA.GetData(3, ref flipNormals))
                {
                    TaskList.Add(null);
                    return;
                }


                // Every given width is kept, and after all of them each width minus twice the
                // thickness is appended when positive. For example, widths 10 and 3 with thickness
                // 2 give 10, 3, 6, because 3 - 4 is skipped. Duplicates are not removed.
                if (DA.GetDataList(4, hemDetectionWidths))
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


                // The return value is ignored. If nothing was read, the wrapper stays null and the
                // ?? falls back to a new EdgeReliefOptions; a wrapped value of any other type gets
                // the same default.
                DA.GetData(5, ref reliefOptionsWrapper);
                var reliefOptions = reliefOptionsWrapper?.ScriptVariable() as EdgeReliefOptions ?? new EdgeReliefOptions();


                // A fresh options object is built for each iteration, since Compute writes
                // RootFace and FlipOffset into it and queued tasks may run at the same time.
                var nmPreprocessorOptions = new NonManifoldOptions
                {
                    EdgeReliefOptions = reliefOptions,
                    HemDetectionWidths = hemDetectionWidths
                };


                // The lambda captures this iteration's prepared locals, and CancelToken lets the
                // queued work be cancelled when a new solution starts.
                var task = Task.Run(() => Compute(brep, thickness, bendRadius, flipNormals, nmPreprocessorOptions),
                    CancelToken);
                TaskList.Add(task);
                return;
            }


            // Second pass: GetSolveResults hands back this iteration's task result. When it
            // returns false, the inputs are read and prepared again exactly as in the pre-solve
            // branch, and Compute runs on the calling thread.
            if (!GetSolveResults(DA, out SolveResults results))
            {
                Brep? brep = null;
                var thickness = 1.0;
                var bendRadius = 1.0;
                bool flipNormals = false;
                GH_ObjectWrapper reliefOptionsWrapper = null;
                var hemDetectionWidths = new List<double>();

                if (!DA.GetData(0, ref brep) || !DA.GetData(1, ref thickness) || !DA.GetData(2, ref bendRadius) ||
                    !DA.GetData(3, ref flipNormals))
                {
                    // With a required input missing, the method returns before any message is
                    // added or output 0 is set.
                    return;
                }

                if (DA.GetDataList(4, hemDetectionWidths))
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


                DA.GetData(5, ref reliefOptionsWrapper);
                var reliefOptions =
                    reliefOptionsWrapper?.ScriptVariable() as EdgeReliefOptions ?? new EdgeReliefOptions();


                var nmPreprocessorOptions = new NonManifoldOptions
                {
                    EdgeReliefOptions = reliefOptions,
                    HemDetectionWidths = hemDetectionWidths
                };


                results = Compute(brep, thickness, bendRadius, flipNormals, nmPreprocessorOptions);
            }

            // A null result, such as the one for a null task slot, leaves the outputs and messages
            // untouched.
            if (results == null)
                return;

            if (results.Warning != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, results.Warning);
            if (results.Error != null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, results.Error);
            // Sheet is null when Compute caught an exception, so output 0 stays empty and only the
            // error message shows.
            if (results.Sheet != null)
                DA.SetData(0, results.Sheet);
        }

        /// <summary>
        /// Can run on a worker thread, so it works only on its arguments and the SolveResults it
        /// returns.
        /// </summary>
        private SolveResults Compute(Brep brep, double thickness, double bendRadius, bool flipNormals,
            NonManifoldOptions processingOptions)
        {
            var result = new SolveResults();


            try
            {
                // Flattening starts from face index 0 of the Brep, and the Flip Normals input is
                // passed on as the offset flip.
                processingOptions.RootFace = 0;
                processingOptions.FlipOffset = flipNormals;


                var sheet  = new BrepFlattener(brep, thickness, bendRadius, processingOptions);

                result.Sheet = sheet.Build();
            }
            catch (Exception ex)
            {
                // Any exception from the flattener's constructor or Build becomes an Error message
                // instead of escaping the task; Sheet is then left null.
                result.Error = ex.Message ?? "";
            }


            return result;
        }

        public partial class SolveResults
        {
            /// <summary>
            /// One iteration's outcome; SolveInstance handles each property separately, so a result
            /// may carry a sheet, a message, both, or neither.
            /// </summary>
            public global::Nesting.Sheet Sheet { get; set; }
            public string Warning { get; set; }
            public string Error { get; set; }
        }
    }
}
