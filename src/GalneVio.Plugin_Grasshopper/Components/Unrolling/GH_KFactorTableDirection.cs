/*
 * Grasshopper component that builds a K-factor strategy keyed by both bend angle and bend
 * direction. SolveInstance reads five inputs and checks that the fallback lies in 0 to 1. It also
 * requires the angle, K-factor and direction lists to be the same length. Each row is then
 * validated and stored under a key made of the angle in radians, rounded to four places, and the
 * lower-cased direction. Any invalid row aborts with an error and no output. Otherwise the table,
 * the fallback and the strict flag go to LookupTableKFactorDirectionStrategy, the single output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.Plugin_Grasshopper.Components.Unrolling;

public class GH_KFactorTableDirection : GH_Component
{
    public override GH_Exposure Exposure { get; } = GH_Exposure.tertiary;

    public GH_KFactorTableDirection() : base(
        "Direction-Sensitive K-Factor",
        "DSKF",
        "Creates a K-factor strategy that varies based on both bend angle and direction. This enables more accurate unrolling when material behavior differs between upward and downward bends. Each angle-direction pair maps to a specific K-factor value representing the neutral axis position.",
        "GalneVio",
        "Unroller"
    )
    {
    }

    public override Guid ComponentGuid => new("e0a84ae9-f706-4a2d-9105-4bfa0ab049e0");
    protected override System.Drawing.Bitmap Icon => Properties.Resources.KFacAngleDir;

    public override bool IsPreviewCapable => false;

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
            "Neutral axis position (0-0.5) where 0 is inside surface and 0.5 is mid-thickness",
            GH_ParamAccess.list
        );
        pManager.AddTextParameter(
            "Direction", 
            "Dir",
            "Bend direction ('up' or 'down')",
            GH_ParamAccess.list
        );
        pManager.AddNumberParameter(
            "Fallback",
            "FB",
            "Default K-factor when no match is found",
            GH_ParamAccess.item,
            0.33
        );
        pManager.AddBooleanParameter(
            "Strict Mode",
            "SM",
            "Throw error for undefined angle-direction pairs instead of using fallback",
            GH_ParamAccess.item,
            false
        );
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Compensation Strategy",
            "CS",
            "Direction-sensitive K-factor strategy for sheet unrolling",
            GH_ParamAccess.item
        );
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var angles = new List<double>();
        var kFactors = new List<double>();
        var directions = new List<string>();
        // This value is replaced by input 3, whose registered default is 0.33.
        double fallback = 0.5;
        var strict = false;

        if (!DA.GetDataList(0, angles))
        {
            return;
        }
        if (!DA.GetDataList(1, kFactors))
        {
            return;
        }
        if (!DA.GetDataList(2, directions))
        {
            return;
        }
        if (!DA.GetData(3, ref fallback))
        {
            return;
        }
        if (!DA.GetData(4, ref strict))
        {
            return;
        }

        // The fallback is checked once, before any rows, so an out-of-range fallback fails even
        // when every table row is valid.
        if (fallback < 0 || fallback > 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fallback K factor must be between 0 and 1");
            return;
        }

        // The three lists are index-aligned: row i is (angles[i], kFactors[i], directions[i]).
        if (angles.Count != kFactors.Count || angles.Count != directions.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The number of angles, K factors, and bend directions must be the same");
            return;
        }

        var dict = new Dictionary<(double angle, string direction), double>();
        for (int i = 0; i < angles.Count; i++)
        {
            // The first invalid row of any kind reports its error and ends the solve; rows already
            // stored are discarded.
            if (angles[i] < 0 || angles[i] > 360)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle must be between 0 and 360 degrees.");
                return;
            }

            // Keys are stored in radians; 90° becomes π/2 ≈ 1.5707963, which is rounded to 1.5708
            // when the key is built.
            var angle = angles[i] * Math.PI / 180;
            if (kFactors[i] < 0 || kFactors[i] > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "K factors must be between 0 and 1");
                return;
            }
            
            // Lower-casing makes 'Up', 'UP' and 'up' the same value, so both the direction check
            // and the key accept any casing.
            var direction = directions[i].ToLowerInvariant();
            if (direction.ToLower() != "up" && direction.ToLower() != "down")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bend direction must be 'up' or 'down'");
                return;
            }

            // Rounding to four decimals gives one key to angles that differ only beyond that, such
            // as 90° and 90.000001°. A later row with the same angle and direction overwrites the
            // earlier one instead of raising an error.
            var key = (angle: Math.Round(angle, 4), direction);
            dict[key] = kFactors[i];
        }

        // strict is passed as the third argument and decides what the strategy does for an
        // angle-direction pair missing from the table.
        var kFacStrat = new LookupTableKFactorDirectionStrategy(dict, fallback, strict);
        DA.SetData(0, kFacStrat);
    }
}
