using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Nesting.Model
{
    /// <summary>
    /// Material/gauge batching: parts only nest together, and only on stock of
    /// the same material and gauge.
    /// </summary>
    public static class Batcher
    {
        /// <summary>
        /// Gauges within 0.0001 mm of each other count as equal, both in grouping and in stock
        /// matching.
        /// </summary>
        const double GaugeTolerance = 1e-4;

        /// <summary>
        /// A stable batch key: normalized material + gauge.
        /// </summary>
        public static string BatchKey(string material, double gauge)
        {
            // Blank material becomes "-", and other materials are trimmed and lower-cased. " Steel
            // " at 1.5 gives "steel/1.5", and the gauge is rounded to four decimals.
            string mat = string.IsNullOrWhiteSpace(material) ? "-" : material.Trim().ToLowerInvariant();
            return string.Format("{0}/{1:0.####}", mat, gauge);
        }

        /// <summary>
        /// Groups parts by material + gauge. Identical materials written with
        /// different letter case or whitespace still land in one batch. When
        /// <paramref name="separateParts"/> is on, every part gets its own batch.
        /// </summary>
        public static Dictionary<string, List<NestPart>> Group(
            System.Collections.Generic.IEnumerable<NestPart> parts, bool separateParts = false)
        {
            Dictionary<string, List<NestPart>> batches = new Dictionary<string, List<NestPart>>();
            // Keep the first representative of each gauge group within the
            // tolerance; the representative is used for the batch key.
            Dictionary<string, List<double>> representativeGauges = new Dictionary<string, List<double>>();
            int generatedPartKeys = 0;
            foreach (NestPart part in parts)
            {
                string mat = string.IsNullOrWhiteSpace(part.Material)
                    ? "-" : part.Material.Trim().ToLowerInvariant();
                List<double> knownGauges;
                if (!representativeGauges.TryGetValue(mat, out knownGauges))
                {
                    knownGauges = new List<double>();
                    representativeGauges[mat] = knownGauges;
                }

                double gauge = part.Gauge;
                // Each gauge is compared with the representatives, not with its neighbours, so
                // grouping depends on input order. After 1.5, the value 1.50008 joins 1.5 but
                // 1.00016 from… 1.50016 starts a new group.
                int index = knownGauges.FindIndex(r => Math.Abs(r - gauge) <= GaugeTolerance);
                if (index < 0)
                {
                    knownGauges.Add(gauge);
                    index = knownGauges.Count - 1;
                }
                double normalizedGauge = knownGauges[index];

                string key = BatchKey(mat, normalizedGauge);
                if (separateParts)
                {
                    // Every part gets its own group; parts without an
                    // identifier get a generated name.
                    string partKey = string.IsNullOrWhiteSpace(part.Id)
                        ? string.Format("part{0}", generatedPartKeys)
                        : part.Id.Trim();
                    // The running counter keeps keys unique even when two parts share an Id. For
                    // example "steel/1.5/A#0" and "steel/1.5/A#1".
                    key = string.Format("{0}/{1}#{2}", key, partKey, generatedPartKeys);
                    generatedPartKeys++;
                }
                List<NestPart> list;
                if (!batches.TryGetValue(key, out list))
                {
                    list = new List<NestPart>();
                    batches[key] = list;
                }
                list.Add(part);
            }
            return batches;
        }

        /// <summary>
        /// The stock sheets a batch may be placed on: same material, and — when
        /// the stock specifies one — the same gauge. A stock sheet with no
        /// material at all is a wildcard.
        /// </summary>
        public static List<StockSheetDef> CompatibleStock(
            IEnumerable<StockSheetDef> stock, string material, double gauge)
        {
            string mat = string.IsNullOrWhiteSpace(material) ? "-" : material.Trim().ToLowerInvariant();
            // An unspecified batch gauge (0) does not satisfy a specified
            // sheet gauge.
            return stock.Where(s =>
            {
                // Stock material is normalized the same way as parts, but blank stock material
                // becomes null, the wildcard, rather than "-".
                string m = string.IsNullOrWhiteSpace(s.Material) ? null : s.Material.Trim().ToLowerInvariant();
                bool materialMatch = m == null || m == mat;
                // A sheet gauge of 0 accepts any batch gauge.
                bool gaugeMatch = s.Gauge == 0.0 || Math.Abs(s.Gauge - gauge) <= GaugeTolerance;
                return materialMatch && gaugeMatch;
            }).ToList();
        }
    }
}
