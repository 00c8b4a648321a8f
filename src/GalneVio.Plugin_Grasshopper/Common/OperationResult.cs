using System;
using GalneVio.Core.Exceptions;

namespace GalneVio.Plugin_Grasshopper.Common
{
    /// <summary>
    /// Result class for consistent error handling throughout GalneVio.
    /// Encapsulates success/failure state with detailed error information.
    /// </summary>
    /// <typeparam name="T">Type of the result value</typeparam>
    public class OperationResult<T>
    {
        /// <summary>
        /// The result value. Default if operation failed.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Indicates whether the operation completed successfully.
        /// </summary>
        public bool IsSuccess => Exception == null;

        /// <summary>
        /// Indicates whether the operation failed.
        /// </summary>
        public bool IsFailure => Exception != null;

        /// <summary>
        /// Warning message if operation succeeded but with concerns.
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Error message describing what went wrong. Null if successful.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Exception that caused the failure, if applicable.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Convenience property to get error code from SheetMetalException.
        /// Returns null if exception is not a SheetMetalException or operation succeeded.
        /// </summary>
        public string ErrorCode => 
            (Exception as SheetMetalException)?.Code;

        /// <summary>
        /// Convenience property to get error category from SheetMetalException.
        /// Returns "Unknown" if exception is not a SheetMetalException or operation succeeded.
        /// </summary>
        public string ErrorCategory => 
            (Exception as SheetMetalException)?.Category ?? "Unknown";

        /// <summary>
        /// Create a success result.
        /// </summary>
        public static OperationResult<T> Success(T value)
        {
            // Exception stays null, which alone makes IsSuccess true.
            return new OperationResult<T> { Value = value };
        }

        /// <summary>
        /// Create a success result with a warning message.
        /// </summary>
        public static OperationResult<T> SuccessWithWarning(T value, string warning)
        {
            // A warning doesn't change the state: the result still counts as a success.
            return new OperationResult<T> { Value = value, Warning = warning };
        }

        /// <summary>
        /// Create a failure result from an exception.
        /// </summary>
        public static OperationResult<T> Failure(Exception exception)
        {
            // A null exception throws here when its Message is read.
            return new OperationResult<T> 
            { 
                Exception = exception,
                ErrorMessage = exception.Message
            };
        }

        /// <summary>
        /// Create a failure result with a message.
        /// </summary>
        public static OperationResult<T> Failure(string errorMessage)
        {
            // A wrapper exception is created because success is decided by Exception alone.
            // Setting only ErrorMessage would still read as success.
            return new OperationResult<T> 
            { 
                ErrorMessage = errorMessage,
                Exception = new Exception(errorMessage)
            };
        }
        
        /// <summary>
        /// Get a detailed error description suitable for user display.
        /// Includes category and code when available.
        /// </summary>
        public string GetDetailedError()
        {
            // Returns an empty string on success, even when Warning is set.
            if (IsSuccess)
                return string.Empty;

            // This fallback covers a result whose Exception was set directly without ErrorMessage.
            var error = ErrorMessage ?? "Unknown error";
            
            if (Exception is SheetMetalException smEx)
            {
                // For SheetMetalException, the stored ErrorMessage is replaced by a code, category
                // and message line.
                error = $"[{smEx.Code}] {smEx.Category}: {smEx.Message}";
            }

            // Only one level of inner exception is reported.
            if (Exception?.InnerException != null)
            {
                error += Environment.NewLine + $"Inner exception: {Exception.InnerException.Message}";
            }

            return error;
        }
    }
}
