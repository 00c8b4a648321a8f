using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneVio.Core.Testing
{
    /// <summary>
    /// Configuration for snapshot comparison tolerances.
    /// </summary>
    internal sealed class SnapshotCompareOptions
    {
        /// <summary>
        /// Absolute tolerance for floating-point comparisons.
        /// Default is 1e-6 (0.000001).
        /// </summary>
        public double NumericTolerance { get; set; } = 1e-6;

        /// <summary>
        /// Relative tolerance for spans and dimensions derived from coordinates
        /// (bounding box width/height/depth). Default is 1e-7.
        /// </summary>
        public double SpanRelativeTolerance { get; set; } = 1e-7;

        /// <summary>
        /// Relative tolerance for values that legitimately vary slightly
        /// across environments. Default is 1e-4 (0.01%).
        /// </summary>
        public double RelativeTolerance { get; set; } = 1e-4;

        /// <summary>
        /// Relative tolerance for flatness measures. Default is 1e-5.
        /// </summary>
        public double FlatnessRelativeTolerance { get; set; } = 1e-5;
        /// <summary>
        /// Property names compared with a relative tolerance.
        /// </summary>
        public ISet<string> RelativeProperties { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "Area",
            "Volume",
            "Length",
            "BoundaryLength",
            "TotalLength",
        };
        /// <summary>
        /// Property names of spans derived from coordinates.
        /// </summary>
        public ISet<string> SpanProperties { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "Width",
            "Height",
            "Depth",
        };

        /// <summary>
        /// When set, position-identifying properties are not compared at their
        /// absolute values. This allows fixtures to compare layout structure and
        /// dimensions regardless of where the part lies in world space.
        /// </summary>
        public bool IgnoreAbsolutePosition { get; set; } = true;

        /// <summary>
        /// Property names treated as absolute position data.
        /// </summary>
        public ISet<string> PositionProperties { get; } = new HashSet<string>(StringComparer.Ordinal)
        {
            "MinX", "MinY", "MinZ",
            "MaxX", "MaxY", "MaxZ",
            "StartPoint", "EndPoint",
            "X", "Y", "Z"
        };

        /// <summary>
        /// Specific property names to exclude from comparison entirely.
        /// </summary>
        public ISet<string> IgnoredProperties { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Property names considered critical.
        /// </summary>
        public ISet<string> CriticalProperties { get; } = new HashSet<string>(StringComparer.Ordinal) 
        { 
            "Area"
        };
    }
    
    /// <summary>
    /// A single difference found during snapshot comparison.
    /// </summary>
    internal sealed class SnapshotDifference
    {
        /// <summary>
        /// Arguments are stored as given, with no null or emptiness checks, so Path and Message may
        /// be null.
        /// </summary>
        public SnapshotDifference(string path, string message, bool isCritical)
        {
            Path = path;
            Message = message;
            // IsCritical is fixed here; CriticalDifferences reads only this flag, not any
            // CriticalProperties set.
            IsCritical = isCritical;
        }

        /// <summary>
        /// Dot-delimited path to the property (e.g., "Faces[2].LocalBendRadius").
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Human-readable description of the difference.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Whether this is a critical difference.
        /// </summary>
        public bool IsCritical { get; }

        /// <summary>
        /// Renders as "Faces[2].LocalBendRadius: &lt;message&gt;"; a null Path or Message
        /// interpolates as an empty string.
        /// </summary>
        public override string ToString() => $"{Path}: {Message}";
    }

    /// <summary>
    /// Result of comparing two snapshots.
    /// </summary>
    internal sealed class SnapshotComparison
    {
        /// <summary>
        /// The list of all differences found.
        /// </summary>
        public List<SnapshotDifference> Differences { get; } = new List<SnapshotDifference>();

        /// <summary>
        /// True if no differences were found.
        /// </summary>
        public bool Match => Differences.Count == 0;

        /// <summary>
        /// Gets only the critical differences.
        /// </summary>
        public IReadOnlyList<SnapshotDifference> CriticalDifferences => Differences.Where(d => d.IsCritical).ToList();

        /// <summary>
        /// Gets a summary string of the comparison result.
        /// </summary>
        public string Summary
        {
            // Computed on every read, so the text reflects entries added to Differences after
            // earlier reads.
            get
            {
                // Match holds only for an empty Differences list; any entry, critical or not,
                // falls through to the failure text.
                if (Match)
                    return "✓ Snapshots match";
                
                // Each read of CriticalDifferences filters Differences into a new list, so every
                // read here is a separate pass.
                string critical = CriticalDifferences.Count > 0 
                    ? $", including {CriticalDifferences.Count} critical" 
                    : "";
                // With 5 differences, 2 of them critical, this gives "✗ Found 5 difference(s),
                // including 2 critical"; with none critical the suffix is empty.
                return $"✗ Found {Differences.Count} difference(s){critical}";
            }
        }
    }
}
