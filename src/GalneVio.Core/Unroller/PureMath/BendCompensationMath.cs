using System;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Unroller;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Unroller.PureMath
{
    /// <summary>
    /// Pure mathematical computation for bend compensation offset.
    /// Given K-factor, thickness, and geometric radii, returns the signed offset
    /// to apply to a bending edge before unfolding.
    /// NO casting, NO property access, NO selection from collections.
    /// </summary>
    public static class BendCompensationMath
    {
        /// <summary>
        /// Computes the signed offset for a bend edge given compensation inputs.
        /// If the neutral surface is on the outer radius (radius > local bend radius),
        /// shrinks the arc using the complement offset.
        /// Otherwise, uses K-factor offset directly.
        /// </summary>
        public static double CalculateBendOffset(double kFactor, double thickness, double surfaceRadius, double localBendRadius)
        {
            // Base offset is k·t; for k = 0.45 and t = 2 this gives 0.9.
            var offset = kFactor * thickness;
            
            // Must use the same tolerance test as IsOuterRadius so the two always agree on which
            // side a surface lies.
            if (surfaceRadius > localBendRadius + Tolerances.AbsoluteTolerance)
            {
                // From the outer surface the neutral layer lies t − |k·t| inward; for t = 2 and k
                // = 0.45 that is 1.1.
                offset = thickness - Math.Abs(offset);
            }
            
            // The result is negated, so the example above returns −0.9 for the inner surface and
            // −1.1 for the outer.
            return -offset;
        }

        /// <summary>
        /// Checks if a surface radius is on the outer side of bend material.
        /// </summary>
        public static bool IsOuterRadius(double surfaceRadius, double localBendRadius)
        {
            // Keep this test identical to the one in CalculateBendOffset.
            return surfaceRadius > localBendRadius + Tolerances.AbsoluteTolerance;
        }
    }
}
