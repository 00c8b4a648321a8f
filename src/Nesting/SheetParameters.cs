using Common;

namespace Nesting
{
    /// <summary>
    /// Sheet thickness and bend radius.
    /// </summary>
    internal class SheetParameters
    {
        /// <summary>
        /// Sheet thickness, defaults to <see cref="UnitSettings.AngleTolerance()"/>.
        /// </summary>
        public double Thickness { get; set; } = UnitSettings.AngleTolerance();

        /// <summary>
        /// Bend radius, defaults to <see cref="UnitSettings.AbsoluteTolerance()"/>.
        /// </summary>
        public double BendRadius { get; set; } = UnitSettings.AbsoluteTolerance();

    }
}
