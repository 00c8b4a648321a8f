namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Provides convenient validation utilities for throwing exceptions on validation failures.
  /// </summary>
  public static class ValidationHelpers
  {
    /// <summary>
    /// Throws a ValidationException if the condition is false.
    /// </summary>
    public static void ThrowIfFalse(bool condition, string code, string message)
    {
      if (!condition)
        throw new Core.Exceptions.ValidationException(code, message);
    }

    /// <summary>
    /// Throws a ValidationException if the condition is true.
    /// </summary>
    public static void ThrowIfTrue(bool condition, string code, string message)
    {
      if (condition)
        throw new Core.Exceptions.ValidationException(code, message);
    }

    /// <summary>
    /// Throws a ValidationException if the value is null.
    /// </summary>
    public static T ThrowIfNull<T>(T value, string code, string message) where T : class
    {
      // Returns the value so the check can be used inline in an assignment.
      if (value == null)
        throw new Core.Exceptions.ValidationException(code, message);
      return value;
    }

    /// <summary>
    /// Throws a ValidationException if the value is null (for nullable value types).
    /// </summary>
    public static T ThrowIfNull<T>(T? value, string code, string message) where T : struct
    {
      // This overload is for Nullable<T>. On success it returns the unwrapped value, not the
      // nullable.
      if (value == null)
        throw new Core.Exceptions.ValidationException(code, message);
      return value.Value;
    }

    /// <summary>
    /// Throws a ValidationException if the string is null, empty or whitespace.
    /// </summary>
    public static string ThrowIfNullOrWhiteSpace(string value, string code, string message)
    {
      // Whitespace-only strings are rejected as well as null and empty ones.
      if (string.IsNullOrWhiteSpace(value))
        throw new Core.Exceptions.ValidationException(code, message);
      return value;
    }

    /// <summary>
    /// Throws a ValidationException if the value is outside the specified range.
    /// </summary>
    public static double ThrowIfOutOfRange(double value, double min, double max, string code, string message)
    {
      // Bounds are inclusive. Example: min 0, max 1 and value 1.5 give "<message> Valid range: [0,
      // 1], provided: 1.5".
      if (value < min || value > max)
        throw new Core.Exceptions.ValidationException(code, 
          $"{message} Valid range: [{min}, {max}], provided: {value}");
      return value;
    }

    /// <summary>
    /// Throws a ValidationException if the value is outside the specified range.
    /// </summary>
    public static int ThrowIfOutOfRange(int value, int min, int max, string code, string message)
    {
      // Same inclusive rule and message format as the double overload.
      if (value < min || value > max)
        throw new Core.Exceptions.ValidationException(code, 
          $"{message} Valid range: [{min}, {max}], provided: {value}");
      return value;
    }
  }
}
