using System;
using System.Collections.Generic;
using System.Linq;

namespace Nesting
{
    /// <summary>
    /// Groups nesting items and filters stock by material and a matching value
    /// </summary>
    internal static class PartGrouping
    {
        /// <summary>
        /// Shared by grouping and stock filtering. Two thicknesses within 0.0001 of each other
        /// count as the same thickness.
        /// </summary>
        private const double ThicknessTolerance = 0.0001; // tolerance for grouping

        /// <summary>
        /// Computes a key from a material and a value
        /// Returns a simple string that's easy to compare
        /// </summary>
        public static string FormatLabel(string material, double thickness)
        {
            // A blank material becomes "MAT". Others are trimmed and lowercased so " Steel" and
            // "steel" share a key, e.g. ("Steel ", 0.25) gives "steel_0.250000".
            var mat = string.IsNullOrWhiteSpace(material) ? "MAT" : material.Trim().ToLowerInvariant();
            return $"{mat}_{thickness:F6}";
        }

        /// <summary>
        /// Groups parts by material and thickness
        /// Returns: Dictionary where Key = material_thickness (e.g., "mat_0.250000")
        ///          and Value = list of parts with that combination
        /// </summary>
        public static Dictionary<string, List<NestItem>> GroupByMaterial(IEnumerable<NestItem> parts, bool separateParts = false)
        {
            var result = new Dictionary<string, List<NestItem>>();
            var thicknessToKey = new Dictionary<string, List<double>>();
            int sourceCounter = 0;

            foreach (var part in parts)
            {
                var mat = string.IsNullOrWhiteSpace(part.Material) ? "MAT" : part.Material.Trim().ToLowerInvariant();
                
                // If thicknessToKey doesn't exist for this material, create it
                if (!thicknessToKey.TryGetValue(mat, out var thicknessList))
                {
                    thicknessList = new List<double>();
                    thicknessToKey[mat] = thicknessList;
                }

                // Find existing thickness value or add new one
                var thickness = part.Thickness;
                // The check runs against stored representatives, not against every member. The
                // first thickness seen becomes the key value, so 0.25 and then 0.25005 both land
                // in 0.250000, while 0.25015 opens a new bucket.
                var existingThickness = thicknessList.FindIndex(a => Math.Abs(a - thickness) <= ThicknessTolerance);
                if (existingThickness < 0)
                {
                    thicknessList.Add(thickness);
                    existingThickness = thicknessList.Count - 1;
                }

                var thicknessKey = thicknessList[existingThickness];
                var key = FormatLabel(mat, thicknessKey);

                // Variant assignment: optionally split the same bucket by name
                if (separateParts)
                {
                    // The counter keeps every key unique, so each part gets its own bucket even
                    // when names repeat.
                    var src = string.IsNullOrWhiteSpace(part.Name) ? $"Source{sourceCounter}" : part.Name.Trim();
                    key = $"{key}_{src}_{sourceCounter}";
                    sourceCounter += 1;
                }

                if (!result.TryGetValue(key, out var list))
                {
                    list = new List<NestItem>();
                    result[key] = list;
                }

                list.Add(part);
            }

            return result;
        }

        /// <summary>
        /// Returns the stock whose material is unset or matches, and whose thickness is unset or matches
        /// </summary>
        public static List<NestPart> FilterByMaterialAndThickness(IEnumerable<NestPart> stocks, string material, double thickness)
        {
            var mat = string.IsNullOrWhiteSpace(material) ? "MAT" : material.Trim().ToLowerInvariant();
            return stocks.Where(s =>
            {
                // A stock with a blank material, or with zero thickness, matches any requested
                // material or thickness.
                var stockMat = string.IsNullOrWhiteSpace(s.Material()) ? null : s.Material().Trim().ToLowerInvariant();
                bool materialMatches = stockMat == null || stockMat == mat;
                bool thicknessMatches = s.Thickness() == 0.0 || Math.Abs(s.Thickness() - thickness) <= ThicknessTolerance;
                return materialMatches & thicknessMatches;
            }).ToList();
        }
    }
}
