/*
 * Gives every face a group id taken from its connected face group: it finds the groups, moves the
 * group holding the root face to id 0, then writes the ids through the topology's face nodes.
 * Execute works on the topology passed to the constructor and does not use its own arguments. The
 * step declares SolidThicknessClassifier as its dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Flattening;
using Model;
using Nesting;
using GalneVio.Core.FaceNodes;

namespace Bending;

/// <summary>
/// Numbers the connected face groups of the topology, the group holding the root face first.
/// </summary>
internal class FaceIndexingStep : FeatureBase, IBendFeature
{
    private readonly FaceTopology _topology;

    public FaceIndexingStep(FaceTopology topology)
    {
        _topology = topology ?? throw new ArgumentNullException(StringTable.GetString906());
    }

    public string Name => StringTable.GetCachedString610();

    public void Execute(FaceTopology topology, Sheet sheet)
    {
        AssignGroupIds();
    }

    public IReadOnlyList<Type> DependencyTypes => new Type[] { typeof(SolidThicknessClassifier) };

    public IReadOnlyList<string> RequiredKeys => new string[] { StringTable.GetString873(), StringTable.GetString874(), StringTable.GetString907() };

    public IReadOnlyList<string> ProvidedKeys => new string[] { StringTable.GetString876() };

    private int AssignGroupIds()
    {
        List<List<FaceNode>> groups = FaceTopology.GroupConnectedFaces(_topology);
        if (groups.Count < 1)
            throw new InvalidOperationException(StringTable.GetString908());

        var rootIndex = _topology.GetRootFace();
        var rootGroup = groups.FindIndex(group => group.Any(face => face.GetIndex() == rootIndex));
        // This is a swap, not a move. With groups [A, B, C] and the root in C, the order becomes
        // [C, B, A], so A gets id 2. When no group holds the root, FindIndex gives -1 and the
        // order stays as it is.
        if (rootGroup > 0)
        {
            (groups[0], groups[rootGroup]) = (groups[rootGroup], groups[0]);
        }

        for (var groupId = 0; groupId < groups.Count; groupId++)
        {
            foreach (FaceNode face in groups[groupId])
                _topology.GetFaceNodes()[face.GetIndex()].SetGroupId(groupId);
        }

        return groups.Count;
    }
}
