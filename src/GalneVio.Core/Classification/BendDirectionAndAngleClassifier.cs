using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Domain;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.Graph;
using GalneVio.Core.Utils;

namespace GalneVio.Core.Classification;

/// <summary>
/// Calculates bending direction and angle between adjacent flange sides.
/// Also identifies hem faces (bends approaching 180 degrees) for special handling.
/// </summary>
/// <remarks>
/// <para>
/// <b>Topological role:</b> Visits every <see cref="BendableFace"/> with <c>SideIndex == 0</c>, then
/// every one with <c>SideIndex == 1</c>. For each face, it delegates to
/// <see cref="BendableFace.SetBendDirectionAndAngle"/>.
/// </para>
/// <para>
/// <b>Metal-physics note:</b> The bend direction (<see cref="BendDirection"/>) determines whether
/// the fold is concave (folds toward the surface normal, inner wall compresses) or convex (folds
/// away, outer wall stretches). A <b>hem</b> is an extreme fold approaching 180° — the sheet
/// edge is folded nearly flat onto itself for safety or aesthetics. Detected when |angle| ≥
/// (π − <see cref="Tolerances.AngleToleranceRadians"/>).
/// </para>
/// </remarks>
public class BendDirectionAndAngleClassifier : IClassifier, IClassifierDependencies
{
    private readonly TopologyGraph _graph;

    /// <summary>
    /// Initializes a new instance of the <see cref="BendDirectionAndAngleClassifier"/> class.
    /// </summary>
    /// <param name="graph">The topology graph to classify.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="graph"/> is <see langword="null"/>.</exception>
    public BendDirectionAndAngleClassifier(TopologyGraph graph)
    {
        // The graph is checked here because every later step dereferences it.
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
    }

    /// <summary>
    /// Gets the display name of the classifier.
    /// </summary>
    public string Name => "BendDirectionAndAngle";

    /// <summary>
    /// Classifies the topology graph by determining bend direction and angle for all bend faces
    /// and identifying hem faces.
    /// </summary>
    /// <param name="graph">The topology graph.</param>
    /// <param name="sheet">The sheet being inferred.</param>
    public void Classify(TopologyGraph graph, Sheet sheet)
    {
        // Both parameters are ignored; the graph from the constructor is used.
        ClassifyInternal();
    }

    /// <inheritdoc />
    public IReadOnlyList<Type> RequiredPredecessors => new[] { typeof(BaseClassifier), typeof(SideIndicesClassifier) };

    /// <inheritdoc />
    public IReadOnlyList<string> RequiredFaceProperties => new[] { "SideIndex", "AdjacentFaces", "UnderlyingCylinder" };

    /// <inheritdoc />
    public IReadOnlyList<string> ProducedFaceProperties => new[] { "BendDirection", "BendingAngleRad", "FaceType (BendFace → HemFace)" };

    /// <summary>
    /// Computes bend direction and angle for all bendable faces of side 0, then side 1,
    /// converting hems as they are found.
    /// </summary>
    private void ClassifyInternal()
    {
        // Both side lists are materialised before any hem conversion, so the loops never enumerate
        // Faces while ConvertToHemFace changes the graph.
        List<BendableFace> sideZeroBendFaces = _graph
            .Faces.Values.OfType<BendableFace>()
            .Where(f => f.SideIndex == 0)
            .ToList();

        List<BendableFace> sideOneBendFaces = _graph
            .Faces.Values.OfType<BendableFace>()
            .Where(f => f.SideIndex == 1)
            .ToList();

        // Every side-0 face is computed and converted before any side-1 face. Faces whose
        // SideIndex is neither 0 nor 1 are never visited.
        foreach (BendableFace node in sideZeroBendFaces)
        {
            node.SetBendDirectionAndAngle();

            // BendingAngleRad is only meaningful after SetBendDirectionAndAngle has run for this
            // node.
            if (IsHemFace(node.BendingAngleRad))
            {
                ConvertToHemFace(node);
            }
        }

        foreach (BendableFace node in sideOneBendFaces)
        {
            node.SetBendDirectionAndAngle();

            if (IsHemFace(node.BendingAngleRad))
            {
                ConvertToHemFace(node);
            }
        }
    }

    /// <summary>
    /// Determines if the bend angle indicates a HemFace (bend within angle tolerance of 180 degrees).
    /// </summary>
    /// <param name="bendAngleRad">The bend angle in radians.</param>
    /// <returns>True if the bend is a HemFace, false otherwise.</returns>
    private bool IsHemFace(double bendAngleRad)
    {
        // The sign is dropped, so folds in either direction count. With a tolerance of 0.01 rad,
        // any |angle| ≥ 3.1316 rad is a hem.
        double effectiveAngle = Math.Abs(bendAngleRad);
        return effectiveAngle >= Math.PI - Tolerances.AngleToleranceRadians;
    }

    /// <summary>
    /// Converts a BendFace to HemFace based on its bend angle.
    /// </summary>
    /// <param name="bendFace">The BendFace to convert.</param>
    private void ConvertToHemFace(BendableFace bendFace)
    {
        // A failed conversion throws and ends the pass, so faces after this one, including all of
        // side 1, get no angle.
        if (_graph.ConvertToSpecializedNode(bendFace.FaceIndex, FaceType.Hem) is not HemFace)
            throw new InvalidOperationException(
                $"Failed to convert BendFace (FaceIndex: {bendFace.FaceIndex}) to HemFace in the topology graph. " +
                $"Check if the face exists and supports conversion to FaceType.Hem."
            );
    }
}
