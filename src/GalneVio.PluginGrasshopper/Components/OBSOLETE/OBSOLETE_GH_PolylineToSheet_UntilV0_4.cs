/*
 * Turns a planar polyline into a bent, thickened sheet. The polyline is offset by the thickness on
 * the chosen side within the reference plane, split into straight segments and filleted at its
 * corners. Those segments are extruded along the plane normal by the depth, joined, and thickened
 * into a solid. The solid is flipped, split at kinks and handed to SolidSheetFactory to build a
 * Sheet, while the corner angles go to the second output. The last solid built is kept in a field
 * so that the clipping box covers it.
 */
using Common;
using Nesting;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GalneVio.PluginGrasshopper.Components.Params;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    public class OBSOLETE_GH_PolylineToSheet_UntilV0_4 : GH_Component
    {
        /// <summary>
        /// Last thickened brep, read by ClippingBox; it starts empty and is replaced only when
        /// thickening succeeds, so a failed solve leaves the previous solid in place.
        /// </summary>
        Brep sheets = new Rhino.Geometry.Brep();

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public OBSOLETE_GH_PolylineToSheet_UntilV0_4()
          : base("Polyline To Sheet", "PTS",
                "Converts a polyline to a sheet.",
                "GalneVio", "Creation")
        {
        }

        protected override Bitmap Icon => Icons.Icon08();
        public override Guid ComponentGuid => new Guid("12e846e1-0acb-4815-9d62-c87e1c1d938e");

        public override BoundingBox ClippingBox => sheets.GetBoundingBox(false);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Polyline", "P", "Polyline to convert to sheet metal", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Thickness of the sheet metal", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bend Radius", "BR", "Bend radius of the sheet metal", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Reference Plane", "RP", "Reference plane for the sheet metal", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddNumberParameter("Depth", "D", "Depth of the sheet metal", GH_ParamAccess.item);
            var sideParam = new Param_Integer
            {
                Name = "Side",
                NickName = "S",
                Description = "Side of the polyline to create the sheet metal from"
            };
            sideParam.AddNamedValue("Outside", 0);
            sideParam.AddNamedValue("Middle", 1);
            sideParam.AddNamedValue("Inside", 2);
            // The default of 1 selects Middle, which the switch in SolveInstance maps to a
            // centered offset.
            sideParam.PersistentData.Append(new GH_Integer(1));
            pManager.AddParameter(sideParam, "Offset Type", "OT", "Offset type of the polyline", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Sheet(), "Sheet", "S", "Sheet", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Angles", "A", "Angles between the segments", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve polyline = null;
            // Polyline, thickness and bend radius are required: if any one is missing, the solve
            // ends with no outputs set.
            if (!DA.GetData(0, ref polyline)) return;

            double thickness = 0;
            if (!DA.GetData(1, ref thickness)) return;

            double bendRadius = 0;
            if (!DA.GetData(2, ref bendRadius)) return;

            Plane plane = Plane.WorldXY;
            // The plane and depth reads ignore their return value, so a missing value keeps
            // WorldXY or a depth of 0; with depth 0 the extrusion vector below is zero.
            DA.GetData(3, ref plane);

            double depth = 0;
            DA.GetData(4, ref depth);

            int mode = 1;
            DA.GetData(5, ref mode);

            // Any integer other than 0, 1 or 2, for example 7, falls back to Centered.
            CurveUtilities.OffsetMode offsetMode = mode switch
            {
                0 => CurveUtilities.OffsetMode.Outside,
                1 => CurveUtilities.OffsetMode.Centered,
                2 => CurveUtilities.OffsetMode.Inside,
                _ => CurveUtilities.OffsetMode.Centered
            };

            // Rejects input curves that are not polylines, such as a curve containing an arc.
            if (!polyline.TryGetPolyline(out var polylineCurve))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline must be composed of only linear segments.");
                return;
            }
            var offsetCurve = CurveUtilities.OffsetPolyline(polylineCurve, thickness, offsetMode, plane, -1);
            // Splits the offset result into one curve per segment; the linearity test below
            // therefore checks the offset curve, not the input.
            var curve = offsetCurve.ToNurbsCurve().DuplicateSegments();

            if (curve.Any(s => !s.IsLinear()))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline must be composed of only linear segments.");
                return;
            }

            // Corner angles are measured in the reference plane, and the same list is written to
            // the Angles output whether or not thickening succeeds.
            var angles = CurveUtilities.GetCornerAngles(curve, plane);
            // Example: bend radius 2 and thickness 1 give 3, which is passed to FilletCurves
            // together with the radius.
            var extrusionLength = bendRadius + thickness;
            var segments = CurveUtilities.FilletCurves(curve, angles, extrusionLength, bendRadius);
            // A depth of 5 on WorldXY gives (0, 0, 5); a negative depth extrudes in the opposite
            // direction.
            var extrusionVector = plane.Normal * depth;
            var joinedExtrusion = CreateMultiFaceExtrude(segments, extrusionVector);

            // Thickens the joined surface by the thickness into a closed solid; the blend and wall
            // outputs are discarded.
            var offsetResult = Brep.CreateOffsetBrep(
                joinedExtrusion,
                thickness,
                solid: true,
                extend: true,
                UnitSettings.AbsoluteTolerance(),
                out _,
                out _);

            Sheet sheet;
            // On failure, the unthickened extrusion is written to the Sheet output instead of a
            // Sheet, and the clipping field keeps its previous value.
            if (offsetResult == null || offsetResult.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Offset (thickening) failed. Returning the non-thickened extrusions.");
                DA.SetData(0, joinedExtrusion);
            }
            else
            {
                // Only the first offset brep is used; any others are ignored.
                var sheetBrep = offsetResult[0];
                sheetBrep.Flip();
                // Splits faces at creases sharper than the angle tolerance and compacts the brep
                // before the sheet is built from it.
                sheetBrep.Faces.SplitKinkyFaces(UnitSettings.AngleTolerance(), true);

                // Build sheet with root face 0.
                sheet = SolidSheetFactory.BuildSheet(sheetBrep, 0, false);
                // Keeps the thickened solid so that ClippingBox includes it in the viewport
                // bounds.
                sheets = sheetBrep;
                DA.SetData(0, sheet);
            }

            DA.SetDataList(1, angles);
        }

        private Brep CreateMultiFaceExtrude(
            List<Curve> curve,
            Vector3d extrusionVector)
        {
            var breps = new List<Brep>();
            foreach (var srf in curve)
            {
                // A segment whose extrusion returns null is skipped without any message.
                var extrusion = Surface.CreateExtrusion(srf, extrusionVector)?.ToBrep();
                if (extrusion != null) breps.Add(extrusion);
            }

            // If the extrusions join into several pieces, only the first is returned; if the join
            // fails, an error is reported and null is returned.
            var joined = Brep.JoinBreps(breps, UnitSettings.AbsoluteTolerance());
            if (joined == null || joined.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to join extruded segments.");
                return null;
            }
            return joined[0];
        }
    }
}
