/*
 * Turns flat rows of radius, thickness, angle and correction into one sorted angle series per
 * exact (radius, thickness) pair, and answers bend queries from them. The constructor validates
 * and groups the rows, then builds an InterpolationTable and, where the tail qualifies, an anchor
 * angle for each group. GetBendCompensation passes in-range angles to LookupCorrection.
 * LookupCorrection picks a group by tolerance match, enforces the anchor and the table domain, and
 * returns the negated interpolated value. That deduction then goes through
 * CorrectionLegs.ComputeLegCorrection. Every dictionary is filled once in the constructor and only
 * read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using GalneVio.Contracts.Unrolling;
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.Unroller.CompensationStrategies
{
    /// <summary>
    /// Strategy that looks up bend corrections in user-supplied bend tables keyed by
    /// (radius, thickness) buckets, with interpolation over the bend angle per bucket.
    /// </summary>
    /// <remarks>
    /// <para><b>Sign convention.</b> The table value is negated to obtain the deduction.</para>
    /// <para><b>Tail anchor.</b> When at least four trailing samples of a bucket share the last
    /// correction value, angles beyond the first of those samples are rejected.</para>
    /// </remarks>
    internal class BendCorrectionTableStrategy : IBendCompensationStrategy
    {
        /// <summary>
        /// Serves twice: a bucket with fewer than four samples is never searched for an anchor, and
        /// a trailing run of equal corrections needs at least four samples to become one.
        /// </summary>
        private const int MinSamplesPerBucket = 4;
        /// <summary>
        /// Also used twice: as the absolute gap under which a tail correction counts as equal to
        /// the last one, and as slack in degrees when comparing a query angle to the anchor.
        /// </summary>
        private const double DedupTolerance = 1e-6;

        /// <summary>
        /// Snapshot of the bucket keys that FindFittingBucket scans in order; the first key within
        /// tolerance is returned, not the nearest.
        /// </summary>
        private readonly List<BucketKey> _bucketKeys;
        /// <summary>
        /// Only buckets whose tail qualifies get an entry; a missing entry means no anchor limit
        /// for that bucket.
        /// </summary>
        private readonly Dictionary<BucketKey, double> _legAnchorAngleByBucket;
        private readonly double? _undeductedFallback;
        private readonly FlangeMeasure _flangeMeasure;
        private readonly Dictionary<BucketKey, InterpolationTable> _interpolatorMap;
        /// <summary>
        /// Maps each exact (radius, thickness) key to its samples, angle in degrees to raw
        /// correction value, before sorting.
        /// </summary>
        private readonly Dictionary<BucketKey, Dictionary<double, double>> _samplesByBucket;

        public BendCorrectionTableStrategy(
            IReadOnlyList<double> radiusTable,
            IReadOnlyList<double> thicknessTable,
            IReadOnlyList<double> angleTable_deg,
            IReadOnlyList<double> correctionTable,
            FlangeMeasure flangeMeasure,
            double? undeductedFallback = null)
        {
            if (radiusTable is null || thicknessTable is null || angleTable_deg is null || correctionTable is null)
                throw new ArgumentNullException("table", "All bend correction tables must be provided");

            // The four tables are parallel columns in which row i of each describes one sample, so
            // their counts must agree.
            int count = radiusTable.Count;
            if (thicknessTable.Count != count || angleTable_deg.Count != count || correctionTable.Count != count)
                throw new ArgumentException(
                    $"Bend correction tables must have uniform row count. Radius={radiusTable.Count}" +
                    $", Thickness={thicknessTable.Count}, Angle={angleTable_deg.Count}, Correction={correctionTable.Count}");

            if (count == 0)
                throw new ArgumentException("Bend correction tables are empty");

            _undeductedFallback = undeductedFallback;
            _flangeMeasure = flangeMeasure;

            _samplesByBucket = new Dictionary<BucketKey, Dictionary<double, double>>();
            // Each row is validated before it is grouped, so a bad row aborts construction with
            // its row index in the message.
            for (int row = 0; row < count; row++)
            {
                double r = radiusTable[row];
                double t = thicknessTable[row];
                double a = angleTable_deg[row];
                if (r <= 0)
                    throw new ArgumentOutOfRangeException(null, $"Row {row} radius {r} must be > 0");
                if (t < 0)
                    throw new ArgumentOutOfRangeException(null, $"Row {row} thickness {t} must be ≥ 0");
                // Table angles are already in degrees, while query angles are converted with
                // UnitSettings.DegreesPerRadian() before use.
                if (a < 0 || a > 360)
                    throw new ArgumentOutOfRangeException(null, $"Row {row} angle {a} deg must be in [0, 360]");

                // Rows are grouped by exact radius and thickness, so values that differ only by
                // rounding form separate buckets, even though queries are later matched with a
                // tolerance.
                var key = new BucketKey(r, t);
                if (!_samplesByBucket.TryGetValue(key, out var angleMap))
                {
                    angleMap = new Dictionary<double, double>();
                    _samplesByBucket[key] = angleMap;
                }

                // Duplicates are detected by exact angle equality within one bucket; the same
                // angle under another radius or thickness is allowed.
                if (angleMap.ContainsKey(a))
                    throw new ArgumentException(
                        $"Duplicate sample at bucket (r={r}, t={t}). " +
                        $"Angle {a} deg appears more than once; each (radius, thickness, angle) tuple must be unique.");

                angleMap.Add(a, correctionTable[row]);
            }

            // Build interpolators per bucket over the angle samples sorted by angle.
            _interpolatorMap = new Dictionary<BucketKey, InterpolationTable>();
            _legAnchorAngleByBucket = new Dictionary<BucketKey, double>();
            foreach (var kvp in _samplesByBucket)
            {
                // Dictionary order is not sorted, so samples are ordered by angle before the angle
                // and correction columns are split out in matching order.
                var sorted = kvp.Value.OrderBy(p => p.Key).ToList();
                var xs = sorted.Select(p => p.Key).ToList();
                var ys = sorted.Select(p => p.Value).ToList();

                _interpolatorMap[kvp.Key] = new InterpolationTable(xs, ys, 0.0, 360.0, double.MinValue, double.MaxValue, false);

                double? anchor = FindLegAnchorAngle(xs, ys);
                if (anchor.HasValue)
                    _legAnchorAngleByBucket[kvp.Key] = anchor.Value;
            }

            _bucketKeys = _samplesByBucket.Keys.ToList();
        }

        public double GetBendCompensation(double angle, double radius, double thickness, BendDirection direction)
        {
            double angleValue = System.Math.Abs(angle);

            // Out-of-range angles skip the table: the fallback or the UndeductedFold result is
            // returned as is, without the leg correction or the negative check below.
            if (!UnitSettings.IsWithinAngleRange(angleValue))
                return _undeductedFallback ?? UndeductedFold.ComputeFoldDeduction(angleValue, radius, thickness, "the correction-table strategy");

            // LookupCorrection throws instead of returning in three cases: no bucket fits, the
            // angle passes the anchor, or the angle falls outside the interpolator's range. Each
            // of these aborts the unroll.
            double deduction = LookupCorrection(angleValue, radius, thickness);

            double correctionLength = CorrectionLegs.ComputeLegCorrection(angleValue, radius, thickness, deduction, _flangeMeasure);
            // A negative correction length means the table holds a wrong-sign or
            // wrong-magnitude row. Fail the unroll instead.
            if (correctionLength < 0)
                throw new ArgumentOutOfRangeException(null,
                    $"ConfigurableBendCorrection: bend table returned a negative correction " +
                    $"for angle = {angleValue * UnitSettings.DegreesPerRadian()} deg, radius = {radius}" +
                    $", thickness = {thickness}: correction length {correctionLength}. " +
                    "This means the calculator's bend tables contain a wrong-sign or wrong-magnitude correction at this bucket.");

            return correctionLength;
        }

        /// <summary>
        /// Angle of the first sample in the run of trailing samples sharing the last
        /// correction value, when that run holds at least four samples.
        /// </summary>
        private static double? FindLegAnchorAngle(IReadOnlyList<double> xs, IReadOnlyList<double> ys)
        {
            if (xs.Count < MinSamplesPerBucket)
                return null;

            // The walk compares each earlier correction with the last value itself, not with its
            // neighbour, and stops at index 0.
            double tailY = ys[ys.Count - 1];
            int tailStart = ys.Count - 1;
            while (tailStart > 0 && System.Math.Abs(ys[tailStart - 1] - tailY) <= DedupTolerance)
                tailStart--;

            // Example: angles 0, 30, 60, 90, 120 with corrections 1, 3, 3, 3, 3 give tailStart =
            // 1, a run of four and an anchor at 30 degrees, while corrections 1, 2, 3, 3, 3 give a
            // run of three and no anchor.
            if (ys.Count - tailStart < MinSamplesPerBucket)
                return null;

            return xs[tailStart];
        }

        public double LookupCorrection(double angle, double radius, double thickness)
        {
            double angleValue = System.Math.Abs(angle);

            if (!UnitSettings.IsWithinAngleRange(angleValue))
                throw new ArgumentOutOfRangeException(nameof(angle), "angle is outside the supported range");

            // The bucket is resolved first because both the anchor and the interpolator are stored
            // per bucket.
            BucketKey bucketKey = FindFittingBucket(radius, thickness);

            double angleDegrees = angleValue * UnitSettings.DegreesPerRadian();
            // Angles up to the anchor plus 1e-6 degrees pass; with an anchor at 30 degrees a query
            // at 45 degrees throws instead of reading the flat tail.
            if (_legAnchorAngleByBucket.TryGetValue(bucketKey, out double anchorAngle) && angleDegrees > anchorAngle + DedupTolerance)
                throw new ArgumentOutOfRangeException(null,
                    $"ConfigurableBendCorrection: bend angle {angleDegrees:G} deg exceeds the table tail at {anchorAngle:G} deg " +
                    $"for bucket (r={bucketKey.Radius:G}, t={bucketKey.Thickness:G}). " +
                    "Caller must extrapolate via 3D unrolling for angles outside the bend table range.");

            InterpolationTable table = _interpolatorMap[bucketKey];
            // The domain check is left to the interpolator, with the angle tolerance taken from
            // UnitSettings.
            if (!table.IsWithinTolerance(angleDegrees, UnitSettings.AngleToleranceDegrees()))
                throw new ArgumentOutOfRangeException(null,
                    $"ConfigurableBendCorrection: bend angle {angleDegrees} outside supported range " +
                    $"[{table.DomainStart()}, {table.DomainEnd()}]" +
                    $" for bucket (r={bucketKey.Radius:G}, t={bucketKey.Thickness:G}).");

            // Tables store corrections to add to the developed length; the
            // deduction is the negated lookup.
            return -table.Evaluate(angleDegrees);
        }

        /// <summary>
        /// Find the bucket whose radius AND thickness both fit the supplied values.
        /// Throws with a diagnostic listing every bucket when none match.
        /// </summary>
        private BucketKey FindFittingBucket(double radius, double thickness)
        {
            // The same absolute tolerance applies to radius and thickness, and both must fit for a
            // key to match.
            double tolerance = UnitSettings.AbsoluteTolerance();

            foreach (var key in _bucketKeys)
            {
                if (System.Math.Abs(key.Radius - radius) <= tolerance &&
                    System.Math.Abs(key.Thickness - thickness) <= tolerance)
                    return key;
            }

            // The listing is sorted by radius, then thickness, while the search above walks the
            // unsorted key list.
            string allBuckets = string.Join(", ",
                _bucketKeys.OrderBy(k => k.Radius).ThenBy(k => k.Thickness)
                    .Select(k => $"(r={k.Radius:G}, t={k.Thickness:G})"));

            throw new ArgumentOutOfRangeException(null,
                $"ConfigurableBendCorrection: no bucket fits radius = {radius:G}" +
                $", thickness = {thickness:G}. Buckets in strategy: [{allBuckets}]. " +
                "Caller must either (a) populate strategy with this bucket or (b) extrapolate via 3D unrolling.");
        }

        /// <summary>
        /// Bucket-key value type with a pair-aware equality. Two instances are
        /// equal iff both values are exactly equal.
        /// </summary>
        private readonly struct BucketKey : IEquatable<BucketKey>
        {
            private readonly double radius;
            private readonly double thickness;

            public BucketKey(double radius, double thickness)
            {
                this.radius = radius;
                this.thickness = thickness;
            }

            public double Radius => radius;

            public double Thickness => thickness;

            /// <summary>
            /// Equality is exact, matching how the constructor groups rows, so dictionary lookups
            /// need the stored key rather than a nearby value.
            /// </summary>
            public bool Equals(BucketKey other) =>
                Radius.Equals(other.Radius) && Thickness.Equals(other.Thickness);

            public override bool Equals(object obj) =>
                obj is BucketKey k && Equals(k);

            /// <summary>
            /// Equal keys hash equally because both parts come from Double.GetHashCode on the same
            /// values.
            /// </summary>
            public override int GetHashCode() =>
                Radius.GetHashCode() * 397 ^ Thickness.GetHashCode();
        }
    }
}
