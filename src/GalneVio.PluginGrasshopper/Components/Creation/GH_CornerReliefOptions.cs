/*
 * Turns the corner relief inputs into one CornerReliefOptions object for Non-Manifold To Sheet.
 * SolveInstance reads the drawn seams and requires each to be straight. It then reads the Auto
 * Seams switch and the overlap points, and passes the three optional sizes through TryOptional.
 * Any invalid input posts an error and returns before the output is set, so downstream components
 * get no options at all rather than a partial set. Sizes left empty travel on as null, so the code
 * reading the options decides their defaults.
 */
using Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GalneVio.PluginGrasshopper.Components.Creation
{
    // Builds the corner relief configuration: automatic cuts where bend lines
    // meet, sized from the bends themselves so the K-factor never enters into
    // it. Closed corners open along straight seam lines.
    public class GH_CornerReliefOptions : GH_Component
    {
        public GH_CornerReliefOptions() : base(
            "Corner Relief Options",
            "CRO",
            "Cuts a relief at every corner where bends meet. Each relief is sized from its bends, so it does not depend on the K-factor. Closed corners open along the Seams you draw, or along seams picked for you. Wire the output into the Corner Relief Options input of Non-Manifold To Sheet.",
            "GalneVio",
            "Creation")
        { }

        public override Guid ComponentGuid => new Guid("CD805AB4-6569-4F0C-AD15-672F28257030");

        protected override Bitmap Icon => Icons.Icon03();

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Seams", "Se", "Straight lines where closed corners are cut open, such as the corner line of a box or the miter across a folded lip. A line may run along an edge or through a face.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Auto Seams", "AS", "Pick a seam for every closed corner that has none. A joint between two flat faces at the corner is used first. Otherwise the seam goes where the flat, grown out from the root face, meets itself: on a box resting on its base, the corners between the walls. Off, a closed corner without a drawn seam stops the conversion.", GH_ParamAccess.item, true);
            pManager.AddPointParameter("Overlaps", "O", "Points on faces that lap over their seam instead of butting against the other face. Such a face runs on to the outside of the other one, which is cut back to leave the seam gap. Only for seams along a bend.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Margin", "M", "How far a relief reaches past the bend zone into flat material, in document units. Empty uses half the thickness, at least 0.5 mm.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Seam Gap", "G", "Gap left between the two sides of a seam once the part has thickness, in document units. Empty uses half the thickness, at least 0.4 mm.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Corner Radius", "R", "Radius on the relief's inside corners, against cracks. Empty uses half the margin, 0 leaves them sharp. Kept out of the bend zone: raise the margin for a larger radius.", GH_ParamAccess.item);

            // Every input except Auto Seams (index 1) is made optional. Auto Seams stays required
            // and relies on its default of true instead.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                if (i != 1)
                    pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Corner Relief Options", "CRO", "Corner relief configuration. Wire into the Corner Relief Options input of Non-Manifold To Sheet.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The GetDataList result is ignored. With nothing wired the list stays empty, which
            // simply means no drawn seams.
            var drawn = new List<Curve>();
            _ = DA.GetDataList(0, drawn);
            var seams = new List<Line>();
            foreach (Curve curve in drawn)
            {
                // One null or curved entry rejects the whole list, not just that entry.
                // Straightness is tested within the document's absolute tolerance, so a nearly
                // straight curve passes and is replaced by the chord between its end points.
                if (curve == null || !curve.IsLinear(UnitSettings.AbsoluteTolerance()))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Every seam must be a straight line. Explode polylines into their segments.");
                    return;
                }
                seams.Add(new Line(curve.PointAtStart, curve.PointAtEnd));
            }
            bool autoSeams = true;
            _ = DA.GetData(1, ref autoSeams);
            var overlaps = new List<Point3d>();
            _ = DA.GetDataList(2, overlaps);

            // Margin and Seam Gap reject zero, while Corner Radius accepts it to mean sharp
            // corners. The first bad value ends the solve, so later sizes are not checked.
            if (!TryOptional(DA, 3, "Margin", false, out double? margin))
                return;
            if (!TryOptional(DA, 4, "Seam Gap", false, out double? seamGap))
                return;
            if (!TryOptional(DA, 5, "Corner Radius", true, out double? cornerRadius))
                return;

            // Automatic is always true from this component; only seams, the switch, overlaps and
            // sizes come from the inputs.
            DA.SetData(0, new CornerReliefOptions
            {
                Automatic = true,
                AutoSeams = autoSeams,
                Overlaps = overlaps,
                Seams = seams,
                Margin = margin,
                SeamGap = seamGap,
                CornerRadius = cornerRadius
            });
        }

        /// <summary>
        /// Returns false only when a value was given and is out of range, after posting the error.
        /// An empty input returns true with a null result. Example: Margin 0 with zeroAllowed false
        /// posts "Margin must be greater than zero." and returns false. Corner Radius 0 with
        /// zeroAllowed true yields 0. A value of -1 fails in both cases.
        /// </summary>
        private bool TryOptional(IGH_DataAccess DA, int index, string name, bool zeroAllowed, out double? result)
        {
            result = null;
            double value = 0;
            if (!DA.GetData(index, ref value))
                return true;

            if (value < 0 || (!zeroAllowed && value == 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} must be greater than {(zeroAllowed ? "or equal to " : "")}zero.");
                return false;
            }
            result = value;
            return true;
        }
    }
}
