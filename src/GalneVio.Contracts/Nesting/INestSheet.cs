using System.Collections.Generic;

namespace GalneVio.Contracts.Nesting
{
    /// <summary>One used stock sheet and the parts placed on it.</summary>
    public interface INestSheet
    {
        double StockWidth { get; }
        double StockHeight { get; }
        double Thickness { get; }
        bool IsRemnant { get; }
        IReadOnlyList<INestPlacement> Placements { get; }
    }
}
