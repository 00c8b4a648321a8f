/*
 * Assigns a shared group id to the bendable faces of the topology graph that belong to one
 * physical bend, then adjusts those groups. Classify runs four passes in a fixed order. It first
 * rejects faces without a positive surface radius. It then builds groups by breadth-first search
 * from each unprocessed side-0 face together with its opposite face. Next it merges groups chained
 * onto hems across soft edges, and last it splits groups whose bend faces differ in bending angle.
 * The passes share state only through the graph's face objects, whose BendGroupId values each pass
 * reads from the one before.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using GalneVio.Core.Bending.DevelopmentConstruction;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Geometry;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Domain;

namespace GalneVio.Core.Classification
{
    /// <summary>
    /// Classifies bend faces into groups based on their axes and geometric relationships.
    /// This is a core classification step that should run before more specific bend classifiers.
    /// </summary>
    public class BendGroupClassifier : IClassifier, IClassifierDependencies
    {
        /// <summary>
        /// Graph that every pass reads faces from and writes group ids into.
        /// </summary>
        private readonly TopologyGraph _graph;

        public BendGroupClassifier(TopologyGraph graph)
        {
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        }

        public string Name => "BendGroup";


        /// <summary>
        /// Order matters: the hem pass skips faces whose group id is still Guid.Empty, so grouping
        /// must come first. The angle split runs last, so it works on groups already merged onto
        /// hems.
        /// </summary>
        public void Classify(TopologyGraph graph, Sheet sheet)
        {
            EnsureSurfaceRadii();
            GroupBends();
            AbsorbHemChainedBends();
            RefineBendGroups();
        }

        public IReadOnlyList<Type> RequiredPredecessors => new[]
        {
            typeof(BaseClassifier),
            typeof(SideIndicesClassifier),
            typeof(MultiflangeHoleClassifier),
            typeof(BendDirectionAndAngleClassifier)
        };

        public IReadOnlyList<string> RequiredFaceProperties => new[]
        {
            nameof(BendableFace.BendDirection),
            nameof(BendableFace.BendingAngleRad),
            nameof(BendableFace.SurfaceRadiusRad),
            nameof(BendableFace.UnderlyingCylinder),
        };

        public IReadOnlyList<string> ProducedFaceProperties => new[]
        {
            nameof(BendFace.BendGroupId)
        };

        /// <summary>
        /// Fails fast before any grouping. It collects every bendable face with a surface radius of
        /// zero or less and throws one exception listing all their indices, so no group id is
        /// written when any radius is missing.
        /// </summary>
        private void EnsureSurfaceRadii()
        {
            var bendableFaces = _graph.Faces.Values?.OfType<BendableFace>().ToList();
            var problemFaceIds = new List<int>();
            foreach (var bendableFace in bendableFaces)
            {
                if (bendableFace.SurfaceRadiusRad <= 0)
                {
                    problemFaceIds.Add(bendableFace.FaceIndex);
                }
            }

            if (problemFaceIds.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Failed to determine surface radius for bendable faces with IDs: {string.Join(", ", problemFaceIds)}");
            }
        }

        /// <summary>
        /// Each side-0 bend not yet taken seeds a new group: CreateBendGroup adds it and its
        /// opposite face, then AddRelatedBendsToGroup grows the group breadth-first. The shared
        /// processed set holds face indices across all groups, so a face lands in at most one
        /// group. Ids are assigned only after every group is built, and then checked.
        /// </summary>
        private void GroupBends()
        {
            var bendData = CollectBendData();
            var bendGroups = new List<List<(BendableFace face, Cylinder cylinder, Line axisLine)>>();
            var processed = new HashSet<int>();
            foreach (var bend in bendData)
            {
                if (processed.Contains(bend.face.FaceIndex))
                    continue;
                var currentGroup = CreateBendGroup(bend, processed);
                AddRelatedBendsToGroup(bendData, currentGroup, processed, bend);
                bendGroups.Add(currentGroup);
            }

            AssignBendGroupIds(bendGroups);
            ValidateBendGroups();
        }

        /// <summary>
        /// Only side-0 faces are collected; their opposite faces are pulled in later through the
        /// graph. An invalid cylinder, zero axis, invalid center or thrown exception is recorded
        /// rather than skipped, and all of them are reported together in one exception after the
        /// loop.
        /// </summary>
        private List<(BendableFace face, Cylinder cylinder, Line axisLine)> CollectBendData()
        {
            var bendableFaces = _graph.Faces.Values.ToList()
                .OfType<BendableFace>()
                .Where(bf => bf.SideIndex == 0)
                .ToList();
            var bendData = new List<(BendableFace face, Cylinder cylinder, Line axisLine)>();
            var problemBends = new List<(int faceId, string issue)>();

            foreach (var bendableFace in bendableFaces)
            {
                try
                {
                    if (!bendableFace.UnderlyingCylinder.IsValid)
                    {
                        problemBends.Add((bendableFace.FaceIndex, "Failed to extract cylinder"));
                        continue;
                    }

                    if (bendableFace.UnderlyingCylinder.Axis.IsZero ||
                        !bendableFace.UnderlyingCylinder.Center.IsValid)
                    {
                        problemBends.Add((bendableFace.FaceIndex, "Invalid cylinder axis or center"));
                        continue;
                    }

                    var cylCenter = bendableFace.UnderlyingCylinder.Center;
                    var cylAxis = bendableFace.UnderlyingCylinder.Axis;
                    // The axis becomes a finite line reaching 1000 axis lengths to each side of
                    // the center. With center (0,0,0) and axis (0,0,1) it runs from (0,0,-1000) to
                    // (0,0,1000). The line-distance test in AddRelatedBendsToGroup uses it to
                    // check that two axes coincide.
                    var axisLine = new Line(cylCenter - cylAxis * 1000, cylCenter + cylAxis * 1000);
                    if (!axisLine.IsValid)
                    {
                        problemBends.Add((bendableFace.FaceIndex, "Invalid axis line"));
                        continue;
                    }
                    bendData.Add((bendableFace, bendableFace.UnderlyingCylinder, axisLine));
                }
                catch (Exception ex)
                {
                    problemBends.Add((bendableFace.FaceIndex, $"Exception: {ex.Message}"));
                }
            }

            if (problemBends.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Failed to process {problemBends.Count} bendable faces: " +
                    string.Join(", ", problemBends.Select(p => $"Face {p.faceId}: {p.issue}")));
            }

            return bendData;
        }

        /// <summary>
        /// Starts a group with the seed bend and its opposite face and marks both processed. The
        /// opposite entry keeps its own cylinder but reuses the seed's axis line. Throws with a
        /// diagnostic message when the graph yields no bendable opposite face.
        /// </summary>
        private List<(BendableFace face, Cylinder cylinder, Line axisLine)> CreateBendGroup(
            (BendableFace face, Cylinder cylinder, Line axisLine) bend,
            HashSet<int> processed)
        {
            var currentGroup = new List<(BendableFace face, Cylinder cylinder, Line axisLine)> { bend };
            processed.Add(bend.face.FaceIndex);

            if (_graph.GetOppositeNode(bend.face) is not BendableFace oppositeBendFace)
            {
                throw new InvalidOperationException(
                    $"Failed to find the opposite (inner/outer) face for bend face ID {bend.face.FaceIndex} " +
                    $"(angle={RhinoMath.ToDegrees(bend.face.BendingAngleRad):F1} deg, " +
                    $"radius={bend.face.SurfaceRadiusRad:F4}). " +
                    "Its end-cap neighborhood only touches [" +
                    string.Join(", ", bend.face.AdjacentFaces.Select(a => a.GetType().Name).Distinct()) +
                    "] faces, with no matching bend face nearby. " +
                    "This typically means the bend/thickness offset self-intersected or collapsed near a shallow " +
                    "bend (a small bend angle combined with a bend radius close to or larger than the material " +
                    "thickness can push the offset surfaces into each other) - try a smaller bend radius for " +
                    "this part, or inspect the offset geometry near this bend for self-collision.");
            }

            if (!oppositeBendFace.UnderlyingCylinder.IsValid)
            {
                throw new InvalidOperationException(
                    $"Failed to get valid cylinder for opposite face ID {oppositeBendFace.FaceIndex}");
            }

            currentGroup.Add((oppositeBendFace, oppositeBendFace.UnderlyingCylinder, bend.axisLine));
            processed.Add(oppositeBendFace.FaceIndex);

            return currentGroup;
        }

        private void AddRelatedBendsToGroup(
            List<(BendableFace face, Cylinder cylinder, Line axisLine)> bendData,
            List<(BendableFace face, Cylinder cylinder, Line axisLine)> currentGroup,
            HashSet<int> processed,
            (BendableFace face, Cylinder cylinder, Line axisLine) sourceBend)
        {
            // Each bend added is queued, so bends reached through it are tested too. A chain A–B–C
            // therefore joins one group even when A and C share nothing directly.
            var queue = new Queue<(BendableFace face, Cylinder cylinder, Line axisLine)>();
            queue.Enqueue(sourceBend);

            while (queue.Count > 0)
            {
                var currentBend = queue.Dequeue();

                // First: Check for collinear bends sharing exactly two flanges
                foreach (var otherBend in bendData.Where(b =>
                    !processed.Contains(b.face.FaceIndex) &&
                    SharesExactTwoFlanges(currentBend.face, b.face)).ToList())
                {
                    // The candidate list is materialized before this loop, so marking faces
                    // processed inside it does not change which candidates are visited.
                    currentGroup.Add(otherBend);
                    processed.Add(otherBend.face.FaceIndex);
                    queue.Enqueue(otherBend);

                    if (_graph.GetOppositeNode(otherBend.face) is not BendableFace oppositeBend)
                    {
                        throw new InvalidOperationException(
                            $"Failed to find opposite face for bend face ID {otherBend.face.FaceIndex}");
                    }

                    // The opposite face is stored with the matched bend's cylinder and axis line,
                    // not its own.
                    currentGroup.Add((oppositeBend, otherBend.cylinder, otherBend.axisLine));
                    processed.Add(oppositeBend.FaceIndex);
                }

                // Second: Check for aligned bends that share connection through flange or hole
                foreach (var otherBend in bendData)
                {
                    // This loop iterates bendData directly, but the processed check on each item
                    // skips faces added earlier in the same pass.
                    if (processed.Contains(otherBend.face.FaceIndex))
                        continue;

                    var currentBendAxis = currentBend.cylinder.Axis;
                    
                    var otherBendCl = otherBend.cylinder;
                    
                    // All three tests must hold. The axes must be parallel or antiparallel, and
                    // the two axis lines must be closer than the absolute tolerance, so they lie
                    // on one line rather than on parallel ones. The faces must also share a flange
                    // or a hole group.
                    if (AreAxesAligned(currentBendAxis, otherBendCl.Axis) &&
                        CurveHelpers.GetMinimumDistanceBetweenLines(currentBend.axisLine, otherBend.axisLine, out _, out _) <
                        Tolerances.AbsoluteTolerance &&
                        SharesConnectionThroughFlangeOrHole(currentBend.face, otherBend.face))
                    {
                        // Add the other bend to the group
                        currentGroup.Add(otherBend);
                        processed.Add(otherBend.face.FaceIndex);
                        queue.Enqueue(otherBend);

                        // Also add the opposite face
                        if (_graph.GetOppositeNode(otherBend.face) is not BendableFace oppositeBend)
                        {
                            throw new InvalidOperationException(
                                $"Failed to find opposite face for bend face ID {otherBend.face.FaceIndex}");
                        }

                        currentGroup.Add((oppositeBend, otherBend.cylinder, otherBend.axisLine));
                        processed.Add(oppositeBend.FaceIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Post-pass that joins bends chained onto a hem with the hem's group.
        /// A <see cref="BendFace"/> adjacent to a <see cref="HemFace"/> across a soft edge, with
        /// a matching surface radius and a different, assigned group, has its whole group moved
        /// into the hem's group; bend faces moved this way become hem faces.
        /// </summary>
        private void AbsorbHemChainedBends()
        {
            // Maps an old group id to the hem group that replaces it. If one group touches several
            // hem groups, the last match found wins.
            var groupReplacements = new Dictionary<Guid, Guid>();
            var bendableFaces = _graph.Faces.Values.ToList().OfType<BendableFace>().ToList();

            foreach (var hem in bendableFaces.OfType<HemFace>())
            {
                foreach (var adjacent in hem.AdjacentFaces)
                {
                    // Skips neighbours that are not BendFace, neighbours already in the hem's
                    // group, and neighbours that never got a group.
                    if (adjacent is not BendFace otherBend || otherBend.BendGroupId == hem.BendGroupId ||
                        otherBend.BendGroupId == Guid.Empty)
                        continue;

                    var connectingEdge = _graph.GetEdgeNodeBetweenFaces(hem.FaceIndex, otherBend.FaceIndex);
                    if (connectingEdge == null ||
                        !connectingEdge.IsSoftEdge(Tolerances.SoftEdgeMaxTangentAngleRadians))
                        continue;

                    // Radii must agree within the graph's noise floor; a bend with another radius
                    // next to the hem keeps its own group.
                    if (Math.Abs(otherBend.SurfaceRadiusRad - hem.SurfaceRadiusRad) > _graph.NoiseFloor)
                        continue;

                    groupReplacements[otherBend.BendGroupId] = hem.BendGroupId;
                }
            }

            if (groupReplacements.Count == 0) return;

            // Each face is remapped once, from a list taken before any conversion. Replacements
            // are not followed in chains: if group A maps to B and B maps to C, faces of A end
            // with B. Only faces that are BendFace are converted; other bendable faces in the
            // group just get the new id.
            foreach (var face in bendableFaces)
            {
                if (!groupReplacements.TryGetValue(face.BendGroupId, out var replacementGroupId)) continue;

                face.BendGroupId = replacementGroupId;
                if (face is BendFace)
                {
                    _graph.ConvertToSpecializedNode(face.FaceIndex, FaceType.Hem);
                }
            }
        }

        /// <summary>
        /// VectorAngle returns a value in [0, π], so axes pointing the same way and axes pointing
        /// opposite ways both count as aligned. An angle within tolerance of π means the same axis
        /// drawn in reverse.
        /// </summary>
        private bool AreAxesAligned(Vector3d axis1, Vector3d axis2)
        {
            var angle = Math.Abs(Vector3d.VectorAngle(axis1, axis2));
            return angle < Tolerances.AngleToleranceRadians || Math.Abs(angle - Math.PI) < Tolerances.AngleToleranceRadians;
        }

        private bool SharesConnectionThroughFlangeOrHole(BendableFace face1, BendableFace face2)
        {
            // Check for shared flanges
            var sharedFlanges = SharesFlange(face1, face2);

            // Check for shared holes
            var sharedHoles = SharesHole(face1, face2);

            // Return true if they share either flanges or holes
            return sharedHoles || sharedFlanges;
        }

        /// <summary>
        /// Looser than SharesExactTwoFlanges: both faces still need exactly two flanges, but one
        /// flange index in common is enough.
        /// </summary>
        private bool SharesFlange(BendableFace face1, BendableFace face2)
        {
            var face1Flanges = face1.AdjacentFaces.Where(f => f.FaceType == FaceType.Flange).Select(f => f.FaceIndex).ToList();
            var face2Flanges = face2.AdjacentFaces.Where(f => f.FaceType == FaceType.Flange).Select(f => f.FaceIndex).ToHashSet();

            // Each must have exactly two flanges
            if (face1Flanges.Count != 2 || face2Flanges.Count != 2)
                return false;

            return face1Flanges.Any(face2Flanges.Contains);
        }

        /// <summary>
        /// True when a non-isolated hole face next to face1 has a non-empty hole group id that also
        /// appears on a non-isolated hole face next to face2. An empty id never counts as a match.
        /// </summary>
        private bool SharesHole(BendableFace face1, BendableFace face2)
        {
            var face1NoNIsolatedHoleFaces = face1.AdjacentFaces
                .OfType<NonIsolatedHoleFace>()
                .ToList();

            var otherHoleAdjFaces = face2.AdjacentFaces
                .OfType<NonIsolatedHoleFace>()
                .ToList();

            return face1NoNIsolatedHoleFaces.Any(face =>
                face.HoleGroupId != Guid.Empty &&
                otherHoleAdjFaces.Any(otherFace =>
                    otherFace.HoleGroupId == face.HoleGroupId));
        }

        /// <summary>
        /// Every group gets a fresh Guid, and every entry's face receives it, opposite faces
        /// included.
        /// </summary>
        private void AssignBendGroupIds(List<List<(BendableFace face, Cylinder cylinder, Line axisLine)>> bendGroups)
        {
            for (int i = 0; i < bendGroups.Count; i++)
            {
                var groupId = Guid.NewGuid();
                foreach (var bendData in bendGroups[i])
                {
                    bendData.face.BendGroupId = groupId;
                }
            }
        }

        /// <summary>
        /// Requires both faces to have exactly two adjacent flanges with the same two indices. For
        /// example, {4,7} and {7,4} match, but {4,7} and {4,9} do not.
        /// </summary>
        private bool SharesExactTwoFlanges(BendableFace face1, BendableFace face2)
        {
            var face1Flanges = face1.AdjacentFaces.Where(f => f.FaceType == FaceType.Flange).ToList();
            var face2Flanges = face2.AdjacentFaces.Where(f => f.FaceType == FaceType.Flange).ToList();

            if (face1Flanges.Count != 2 || face2Flanges.Count != 2)
                return false;

            var f1Ids = new HashSet<int>(face1Flanges.Select(f => f.FaceIndex));
            var f2Ids = new HashSet<int>(face2Flanges.Select(f => f.FaceIndex));

            // Both flanges must be identical sets
            return f1Ids.SetEquals(f2Ids);
        }

        /// <summary>
        /// Runs right after grouping, before the hem and angle passes. Grouping cannot reach a face
        /// with a non-zero side index that is not the opposite of any side-0 face, so such faces
        /// are dropped from the unassigned list. Any other face still at Guid.Empty causes an
        /// exception.
        /// </summary>
        private void ValidateBendGroups()
        {
            var allBendableFaces = _graph.Faces.Values.OfType<BendableFace>().ToList();

            // Check for unassigned bend faces
            var unassignedFaces = allBendableFaces
                .AsParallel()
                .Where(f => f.BendGroupId == Guid.Empty).ToList();

            // For each candidate this scans all side-0 faces and asks the graph for their
            // opposite, so its cost grows with the square of the face count. The query runs in
            // parallel.
            var unassignedSideUnpairedFaces = allBendableFaces
                .AsParallel()
                .Where(f => f.SideIndex != 0 && !allBendableFaces.OfType<BendableFace>().Any(bf => bf.SideIndex == 0 && _graph.GetOppositeNode(bf) is BendableFace otherBendableFace && otherBendableFace.FaceIndex == f.FaceIndex)).ToList();

            var unassignedValidFaces = unassignedFaces.Except(unassignedSideUnpairedFaces).ToList();

            // Check for bends without radius values
            var facesWithoutRadius = allBendableFaces
                .AsParallel()
                .Where(f => f.SurfaceRadiusRad <= 0).ToList();

            if (unassignedValidFaces.Any())
            {
                var problemFaceIds = string.Join(", ", unassignedValidFaces.Select(f => f.FaceIndex));
                throw new InvalidOperationException(
                    $"Failed to assign bend groups to all bendable faces. Unassigned faces: {problemFaceIds}");
            }

            if (facesWithoutRadius.Any())
            {
                var problemFaceIds = string.Join(", ", facesWithoutRadius.Select(f => f.FaceIndex));
                throw new InvalidOperationException(
                    $"Some bendable faces are missing surface radius values. Face IDs: {problemFaceIds}");
            }
        }

        /// <summary>
        /// Splits each group with two or more BendFace members into angle clusters. The first
        /// cluster, holding the smallest angles, keeps the group id, and each later cluster gets a
        /// new Guid. For angles 45°, 90°, 90° the clusters are [45°] and [90°, 90°]: the 45° face
        /// keeps the old id and both 90° faces share a new one. Faces of other types with that id
        /// are left alone.
        /// </summary>
        private void RefineBendGroups()
        {
            if (_graph.Faces?.Values == null) return;

            var processedGroups = new HashSet<Guid>();
            var bendFaces = new List<BendFace>();
            foreach (var face in _graph.Faces.Values)
            {
                if (face is BendFace bf)
                {
                    bendFaces.Add(bf);
                }
            }

            if (bendFaces.Count == 0) return;

            // Group bend faces by their group ID (single pass)
            var groupsById = new Dictionary<Guid, List<BendFace>>();
            foreach (var bend in bendFaces)
            {
                // Faces still without a group are left out of the split.
                if (bend.BendGroupId == Guid.Empty) continue;
                if (!groupsById.TryGetValue(bend.BendGroupId, out var list))
                {
                    list = new List<BendFace>();
                    groupsById[bend.BendGroupId] = list;
                }
                list.Add(bend);
            }

            foreach (var kvp in groupsById)
            {
                var groupId = kvp.Key;
                var bendsInGroup = kvp.Value;
                if (processedGroups.Contains(groupId) || bendsInGroup.Count <= 1) continue;

                processedGroups.Add(groupId);

                // Create subgroups based on similar angles
               var subGroups = ClusterByAngle(bendsInGroup);

                // If we didn't break into multiple subgroups, skip
                if (subGroups.Count <= 1) continue;

                // Keep the first subgroup with the original ID, assign new IDs to others
                bool isFirstSubgroup = true;
                foreach (var subGroup in subGroups)
                {
                    if (isFirstSubgroup)
                    {
                        isFirstSubgroup = false;
                        continue;
                    }

                    var newSubGroupId = Guid.NewGuid();
                    foreach (var bend in subGroup)
                    {
                        bend.BendGroupId = newSubGroupId;
                    }
                }
            }
        }

        /// <summary>
        /// Groups bend faces by their angle. The faces are ordered ascending by
        /// <see cref="BendFace.BendingAngleRad"/>, and each face joins the last cluster when its
        /// angle is within an epsilon of that cluster's last angle, so this is an O(n) pass over
        /// the ordered list instead of a pairwise comparison.
        /// </summary>
        private static List<List<BendFace>> ClusterByAngle(List<BendFace> bends)
        {
            var ordered = bends.OrderBy(b => b.BendingAngleRad).ToList();
            var clusters = new List<List<BendFace>>();

            // The threshold is never below 1e-4 radians. Clusters chain because each face is
            // compared only with the last face added. At epsilon 1e-4, angles 0.50000, 0.50008 and
            // 0.50016 form one cluster even though the ends differ by 0.00016.
            var epsilon = Math.Max(Tolerances.AngleToleranceRadians, 1e-4);
            foreach (var bend in ordered)
            {
                var current = clusters.Count > 0 ? clusters[clusters.Count - 1] : null;
                if (current != null && Math.Abs(bend.BendingAngleRad - current[current.Count - 1].BendingAngleRad) <= epsilon)
                {
                    current.Add(bend);
                }
                else
                {
                    clusters.Add(new List<BendFace> { bend });
                }
            }

            return clusters;
        }
    }
}
