using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Exceptions;

namespace Common
{
    // Collects validation issues and produces a single ValidationException.
    // Example:
    //   var errors = ValidationErrors.Create();
    //   if (x <= 0) errors.Add("V", "x..");
    //   if (y <= 0) errors.Add("R", "y..");
    //   errors.ThrowIfInvalid(); // throws once with both cases listed
    internal class ValidationErrors
    {
        private readonly List<ValidationError> errors = new List<ValidationError>();

        public bool IsValid() => errors.Count == 0;

        /// <summary>
        /// The live list: items added through it count toward IsValid and the messages.
        /// </summary>
        public List<ValidationError> Errors() => errors;

        public static ValidationErrors Create() => new ValidationErrors();

        public static ValidationErrors FromError(string code, string message)
        {
            var result = new ValidationErrors();
            // Same result as Create().Add(code, message).
            result.Errors().Add(new ValidationError(code, message));
            return result;
        }

        // Add an issue to the collection.
        public ValidationErrors Add(string code, string message)
        {
            errors.Add(new ValidationError(code, message));
            return this;
        }

        /// <summary>
        /// Throw a single ValidationException if there are any issues.
        /// Otherwise no-op.
        /// </summary>
        public void ThrowIfInvalid(string code = "VALIDATION_FAILED")
        {
            if (!IsValid())
            {
                // One "message: code" line per issue, in the order added. The code parameter
                // applies to the exception as a whole.
                var message = string.Join(Environment.NewLine, errors.Select(error => $"{error.Message()}: {error.Code()}"));
                throw new ValidationException(code, message);
            }
        }

        // Return all issues as one message string.
        public string GetMessages()
        {
            // Returns an empty string when there are no issues, never null.
            if (IsValid())
                return string.Empty;
            return string.Join(Environment.NewLine, errors.Select(error => $"{error.Message()}: {error.Code()}"));
        }
    }
}
