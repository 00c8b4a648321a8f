using Grasshopper.Kernel;
using GalneVio.Core.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Plugin_Grasshopper.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel.Types;
using GalneVio.Plugin_Grasshopper.Components.Params;

namespace GalneVio.Plugin_Grasshopper.Components.Analysis
{
    /// <summary>
    /// Grasshopper component that analyzes a Sheet and outputs various statistics.
    /// Uses TaskCapableComponent for background processing.
    /// </summary>
    public class GhSheetStats : GH_TaskCapableComponent<GhSheetStats.SheetStats>
    {
        /// <summary>
        /// Initializes a new instance of the GhSheetStats class.
        /// </summary>
        public GhSheetStats()
            : base(
                name: "Sheet Info",
                nickname: "SI",
                description: "Analyzes sheet and outputs comprehensive statistics including features and physical properties.",
                category: "GalneVio",
                subCategory: "Analysis")
        {
        }

        /// <summary>
        /// Gets the unique ID for this component.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("cfb69035-4a52-47ba-b8e6-15fc2789a123");

        /// <summary>
        /// Gets the component's custom icon.
        /// </summary>
        protected override Bitmap Icon => GalneVio.Properties.Resources.SheetInfo;

        /// <summary>
        /// Specifies component exposure in the Grasshopper UI.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// No preview: every output is a number, text or generic value.
        /// </summary>
        public override bool IsPreviewCapable => false;

        /// <summary>
        /// Registers input parameters for solution.
        /// </summary>
        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Sheet(),
                "Sheet",
                "S",
                "Sheet to analyze",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers output parameters for solution.
        /// </summary>
        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Flanges", "F", "Number of flanges", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bends", "B", "Number of bends", GH_ParamAccess.item);
            pManager.AddNumberParameter("Hems", "H", "Number of hems", GH_ParamAccess.item);
            pManager.AddNumberParameter("I-Holes", "Ho", "Isolated holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("NI-Holes", "NIH", "Non-isolated holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("C-Holes", "CSH", "Countersink holes", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Sheet thickness", GH_ParamAccess.item);
            // Index 7 is a placeholder that SolveInstance never sets. The bend lists are written
            // to indices 8–11, so any output added or removed here must be matched there.
            pManager.AddGenericParameter("___", "___", "Inromation about the bend of the sheet. ID => HB = HemBend; B = Bend", GH_ParamAccess.item);
            pManager.AddTextParameter("Bend ID", "ID", "ID of the bend feature", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend Angle", "BA", "Bend angle in radians", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Direction", "BD", "Bend direction", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius in radians", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that does the actual work.
        /// Called on main thread or background thread depending on solution context.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // In the first pass, one task is queued per iteration. The second pass reads the
            // results back in the same order.
            if (InPreSolve)
            {
                // Called on MAIN THREAD - get input, start async task
                GH_Sheet ghSheet = null;
                
                // Missing input queues no task for this iteration.
                if (!DA.GetData(0, ref ghSheet))
                    return;
                // Compute stats in background using ComputeStats method
                var task = Task.Run(() => 
                {
                    // A missing value or a non-Sheet value yields an error result instead of
                    // throwing.
                    var stats = ComputeStats(ghSheet?.ScriptVariable() as Sheet);
                    
                    // Get bend features on background thread
                    if (stats.Error == null && ghSheet?.Value != null)
                    {
                        stats.BendFeatures = GetBendFeatures(ghSheet.Value);
                    }
                    
                    return stats;
                }, CancelToken);
                
                // The task is collected rather than awaited here. Grasshopper runs the tasks and
                // hands the results back through GetSolveResults.
                TaskList.Add(task);
                return;
            }

            // Called on main thread for SetData operations
            if (!GetSolveResults(DA, out SheetStats result))
            {
                // Reached when no task result exists, for example when the solution runs
                // single-threaded. The same steps as the task run synchronously.
                GH_Sheet ghSheet = null;
                
                if (!DA.GetData(0, ref ghSheet))
                    return;
                result = ComputeStats(ghSheet?.ScriptVariable() as Sheet);
                
                // Get bend features
                if (result.Error == null && ghSheet?.Value != null)
                {
                    result.BendFeatures = GetBendFeatures(ghSheet.Value);
                }
            }

            // Handle errors
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                // On error, no output is set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }

            // Set physical property results
            DA.SetData(0, result.Flanges);
            DA.SetData(1, result.Bends);
            DA.SetData(2, result.Hems);
            DA.SetData(3, result.IsolatedHoles);
            DA.SetData(4, result.NoneIsolatedHoles);
            DA.SetData(5, result.CountersinkHoles);
            DA.SetData(6, result.Thickness);
            // Set bend features
            if (result.BendFeatures?.Count > 0)
            {
                // With no bend features, outputs 8–11 stay unset.
                DA.SetDataList(8, result.BendFeatures.Select(bf => bf.ID));
                DA.SetDataList(9, result.BendFeatures.Select(bf => bf.Angle));
                DA.SetDataList(10, result.BendFeatures.Select(bf => bf.Direction));
                DA.SetDataList(11, result.BendFeatures.Select(bf => bf.Radius));
            }

        }

        /// <summary>
        /// Compute sheet statistics with error handling.
        /// Can run on background threads.
        /// </summary>
        private SheetStats ComputeStats(Sheet sheet)
        {
            // A new result starts with an empty BendFeatures list, not null.
            var result = new SheetStats();

            if (sheet == null)
            {
                result.Error = "Invalid or null Sheet object.";
                return result;
            }

            try
            {
                // Extract physical properties
                result.Thickness = sheet.Thickness;
                result.Radius = sheet.BendRadius;
                result.IsolatedHoles = sheet.NumberOfIsolatedHoles;
                result.CountersinkHoles = sheet.NumberOfCounterSinkHoles;
                result.Flanges = sheet.NumberOfFlanges;
                // Item1 holds bends and Item2 holds hems.
                result.Bends = sheet.BendCount.Item1;
                result.Hems = sheet.BendCount.Item2;
                result.NoneIsolatedHoles = sheet.NumberOfNonIsolatedHoles;
            }
            catch (Exception ex)
            {
                // Values read before the failure stay in the result, but the Error set here
                // suppresses all outputs.
                result.Error = $"Error during stat extraction: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Get detailed information about bend features.
        /// </summary>
        private List<BendFeature> GetBendFeatures(Sheet sheet)
        {
            // Produces one feature per BendGroupId. The first face met in sheet.Faces.Values
            // supplies its ID, angle, direction and radius.
            var bendFeatures = new List<BendFeature>();
            var processedGroups = new HashSet<Guid>();

            // Get all faces that are bendable (Bends and Hems)
            foreach (var face in sheet.Faces.Values.OfType<BendableFace>())
            {
                // Skip if we've already processed this bend group
                if (processedGroups.Contains(face.BendGroupId))
                    continue;

                processedGroups.Add(face.BendGroupId);

                // Hems get the prefix HB and other bendable faces get B, giving IDs such as
                // HB-<DisplayId>.
                string faceType = face is HemFace ? "HB" : "B";
                var bf = new BendFeature
                {
                    ID = $"{faceType}-{face.DisplayId}",
                    Angle = face.BendingAngleRad,
                    Direction = face.BendDirection.ToString(),
                    Radius = face.LocalBendRadius,
                };
                bendFeatures.Add(bf);
            }

            return bendFeatures;
        }

        /// <summary>
        /// Result class for sheet statistics.
        /// </summary>
        public class SheetStats
        {
            // Physical Properties
            public double Bends;
            public double Hems;
            public double Flanges;
            public double IsolatedHoles;
            public double CountersinkHoles;
            public double NoneIsolatedHoles;
            public double Radius;
            public double Thickness;
            
            // Bend Features (separate output)
            public List<BendFeature> BendFeatures { get; set; } = new List<BendFeature>();

            /// <summary>
            /// Null on success. Any non-blank value stops all outputs.
            /// </summary>
            public string Error;
        }

        /// <summary>
        /// Bend feature details.
        /// </summary>
        public class BendFeature
        {
            public string ID { get; set; }
            public double Angle { get; set; }
            public string Direction { get; set; }
            public double Radius { get; set; }
        }
    }
}
