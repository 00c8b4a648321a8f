namespace Common
{
    // Fluent validation builder that collects issues before throwing.
    internal class ValidationChain
    {
        /// <summary>
        /// Never throws; callers take Errors() and call ThrowIfInvalid themselves.
        /// </summary>
        private readonly ValidationErrors errors = new ValidationErrors();

        // Add an issue if the condition is true.
        public ValidationChain AddErrorIf(bool condition, string code, string message)
        {
            if (condition) errors.Add(code, message);
            return this;
        }

        // Add an issue if the condition is false.
        public ValidationChain AddErrorUnless(bool condition, string code, string message)
        {
            if (!condition) errors.Add(code, message);
            return this;
        }

        /// <summary>
        /// Returns the live collection, not a copy.
        /// </summary>
        public ValidationErrors Errors() => errors;
    }
}
