namespace Nesting
{
    /// <summary>
    /// Four optional relief values; unset values are null.
    /// </summary>
    internal class ReliefOverrides
    {
        /// <summary>
        /// Null marks an unset slot, distinct from an explicit zero override.
        /// </summary>
        public double? FirstOverride { get; set; }

        public double? SecondOverride { get; set; }

        public double? ThirdOverride { get; set; }

        public double? FourthOverride { get; set; }
    }
}
