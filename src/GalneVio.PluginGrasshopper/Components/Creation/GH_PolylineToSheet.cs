/*
 * Builds a Sheet from a flat polyline cross-section by passing it to ProfileBuilder.BuildProfile,
 * together with thickness, bend radius, plane, depth and offset side. It also outputs the bend
 * angle found at each corner. It follows Grasshopper's task-capable pattern: in the pre-solve pass
 * each iteration reads its inputs and queues a Compute task, and the next pass collects each
 * SolveResults and writes it out. When no queued result is available, the same inputs are read
 * again and Compute runs directly. Compute never touches the component, so messages travel back in
 * SolveResults and are posted from SolveInstance.
 */
using Common;
using Flattening;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Nesting;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    public partial class GH_PolylineToSheet : GH_TaskCapableComponent<GH_PolylineToSheet.SolveResults>
    {
        public GH_PolylineToSheet() : base("Polyline To Sheet", "PTS", "Builds a Sheet from a 2D polyline profile: the polyline becomes the folded cross-section, each corner becomes a bend of the given radius, and the profile is extruded by the depth to give the part its length. A quick way to make brackets, channels, and box-like parts. The input must be an open polyline.", "GalneVio", "Creation") { }

        public override Guid ComponentGuid => new Guid("7DB3C47C-2A74-480D-B334-C26C3E790428");

        protected override Bitmap Icon => Icons.Icon08();

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Angles are output in degrees unless a subclass overrides this to pass BuildProfile's
        /// angles through unconverted.
        /// </summary>
        protected virtual bool AnglesInRadians => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Polyline", "P", "The folded cross-section: an open polyline of straight segments, lying in the Reference Plane.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Material thickness, in document units. Must be above zero.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bend Radius", "BR", "Inner bend radius applied at each polyline corner, in document units.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Reference Plane", "RP", "Plane of the profile. Sets the side of the thickness offset and the sign of the bend angles (default world XY).", GH_ParamAccess.item, Plane.WorldXY);

            pManager.AddNumberParameter("Depth", "D", "Extrusion length of the part, in document units. Must not be zero.", GH_ParamAccess.item);

            var type = new Grasshopper.Kernel.Parameters.Param_Integer();
            type.AddNamedValue("Outside", 0);
            type.AddNamedValue("Centered", 1);
            type.AddNamedValue("Inside", 2);
            // Persistent data gives Offset Type a default of 1 (Centered), which is also the
            // fallback Compute uses for unknown codes.
            type.PersistentData.Append(new GH_Integer(1));
            pManager.AddParameter(type, "Offset Type", "OT", "Where the thickness goes relative to the polyline: Outside (0), Centered (1, the default), or Inside (2).", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.Param_Sheet(), "Sheet", "S", "The resulting Sheet object.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angles", "A", "Bend angle at each polyline corner, in degrees. The sign shows which way the corner turns in the reference plane.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (InPreSolve)
            {
                // Prepare the work for each thread
                Curve curve = null;
                if (!DA.GetData<Curve>(0, ref curve))
                {
                    // A null entry is still queued for an iteration with missing input. This keeps
                    // one task entry per iteration, so later results line up with their
                    // iterations, and the null check further down turns this entry into no output.
                    TaskList.Add(null);
                    return;
                }
                double thickness = 0;
                if (!DA.GetData<double>(1, ref thickness))
                {
                    TaskList.Add(null);
                    return;
                }
                double bendRadius = 0;
                if (!DA.GetData<double>(2, ref bendRadius))
                {
                    TaskList.Add(null);
                    return;
                }
                Plane referencePlane = Plane.WorldXY;
                // Reference Plane, Depth and Offset Type keep world XY, 0 and 1 when reading
                // fails. Only Polyline, Thickness and Bend Radius are needed to go on.
                _ = DA.GetData<Plane>(3, ref referencePlane);
                double length = 0;
                _ = DA.GetData<double>(4, ref length);
                int type = 1;
                _ = DA.GetData<int>(5, ref type);

                // The lambda captures the values read above and gets the component's cancel token,
                // so a cancelled solve stops tasks that have not yet started.
                Task<SolveResults> task = Task.Run(() => Compute(curve, thickness, bendRadius, referencePlane, length, type), CancelToken);
                TaskList.Add(task);
                return;
            }

            // Get the results for the current worker
            if (!GetSolveResults(DA, out SolveResults result))
            {
                Curve curve = null;
                if (!DA.GetData<Curve>(0, ref curve))
                {
                    return;
                }
                double thickness = 0;
                if (!DA.GetData<double>(1, ref thickness))
                {
                    return;
                }
                double bendRadius = 0;
                if (!DA.GetData<double>(2, ref bendRadius))
                {
                    return;
                }
                Plane referencePlane = Plane.WorldXY;
                _ = DA.GetData<Plane>(3, ref referencePlane);
                double length = 0;
                _ = DA.GetData<double>(4, ref length);
                int type = 1;
                _ = DA.GetData<int>(5, ref type);

                result = Compute(curve, thickness, bendRadius, referencePlane, length, type);
            }

            // Null here means no work was done for this iteration, as with the null tasks queued
            // above.
            if (result == null) return;

            // Messages are posted before outputs, so a failed Compute still reports its error.
            // Outputs are set only when a Sheet was built, and both are set together.
            if (result.Warning != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);
            }
            if (result.Error != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
            }
            if (result.Sheet is not null)
            {
                DA.SetData(0, result.Sheet);
                DA.SetDataList(1, result.Angles);
            }
        }

        /// <summary>
        /// May run on a worker thread, so it reports problems only through the returned
        /// SolveResults. Any exception from building is caught and stored as Error with no Sheet,
        /// so the caller sets no outputs for that iteration.
        /// </summary>
        private SolveResults Compute(Curve curve, double thickness, double bendRadius, Plane referencePlane, double length, int type)
        {
            var results = new SolveResults();
            try
            {
                
                // Validate Polyline
                if (!curve.TryGetPolyline(out Polyline poly))
                {
                    results.Error = "The curve is not a polyline. Use a curve made of straight segments only.";
                    return results;
                }

                // Codes outside 0..2 quietly fall back to Centered, the same as the input's
                // default.
                CurveUtilities.OffsetMode offsetMode = type switch
                {
                    0 => CurveUtilities.OffsetMode.Outside,
                    1 => CurveUtilities.OffsetMode.Centered,
                    2 => CurveUtilities.OffsetMode.Inside,
                    _ => CurveUtilities.OffsetMode.Centered
                };

                (Sheet built, List<double> angles) = ProfileBuilder.BuildProfile(poly, thickness, offsetMode, referencePlane, bendRadius, length);
                results.Sheet = built;
                // Each angle is multiplied by UnitSettings.DegreesPerRadian(), keeping its order
                // and sign.
                results.Angles = AnglesInRadians
                    ? angles
                    : angles.Select(a => a * UnitSettings.DegreesPerRadian()).ToList();
            }
            catch (Exception ex)
            {
                results.Error = $"Failed to convert polyline: {ex.Message}";
            }

            return results;
        }

        public partial class SolveResults
        {
            public List<double> Angles { get; set; }
            public string Warning { get; set; }
            public string Error { get; set; }
        }
    }
}
