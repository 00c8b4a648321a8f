using System;
using System.Collections.Generic;

namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Piecewise-linear lookup over a table sorted by x, where each x is unique. Inputs inside [minX,
  /// maxX] but outside the table take the y of the nearest end.
  /// </summary>
  public class ValueInterpolator
  {
    private readonly double _maxX;
    private readonly double _maxY;
    // Store the set range bounds for validation.
    private readonly double _minX;
    private readonly double _minY;
    private readonly bool _validateYRange;
    private readonly List<double> _xValues;

    private readonly List<double> _yValues;

    /// <summary>
    /// Creates an interpolator for a set of x, y values.
    /// </summary>
    /// <param name="xValues">The list of x values.</param>
    /// <param name="yValues">The list of corresponding y values.</param>
    /// <param name="minX">Minimum allowed x value.</param>
    /// <param name="maxX">Maximum allowed x value.</param>
    /// <param name="minY">Minimum allowed y value (for interpolated or provided values).</param>
    /// <param name="maxY">Maximum allowed y value (for interpolated or provided values).</param>
    /// <param name="convertXToRadians">If true, converts each x (assumed to be in degrees) to radians.</param>
    public ValueInterpolator(List<double> xValues, List<double> yValues,
      double minX = 0.0, double maxX = 360.0,
      double minY = double.MinValue, double maxY = double.MaxValue,
      bool convertXToRadians = false)
    {
      // Bounds are stored before the table is built because ValidateRange reads them while the
      // pairs are created. Assigning them later would check every x against 0.
      _minX = minX;
      _maxX = maxX;
      _minY = minY;
      _maxY = maxY;
      // Determine whether range validation should be applied on Y
      _validateYRange = !(minY == double.MinValue && maxY == double.MaxValue);

      // Y checks are off only when both bounds keep their defaults. Passing just one enables the
      // checks, with the other bound left at its extreme value.
      ValidateInputs(xValues, yValues);
      var pairs = CreateValuePairs(xValues, yValues, convertXToRadians);
      // Duplicates are found after sorting by comparing neighbours. With convertXToRadians set,
      // they are compared in radians.
      pairs.Sort((a, b) => a.Item1.CompareTo(b.Item1));

      // Validate unique x values after sorting
      for (int i = 1; i < pairs.Count; i++)
        if (pairs[i].Item1 == pairs[i - 1].Item1)
          throw new ArgumentException(
            $"Duplicate x value {pairs[i].Item1} in interpolation table; each x must be unique.");

      // These are parallel lists in ascending x. The BinarySearch in Interpolate depends on this
      // order.
      _xValues = new List<double>();
      _yValues = new List<double>();
      foreach (var pair in pairs)
      {
        _xValues.Add(pair.Item1);
        _yValues.Add(pair.Item2);
      }
    }

    private void ValidateInputs(List<double> xValues, List<double> yValues)
    {
      if (xValues == null || yValues == null)
        throw new ArgumentNullException("The x and y value lists cannot be null.");
      if (xValues.Count != yValues.Count)
        throw new ArgumentException("The x and y value lists must have the same number of elements.");
      // A single-point table is allowed. Interpolate then returns its y for every x in range.
      if (xValues.Count == 0)
        throw new ArgumentException("The lists must contain at least one element.");
    }

    private List<Tuple<double, double>> CreateValuePairs(List<double> xValues, List<double> yValues,
      bool convertXToRadians)
    {
      var pairs = new List<Tuple<double, double>>();
      for (int i = 0; i < xValues.Count; i++)
      {
        double x = xValues[i];
        double y = yValues[i];
        // X is checked as given, before conversion, so minX and maxX apply to the caller's input
        // units here.
        ValidateRange(x, y);
        if (convertXToRadians) x = x * Math.PI / 180.0;
        pairs.Add(new Tuple<double, double>(x, y));
      }

      return pairs;
    }

    private void ValidateRange(double x, double y)
    {
      // Both bounds are inclusive.
      if (x < _minX || x > _maxX)
        throw new ArgumentOutOfRangeException("x",
          $"X value {x} is out of the valid range ({_minX} to {_maxX}).");
      if (_validateYRange)
      {
        if (y < _minY || y > _maxY)
          throw new ArgumentOutOfRangeException("y",
            $"Y value {y} is out of the valid range ({_minY} to {_maxY}).");
      }
    }

    /// <summary>
    /// Returns the interpolated y value for any x value within the set range.
    /// Performs linear interpolation between the nearest known x values.
    /// If the x matches an existing value, that y is returned as is.
    /// </summary>
    /// <param name="x">Input x value.</param>
    /// <returns>The interpolated y value.</returns>
    public double Interpolate(double x)
    {
      // First check that the x value is within the allowed range.
      if (x < _minX || x > _maxX)
        throw new ArgumentOutOfRangeException("x",
          $"X value must be between {_minX} and {_maxX}. Provided: {x}.");

      // If x is less than or equal to the first x value, return the corresponding first y.
      if (x <= _xValues[0])
        return _yValues[0];

      // If x is greater than or equal to the last x value, return the corresponding last y.
      if (x >= _xValues[_xValues.Count - 1])
        return _yValues[_yValues.Count - 1];

      // Use binary search to find the appropriate index.
      int index = _xValues.BinarySearch(x);
      // Exact hits return the stored y without interpolating.
      if (index >= 0)
        // x exactly matches one of the stored points; return its y value.
        return _yValues[index];

      // When the x value is not found, BinarySearch returns the bitwise complement of the index
      // of the next larger element.
      int insertionIndex = ~index;
      // The end checks above guarantee that insertionIndex lies between 1 and Count - 1, so both
      // neighbours exist.
      int lowerIndex = insertionIndex - 1; // index of the stored x less than the input x
      int upperIndex = insertionIndex; // index of the stored x greater than the input x

      double xLower = _xValues[lowerIndex];
      double xUpper = _xValues[upperIndex];
      double yLower = _yValues[lowerIndex];
      double yUpper = _yValues[upperIndex];

      // Defensive guard: even though binary search shouldn't return equal values for interior points,
      // guard against any accidental division by zero.
      double denom = xUpper - xLower;
      // Use strict positivity (>) for gap check
      if (denom <= 0.0)
        return yLower; // In theory, this indicates a malformed interpolation table.

      // Linear interpolation between the two points.
      double t = (x - xLower) / denom;
      // Example: for points (0, 0.3) and (90, 0.5) and x = 45, t = 0.5 and the result is 0.4.
      double interpolatedValue = yLower + t * (yUpper - yLower);

      // Validate the value against the Y-range if provided.
      if (_validateYRange)
      {
        // Only interpolated results are checked here. Stored y values were already checked in the
        // constructor.
        if (interpolatedValue < _minY || interpolatedValue > _maxY)
          throw new ArgumentOutOfRangeException("interpolatedValue",
            $"Interpolated value must be between {_minY} and {_maxY}. Computed: {interpolatedValue}.");
      }

      return interpolatedValue;
    }
  }
}
