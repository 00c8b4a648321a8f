/*
 * Grasshopper component that reports per-bend information from an unroll result as six parallel
 * lists. Four are labelled text (angle, direction, bend allowance and radius); the other two are
 * the midpoint of each bend axis and its label. SolveInstance unwraps the input to UnrollerResult
 * and keeps only face results whose source face is a BendableFace. It reads the sheet thickness
 * once, then adds one entry per bend to each list, so index i in every output refers to the same
 * bend. Labels join a prefix, "B", or "HB" for a HemFace, with the face's DisplayId.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Grasshopper.Kernel;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Unroller;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling;

public class GH_UnrolledBendInfo : GH_Component
{
    GH_Exposure _exposure;

    public GH_UnrolledBendInfo()
        : base(
            "Unrolled Bend Info",
            "UBI",
            "Extracts and displays bend information from unroll result",
            "GalneVio",
            "Unroller"
        )
    {
    }

    public override Guid ComponentGuid => new("5abbfcc1-4c3b-478b-9059-17c938ffd638");
    protected override Bitmap Icon => Properties.Resources.BendInfo;
    public override bool IsPreviewCapable { get; }
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Unroll Result",
            "UR",
            "Unroll Result",
            GH_ParamAccess.item
        );
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Bend Angle",
            "BA",
            "Bend Angles",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Direction",
            "BD",
            "Bend Directions",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Allowance",
            "BA",
            "Bend Allowance",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Radius",
            "LBR",
            "Local Bend Radius",
            GH_ParamAccess.list
        );
        pManager.AddPointParameter(
            "Bend Center",
            "BCL",
            "Centers of bend faces",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Bend Label",
            "BL",
            "Labels for bend centers",
            GH_ParamAccess.list
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var bendCenters = new List<Point3d>();
        var bendLabels = new List<string>();
        var bendStrings = new List<string>();
        var bendDirStrings = new List<string>();
        var bendAllowanceStrings = new List<string>();
        var bendRadiiStrings = new List<string>();

        var unrollResult = new GH_ObjectWrapper();
        if (!DA.GetData(0, ref unrollResult))
        {
            return;
        }

        // ScriptVariable unwraps the goo; anything other than an UnrollerResult reports an error
        // and leaves all outputs empty.
        if (unrollResult.ScriptVariable() is not UnrollerResult unroll)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Unroll Result");
            return;
        }

        // The order of FaceResults.Values enumeration is kept, and it fixes the order of every
        // output list.
        var unrolledFaceResults = unroll.FaceResults.Values
            .Select(f => f)
            .ToList()
            .Where(f => f.SourceFace3D is BendableFace)
            .ToList();

        // Thickness belongs to the whole result, not to a face, so it is read once outside the
        // loop.
        var thickness = unroll.GetThickness();
        for (var i = 0; i < unrolledFaceResults.Count; i++)
        {
            var unrolledBendFaceResult = unrolledFaceResults[i];
            // The list is already filtered to BendableFace; this pattern provides the typed face
            // variable.
            if (unrolledBendFaceResult.SourceFace3D is not BendableFace face)
            {
                continue;
            }
            
            
            var bendAngleRad = face.BendingAngleRad;
            var bendDirection = face.BendDirection;
            
            var kFactor = unrolledBendFaceResult.Kfactor;
            // Bend allowance = angle × (K × thickness + local bend radius), using the K-factor
            // stored on the face result. Example: 90° (≈1.5708 rad), K = 0.5, thickness 2 and
            // radius 3 give 1.5708 × (1 + 3) ≈ 6.283.
            var uncompensatedBendAllowance = bendAngleRad  * (kFactor * thickness + face.LocalBendRadius);
            
            var displayLetter = "B";
            var bendLetter = face.DisplayId;
            // Hem bends get the "HB" prefix, so a hem with DisplayId 3 is labelled "HB-3" and an
            // ordinary bend "B-3".
            if (face is HemFace)
            {
                displayLetter = "HB";
            }
            bendLetter = $"{displayLetter}-" + bendLetter;
            // The angle is converted back to degrees, and every value is rounded to three
            // decimals, for example "B-3: 90".
            var bendAngle = $"{bendLetter}: {Math.Round(bendAngleRad * 180 / Math.PI, 3)}";
            var bendAllowanceString = $"{bendLetter}: {Math.Round(uncompensatedBendAllowance, 3)}";
            var bendRadiusString = $"{bendLetter}: {Math.Round(face.LocalBendRadius, 3)}";
            bendStrings.Add(bendAngle);
            bendAllowanceStrings.Add(bendAllowanceString);
            bendRadiiStrings.Add(bendRadiusString);
            
            bendDirStrings.Add($"{bendLetter}: {bendDirection}");
            var bendAxis = unrolledBendFaceResult.BendAxis;
            
            // The label point is the midpoint by arc length, so it lies halfway along curved axes
            // as well.
            var axisMidPoint = bendAxis.PointAtLength(unrolledBendFaceResult.BendAxis.Length / 2d);
            bendCenters.Add(axisMidPoint);
            bendLabels.Add(bendLetter);
        }

        // Output indices follow registration order. Outputs 0 and 2 share the nickname BA but are
        // separate parameters.
        DA.SetDataList(0, bendStrings);
        DA.SetDataList(1, bendDirStrings);
        DA.SetDataList(2, bendAllowanceStrings);
        DA.SetDataList(3, bendRadiiStrings);
        DA.SetDataList(4, bendCenters);
        DA.SetDataList(5, bendLabels);
    }


    /// <summary>
    /// Maps 0–25 to "A"–"Z" and larger indices to two letters. For 26 the prefix index and letter
    /// index are both 0, giving "AA"; 27 gives "AB"; 52 gives prefix index 1 and letter index 0,
    /// "BA".
    /// </summary>
    private string GetDisplayLetter(int index)
    {
        var alphabet = "";
        if (index < 26)
        {
            alphabet = ((char)(index + 'A')).ToString();
            return alphabet;
        }

        var prefixIndex = index / 26 - 1;
        var letterIndex = index % 26;
        var prefix = (char)(prefixIndex + 'A');
        var letter = (char)(letterIndex + 'A');
        return string.Concat(prefix, letter);
    }
}
