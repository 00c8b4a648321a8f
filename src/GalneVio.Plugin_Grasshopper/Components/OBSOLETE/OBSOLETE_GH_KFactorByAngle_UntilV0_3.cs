/*
 * Builds a KFactorInterpolator from paired lists of bend angles and K factors, pairing them by
 * index. Before building it, SolveInstance checks that the lists have equal length and that every
 * value lies in range. Any failed check posts an error and leaves the output empty. A remark
 * pointing to the direction-sensitive K-factor components is always posted.
 */
using GalneVio.Properties;

namespace GalneVio.Plugin_Grasshopper.Components.OBSOLETE;

using System.Drawing;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using GalneVio.Core.Utils;

public class OBSOLETE_GH_KFactorByAngle_UntilV0_3 : GH_Component
{
    public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

    public OBSOLETE_GH_KFactorByAngle_UntilV0_3()
        : base("K Factor By Angle", "KFBA",
            "Structure for mapping different K factors to angle. The more values the better the interpolation",
            "GalneVio", "Unroller")
    {
    }

    protected override Bitmap Icon => Resources.KFacByAngle;

    public override Guid ComponentGuid => new Guid("80E06D9F-D8D8-4F4A-B129-27C127692DAB");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Angle", "A", "Angle in degrees", GH_ParamAccess.list);
        pManager.AddNumberParameter("K Factor", "K", "K Factor", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("K Factor Interpolator", "KFI", "K Factor Interpolator", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Posted before the inputs are read, so the remark appears even when an input is missing.
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            "Use the Direction-Sensitive K-Factor or the KFactorTableDirection");
        // Retrieve the list of angle values and K-factors from the user
        var angles = new List<double>();
        var kFactors = new List<double>();

        // GetDataList returns false when an input has no data, and the method then exits without
        // setting the output.
        if (!DA.GetDataList(0, angles)) return;
        if (!DA.GetDataList(1, kFactors)) return;

        // angles[i] is paired with kFactors[i], so three angles with two K factors are rejected
        // instead of being truncated.
        if (angles.Count != kFactors.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "The number of angles and K factors must be the same");
            return;
        }

        // The pattern rejects values strictly below 0 or above 360, so 0 and 360 pass and 360.5
        // fails. Only the first offending value is reported.
        for (var i = 0; i < angles.Count; i++)
            if (angles[i] is < 0 or > 360)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Angles must be between 0 and 180 degrees, not {angles[i]}");
                return;
            }

        // Both bounds are inclusive: 0.5 passes and 0.51 fails.
        for (var i = 0; i < kFactors.Count; i++)
            if (kFactors[i] is < 0 or > 0.5)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "K factors must be between 0 and 0.5");
                return;
            }


        // Create the KFactorInterpolator
        var interpolator = new KFactorInterpolator(angles, kFactors);

        // Set the interpolator as the output
        DA.SetData(0, interpolator);
    }
}
