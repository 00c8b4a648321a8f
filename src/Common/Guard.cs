/*
 * Throws ValidationException with the caller's code and message when an argument check fails, and
 * otherwise returns the checked value, so a call can validate and assign in one expression.
 */
using GalneVio.Core.Exceptions;

namespace Common
{
    // Public static argument validation helpers.
    internal static class Guard
    {
        public static T RequireNotNull<T>(T value, string code, string message) where T : class
        {
            if (value == null)
                throw new ValidationException(code, message);
            return value;
        }

        /// <summary>
        /// Unwraps a nullable struct: an empty value throws, otherwise the underlying value comes
        /// back as a non-nullable result.
        /// </summary>
        public static T RequireValue<T>(T? value, string code, string message) where T : struct
        {
            if (!value.HasValue)
                throw new ValidationException(code, message);
            return value.Value;
        }

        public static void RequireTrue(bool condition, string code, string message)
        {
            if (!condition)
                throw new ValidationException(code, message);
        }

        public static void RequireFalse(bool condition, string code, string message)
        {
            if (condition)
                throw new ValidationException(code, message);
        }

        public static string RequireNotBlank(string value, string code, string message)
        {
            // Null, empty and whitespace-only strings all fail.
            if (string.IsNullOrWhiteSpace(value))
                throw new ValidationException(code, message);
            return value;
        }

        public static double RequireInRange(double value, double min, double max, string code, string name)
        {
            // Both bounds are inclusive: with min 0 and max 10, the values 0 and 10 pass and 10.5
            // throws.
            if (value < min || value > max)
                throw new ValidationException(code, $"{name}: {min}..{max} (a{value})");
            return value;
        }

        public static int RequireInRange(int value, int min, int max, string code, string name)
        {
            // Same inclusive check as the double overload. The message embeds the name, the bounds
            // and the rejected value.
            if (value < min || value > max)
                throw new ValidationException(code, $"{name}: {min}..{max} (a{value})");
            return value;
        }
    }
}
