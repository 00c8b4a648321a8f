namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Fluent builder for constructing validation results.
  /// Allows chaining condition checks and error collection.
  /// </summary>
  public class ValidationBuilder
  {
    private readonly ValidationResult _result = ValidationResult.Success();

    /// <summary>
    /// Adds an error if the specified condition is true.
    /// </summary>
    public ValidationBuilder When(bool condition, string code, string message)
    {
      if (condition)
        _result.AddError(code, message);
      return this;
    }

    /// <summary>
    /// Adds an error if the specified condition is false.
    /// </summary>
    public ValidationBuilder Unless(bool condition, string code, string message)
    {
      if (!condition)
        _result.AddError(code, message);
      return this;
    }

    /// <summary>
    /// Builds and returns the validation result.
    /// </summary>
    public ValidationResult Build() => _result;
  }
}
