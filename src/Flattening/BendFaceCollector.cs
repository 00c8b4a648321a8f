/*
 * Finds the faces of a face graph that lie between two bend edges and stores, per face index, the
 * distance between those edges. The constructor runs Collect once, so the lookup methods only read
 * the finished map. A face qualifies when its node has exactly two neighbours and the edge links
 * to them pass BendPairValidator, exceed the absolute tolerance and match an allowed distance.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Common;
using Nesting;
using App.Resources;
using GalneVio.Core.FaceNodes;

namespace Flattening;

/// <summary>
/// <para>Sammelt Faces mit genau zwei Nachbarn, deren Biegekanten ein gültiges Paar bilden.</para>
/// </summary>
internal sealed class BendFaceCollector
{
    private readonly FaceGraph graph;
    private readonly Dictionary<int, double> faceDistances;
    private readonly List<double> allowedDistances;

    public BendFaceCollector(FaceGraph graph, List<double> allowedDistances)
    {
        this.graph = graph ?? throw new ArgumentNullException(StringTable.GetCachedString481());
        // A null list becomes empty, so IsDistanceAllowed never finds a match and no face is
        // collected.
        this.allowedDistances = allowedDistances ?? new List<double>();
        faceDistances = new Dictionary<int, double>();
        Collect();
    }

    public bool ContainsFace(int faceIndex)
    {
        return faceDistances.ContainsKey(faceIndex);
    }

    public bool IsEdgeOnFlangeFace(BrepEdge edge)
    {
        if(edge == null)
        {
            return false;
        }

        // True as soon as any face on either side of the edge is a collected face.
        foreach(int faceIndex in edge.AdjacentFaces())
        {
            if(faceDistances.ContainsKey(faceIndex))
            {
                return true;
            }
        }

        return false;
    }

    public bool TryGetFaceDistance(int faceIndex, out double value)
    {
        return faceDistances.TryGetValue(faceIndex, out value);
    }

    private void Collect()
    {
        foreach(var entry in graph.GetFaceNodes())
        {
            FaceNode node = entry.Value;
            if(node.GetAdjacentFaces().Count == 2)
            {
                EdgeLink first = node.GetEdge(node.GetAdjacentFaces()[0]);
                EdgeLink second = node.GetEdge(node.GetAdjacentFaces()[1]);
                if(IsValidBendPair(first, second, out var distance))
                {
                    faceDistances.Add(node.GetIndex(), distance);
                }
            }
        }
    }

    private bool IsValidBendPair(EdgeLink first, EdgeLink second, out double distance)
    {
        // Example: edges measured 2.0 apart with allowed distances {1.5, 2.0} pass when 2.0
        // exceeds the absolute tolerance and |2.0 - 2.0| is below ScaledGapLimit; edges measuring
        // 0 apart are rejected by the tolerance check.
        return BendPairValidator.TryMeasureBend(first, second, out distance)
            && distance > UnitSettings.AbsoluteTolerance()
            && BendPairValidator.IsDistanceAllowed(distance, allowedDistances);
    }
}
