/*
 * Grasshopper component that turns parallel lists of bend angles and K-factors into a lookup-table
 * K-factor strategy for the unroller. SolveInstance requires all four inputs and rejects lists of
 * unequal length. It then folds the pairs into an angle-to-K map, where a repeated angle keeps its
 * last value and is named once in a warning. Angles are stored as given, in degrees, with no
 * conversion. The map, the fallback K-factor and the interpolation flag go to
 * LookupTableKFactorStrategy, which is the only output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling;

public class GH_KFactorTable : GH_Component
{
    public override GH_Exposure Exposure { get; } = GH_Exposure.tertiary;

    public GH_KFactorTable() : base(
        "K Factor Table",
        "KFT",
        "This component, K Factor Table (KFT), allows users to define a mapping between bend angles and K-factors for sheet unrolling. It accepts a list of angles (in degrees) and corresponding K-factors, along with a fallback K-factor to use when no match is found. The component can optionally interpolate between angle values for more precise compensation. Duplicate angles are handled by using the last provided K-factor for each angle, with a warning issued for duplicates. The output is a compensation strategy that can be used in unrolling operations to calculate accurate bend allowances based on the provided data.",
        "GalneVio",
        "Unroller"
    )
    {
    }

    public override Guid ComponentGuid => new("92AAE2BD-32D3-449C-80A2-33E95AF42B24");
    protected override Bitmap Icon => Properties.Resources.KFacByAngle;
    public override bool IsPreviewCapable { get; }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "Angle",
            "A",
            "Bend angle in degrees (0-360°)",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "K Factor",
            "K",
            "Neutral axis position (0-1) where 0 is inside surface and 0.5 is mid-thickness",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "Fallback",
            "FB",
            "Default K-factor when no match is found",
            GH_ParamAccess.item,
            0.5
        );
        pManager.AddBooleanParameter(
            "Allow Interpolation",
            "AI",
            "If true it will interpolate angle values; Else it will use the fallback",
            GH_ParamAccess.item,
            false
        );
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Compensation Strategy",
            "CS",
            "K-factor interpolation strategy based on bend angles for sheet unrolling",
            GH_ParamAccess.item
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var angles = new List<double>();
        var kFactors = new List<double>();
        double fallback = 0.5;
        var enableInterpolation = false;

        if (!DA.GetDataList(0, angles))
        {
            return;
        }

        if (!DA.GetDataList(1, kFactors))
        {
            return;
        }

        // Any failed retrieval, including the item inputs that carry registered defaults (0.5 and
        // false), ends the solve with no output.
        if (!DA.GetData(2, ref fallback))
        {
            return;
        }

        if (!DA.GetData(3, ref enableInterpolation))
        {
            return;
        }

        // The lists are index-aligned, so a length mismatch cannot be paired and stops the solve;
        // the message shows both counts.
        if (angles.Count != kFactors.Count)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                $"Number of angles ({angles.Count}) does not match number of K factors ({kFactors.Count})"
            );
            return;
        }

        // dict holds the final angle→K mapping. keysSeen collects every angle that occurs more
        // than once; because it is a set, an angle repeated three times is listed only once.
        var dict = new Dictionary<double, double>();
        var keysSeen = new HashSet<double>();

        for (int i = 0; i < angles.Count; i++)
        {
            double angle = angles[i];
            // The check runs before the assignment, so only the second and later occurrences mark
            // a duplicate. Example: angles [90, 45, 90] with K [0.3, 0.4, 0.5] give {90: 0.5, 45:
            // 0.4} and keysSeen {90}.
            if (dict.ContainsKey(angle))
            {
                keysSeen.Add(angle);
            }

            // The indexer overwrites instead of throwing, which is what makes the last K-factor
            // for an angle win.
            dict[angle] = kFactors[i];
        }

        // If duplicates were found, output a warning
        if (keysSeen.Count > 0)
        {
            // Duplicates are joined in the set's enumeration order, for example "90, 120". The
            // warning does not stop the output.
            string duplicateKeys = string.Join(", ", keysSeen);
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                $"Duplicate angles found: {duplicateKeys}. Only the last K factor value for each angle will be used."
            );
        }

        // The strategy receives the deduplicated map, the fallback used when no angle matches, and
        // the flag that allows interpolation between table angles.
        var kFacStrat = new LookupTableKFactorStrategy(dict, fallback, enableInterpolation);

        DA.SetData(0, kFacStrat);
    }
}
