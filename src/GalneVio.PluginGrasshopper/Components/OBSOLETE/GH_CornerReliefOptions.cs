/*
 * Two hidden legacy components keep older saved definitions loading, and each sends a
 * CornerReliefOptions to output 0. The pre-1.0 component registers its old Shape and Constant
 * Width inputs but reads neither of them. It warns on every solve and outputs a
 * default-constructed CornerReliefOptions. The beta component reads its seven inputs in port
 * order: seam lines, the Auto Seams flag, overlap points, three optional dimensions checked by
 * TryOptional, and the Automatic switch. It packs all of them into one CornerReliefOptions. Any
 * validation error returns before SetData, so that solve produces no output.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using System;
using System.Collections.Generic;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Obsolete Corner Relief Options, kept so saved files still load. Its inputs are
    /// ignored and no corner is cut.
    /// </summary>
    public class OBSOLETE_GH_CornerReliefOptions_UntilV1_0 : GH_Component
    {
        public OBSOLETE_GH_CornerReliefOptions_UntilV1_0()
          : base("Corner Relief Options", "CRO",
                "OBSOLETE: superseded by the Corner Relief Options of 1.0. Use Solution > Upgrade Components.",
                "GalneVio", "Creation")
        {
        }

        /// <summary>
        /// Grasshopper matches a saved component to its class by this GUID, so changing it would
        /// stop saved files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("57219D0A-1F15-4C65-95EB-C91A537893FD");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon03();

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar while saved instances still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Same registered shape as before, so documents connected to these inputs keep
            // their wiring.
            pManager.AddIntegerParameter("Shape", "S",
                "Ignored since 1.0. No corner is cut until you upgrade.",
                GH_ParamAccess.item, 0);

            // SolveInstance never reads this input or Shape; they are registered only to keep the
            // old port layout.
            pManager.AddNumberParameter("Constant Width", "CW", "Ignored since 1.0.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Corner Relief Options", "CRO",
                "Corner relief configuration. Wire into the Corner Relief Options input of Non-Manifold To Sheet.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A warning, not an error, so the output is still set just below.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Obsolete: the legacy shapes were removed in 1.0, and no corner is cut. Use Solution > Upgrade Components to cut every corner.");
            // The options come from the parameterless constructor, so every setting keeps whatever
            // default CornerReliefOptions defines.
            DA.SetData(0, new CornerReliefOptions());
        }
    }

    /// <summary>
    /// Corner Relief Options of the 1.0 beta, kept so saved files still load.
    /// </summary>
    public class OBSOLETE_GH_CornerReliefOptions_V1_0Beta : GH_Component
    {
        public OBSOLETE_GH_CornerReliefOptions_V1_0Beta()
          : base("Corner Relief Options", "CRO",
                "OBSOLETE: superseded by a Corner Relief Options without the Automatic switch. Use Solution > Upgrade Components.",
                "GalneVio", "Creation")
        {
        }

        public override Guid ComponentGuid => new Guid("3C4E2B7A-9D51-4F0E-8B6C-2A7D1E5F9C31");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon03();

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Same registered shape as the beta, so documents connected to these inputs
            // keep their wiring.
            pManager.AddCurveParameter("Seams", "Se",
                "Straight lines where closed corners are cut open, such as the corner line of a box or the miter across a folded lip. A line may run along an edge or through a face.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Auto Seams", "AS",
                "Pick a seam for every closed corner that has none. A joint between two flat faces at the corner is used first. Otherwise the seam goes where the flat, grown out from the root face, meets itself: on a box resting on its base, the corners between the walls.",
                GH_ParamAccess.item, false);
            pManager.AddPointParameter("Overlaps", "O",
                "Points on faces that lap over their seam instead of butting against the other face. Such a face runs on to the outside of the other one, which is cut back to leave the seam gap. Only for seams along a bend.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Margin", "M",
                "How far a relief reaches past the bend zone into flat material, in document units. Empty uses half the thickness, at least 0.5 mm.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Seam Gap", "G",
                "Gap left between the two sides of a seam once the part has thickness, in document units. Empty uses half the thickness, at least 0.4 mm.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Corner Radius", "R",
                "Radius on the relief's inside corners, against cracks. Empty uses half the margin, 0 leaves them sharp. Kept out of the bend zone: raise the margin for a larger radius.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("Automatic", "A",
                "Cut a relief at every corner. Off by default: corners are left uncut, as before 1.0, and the other inputs have no effect.",
                GH_ParamAccess.item, false);

            // The optional ports are Seams, Overlaps, Margin, Seam Gap and Corner Radius. Auto
            // Seams and Automatic have defaults, so they always hold a value. An empty optional
            // item port makes GetData return false, which TryOptional turns into null.
            foreach (var i in new[] { 0, 2, 3, 4, 5 })
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Corner Relief Options", "CRO",
                "Corner relief configuration. Wire into the Corner Relief Options input of Non-Manifold To Sheet.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var seams = new List<Curve>();
            // An empty or unwired Seams port leaves the list empty, and the list is still valid.
            DA.GetDataList(0, seams);

            var lines = new List<Line>();
            foreach (var curve in seams)
            {
                // A null item or a non-straight curve aborts the whole solve. For example, an
                // unexploded two-segment polyline fails IsLinear at the document's absolute
                // tolerance.
                if (curve == null || !curve.IsLinear(global::Common.UnitSettings.AbsoluteTolerance()))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Every seam must be a straight line. Explode polylines into their segments.");
                    return;
                }
                // Only the two endpoints are kept. A curve that is straight within tolerance
                // becomes its chord.
                lines.Add(new Line(curve.PointAtStart, curve.PointAtEnd));
            }

            bool auto = false;
            DA.GetData(1, ref auto);

            var overlaps = new List<Point3d>();
            DA.GetDataList(2, overlaps);

            // Margin and Seam Gap must be strictly positive, while Corner Radius may be 0 for
            // sharp corners. The checks run in order, and the first failure returns before the
            // later inputs are checked.
            if (!TryOptional(DA, 3, "Margin", false, out var margin)) return;
            if (!TryOptional(DA, 4, "Seam Gap", false, out var seamGap)) return;
            if (!TryOptional(DA, 5, "Corner Radius", true, out var cornerRadius)) return;

            bool automatic = false;
            DA.GetData(6, ref automatic);

            // The remark appears only when Automatic is off and a seam-related input was actually
            // given. Margin, Seam Gap and Corner Radius are not part of this check.
            if (!automatic && (lines.Count > 0 || auto || overlaps.Count > 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Automatic is off, so no corner is cut and Seams, Auto Seams and Overlaps have no effect.");

            // Every value is passed through even when Automatic is off. Unset dimensions stay
            // null.
            DA.SetData(0, new CornerReliefOptions
            {
                Automatic = automatic,
                AutoSeams = auto,
                Overlaps = overlaps,
                Seams = lines,
                Margin = margin,
                SeamGap = seamGap,
                CornerRadius = cornerRadius
            });
        }

        /// <summary>
        /// Reads an optional dimension, leaving it null when the port is empty.
        /// Returns false after an error when the value is negative, or zero where zero is not allowed.
        /// </summary>
        private bool TryOptional(IGH_DataAccess DA, int index, string name,
            bool zeroAllowed, out double? result)
        {
            // The result is cleared first, so every return path leaves a defined value: null for
            // an empty port or an error.
            result = null;
            double value = 0;
            // No data on the port counts as success with a null result. For example, an empty
            // Margin yields true and null.
            if (!DA.GetData(index, ref value))
                return true;
            // For example, Margin 0 with zeroAllowed false reports "Margin must be greater than
            // zero.". Corner Radius 0 passes, and -1 fails for any input.
            if (value < 0 || (!zeroAllowed && value == 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"{name} must be greater than {(zeroAllowed ? "or equal to " : "")}zero.");
                return false;
            }
            result = value;
            return true;
        }
    }
}
