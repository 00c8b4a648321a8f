/*
 * Holds one code and message pair in read-only fields. ToString formats it as message, colon,
 * code, the same layout ValidationErrors uses when it joins issues.
 */
namespace Common
{
    // Single validation issue with code and message.
    internal class ValidationError
    {
        private readonly string code;
        private readonly string message;

        public ValidationError(string code, string message)
        {
            this.code = code;
            this.message = message;
        }

        public string Code() => code;
        public string Message() => message;

        public override string ToString() => $"{Message()}: {Code()}";
    }
}
