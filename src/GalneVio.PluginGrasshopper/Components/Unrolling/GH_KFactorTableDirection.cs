/*
 * Builds a K-factor lookup keyed by both bend angle and bend direction from three parallel lists,
 * plus an optional fallback K and a strict switch, and passes it to
 * LookupTableKFactorDirectionStrategy. SolveInstance requires the three lists and the strict flag,
 * then validates the fallback range and the list lengths. It checks each row's angle range, K
 * range and direction text before adding it. Keys pair the angle rounded to four decimals with the
 * lowercased direction, so 'Up' at 90 and 'UP' at 90.00001 are the same row and trigger the
 * duplicate error. The first failure posts an error and sets no output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using GalneVio.Core.Unroller.CompensationStrategies;

namespace GalneVio.PluginGrasshopper.Components.Unrolling
{
    /// <summary>
    /// Takes a K-factor table that also knows the bend direction and produces a compensation
    /// strategy. Wire the output into the Unroller.
    /// </summary>
    public class GH_KFactorTableDirection : GH_Component
    {
        public override GH_Exposure Exposure { get; } = GH_Exposure.secondary;
        public GH_KFactorTableDirection()
            : base("K-Factor Table (By Angle + Direction)", "DSKF",
                  "Maps each bend angle and direction pair to a K-factor, for materials that" +
                  " behave differently folding up versus down. Supply parallel lists of angles" +
                  " (in degrees), K-factors, and directions. There is no interpolation: a bend" +
                  " angle must match a row, or the Fallback is used. Wire the output into the" +
                  " Unroller's Compensation Strategy input. Use K-Factor Table (By Angle) if" +
                  " direction doesn't matter.",
                  "GalneVio", "Unroller")
        { }

        public override Guid ComponentGuid => new Guid("e0a84ae9-f706-4a2d-9105-4bfa0ab049e0");

        protected override System.Drawing.Bitmap Icon => global::Common.Icons.Icon05();

        // A lookup table has no view to preview.
        public override bool IsPreviewCapable => false;

        /// <summary>
        /// Indices used by SolveInstance: angles at 0, K-factors at 1, directions at 2, the
        /// fallback at 3 and Strict Mode at 4.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle", "A",
                "Bend angle in degrees (0-360°).",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("K Factor", "K",
                "Neutral axis position (0-1), where 0 is the inside surface and 0.5 is" +
                " mid-thickness.",
                GH_ParamAccess.list);
            // Each entry must read Up or Down in any letter case; anything else stops the solve at
            // that row.
            pManager.AddTextParameter("Direction", "BD",
                "Bend direction: 'Up' or 'Down' (case-insensitive). Matches the Bend Direction" +
                " output of Sheet Info.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Fallback", "FB",
                "K-factor for an angle inside the table's range that matches no row. Leave empty" +
                " to make such a bend fail instead. An angle outside the range always fails." +
                " Ignored when Strict Mode is on.",
                GH_ParamAccess.item);
            // Targets the fallback just added, so leaving it empty raises no missing-input warning
            // and the strategy receives null.
            pManager[pManager.ParamCount - 1].Optional = true;
            // Defaults to false, so an unwired switch leaves the Fallback in effect.
            pManager.AddBooleanParameter("Strict Mode", "SM",
                "Raise an error for undefined angle-direction pairs instead of using the" +
                " Fallback. Turning this on makes the Fallback input do nothing.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Compensation Strategy", "CS",
                "Compensation strategy backed by this K-factor table. Wire into the Unroller's" +
                " Compensation Strategy input.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var angles = new List<double>();
            var kFactors = new List<double>();
            var directions = new List<string>();
            double fallbackK = 0.0;
            bool hasFallback;
            bool strictMode = false;

            if (!DA.GetDataList(0, angles)) return;
            if (!DA.GetDataList(1, kFactors)) return;
            if (!DA.GetDataList(2, directions)) return;
            // False when the optional input is empty; fallbackK then stays 0.0 but goes unused.
            hasFallback = DA.GetData<double>(3, ref fallbackK);
            // Strict Mode has a default, so this read normally succeeds; if no value arrives, the
            // solve stops.
            if (!DA.GetData(4, ref strictMode)) return;

            // Checked only when a fallback was given; 0 and 1 themselves pass.
            if (hasFallback && (fallbackK < 0.0 || fallbackK > 1.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Fallback must be a K-factor between 0 and 1.");
                return;
            }
            // All three lists pair by index; for example, 4 angles, 4 K-factors and 3 directions
            // stop here.
            if (angles.Count != kFactors.Count || angles.Count != directions.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Angle, K Factor and Direction need the same number of values.");
                return;
            }

            // Keyed by the angle rounded to four decimals and the lowercased direction; unlike the
            // By Angle table, the rounded angle itself is what gets stored.
            var table = new Dictionary<(double, string), double>();

            for (int i = 0; i < angles.Count; i++)
            {
                // Both ends are inclusive, so 0 and 360 are accepted.
                if (angles[i] < 0.0 || angles[i] > 360.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Angle must be between 0 and 360 degrees.");
                    return;
                }
                if (kFactors[i] < 0.0 || kFactors[i] > 1.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Every K-factor must be between 0 and 1.");
                    return;
                }

                // Lowercased with the invariant culture, so 'UP', 'Up' and 'up' all become 'up'
                // whatever the machine's language settings.
                string directionKey = directions[i].ToLowerInvariant();
                // Only 'up' and 'down' pass; the message quotes the original text so the user sees
                // exactly what they entered.
                if (directionKey.ToLower() != "up" && directionKey.ToLower() != "down")
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Direction must be Up or Down, not '" + directions[i] + "'.");
                    return;
                }

                // Rounding to four decimals makes 30.00001 and 30.00004 the same key, 30.0.
                var directionAngleTuple = (
                    Math.Round(angles[i], 4),
                    directionKey);

                // Dictionary indexing silently keeps the last duplicate instead of
                // erroring, which is the opposite of what a user wants.
                if (table.ContainsKey(directionAngleTuple))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"The table has two rows for angle {angles[i]}° and direction {directions[i]}." +
                        " Remove one.");
                    return;
                }

                // The ContainsKey check above guarantees that this indexer adds a new key and
                // never overwrites one.
                table[directionAngleTuple] = kFactors[i];
            }

            // An empty fallback reaches the strategy as null; the strict flag is passed along
            // unchanged.
            var strategy = new LookupTableKFactorDirectionStrategy(table, hasFallback ? fallbackK : (double?)null, strictMode);
            DA.SetData(0, strategy);
        }
    }
}
