/*
 * Reads per-bend data out of an unroll result for every face that is a BendableFace with a valid
 * edge line. For each such bend it emits the angle, direction, allowance and radius as text
 * prefixed with the bend label, plus the midpoint of the edge line and the label itself. All six
 * outputs are filled in the same loop iteration, so item i in each list belongs to the same bend.
 * The bend allowance is computed here from the face's angle, its K-factor, the sheet thickness and
 * the local radius.
 */
namespace GalneVio.PluginGrasshopper.Components.Unrolling;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using global::Common;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;

public class GH_UnrolledBendInfo : GH_Component
{
    public GH_UnrolledBendInfo()
        : base(
            "Bend Info",
            "UBI",
            "Reads per-bend manufacturing information out of an Unroll Result for "
                + "documentation and press-brake setup. For each bend it reports the angle, "
                + "fold direction (up/down), bend allowance, inner radius, the bend's center "
                + "point on the flat pattern, and a label. Bend centers are handy for placing "
                + "dimension text or arrows in a drawing.",
            "GalneVio",
            "Unroller"
        ) { }

    public override Guid ComponentGuid => new Guid("5abbfcc1-4c3b-478b-9059-17c938ffd638");

    protected override Bitmap Icon => Icons.Icon01Alt();

    /// <summary>
    /// A get-only auto-property with no initializer always returns false, so this component offers
    /// no viewport preview.
    /// </summary>
    public override bool IsPreviewCapable { get; }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Unroll Result",
            "UR",
            "Unroll Result from the Unroller component.",
            GH_ParamAccess.item
        );
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Bend Angle",
            "BA",
            "Per-bend angle in degrees, as label-prefixed text (e.g. \"B-A: 90\"). Split on \": \" to get the value.",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Direction",
            "BD",
            "Per-bend fold direction (Up or Down), as label-prefixed text. Relative to the "
                + "part, as Sheet Info and K-Factor Table (By Angle + Direction) read it, not "
                + "to this flat: Up puts the back skin inside the fold. On a front-side flat "
                + "an Up bend folds away from the viewer; on a back-side flat, toward it.",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Allowance",
            "BAL",
            "Per-bend allowance (arc length along the neutral axis), as label-prefixed "
                + "text, in document units.",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Radius",
            "BR",
            "Per-bend local inner radius, as label-prefixed text, in document units.",
            GH_ParamAccess.list
        );
        pManager.AddPointParameter(
            "Bend Center",
            "BC",
            "Midpoint of each bend axis on the flat pattern. Use for placing "
                + "annotation text or arrows.",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Label",
            "BL",
            "Bend labels: B- plus a letter for bends (e.g. \"B-A\"), HB- plus a letter "
                + "for hems (e.g. \"HB-C\").",
            GH_ParamAccess.list
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_ObjectWrapper resultGoo = new();
        // With no UR input, the solve returns without a message and every output stays empty.
        if (!DA.GetData(0, ref resultGoo))
        {
            return;
        }
        if (resultGoo.ScriptVariable() is not UnrollerResult unrolled)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Unroll Result needs the UR output of the Unroller component."
            );
            return;
        }

        // Each entry is prefixed with its bend label (e.g. "B-A: <value>"), so the
        // user can pick a single item out downstream with Split (on ": ") or List
        // Item; the value part is the raw number (angles in degrees).
        List<string> angleList = [];
        List<Point3d> flatMidpointList = [];
        List<string> labels = [];
        List<string> directionList = [];
        List<string> allowanceList = [];
        List<string> radiusList = [];
        // The order follows the enumeration of Faces.Values. Faces whose EdgeLine is invalid are
        // dropped here, so they get no entry in any output and no message.
        List<UnrolledFace> bends = unrolled
            .Faces
            .Values.Select(x => x)
            .ToList()
            .Where(x => x.Face is BendableFace && x.EdgeLine.IsValid)
            .ToList();
        // The thickness is read once, outside the loop, and used in every bend's allowance.
        var sheetThickness = unrolled.SheetThickness();
        for (int i = 0; i < bends.Count; i++)
        {
            var bend = bends[i];
            // The Where filter already guarantees this type, so the test always passes. It is
            // there to bind the typed variable.
            if (bend.Face is BendableFace bendableFace)
            {
                var angle = bendableFace.GetBendAngle();
                var direction = bendableFace.GetBendDirection();
                var kFactor = bend.KFactor;
                // The allowance is |angle| × (k·t + r), with the angle in radians. For example,
                // π/2, k = 0.33, t = 2 and r = 3 give 1.5708 × 3.66 ≈ 5.749. Math.Abs keeps the
                // allowance positive even when the angle is negative.
                var bendAllowance = Math.Abs(angle) * (kFactor * sheetThickness + bendableFace.GetLocalBendRadius());

                // Label prefix: "B-" plus the bend name for bends, "HB-" plus the
                // bend name for hems.
                string bendLabelPrefix = "B";
                string bendName2 = bendableFace.GetLabel();
                if (bendableFace is HemFace)
                {
                    bendLabelPrefix = "HB";
                }

                // A face labelled "A" becomes "B-A", or "HB-A" when it is a hem.
                string bendName = bendLabelPrefix + "-" + bendName2;

                // The angle is converted from radians to degrees and rounded to three decimals, so
                // π/2 prints as "B-A: 90". Unlike the allowance, this value keeps its sign.
                string angleValue = $"{bendName}: {Math.Round(angle * 180 / Math.PI, 3)}";
                string bendAllowanceValue = $"{bendName}: {Math.Round(bendAllowance, 3)}";
                string bendRadiusValue = $"{bendName}: {Math.Round(bendableFace.GetLocalBendRadius(), 3)}";

                angleList.Add(angleValue);
                allowanceList.Add(bendAllowanceValue);
                radiusList.Add(bendRadiusValue);
                // The direction is written with its default string form, after the same label
                // prefix.
                directionList.Add($"{bendName}: {direction}");

                Point3d flatMidpoint;
                var curveLine = bend.EdgeLine;
                // Half the edge length along the line gives the midpoint of the bend axis on the
                // flat pattern.
                flatMidpoint = curveLine.PointAtLength(bend.EdgeLine.Length / 2);
                flatMidpointList.Add(flatMidpoint);
                labels.Add(bendName);
            }
        }

        // All six lists grow together in the loop, so they always have the same length and order.
        DA.SetDataList(0, angleList);
        DA.SetDataList(1, directionList);
        DA.SetDataList(2, allowanceList);
        DA.SetDataList(3, radiusList);
        DA.SetDataList(4, flatMidpointList);
        DA.SetDataList(5, labels);
    }
}
