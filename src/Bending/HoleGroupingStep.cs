using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Flattening;
using Model;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Bending;

/// <summary>
/// Classifies hole faces of the face topology: isolated holes, non-isolated hole remnants,
/// countersunk holes, and shared ids for connected hole faces.
/// </summary>
internal class HoleGroupingStep : FeatureBase, IBendFeature
{
    private readonly FaceTopology _topology;

    public HoleGroupingStep(FaceTopology topology)
    {
        _topology = topology;
    }

    public string Name => StringTable.GetCachedString611();

    public void Execute(FaceTopology topology, Sheet sheet)
    {
        ApplyHoleClassification();
    }

    public IReadOnlyList<Type> DependencyTypes => new Type[] { typeof(SolidThicknessClassifier), typeof(FaceIndexingStep) };

    public IReadOnlyList<string> RequiredKeys => new string[] { StringTable.GetString873(), StringTable.GetString876(), StringTable.GetString874() };

    public IReadOnlyList<string> ProvidedKeys => new string[] { StringTable.GetString905(), StringTable.GetString899() };

    /// <summary>
    /// Order matters: the hole groups are built after both conversion passes, and countersink
    /// detection and id unification share those same groups.
    /// </summary>
    public void ApplyHoleClassification()
    {
        ClassifyIsolatedHolesFaces();
        FindNotIsolatedHolesFaces();
        List<List<int>> holesGroups = BuildHoleGraph();
        FindCounterSinks(holesGroups);
        UnifyHolesGuids(holesGroups);
    }

    /// <summary>
    /// Marks the thickness faces reachable from isolated hole faces as isolated holes.
    /// </summary>
    private void ClassifyIsolatedHolesFaces()
    {
        HashSet<int> seen = new();
        var result = new Dictionary<int, FaceType>();

        // Walks start only from isolated hole faces and spread only through adjacent thickness
        // faces.
        foreach (IsolatedHoleFace holeFace in _topology.GetFaceNodes().Values.OfType<IsolatedHoleFace>())
        {
            if (seen.Contains(holeFace.GetIndex()))
                continue;

            Queue<int> q = new();
            q.Enqueue(holeFace.GetIndex());

            while (q.Count > 0)
            {
                var currentIndex = q.Dequeue();
                // A face can be queued twice by two neighbours before it is dequeued; the second
                // copy is skipped here.
                if (!seen.Add(currentIndex))
                    continue;

                foreach (ThicknessFace isolatedHoleThicknessEdgeFace in _topology.GetFaceNodes()[currentIndex]
                             .GetAdjacentFaces()
                             .OfType<ThicknessFace>())
                {
                    if (seen.Contains(isolatedHoleThicknessEdgeFace.GetIndex()))
                        continue;

                    result[isolatedHoleThicknessEdgeFace.GetIndex()] = FaceType.IsolatedHole;
                    q.Enqueue(isolatedHoleThicknessEdgeFace.GetIndex());
                }
            }
        }

        // Conversions are collected and applied in one call after every walk has finished
        // enumerating the face nodes.
        if (result.Count > 0)
            _topology.ConvertFaces(result);
    }

    /// <summary>
    /// Groups the thickness faces into connected components and marks every component except
    /// the one with the largest bounding box volume as a non-isolated hole.
    /// </summary>
    private void FindNotIsolatedHolesFaces()
    {
        var allThickness = _topology.GetFaceNodes().Values.OfType<ThicknessFace>()
            .Select(x => x.GetIndex())
            .ToHashSet();

        // With no thickness faces there are no components, the pick below returns null and nothing
        // is converted.
        var allFaces = GroupConnectedComponents(allThickness);
        List<int> nonIsolatedHole = PickNonIsolatedMax(allFaces);

        foreach (List<int> component in allFaces)
        {
            // Reference equality spares exactly the one component that was picked; every other
            // component is converted.
            if (ReferenceEquals(component, nonIsolatedHole))
                continue;

            foreach (var face in component)
                _topology.ConvertFace(face, FaceType.NoneIsolatedHole);
        }
    }

    /// <summary>
    /// Groups the specified faces into sets of connected components, where each component consists of faces that are
    /// directly or indirectly adjacent to one another.
    /// </summary>
    private List<List<int>> GroupConnectedComponents(HashSet<int> faces)
    {
        var groups = new List<List<int>>();
        var remaining = new HashSet<int>(faces);

        while (remaining.Count > 0)
        {
            // The seed is whatever the set yields first, so component order is not tied to face
            // index.
            var seed = remaining.First();
            var group = new List<int>();
            Queue<int> q = new();
            q.Enqueue(seed);
            remaining.Remove(seed);

            while (q.Count > 0)
            {
                var f = q.Dequeue();
                group.Add(f);

                foreach (FaceNode node in _topology.GetFaceNodes()[f].GetAdjacentFaces())
                {
                    // Remove succeeds only once per face, so each face lands in exactly one group.
                    // Neighbours outside the input set are never followed.
                    if (remaining.Remove(node.GetIndex()))
                        q.Enqueue(node.GetIndex());
                }
            }

            groups.Add(group);
        }

        return groups;
    }

    /// <summary>
    /// Returns the group with the largest bounding box volume.
    /// </summary>
    private List<int> PickNonIsolatedMax(List<List<int>> allSubHolesFaces)
    {
        // OrderByDescending is stable, so on equal volumes the earlier group wins. Empty input
        // gives null.
        var ordered = allSubHolesFaces
            .Select(g => new { Group = g, Volume = ComputeGroupVolume(g) })
            .OrderByDescending(x => x.Volume)
            .FirstOrDefault()?.Group;

        return ordered;
    }

    /// <summary>
    /// Calculates the volume of the bounding box enclosing all faces of the specified index group.
    /// </summary>
    private double ComputeGroupVolume(List<int> indices)
    {
        // The quick, non-accurate face boxes may be larger than tight ones. A group lying flat in
        // an axis-aligned plane has volume 0.
        var bbox = BoundingBox.Empty;
        foreach (var index in indices)
            bbox.Union(_topology.GetFaceNodes()[index].GetBrepFace().GetBoundingBox(false));
        return bbox.Volume;
    }

    /// <summary>
    /// Groups hole faces that are connected to each other through hole faces.
    /// </summary>
    /// <returns>A list of lists, where each inner list contains the indices of faces that together form a connected hole.</returns>
    private List<List<int>> BuildHoleGraph()
    {
        var nodes = _topology.GetFaceNodes().Values
            .Where(f => f is HoleFace)
            .Select(f => f.GetIndex())
            .ToHashSet();

        HashSet<int> visited = new();
        var holesGroups = new List<List<int>>();

        foreach (var startIndex in nodes)
        {
            if (visited.Contains(startIndex))
                continue;

            List<int> group = new();
            Queue<int> q = new();
            q.Enqueue(startIndex);
            visited.Add(startIndex);

            while (q.Count > 0)
            {
                var current = q.Dequeue();
                group.Add(current);

                foreach (HoleFace holeFace in _topology.GetFaceNodes()[current].GetAdjacentFaces().OfType<HoleFace>())
                {
                    // Marking on enqueue rather than on dequeue keeps a face reached from two
                    // neighbours from being queued twice.
                    if (nodes.Contains(holeFace.GetIndex()) && visited.Add(holeFace.GetIndex()))
                        q.Enqueue(holeFace.GetIndex());
                }
            }

            holesGroups.Add(group);
        }

        return holesGroups;
    }

    /// <summary>
    /// Identifies countersunk holes: pairs of hole faces where each touches exactly one flange face
    /// and the two flange faces differ. Both hole faces are reassigned to FaceType.CounterSinkHole.
    /// </summary>
    private void FindCounterSinks(List<List<int>> graphGroups)
    {
        // Only holes made of exactly two faces can be countersinks.
        foreach (List<int> list in graphGroups.Where(holeFaces => holeFaces.Count == 2))
        {
            FaceNode f1 = _topology.GetFaceNodes()[list[0]];
            FaceNode f2 = _topology.GetFaceNodes()[list[1]];

            FlangeFace[] f1Edges = f1.GetAdjacentFaces().OfType<FlangeFace>().ToArray();
            FlangeFace[] f2Edges = f2.GetAdjacentFaces().OfType<FlangeFace>().ToArray();

            // If either face touches no flange face or several, the pair is left unchanged.
            if (f1Edges.Length == 1 && f2Edges.Length == 1 && f1Edges[0].GetPlane() != f2Edges[0].GetPlane())
            {
                _topology.ConvertFace(f1.GetIndex(), FaceType.CounterSinkHole);
                _topology.ConvertFace(f2.GetIndex(), FaceType.CounterSinkHole);
            }
        }
    }

    /// <summary>
    /// Assigns a common GUID to every hole face of each group.
    /// </summary>
    /// <param name="holesGroups">A list of groups, where each group is a list of face indices representing a hole.</param>
    private void UnifyHolesGuids(List<List<int>> holesGroups)
    {
        foreach (var holeFaces in holesGroups)
        {
            // Ids are freshly generated, so they differ from run to run.
            var unifiedId = Guid.NewGuid();
            foreach (var index in holeFaces)
            {
                // Only nodes that are hole faces at this point receive the id; the others are
                // skipped.
                if (_topology.GetFaceNodes()[index] is HoleFace holeFace)
                {
                    holeFace.SetHoleId(unifiedId);
                }
            }
        }
    }
}
