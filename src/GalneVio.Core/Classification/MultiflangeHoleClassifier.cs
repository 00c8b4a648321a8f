using Rhino.Geometry;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Classification;

/// <summary>
/// This classfier groups and classifies thickness faces (holes) based on their proximity and connectivity. 
/// Thickness faces connected to isolated holes are classified as <see cref="FaceType.IsolatedHole"/>, 
/// thickness face groups other than the largest one (the outer contour) are classified as <see cref="FaceType.NoneIsolatedHole"/> and 
/// two-face hole groups touching two different flanges are classified as <see cref="FaceType.CounterSinkHole"/>.
/// </summary>
public class MultiflangeHoleClassifier : IClassifier, IClassifierDependencies
{
    private readonly TopologyGraph _graph;

    public MultiflangeHoleClassifier(TopologyGraph graph)
    {
        _graph = graph;
    }
    public string Name => "MultiflangeHole";
    /// <summary>
    /// Both arguments are ignored; the classifier works on the graph passed to its constructor.
    /// </summary>
    public void Classify(TopologyGraph graph, Sheet sheet)
    {
        ClassifyThicknessFaceGroups();
    }

    public IReadOnlyList<Type> RequiredPredecessors => new[]
    {
        typeof(BaseClassifier), typeof(SideIndicesClassifier)
    };

    public IReadOnlyList<string> RequiredFaceProperties => new[]
    {
        "FaceType", "SideIndex", "AdjacentFaces"
    };

    public IReadOnlyList<string> ProducedFaceProperties => new[]
    {
        "FaceType (refined: IsolatedHole → NonIsolatedHole → CounterSinkHole)", "HoleGroupId"
    };

    /// <summary>
    /// Classifies ThihcknessFacs based on geometrical and topological features.
    /// </summary>
    public void ClassifyThicknessFaceGroups()
    {
        // Order matters. GroupHoleFaces only collects faces that are HoleFace at that moment, so
        // it must follow both conversions. Group ids come last, after the CounterSink change.
        ConvertConnectedThicknessFacesToIsolatedHoles();
        // Throws InvalidOperationException when no ThicknessFace is in the graph at this point,
        // because the largest group is taken with First() on an empty list.
        ConvertSmallThicknessFaceGroupsToNonIsolatedHoles();
        var holeGroups = GroupHoleFaces();
        IdentifyCounterSinkHoles(holeGroups);
        AssignHoleGroupIds(holeGroups);
    }
    /// <summary>
    /// Converts thickness faces connected to isolated holes into IsolatedHoles
    /// </summary>
    void ConvertConnectedThicknessFacesToIsolatedHoles()
    {
        // Shared by all seeds, so a region reachable from several isolated holes is walked only
        // once.
        var assigned = new HashSet<int>();
        var replacements = new Dictionary<int, FaceType>();
        // 1) Convert seed IsolatedHoles + seed their TF neighbors
        foreach (var iso in _graph.Faces.Values.OfType<IsolatedHoleFace>())
        {
            if (assigned.Contains(iso.FaceIndex)) continue;

            var queue = new Queue<int>();
            queue.Enqueue(iso.FaceIndex);
            while (queue.Count > 0)
            {
                int currentId = queue.Dequeue();
                // A face can be queued twice before it is processed; Add rejects the second visit.
                if (!assigned.Add(currentId))
                    continue;

                var currentFace = _graph.Faces[currentId];
                // Only ThicknessFace neighbours are followed, so the walk stops at every other
                // face type. The seed itself never enters replacements; only thickness faces
                // reached from it are converted.
                foreach (var adj in currentFace.AdjacentFaces.OfType<ThicknessFace>())
                {
                    if (!assigned.Contains(adj.FaceIndex))
                    {
                        replacements[adj.FaceIndex] = FaceType.IsolatedHole;
                        queue.Enqueue(adj.FaceIndex);
                    }
                }
            }
        }

        // Conversions are applied in one batch after all walks, so the walks only see face types
        // from before this step.
        if (replacements.Count > 0)
        {
            _graph.ConvertToSpecializedNodes(replacements);
        }
    }
    /// <summary>
    /// Converts non-isolated hole faces to FaceType.NoneIsolatedHole
    /// </summary>
    void ConvertSmallThicknessFaceGroupsToNonIsolatedHoles()
    {
        // all hole-faces
        var allHoles = _graph.Faces.Values
                               .OfType<ThicknessFace>()
                               .Select(f => f.FaceIndex)
                               .ToHashSet();

        // group all hole faces by topologically connectivity
        var groups = GroupConnectedFaces(allHoles);

        // find biggest group by volume
        var largestGroup = FindLargestGroupByVolume(groups);

        // convert every hole to NoneIsolatedHole exept the biggest group
        foreach (var group in groups)
        {
            // This is reference equality, so exactly one group keeps its faces. On equal volumes
            // the group listed first wins, since OrderByDescending is stable.
            if (group == largestGroup) continue;
            foreach (var faceIndex in group)
            {
                _graph.ConvertToSpecializedNode(faceIndex, FaceType.NoneIsolatedHole);
            }
        }
    }
    /// <summary>
    /// Connect faces with shared topology
    /// </summary>
    /// <param name="faceIds"></param>
    /// <returns></returns>
    private List<List<int>> GroupConnectedFaces(HashSet<int> faceIds)
    {
        var components = new List<List<int>>();
        // Copied, so the caller's set is not emptied.
        var unvisited = new HashSet<int>(faceIds);
        while (unvisited.Count > 0)
        {
            // start the traversal 
            int startFaceId = unvisited.First();
            var component = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(startFaceId);
            unvisited.Remove(startFaceId);

            while (queue.Count > 0)
            {
                var currentFaceId = queue.Dequeue();
                component.Add(currentFaceId);
                var currentFace = _graph.Faces[currentFaceId];
                foreach (var adjacentFace in currentFace.AdjacentFaces)
                {
                    // Remove succeeds only for ids still in the set. So the walk never leaves
                    // faceIds and never queues a face twice, and faces outside the set do not link
                    // groups together.
                    if (unvisited.Remove(adjacentFace.FaceIndex))
                        queue.Enqueue(adjacentFace.FaceIndex);
                }
            }
            components.Add(component);
        }
        return components;
    }

    /// <summary>
    /// finds groups based on volume
    /// </summary>
    /// <param name="groups"></param>
    /// <returns></returns>
    private List<int> FindLargestGroupByVolume(List<List<int>> groups)
    {
        // compute volume for each group
        var volumes = groups
            .Select(group => new
            {
                Group = group,
                // volume of the combined bounding box of the group's faces
                Volume = CalculateGroupVolume(group)
            })
            .OrderByDescending(x => x.Volume)
            .ToList();

        // return the group with the biggest volume
        return volumes.First().Group;
    }

    /// <summary>
    /// Volume of the bounding box enclosing all faces of a group
    /// </summary>
    private double CalculateGroupVolume(List<int> group)
    {
        // Boxes are axis-aligned and taken with accurate = false, so the result measures the
        // group's outer extent, not its material.
        var box = default(BoundingBox);
        foreach (var faceIndex in group)
        {
            box.Union(_graph.Faces[faceIndex].Face3D.GetBoundingBox(false));
        }
        return box.Volume;
    }
    /// <summary>
    /// seperates neighboring faces of similar face types into groups
    /// </summary>
    /// <returns></returns>
    private List<List<int>> GroupHoleFaces()
    {
        var holes = _graph.Faces.Values
                          .Where(f => f is HoleFace)
                          .Select(f => f.FaceIndex)
                          .ToHashSet();
        var globalVisited = new HashSet<int>();
        var groups = new List<List<int>>();

        foreach (var faceIndex in holes)
        {
            if (globalVisited.Contains(faceIndex))
                continue;
            var group = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(faceIndex);
            globalVisited.Add(faceIndex);

            while (queue.Count > 0)
            {
                int currentIndex = queue.Dequeue();
                var currentFace = _graph.Faces[currentIndex];
                group.Add(currentIndex);

                foreach (var adj in currentFace.AdjacentFaces)
                {
                    if (adj is not HoleFace) continue;
                    if (!holes.Contains(adj.FaceIndex)) continue;
                    // Marking on enqueue keeps a face from landing in two groups or twice in one.
                    if (!globalVisited.Add(adj.FaceIndex)) continue;

                    queue.Enqueue(adj.FaceIndex);
                }
            }

            groups.Add(group);
        }
        return groups;
    }

    private void IdentifyCounterSinkHoles(List<List<int>> holeGroups)
    {
        // sort only 2-face hole groups
        var twoFaceGroups = holeGroups
           .Where(g => g.Count == 2);

        // Both faces must each touch exactly one flange face, and those flange faces must differ.
        // Faces touching flanges 3 and 7 qualify. If one face touches both 3 and 7, or both faces
        // touch only 3, the group keeps its types.
        foreach (var group in twoFaceGroups)
        {
            // single holes
            var face1 = _graph.Faces[group[0]];
            var face2 = _graph.Faces[group[1]];
            //touching faces
            var neighbors1 = face1.AdjacentFaces.OfType<FlangeFace>().ToArray();
            var neighbors2 = face2.AdjacentFaces.OfType<FlangeFace>().ToArray();
            // 1:1 connection
            if (neighbors1.Length == 1 && neighbors2.Length == 1 && neighbors1[0].FaceIndex != neighbors2[0].FaceIndex)
            {
                _graph.ConvertToSpecializedNode(face1.FaceIndex, FaceType.CounterSinkHole);
                _graph.ConvertToSpecializedNode(face2.FaceIndex, FaceType.CounterSinkHole);
            }
        }
    }
    /// <summary>
    /// Assigns a new shared HoleGroupId to all hole faces of each group.
    /// </summary>
    /// <param name="holeGroups"></param>
    private void AssignHoleGroupIds(List<List<int>> holeGroups)
    {
        foreach (var group in holeGroups)
        {
            // A fresh Guid on every run, so ids are not stable between classifications.
            var groupId = Guid.NewGuid();
            foreach (var faceIndex in group)
            {
                // Faces are looked up again after the CounterSink conversion, and a face that is
                // no longer a HoleFace gets no id.
                if (_graph.Faces[faceIndex] is HoleFace hF)
                    hF.HoleGroupId = groupId;
            }
        }
    }
}
