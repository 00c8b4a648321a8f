/*
 * Splits flattened boundary curves into those claimed by bend segments and those left over. Each
 * segment with an owner finds its curve index through boundaryFaceIndexMap. A valid, unclaimed,
 * non-null curve becomes a CurveRecord in FacesByKey under the owner; otherwise the owner goes to
 * FaceKeys. A final pass puts each unclaimed non-null curve into Curves.
 */
using System.Collections.Generic;
using Common;
using Nesting;
using Rhino.Geometry;

namespace Model
{
    internal class CurveSegmentMatcher : BendMatcher {

        public UnrollInput Classify(Curve[] flattenedBoundaryCurves, IEnumerable<BendSegmentState> bendSegments, Dictionary<int, int> boundaryFaceIndexMap) {
            UnrollInput input = new UnrollInput();

            if (flattenedBoundaryCurves == null || flattenedBoundaryCurves.Length == 0) {
                return input;
            }

            List<BendSegmentState> segmentList = System.Linq.Enumerable.ToList(bendSegments);
            if (segmentList.Count == 0) {
                return input;
            }

            // Track which flattened curves are claimed so we can collect
            // the unclaimed remainder in a single pass afterwards.
            HashSet<int> usedFlattenedIndices = new HashSet<int>();

            // Each segment claims its mapped flattened index only if no earlier
            // segment has claimed it; otherwise its owner is collected as unmatched.
            foreach (var segment in segmentList) {
                if (segment?.Owner == null) {
                    continue;
                }
                EdgeLink link = segment.Owner;
                int idx;
                // Claims are first come in segment order: if two segments both map to index 1, the
                // first gets the curve and the second's owner goes to FaceKeys.
                if (!boundaryFaceIndexMap.TryGetValue(segment.Index, out idx) ||
                    idx < 0 || idx >= flattenedBoundaryCurves.Length ||
                    usedFlattenedIndices.Contains(idx)) {
                    input.FaceKeys.Add(link);
                    continue;
                }
                Curve bendCurve = flattenedBoundaryCurves[idx];
                if (bendCurve == null) {
                    input.FaceKeys.Add(link);
                    continue;
                }
                CurveRecord record = new CurveRecord(link);
                record.Outline = bendCurve;
                record.Id = link.GetId();
                // Records are keyed by owner, so a later segment with the same owner replaces the
                // earlier record while both indices stay claimed.
                input.FacesByKey[link] = record;
                usedFlattenedIndices.Add(idx);
            }

            for (int i = 0; i < flattenedBoundaryCurves.Length; i++) {
                if (usedFlattenedIndices.Contains(i)) {
                    continue;
                }
                Curve unclaimed = flattenedBoundaryCurves[i];
                if (unclaimed != null) {
                    input.Curves.Add(unclaimed);
                }
            }

            return input;
        }
    }
}
