/*
 * Builds a table of K-factors keyed by bend angle. The constructor checks both lists, turns each
 * angle from degrees to radians while range-checking it and its K-factor, sorts the pairs by
 * angle, then splits them into two parallel lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Utils
{
  public class KFactorInterpolator
  {
    /// <summary>
    /// After construction this list is sorted ascending, and entry i pairs with _kFactors[i].
    /// </summary>
    private List<double> _anglesRad;     // Angles in radians
    private List<double> _kFactors;      // K factors

    public KFactorInterpolator(List<double> angles, List<double> kFactors)
    {
      ValidateInputs(angles, kFactors);
      var pairs = CreateAngleKFactorPairs(angles, kFactors);
      // Sorts by radian angle, so inputs 90° and 30° end up stored as 0.5236 then 1.5708.
      pairs.Sort((a, b) => a.Item1.CompareTo(b.Item1));
      InitializeSortedLists(pairs);
    }

    private void ValidateInputs(List<double> anglesDeg, List<double> kFactors)
    {
      if (anglesDeg == null || kFactors == null)
        throw new ArgumentNullException("The angles and kFactors lists cannot be null.");

      if (anglesDeg.Count != kFactors.Count)
        throw new ArgumentException("The angles and kFactors lists must have the same number of elements.");

      // With empty lists rejected, both stored lists always hold at least one entry.
      if (anglesDeg.Count == 0)
        throw new ArgumentException("The lists must contain at least one element.");
    }

    private List<Tuple<double, double>> CreateAngleKFactorPairs(List<double> angles, List<double> kFactors)
    {
      var pairs = new List<Tuple<double, double>>();

      for (int i = 0; i < angles.Count; i++)
      {
        double angle = angles[i];
        double kFactor = kFactors[i];

        ValidateAngleAndKFactor(angle, kFactor);
        // The range check has already run, so it applies to degrees, not radians.
        double angleRad = angle * Tolerances.DegreesToRadians;

        pairs.Add(new Tuple<double, double>(angleRad, kFactor));
      }

      return pairs;
    }

    private void ValidateAngleAndKFactor(double angle, double kFactor)
    {
      // Both bounds are inclusive, so 360 is accepted and stored as 2π.
      if (angle < 0 || angle > 360)
        throw new ArgumentOutOfRangeException("angle", $"Angle {angle} is out of the valid range (0 to 360).");

      if (!Tolerances.IsValidKFactor(kFactor))
        throw new ArgumentOutOfRangeException("kFactor", $"KFactor {kFactor} is out of the valid range ({Tolerances.MinimumKFactor} to {Tolerances.MaximumKFactor}).");
    }

    private void InitializeSortedLists(List<Tuple<double, double>> pairs)
    {
      _anglesRad = new List<double>();
      _kFactors = new List<double>();

      foreach (var pair in pairs)
      {
        _anglesRad.Add(pair.Item1);
        _kFactors.Add(pair.Item2);
      }
    }




  }
}
