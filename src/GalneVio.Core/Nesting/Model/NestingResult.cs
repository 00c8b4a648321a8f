using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Geometry;

namespace GalneVio.Core.Nesting.Model
{
    /// <summary>How hard the nester searches.</summary>
    public enum NestMode
    {
        /// <summary>One greedy pass.</summary>
        Quick,

        /// <summary>Searches other orders and rotations until the time budget runs out.</summary>
        Deep,
    }

    /// <summary>The outcome of a nesting job: the used sheets and the parts left over.</summary>
    public class NestingResult
    {
        /// <summary>
        /// SheetList, UnplacedList, ComputeSheetOffsets, EnumeratePlacements and BuildReport read
        /// only these two lists, never Sheets or Unplaced.
        /// </summary>
        private readonly List<global::Nesting.NestedSheet> _sheets = new List<global::Nesting.NestedSheet>();
        private readonly List<global::Nesting.UnplacedPart> _unplaced = new List<global::Nesting.UnplacedPart>();

        /// <summary>Sheets filled by <see cref="Engine.NestingEngine"/>.</summary>
        public List<SheetLayout> Sheets { get; } = new List<SheetLayout>();

        /// <summary>Parts left over by <see cref="Engine.NestingEngine"/>.</summary>
        public List<UnplacedPart> Unplaced { get; } = new List<UnplacedPart>();

        /// <summary>
        /// Returns the live list, so whatever a caller adds becomes part of this result.
        /// </summary>
        public List<global::Nesting.NestedSheet> SheetList() => _sheets;

        public List<global::Nesting.UnplacedPart> UnplacedList() => _unplaced;

        /// <summary>X of each sheet's lower-left corner when the sheets lie side by side, 10 % of a width apart.</summary>
        public double[] ComputeSheetOffsets()
        {
            // Sheet 0 starts at X = 0, and each later sheet starts 1.1 widths of the previous
            // sheet after it. Widths of 100 and 200 give offsets 0, 110 and 330.
            var offsets = new double[_sheets.Count];
            for (int s = 1; s < offsets.Length; s++)
            {
                offsets[s] = offsets[s - 1] + _sheets[s - 1].GetStock().Width() * 1.1;
            }
            return offsets;
        }

        /// <summary>Every placement, with the transform from the part's input position to its place in that side-by-side layout.</summary>
        public IEnumerable<(global::Nesting.NestItem Item, Transform PlacementTransform, int SheetIndex)> EnumeratePlacements()
        {
            double[] offsets = ComputeSheetOffsets();
            for (int s = 0; s < _sheets.Count; s++)
            {
                foreach (var placement in _sheets[s].GetPlacements())
                {
                    // The offset is applied after the sheet transform, so it shifts the placed
                    // part along X only.
                    yield return (placement.GetPart(), Transform.Translation(offsets[s], 0.0, 0.0) * placement.GetSheetTransform(), s);
                }
            }
        }

        /// <summary>The job summary: sheets and yield, a line per sheet, then the parts not placed.</summary>
        public string BuildReport()
        {
            double used = _sheets.Sum(s => s.UsedArea);
            double total = _sheets.Sum(s => s.GetStockArea());
            var report = new StringBuilder();
            // With no sheets the total is zero, and the yield is reported as 0 rather than
            // dividing by zero.
            report.AppendLine($"Sheets used: {_sheets.Count}, yield {(total > 0.0 ? used / total : 0.0):P1}");
            for (int s = 0; s < _sheets.Count; s++)
            {
                var sheet = _sheets[s];
                string material = string.IsNullOrWhiteSpace(sheet.Material) ? "any material" : sheet.Material;
                report.AppendLine(
                    $"Sheet {s}: {sheet.GetStock().Width():0.##} x {sheet.GetStock().Height():0.##}, {material}, " +
                    $"t = {sheet.GetThickness():0.##}, {sheet.GetPlacements().Count} part(s), yield {sheet.GetUtilization():P1}");
            }
            if (_unplaced.Count > 0)
            {
                // Sums Count, so this reports part instances rather than list entries.
                report.AppendLine($"Not placed: {_unplaced.Sum(u => u.Count)}");
                foreach (var unplaced in _unplaced)
                {
                    report.AppendLine(unplaced.ToString());
                }
            }
            // TrimEnd removes the newline left by the last AppendLine.
            return report.ToString().TrimEnd();
        }
    }
}
