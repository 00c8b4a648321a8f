using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Classification;

/// <summary>
/// Assigns a SideIndex to every face. Side 0 always contains the root
/// face; preserved islands get indices 1..N.
/// </summary>
public class SideIndicesClassifier : IClassifier, IClassifierDependencies
{
    private readonly TopologyGraph _graph;

    public SideIndicesClassifier(TopologyGraph topologyGraph)
    {
        _graph = topologyGraph ?? throw new ArgumentNullException(nameof(topologyGraph));
    }

    #region IClassifier Members

    public string Name => "SideIndices";

    public void Classify(TopologyGraph graph, Sheet sheet)
    {
        // Both arguments are ignored and the constructor's graph is used; the returned component
        // count is dropped.
        ClassifyInternal();
    }

    public IReadOnlyList<Type> RequiredPredecessors => new[]
    {
    typeof(BaseClassifier)
    };

    public IReadOnlyList<string> RequiredFaceProperties => new[]
    {
        "FaceType", "AdjacentFaces", "GetSharedEdge",
    };

    public IReadOnlyList<string> ProducedFaceProperties => new[]
    {
        "SideIndex"
    };


    #endregion

    private int ClassifyInternal()
    {
        var comps = TopologyGraph.GetAllConnectedComponents(_graph);
        if (comps.Count < 1)
            throw new InvalidOperationException("No connected components found in the graph.");

        // normalize “root-component first”:
        var rootIdx = _graph.RootFaceIndex;
        // This is -1 when the root face is in no component; then no swap happens and side 0 is
        // simply the first component.
        var origIdx = comps.FindIndex(component =>
            component.Any(face => face.FaceIndex == rootIdx));

        if (origIdx > 0)
        {
            // swap them, liste sorted by a DFS - but graph usually merges all connected faces. some faces with 0 connections may be on index -1.
            (comps[0], comps[origIdx]) = (comps[origIdx], comps[0]);
        }

        // Indices follow list order after the swap. For example, with the root in comps[2] of
        // three, the root component gets 0, the former comps[0] gets 2 and comps[1] keeps 1.
        for (int i = 0; i < comps.Count; i++)
        {
            foreach (var face in comps[i])
            {
                _graph.Faces[face.FaceIndex].SideIndex = i;
            }
        }
        return comps.Count;
    }
}
