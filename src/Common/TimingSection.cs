using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common
{
    /// <summary>
    /// Timings section of the text reports.
    /// </summary>
    internal static class TimingSection
    {
        /// <summary>Appends one line per step and the total; nothing when there are no timings.</summary>
        public static void Append(StringBuilder builder, List<(string Name, double Ms)> timings)
        {
            if (timings == null || timings.Count == 0) return;
            builder.AppendLine("— TIMINGS —");
            foreach (var (name, ms) in timings)
                builder.AppendLine($"  {name}  {ms:F1} ms");
            // The total is the plain sum of the listed steps, each shown to one decimal: 1.24 and
            // 2.24 print as 1.2 and 2.2, with a total of 3.5.
            builder.AppendLine($"  TOTAL  {timings.Sum(t => t.Ms):F1} ms");
            builder.AppendLine();
        }
    }
}
