using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Common;
using Nesting;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Flattening
{
    /// <summary>
    /// Prüft Paare von Biegekanten: parallel, gleiche Biegerichtung, Winkelsumme 180°.
    /// </summary>
    internal static class BendPairValidator
    {
        /// <summary>
        /// Prüft, ob zwei Biegekanten parallel liegen, die gleiche Biegerichtung haben und sich zu 180° ergänzen,
        /// und misst ihren Abstand.
        /// </summary>
        /// <returns>true wenn Winkel-/Richtungsprüfung erfolgreich.</returns>
        public static bool TryMeasureBend(EdgeLink seg1, EdgeLink seg2, out double abstand)
        {
            abstand = 0d;

            // Parallel zueinander?
            if(seg1.GetCurve().TangentAtEnd.IsParallelTo(seg2.GetCurve().TangentAtEnd, UnitSettings.AngleTolerance()) == 0)
                return false;

            // Gleiche Biegerichtung?
            var gegen1 = seg1.GetBendDirection(out var winkel1);
            var gegen2 = seg2.GetBendDirection(out var winkel2);
            if(gegen1 != gegen2)
                return false;

            // Winkelsumme 180°?
            if(Math.Abs(Math.Abs(winkel1) + Math.Abs(winkel2) - 180d) > UnitSettings.TotalAngleTolerance())
                return false;

            // Abstand der Kanten messen
            var line1 = new Line(seg1.GetCurve().PointAtStart, seg1.GetCurve().PointAtEnd);
            var line2 = new Line(seg2.GetCurve().PointAtStart, seg2.GetCurve().PointAtEnd);
            // Measured from the first edge's midpoint to the infinite line through the second, so
            // for parallel edges this is their perpendicular gap.
            var mitte = line1.PointAt(.5);
            abstand = mitte.DistanceTo(line2.ClosestPoint(mitte, false));

            return true;
        }

        /// <summary>
        /// Prüft, ob ein Wert (toleranzbasiert) in einer gegebenen Sequenz vorkommt.
        /// </summary>
        public static bool IsDistanceAllowed(double wert, IEnumerable<double> sequence)
        {
            foreach(var eintrag in sequence)
                if(Math.Abs(wert - eintrag) < UnitSettings.ScaledGapLimit()) return true;
            return false;
        }
    }
}
