using GalneVio.Core.Exceptions;
using System;

namespace GalneVio.PluginGrasshopper.Common;

/// <summary>
/// Represents the result of a sheet metal operation with enhanced error tracking.
/// </summary>
/// <typeparam name="T">The type of the operation result value.</typeparam>
public class OperationResult<T>
{
    /// <summary>
    /// Left at default(T) on failure.
    /// </summary>
    public T Value { get; set; }

    /// <summary>
    /// Gets a value indicating whether the operation succeeded.
    /// </summary>
    public bool IsSuccess => Exception == null;

    /// <summary>
    /// Gets a value indicating whether the operation failed.
    /// </summary>
    public bool IsFailure => Exception != null;

    /// <summary>
    /// Gets or sets the warning message, if any.
    /// </summary>
    public string Warning { get; set; }

    /// <summary>
    /// Gets or sets the error message, if any.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets the exception that caused the error, if any.
    /// </summary>
    public Exception Exception { get; set; }

    /// <summary>
    /// Gets the error code from SheetMetalException or returns null.
    /// </summary>
    public string ErrorCode => (Exception as SheetMetalException)?.Phase;

    /// <summary>
    /// Gets the error category from SheetMetalException or returns "Unknown".
    /// </summary>
    public string ErrorCategory => (Exception as SheetMetalException)?.Stage ?? "Unknown";

    /// <summary>
    /// Creates a successful result with the specified value.
    /// </summary>
    /// <param name="value">The value to include in the successful result.</param>
    /// <returns>A successful OperationResult with the provided value.</returns>
    public static OperationResult<T> Success(T value)
    {
        // Exception stays null, and that alone makes the result a success. Setting ErrorMessage by
        // itself does not mark a failure.
        return new OperationResult<T> { Value = value };
    }
    
    /// <summary>
    /// Creates a successful result with warning.
    /// </summary>
    public static OperationResult<T> SuccessWithWarning(T value, string warning)
    {
        // Still a success, because a warning never sets Exception.
        return new OperationResult<T> { Value = value , Warning = warning};
    }

    /// <summary>
    /// Creates a failure result with the specified exception.
    /// </summary>
    /// <param name="exception">The exception that caused the failure.</param>
    /// <returns>A failed OperationResult with the provided exception.</returns>
    public static OperationResult<T> Failure(Exception exception)
    {
        // exception must not be null, since its Message is read here.
        return new OperationResult<T>
        {
            Exception = exception,
            ErrorMessage = exception.Message
        };
    }

    /// <summary>
    /// Creates a failure result with the specified error message.
    /// </summary>
    /// <param name="errorMessage">The error message describing the failure.</param>
    /// <returns>A failed OperationResult with the provided error message.</returns>
    public static OperationResult<T> Failure(string errorMessage)
    {
        // A plain Exception is created so IsFailure turns true. ErrorCode is then null and
        // ErrorCategory is "Unknown".
        return new OperationResult<T>
        {
            ErrorMessage = errorMessage,
            Exception = new Exception(errorMessage)
        };
    }

    /// <summary>
    /// Gets a formatted error message with detailed information about the error.
    /// </summary>
    /// <returns>A formatted error message string.</returns>
    public string GetDetailedError()
    {
        if (IsSuccess) return string.Empty;

        var message = ErrorMessage ?? "Unknown error";
        
        // Add SheetMetalException details if available
        if (Exception is SheetMetalException smEx)
        {
            // For a SheetMetalException this replaces ErrorMessage entirely, so a message set
            // separately from the exception is not shown.
            message = $"[{smEx.Phase}] {smEx.Stage}: {smEx.Message}";
        }

        // Include inner exception details if available
        if (Exception?.InnerException != null)
        {
            // Only the first inner exception is added, not the whole chain.
            message += Environment.NewLine + "Inner exception: " + Exception.InnerException.Message;
        }

        return message;
    }
}
