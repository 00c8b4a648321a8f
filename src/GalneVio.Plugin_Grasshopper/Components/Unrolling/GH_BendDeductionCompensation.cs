/*
 * Grasshopper component that builds a bend-deduction compensation strategy from two paired lists,
 * bend deductions and angles in degrees, plus a boolean flag and a fallback K-factor.
 * SolveInstance reads the four inputs in order and stops without output if either list is missing.
 * It rejects lists of different length, any angle outside 0 to 360 and any negative deduction.
 * Otherwise it maps each angle to its deduction and passes that map, the K-factor and the flag to
 * BendDeductionCompensation, which becomes the single output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling;

public class GH_BendDeductionCompensation : GH_Component
{
    public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

    public GH_BendDeductionCompensation() : base(
        "Bend Deduction Compensation",
        "BDC",
        "Bend Deduction Compensation",
        "GalneVio",
        "Unroller"
    )
    {
    }

    public override Guid ComponentGuid => new("0C85E837-6B67-4DB5-948D-5B9E493867A0");
    protected override Bitmap Icon => Properties.Resources.BendDeduction;
    public override bool IsPreviewCapable { get; }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "Bend Deduction",
            "BD",
            "Bend Deduction",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "Angle",
            "A",
            "Angle in degrees",
            GH_ParamAccess.list
        );

        pManager.AddBooleanParameter(
            "Strict Mode",
            "SM",
            "If strict mode is set to false it will interpolate values",
            GH_ParamAccess.item,
            false
        );

        pManager.AddNumberParameter(
            "Fallback to Constant K",
            "C",
            "Fallback K-Fac for angles over 179 deg",
            GH_ParamAccess.item,
            0.5
        );
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Compensation Strategy",
            "CS",
            "Bend deduction compensation strategy for unrolling sheet",
            GH_ParamAccess.item
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var bendDeductions = new List<double>();
        var angles = new List<double>();
        // This value is replaced by input 2, whose registered default is false; the result goes to
        // the strategy as its third constructor argument.
        var useInterpolation = true;
        double kFactor = 0.5;

        if (!DA.GetDataList(0, bendDeductions))
        {
            return;
        }

        if (!DA.GetDataList(1, angles))
        {
            return;
        }

        // Inputs 2 and 3 have registered defaults, so their return values are not checked; the
        // locals keep their initial values only if retrieval fails.
        DA.GetData(2, ref useInterpolation);
        DA.GetData(3, ref kFactor);

        // Each deduction is paired with the angle at the same index, so deductions [1.2, 2.5] with
        // angles [45, 90] give the map 45→1.2 and 90→2.5.
        if (bendDeductions.Count != angles.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bend Deduction and Angle lists must be of the same length.");
            return;
        }

        var data = new Dictionary<double, double>();
        for (var i = 0; i < bendDeductions.Count; i++)
        {
            // The first invalid entry reports an error and ends the solve with no output; entries
            // already added are discarded with it.
            if (angles[i] < 0 || angles[i] > 360)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle must be between 0 and 360 degrees.");
                return;
            }

            if (bendDeductions[i] < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bend Deduction must be positive.");
                return;
            }

            // Dictionary.Add throws ArgumentException when an angle repeats, so each angle may
            // appear only once.
            data.Add(angles[i], bendDeductions[i]);
        }

        var compensation = new BendDeductionCompensation(data, kFactor, useInterpolation);

        DA.SetData(0, compensation);
    }
}
