/*
 * Groups the bend faces of a face topology into bends that unfold together and stamps each group
 * with a shared bend id. Execute runs four passes in a fixed order on the topology given to the
 * constructor: radius validation, grouping, hem merging, then splitting by angle. Grouping starts
 * from each ungrouped bend face that has a usable cylinder and pairs it with its bend partner. It
 * then grows the group breadth-first through bends that share the same flanges or lie on a common
 * axis line. The later passes only relabel the ids that grouping writes, so they depend on that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Flattening;
using Model;
using Nesting;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Bending
{
    /// <summary>
    /// Registered as a feature step. DependencyTypes names the steps whose results these passes
    /// read, and ProvidedNames and Tags come from the string table.
    /// </summary>
    internal class BendGroupResolver : FeatureBase, IBendFeature
    {
        /// <summary>
        /// Lower bound for the tolerance in SplitBySeparateRadius, so a very small angle tolerance
        /// from UnitSettings still lets near-equal values share a subgroup.
        /// </summary>
        private const double RadiusSplitToleranceMm = 0.0001;

        /// <summary>
        /// The topology that every pass reads and mutates. It is set once in the constructor, and
        /// the guard there keeps it from being null.
        /// </summary>
        private readonly FaceTopology faceTopology;

        public BendGroupResolver(FaceTopology solidGraph)
        {
            faceTopology = solidGraph ?? throw new ArgumentNullException(nameof(solidGraph));
        }

        public string Name
        {
            get { return StringTable.GetCachedString614(); }
        }

        /// <summary>
        /// Order matters: grouping writes the bend ids that MergeHemBendGroups remaps and
        /// SplitGroupsByRadius splits. Radius validation runs first so grouping never sees a
        /// non-positive radius. Any pass can throw InvalidOperationException, and ids written by
        /// earlier passes stay in place when it does.
        /// </summary>
        public void Execute(FaceTopology solidGraph, Sheet sheet)
        {
            ValidateBendRadii();
            BuildBendGroups();
            MergeHemBendGroups();
            SplitGroupsByRadius();
        }

        public IReadOnlyList<Type> DependencyTypes
        {
            get { return new[] { typeof(SolidThicknessClassifier), typeof(FaceIndexingStep), typeof(HoleGroupingStep), typeof(BendHemValidator) }; }
        }

        public IReadOnlyList<string> ProvidedNames
        {
            get { return new[] { StringTable.GetString878(), StringTable.GetString879(), StringTable.GetString883(), StringTable.GetString877() }; }
        }

        public IReadOnlyList<string> Tags
        {
            get { return new[] { StringTable.GetString884() }; }
        }

        /// <summary>
        /// Gathers every bendable face whose radius is zero or negative before throwing, so one
        /// exception lists all the offending indices joined by the list separator.
        /// </summary>
        private void ValidateBendRadii()
        {
            var bendable = faceTopology.GetFaceNodes().Values.OfType<BendableFace>().ToList();
            var nonPositiveRadius = new List<int>();
            foreach (var bend in bendable)
            {
                if (bend.GetBendRadius() <= 0)
                    nonPositiveRadius.Add(bend.GetIndex());
            }
            if (nonPositiveRadius.Count > 0)
                throw new InvalidOperationException(
                    StringTable.GetString885()
                    + string.Join(StringTable.GetListSeparator(), nonPositiveRadius)
                    + StringTable.GetCachedString520());
        }

        /// <summary>
        /// Each loop pass seeds a new group from the next bend that is not yet claimed.
        /// processedBends is shared across seeds, so a claimed bend is neither used as a seed again
        /// nor picked up by later growth. The order of groups here becomes the order in which ids
        /// are assigned.
        /// </summary>
        private void BuildBendGroups()
        {
            var bendData = GetBendData();
            var sortedByType = new List<List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)>>();
            var processedBends = new HashSet<int>();

            foreach (var bend in bendData)
            {
                if (!processedBends.Contains(bend.bendFace.GetIndex()))
                {
                    var sameTypeBends = ProcessBendGroup(bend, processedBends);
                    // Extends the group returned on the previous line in place, passing the seed
                    // again as the start of the breadth-first search.
                    InheritTransitionRadii(bendData, sameTypeBends, processedBends, bend);
                    sortedByType.Add(sameTypeBends);
                }
            }

            AssignBendGroupIds(sortedByType);
            ValidateFlanges();
        }

        /// <summary>
        /// Only faces with GroupId 0 are considered. Each must have a valid cylinder with a
        /// non-zero axis and a valid center. Failures, including exceptions thrown while reading
        /// the cylinder, are collected with a reason so that the single exception raised afterwards
        /// reports all of them.
        /// </summary>
        private List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)> GetBendData()
        {
            var bendFaces = faceTopology.GetFaceNodes().Values.ToList().OfType<BendableFace>().Where(x => x.GetGroupId() == 0).ToList();
            var bendData = new List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)>();
            var invalidCylinderBends = new List<(int bendId, string reason)>();

            foreach (var bendFace in bendFaces)
            {
                try
                {
                    if (bendFace.GetBendCylinder().IsValid)
                    {
                        if (bendFace.GetBendCylinder().Axis.IsZero || !bendFace.GetBendCylinder().Center.IsValid)
                        {
                            invalidCylinderBends.Add((bendFace.GetIndex(), StringTable.GetString886()));
                            continue;
                        }
                        var center = bendFace.GetBendCylinder().Center;
                        var direction = bendFace.GetBendCylinder().Axis;
                        // The centerline runs from the center minus 1000 times the axis to the
                        // center plus 1000 times the axis. For a unit axis it is 2000 units long,
                        // with the center at its midpoint.
                        var bendCenterline = new Line(center - direction * 1000, center + direction * 1000);
                        if (!bendCenterline.IsValid)
                        {
                            invalidCylinderBends.Add((bendFace.GetIndex(), StringTable.GetString887()));
                            continue;
                        }
                        bendData.Add((bendFace, bendFace.GetBendCylinder(), bendCenterline));
                    }
                    else
                    {
                        invalidCylinderBends.Add((bendFace.GetIndex(), StringTable.GetString888()));
                    }
                }
                catch (Exception ex)
                {
                    invalidCylinderBends.Add((bendFace.GetIndex(), ex.Message));
                }
            }

            if (invalidCylinderBends.Count > 0)
                throw new InvalidOperationException(
                    StringTable.GetString889()
                    + string.Join(StringTable.GetListSeparator(), invalidCylinderBends.Select(x => string.Format(StringTable.GetString928(), x.bendId, x.reason)))
                    + StringTable.GetCachedString520());

            return bendData;
        }

        /// <summary>
        /// Starts a group with the seed and its bend partner and marks both as processed. The
        /// partner keeps its own cylinder but takes the seed's centerline. A missing partner, or a
        /// partner with an invalid cylinder, aborts the pass with a message giving the seed's
        /// index, its angle in degrees, its radius and its neighbor indices.
        /// </summary>
        private List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)> ProcessBendGroup(
            (BendableFace bendFace, Cylinder cylinder, Line centerLine) sourceBend,
            HashSet<int> processedBends)
        {
            var currentGroup = new List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)> { sourceBend };
            processedBends.Add(sourceBend.bendFace.GetIndex());

            var inputFlange = faceTopology.FindBendPartner(sourceBend.bendFace) as BendableFace;
            if (inputFlange == null)
                throw new InvalidOperationException(
                    string.Format(StringTable.GetString890(), sourceBend.bendFace.GetIndex())
                    + string.Format(StringTable.GetString891(), RhinoMath.ToDegrees(sourceBend.bendFace.GetBendAngle()))
                    + string.Format(StringTable.GetString892(), sourceBend.bendFace.GetBendRadius())
                    + StringTable.GetString893()
                    + string.Join(StringTable.GetListSeparator(), sourceBend.bendFace.GetAdjacentFaces().Select(nf => nf.GetIndex()))
                    + StringTable.GetString894());

            if (!inputFlange.GetBendCylinder().IsValid)
                throw new InvalidOperationException(string.Format(StringTable.GetString895(), inputFlange.GetIndex(), sourceBend.bendFace.GetIndex()));

            currentGroup.Add((inputFlange, inputFlange.GetBendCylinder(), sourceBend.centerLine));
            processedBends.Add(inputFlange.GetIndex());
            return currentGroup;
        }

        /// <summary>
        /// Breadth-first growth from the seed. Only bends added by the search are enqueued. Their
        /// partners are added to the group and marked processed but are not expanded. bendData is
        /// rescanned for each dequeued bend, so the cost grows with group size times bend count.
        /// </summary>
        private void InheritTransitionRadii(
            List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)> bendData,
            List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)> currentGroup,
            HashSet<int> processedBends,
            (BendableFace bendFace, Cylinder cylinder, Line centerLine) sourceBend)
        {
            var queue = new Queue<(BendableFace bendFace, Cylinder cylinder, Line centerLine)>();
            queue.Enqueue(sourceBend);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // First rule: take an unclaimed bend whose two flange neighbors are exactly the
                // current bend's two flanges, as tested by IsNextBend.
                var nextBends = bendData
                    .Where(otherBend => !processedBends.Contains(otherBend.bendFace.GetIndex()) && IsNextBend(current.bendFace, otherBend.bendFace))
                    .ToList();

                foreach (var nextBend in nextBends)
                {
                    currentGroup.Add(nextBend);
                    processedBends.Add(nextBend.bendFace.GetIndex());
                    queue.Enqueue(nextBend);

                    var flange = faceTopology.FindBendPartner(nextBend.bendFace) as BendableFace;
                    if (flange == null) throw new InvalidOperationException(string.Format(StringTable.GetString896(), nextBend.bendFace.GetIndex()));
                    currentGroup.Add((flange, nextBend.cylinder, nextBend.centerLine));
                    processedBends.Add(flange.GetIndex());
                }

                // Second rule: take an unclaimed bend whose axis is parallel or opposite to the
                // current one and whose centerline comes within the absolute tolerance of it. It
                // must also be linked through a shared flange or hole group. Bends taken by the
                // first rule are already processed and are skipped here.
                foreach (var otherBend in bendData)
                {
                    if (processedBends.Contains(otherBend.bendFace.GetIndex())) continue;
                    var currentAxis = current.cylinder.Axis;
                    var otherCylinder = otherBend.cylinder;
                    if (!IsSameAxis(currentAxis, otherCylinder.Axis)) continue;
                    if (CurveUtilities.LineClosestDistance(current.centerLine, otherBend.centerLine, out _, out _) >= UnitSettings.AbsoluteTolerance()) continue;
                    if (!AreConnectedByFlange(current.bendFace, otherBend.bendFace)) continue;
                    currentGroup.Add(otherBend);
                    processedBends.Add(otherBend.bendFace.GetIndex());
                    queue.Enqueue(otherBend);
                    var otherFlange = faceTopology.FindBendPartner(otherBend.bendFace) as BendableFace;
                    if (otherFlange == null) throw new InvalidOperationException(string.Format(StringTable.GetString896(), otherBend.bendFace.GetIndex()));
                    currentGroup.Add((otherFlange, otherBend.cylinder, otherBend.centerLine));
                    processedBends.Add(otherFlange.GetIndex());
                }
            }
        }

        /// <summary>
        /// Folds bend groups into hem groups. A bend face next to a hem is remapped when its bend
        /// id differs from the hem's and is not empty. The edge between them must also pass
        /// IsBelowLimit at the angle step, and the radii must differ by at most the topology
        /// metric. For example, with a metric of 0.1, radii 2.00 and 2.05 qualify while 2.00 and
        /// 2.20 do not.
        /// </summary>
        private void MergeHemBendGroups()
        {
            var hemGroupIds = new Dictionary<Guid, Guid>();
            var bendableFaces = faceTopology.GetFaceNodes().Values.OfType<BendableFace>().ToList();
            foreach (var hem in bendableFaces.OfType<HemFace>())
            {
                foreach (var neighbor in hem.GetAdjacentFaces())
                {
                    var bend = neighbor as BendFace;
                    if (bend == null || bend.GetBendId() == hem.GetBendId() || bend.GetBendId() == Guid.Empty) continue;
                    var edge = faceTopology.FindEdgeBetween(hem.GetIndex(), bend.GetIndex());
                    // If several hems qualify for the same bend id, the last one visited wins,
                    // because its entry overwrites the earlier one.
                    if (edge != null && edge.IsBelowLimit(UnitSettings.AngleStep()) && Math.Abs(bend.GetBendRadius() - hem.GetBendRadius()) <= faceTopology.GetMetric())
                        hemGroupIds[bend.GetBendId()] = hem.GetBendId();
                }
            }
            if (hemGroupIds.Count == 0) return;
            // Remapping is a single lookup on each face's current id, so a hem id that is itself a
            // key is not followed further. Every bend face in a remapped group becomes a hem face,
            // not just the one touching the hem.
            foreach (var face in bendableFaces)
            {
                if (hemGroupIds.TryGetValue(face.GetBendId(), out var hemGroupId))
                {
                    face.SetBendId(hemGroupId);
                    if (face is BendFace)
                        faceTopology.ConvertFace(face.GetIndex(), FaceType.Hem);
                }
            }
        }

        /// <summary>
        /// VectorAngle yields a value between 0 and π. This test therefore accepts parallel axes
        /// (angle near 0) and opposite axes (angle near π) within the angle tolerance.
        /// </summary>
        private bool IsSameAxis(Vector3d vector1, Vector3d vector2)
        {
            var angle = Math.Abs(Vector3d.VectorAngle(vector1, vector2));
            return angle < UnitSettings.AngleTolerance() || Math.Abs(angle - Math.PI) < UnitSettings.AngleTolerance();
        }

        /// <summary>
        /// Uses the non-short-circuit |, so both tests always run. Either a shared flange or a
        /// shared hole group is enough.
        /// </summary>
        private bool AreConnectedByFlange(BendableFace bendFace1, BendableFace bendFace2)
        {
            var directAdjacency = IsDirectAdjacency(bendFace1, bendFace2);
            return AreAdjacentViaOneSharedHole(bendFace1, bendFace2) | directAdjacency;
        }

        /// <summary>
        /// Both bends must have exactly two flange neighbors, and sharing any one of them counts.
        /// IsNextBend differs in requiring both flanges to match.
        /// </summary>
        private bool IsDirectAdjacency(BendableFace bendFace1, BendableFace bendFace2)
        {
            var flangeNeighborsBend1 = bendFace1.GetAdjacentFaces().Where(nf => nf.GetFaceType() == FaceType.Flange).Select(nf => nf.GetIndex()).ToList();
            var flangeNeighborsBend2 = bendFace2.GetAdjacentFaces().Where(nf => nf.GetFaceType() == FaceType.Flange).Select(nf => nf.GetIndex()).ToHashSet();
            if (flangeNeighborsBend1.Count != 2 || flangeNeighborsBend2.Count != 2) return false;
            return flangeNeighborsBend1.Any(flangeNeighborsBend2.Contains);
        }

        /// <summary>
        /// True when a non-isolated hole face beside the first bend has a non-empty hole group id
        /// that also appears on a non-isolated hole face beside the second. At least one such match
        /// is enough, and empty ids never match.
        /// </summary>
        private bool AreAdjacentViaOneSharedHole(BendableFace bendFace1, BendableFace bendFace2)
        {
            var sharedNonIsolatedHoles = bendFace1.GetAdjacentFaces().OfType<NonIsolatedHoleFace>().ToList();
            var otherNonIsolatedHoles = bendFace2.GetAdjacentFaces().OfType<NonIsolatedHoleFace>().ToList();
            return sharedNonIsolatedHoles.Any(hole => hole.HoleGroupId != Guid.Empty && otherNonIsolatedHoles.Any(other => other.HoleGroupId == hole.HoleGroupId));
        }

        /// <summary>
        /// Each inner list gets its own fresh Guid, which SetBendId writes to every face in it,
        /// partners included.
        /// </summary>
        private void AssignBendGroupIds(List<List<(BendableFace bendFace, Cylinder cylinder, Line centerLine)>> bendGroups)
        {
            for (var i = 0; i < bendGroups.Count; i++)
            {
                var bendGroupId = Guid.NewGuid();
                foreach (var bendResult in bendGroups[i])
                    bendResult.bendFace.SetBendId(bendGroupId);
            }
        }

        /// <summary>
        /// Each bend needs exactly two flange neighbors, and their index sets must be equal. For
        /// example, flanges {4, 9} and {9, 4} match, while {4, 9} and {4, 7} do not.
        /// </summary>
        private bool IsNextBend(BendableFace bendFace1, BendableFace bendFace2)
        {
            var flangeNeighborsBend1 = bendFace1.GetAdjacentFaces().Where(nf => nf.GetFaceType() == FaceType.Flange).ToList();
            var flangeNeighborsBend2 = bendFace2.GetAdjacentFaces().Where(nf => nf.GetFaceType() == FaceType.Flange).ToList();
            if (flangeNeighborsBend1.Count != 2 || flangeNeighborsBend2.Count != 2) return false;
            var idsBend1 = new HashSet<int>(flangeNeighborsBend1.Select(nf => nf.GetIndex()));
            var idsBend2 = new HashSet<int>(flangeNeighborsBend2.Select(nf => nf.GetIndex()));
            return idsBend1.SetEquals(idsBend2);
        }

        /// <summary>
        /// Runs after ids are assigned. Every bendable face whose GetBendGroupId is empty must also
        /// pass IsProperFlange; otherwise all such faces are listed in one exception. The radius
        /// check then repeats on every bendable face.
        /// </summary>
        private void ValidateFlanges()
        {
            var bendableFaces = faceTopology.GetFaceNodes().Values.OfType<BendableFace>().ToList();
            var allBendFaces = bendableFaces.AsParallel().Where(bf => bf.GetBendGroupId() == Guid.Empty).ToList();
            var allInputFlanges = bendableFaces.AsParallel().Where(IsProperFlange).ToList();
            var missingInput = allBendFaces.Except(allInputFlanges).ToList();
            if (missingInput.Any())
            {
                var missing = string.Join(StringTable.GetListSeparator(), missingInput.Select(bf => bf.GetIndex()));
                throw new InvalidOperationException(StringTable.GetString897() + missing + StringTable.GetString898());
            }
            var nonPositiveRadius = bendableFaces.AsParallel().Where(bf => bf.GetBendRadius() <= 0).ToList();
            if (nonPositiveRadius.Any())
            {
                var invalid = string.Join(StringTable.GetListSeparator(), nonPositiveRadius.Select(bf => bf.GetIndex()));
                throw new InvalidOperationException(StringTable.GetString885() + invalid + StringTable.GetCachedString520());
            }
        }

        /// <summary>
        /// Splits each bend group whose BendFace members differ in bend angle. Only BendFace
        /// instances count, faces with an empty id are ignored, and one-face groups are left alone.
        /// The first subgroup, holding the smallest angles, keeps the existing id, and each further
        /// subgroup gets a new Guid. Other bendable faces that share the old id therefore stay with
        /// the first subgroup.
        /// </summary>
        private void SplitGroupsByRadius()
        {
            if (faceTopology.GetFaceNodes()?.Values == null) return;
            var processedGroupIds = new HashSet<Guid>();
            var allBendFaces = new List<BendFace>();
            foreach (var face in faceTopology.GetFaceNodes().Values)
                if (face is BendFace bf) allBendFaces.Add(bf);
            if (allBendFaces.Count == 0) return;
            var faceGroups = new Dictionary<Guid, List<BendFace>>();
            foreach (var bf in allBendFaces)
            {
                if (bf.GetBendId() == Guid.Empty) continue;
                if (!faceGroups.TryGetValue(bf.GetBendId(), out var list))
                    faceGroups[bf.GetBendId()] = list = new List<BendFace>();
                list.Add(bf);
            }
            foreach (var kvp in faceGroups)
            {
                var groupId = kvp.Key;
                var faces = kvp.Value;
                if (processedGroupIds.Contains(groupId) || faces.Count <= 1) continue;
                processedGroupIds.Add(groupId);
                var subgroups = SplitBySeparateRadius(faces);
                if (subgroups.Count <= 1) continue;
                var isFirst = true;
                foreach (var subgroup in subgroups)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        continue;
                    }
                    var newId = Guid.NewGuid();
                    foreach (var bf in subgroup)
                        bf.SetBendId(newId);
                }
            }
        }

        /// <summary>
        /// Sorts by bend angle and then chains: a face joins the last subgroup when it is within
        /// tolerance of that subgroup's latest face, not its first. With a tolerance of 0.01,
        /// angles 0.50, 0.505, 0.512 and 0.60 give {0.50, 0.505, 0.512} and {0.60}, even though
        /// 0.512 is more than 0.01 from 0.50.
        /// </summary>
        private static List<List<BendFace>> SplitBySeparateRadius(List<BendFace> faces)
        {
            var ordered = faces.OrderBy(face => face.GetBendAngle()).ToList();
            var subgroups = new List<List<BendFace>>();
            // The tolerance is the larger of the angle tolerance and RadiusSplitToleranceMm, so it
            // never drops below 0.0001.
            var radiusTol = Math.Max(UnitSettings.AngleTolerance(), RadiusSplitToleranceMm);
            foreach (var bf in ordered)
            {
                var current = subgroups.Count > 0 ? subgroups[subgroups.Count - 1] : null;
                if (current != null && Math.Abs(bf.GetBendAngle() - current[current.Count - 1].GetBendAngle()) <= radiusTol)
                    current.Add(bf);
                else
                    subgroups.Add(new List<BendFace> { bf });
            }
            return subgroups;
        }

        /// <summary>
        /// A face passes when its GroupId is non-zero and no bendable face with GroupId 0 names it
        /// as its bend partner. Each call scans all faces, and ValidateFlanges makes one call per
        /// bendable face.
        /// </summary>
        private bool IsProperFlange(BendableFace face)
        {
            return face.GetGroupId() != 0
                && !faceTopology.GetFaceNodes().Values.OfType<BendableFace>().Any(other =>
                    other.GetGroupId() == 0
                    && faceTopology.FindBendPartner(other) is BendableFace partner
                    && partner.GetIndex() == face.GetIndex());
        }
    }
}
