using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Utils
{
  /// <summary>
  /// Represents the result of a validation operation.
  /// Aggregates multiple validation errors rather than failing on first error.
  /// </summary>
  public class ValidationResult
  {
    /// <summary>
    /// Gets whether validation passed (no errors).
    /// </summary>
    public bool IsValid { get; private set; }

    /// <summary>
    /// Gets all validation errors encountered.
    /// </summary>
    public List<ValidationError> Errors { get; } = new List<ValidationError>();

    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static ValidationResult Success() => new ValidationResult { IsValid = true };

    /// <summary>
    /// Creates a failed validation result with a single error.
    /// </summary>
    public static ValidationResult Failure(string code, string message) => 
      new ValidationResult { IsValid = false, Errors = { new ValidationError(code, message) } };

    /// <summary>
    /// Adds an error to this validation result.
    /// </summary>
    public ValidationResult AddError(string code, string message)
    {
      // Any added error makes the result invalid. Only Success sets IsValid to true, and nothing
      // here sets it back.
      IsValid = false;
      Errors.Add(new ValidationError(code, message));
      return this;
    }

    /// <summary>
    /// Throws a ValidationException if validation failed.
    /// Includes all error messages in the exception.
    /// </summary>
    public void ThrowIfInvalid(string overallCode = "VALIDATION_FAILED")
    {
      // All collected errors go into one exception under overallCode. The individual codes appear
      // only inside the message text.
      if (!IsValid)
      {
        // Each line reads like "[RANGE] Value too high", the same form that
        // ValidationError.ToString produces.
        var errorMessages = string.Join(Environment.NewLine, Errors.Select(e => $"[{e.Code}] {e.Message}"));
        throw new Core.Exceptions.ValidationException(overallCode, errorMessages);
      }
    }

    /// <summary>
    /// Gets a formatted summary of all validation errors.
    /// </summary>
    public string GetErrorSummary()
    {
      // A valid result yields string.Empty rather than null.
      if (IsValid) return string.Empty;
      return string.Join(Environment.NewLine, Errors.Select(e => $"[{e.Code}] {e.Message}"));
    }
  }

  /// <summary>
  /// Represents a single validation error with a code and message.
  /// </summary>
  public class ValidationError
  {
    public ValidationError(string code, string message)
    {
      Code = code;
      Message = message;
    }

    /// <summary>
    /// Gets the error code for programmatic error handling.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets the human-readable error message.
    /// </summary>
    public string Message { get; }

    public override string ToString() => $"[{Code}] {Message}";
  }
}
