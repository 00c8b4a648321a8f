using System;
using System.Collections.Generic;
using GalneVio.Contracts.Nesting;

namespace Nesting
{
    /// <summary>
    /// Represents a stock sheet with nested parts
    /// </summary>
    public class NestedSheet : INestSheet
    {
        private readonly NestPart stock;
        private readonly string sheetId;
        private double usedArea;
        private readonly List<NestPlacement> placements = new List<NestPlacement>();

        public NestedSheet(NestPart stock, string sheetId)
        {
            this.stock = stock;
            this.sheetId = sheetId;
        }

        public NestPart GetStock() => stock;

        public string GetSheetId() => sheetId;

        /// <summary>
        /// Returns the live list, so callers that add to it change this sheet directly.
        /// </summary>
        public List<NestPlacement> GetPlacements() => placements;

        /// <summary>
        /// Total stock area
        /// </summary>
        public double GetStockArea() => GetStock().Area();

        /// <summary>
        /// Utilization as a fraction of the stock area
        /// </summary>
        public double GetUtilization() => GetStockArea() > 0.0 ? UsedArea / GetStockArea() : 0.0;

        /// <summary>
        /// Thickness of the first placed part if set, otherwise of the stock
        /// </summary>
        public double GetThickness()
        {
            // A first part with zero or negative thickness counts as unset and falls back to the
            // stock.
            if (GetPlacements().Count > 0 && GetPlacements()[0].GetPart().Thickness > 0.0)
                return GetPlacements()[0].GetPart().Thickness;
            return GetStock().Thickness();
        }

        public double UsedArea => usedArea;

        /// <summary>
        /// Used area is not derived from placements. It stays 0, and so does utilization, until a
        /// caller sets it.
        /// </summary>
        public void SetUsedArea(double area)
        {
            usedArea = area;
        }

        double INestSheet.StockWidth => GetStock().Width();

        double INestSheet.StockHeight => GetStock().Height();

        double INestSheet.Thickness => GetThickness();

        /// <summary>
        /// Whether this stock is a remnant/scrap rather than new full-size stock
        /// </summary>
        bool INestSheet.IsRemnant => GetStock().IsRemnant();

        /// <summary>
        /// The same list as GetPlacements, exposed as a read-only view.
        /// </summary>
        IReadOnlyList<INestPlacement> INestSheet.Placements => GetPlacements();

        public string Material
        {
            get
            {
                // Whitespace-only material counts as unset. The result is trimmed, or empty when
                // neither part nor stock has one.
                if (GetPlacements().Count > 0 && !string.IsNullOrWhiteSpace(GetPlacements()[0].GetPart().Material))
                    return GetPlacements()[0].GetPart().Material.Trim();
                if (!string.IsNullOrWhiteSpace(GetStock().Material()))
                    return GetStock().Material().Trim();
                return string.Empty;
            }
        }
    }
}
