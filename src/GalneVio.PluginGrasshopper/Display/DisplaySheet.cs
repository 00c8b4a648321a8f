/*
 * Turns a dictionary of face nodes into a list of DisplayNode entries for drawing one sheet part.
 * The constructor stores the display mode, filters the faces by type and then by group id, and
 * builds one node per remaining face. Each node gets a color chosen for the mode, a label from
 * FormatFaceInfo, a standalone copy of its face, and a label point found on the trimmed face. The
 * mode must be stored before CreateDisplayNodes runs, because bend group colors are generated only
 * in ByBendGroup mode. Changing SheetDisplayMode afterwards does not recolor nodes that already
 * exist.
 */
using System.Drawing;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Utils;

namespace GalneVio.PluginGrasshopper.Display;

public class DisplaySheet
{
    /// <summary>
    /// Maps face kinds to short code strings, keyed by name. The last key is a literal string
    /// rather than a nameof of a FaceType member.
    /// </summary>
    public static readonly Dictionary<string, string> FaceTypes = new()
    {
        { nameof(FaceType.Bend), "1" },
        { nameof(FaceType.Hem), "2" },
        { nameof(FaceType.Flange), "3" },
        { nameof(FaceType.Thickness), "4" },
        { "Hole", "5" }
    };

    /// <summary>
    /// Fill colors for ByFaceType mode. A face type missing from this table falls back to red in
    /// GetDisplayNodeColor.
    /// </summary>
    public static readonly Dictionary<FaceType, Color> FaceTypeColors = new()
    {
        { FaceType.Bend, Color.CornflowerBlue },
        { FaceType.Hem, Color.CadetBlue },
        { FaceType.IsolatedHole, Color.DarkGoldenrod },
        { FaceType.Flange, Color.LightGray },
        { FaceType.Thickness, Color.IndianRed },
        { FaceType.CounterSinkHole, Color.Violet },
        { FaceType.NoneIsolatedHole, Color.Gold }
    };

    public enum SheetDisplayModes
    {
        ByFaceType,
        ByBendGroup,
        ByDirection,
        ByGrain
    }

    public DisplaySheet(Dictionary<int, FaceNode> faceDict, int side,
        List<FaceType> faceTypesToReturn, SheetDisplayModes sheetDisplayMode = SheetDisplayModes.ByFaceType)
    {
        SheetDisplayMode = sheetDisplayMode;
        // Only faces that pass both the type filter and the group id filter for the given side
        // become display nodes.
        var filteredFaceDict = faceDict.FilterByFaceType(faceTypesToReturn).FilterByGroupId(side);
        CreateDisplayNodes(filteredFaceDict);
    }

    public List<DisplayNode> DisplayNodes { get; } = new();

    public SheetDisplayModes SheetDisplayMode { get; set; }

    /// <summary>
    /// Builds a label from the face's subtype: a flange uses its face index, so index 7 gives
    /// "F-7", and the other kinds use their own label. Any other subtype gives an empty string, and
    /// TrimEnd removes trailing whitespace the label may add.
    /// </summary>
    public static string FormatFaceInfo(FaceNode face)
    {
        string faceDisplayInfo = face switch
        {
            FlangeFace flangeFace => $"F-{flangeFace.FaceIndex}",
            HoleFace holeFace => $"H-{holeFace.GetLabel()}",
            BendFace bendFace => $"B-{bendFace.GetLabel()}",
            HemFace hemFace => $"HB-{hemFace.GetLabel()}",
            _ => string.Empty
        };

        return faceDisplayInfo.TrimEnd();
    }

    private void CreateDisplayNodes(Dictionary<int, FaceNode> faceDict)
    {
        // Create color mappings
        var bendGroupColors = GenerateBendGroupColors(faceDict);
        // Built on every call. Every mode receives it, but only ByDirection reads it.
        var directionColors = GetDirectionColors();

        // Process faces
        foreach (var (faceIndex, face) in faceDict.Select(p => (p.Key, p.Value)))
        {
            var faceColor = GetDisplayNodeColor(face, bendGroupColors, directionColors);
            var pointOnFace = GetPointOnTrimmedFace(face.GetBrepFace());
            var displayInfo = FormatFaceInfo(face);
            // Copies the face into a standalone Brep without its render meshes, so the node does
            // not hold the source Brep's face.
            var displayNode = new DisplayNode(face.GetBrepFace().DuplicateFace(false), faceColor, displayInfo, pointOnFace,
                faceIndex);
            DisplayNodes.Add(displayNode);
        }
    }

    // Generate random colors for bend groups
    private Dictionary<Guid, Color>? GenerateBendGroupColors(Dictionary<int, FaceNode> faceDict)
    {
        // Outside ByBendGroup no group colors are needed, and GetDisplayNodeColor accepts the null
        // this returns.
        if (SheetDisplayMode != SheetDisplayModes.ByBendGroup)
            return null;

        var colors = new Dictionary<Guid, Color>();
        // The fixed seed makes the sequence of colors repeat across runs. Each channel is drawn
        // from 50 to 219 (Next's upper bound is exclusive), which keeps colors away from black and
        // white.
        var random = new Random(42);

        // Ungrouped faces (empty Guid) are skipped, and Distinct gives each group one draw. A
        // group's color depends on the dictionary's enumeration order.
        foreach (var group in faceDict.Values.OfType<BendableFace>()
                     .Where(b => b.GetBendGroupId() != Guid.Empty)
                     .Select(b => b.GetBendGroupId()).Distinct().ToList())
            colors[group] = Color.FromArgb(255, random.Next(50, 220), random.Next(50, 220), random.Next(50, 220));

        return colors;
    }

    private static Dictionary<BendDirection, Color> GetDirectionColors()
    {
        return new Dictionary<BendDirection, Color>
        {
            { BendDirection.Up, Color.LimeGreen },
            { BendDirection.Down, Color.OrangeRed },
            { BendDirection.Unknown, Color.Gray }
        };
    }

    private Color GetDisplayNodeColor(
        FaceNode face,
        Dictionary<Guid, Color>? bendGroupColors,
        Dictionary<BendDirection, Color> directionColors)
    {
        // The root face is always drawn in DarkSeaGreen, whatever the mode.
        if (face.IsRootFace())
            return Color.DarkSeaGreen;

        switch (SheetDisplayMode)
        {
            case SheetDisplayModes.ByFaceType:
                return FaceTypeColors.TryGetValue(face.GetFaceType(), out var colorBrush)
                    ? colorBrush
                    : Color.Red;

            case SheetDisplayModes.ByBendGroup:
                // Light gray covers faces that are not bendable, faces without a group, and the
                // case where no color map or entry exists.
                if (face is not BendableFace bendFace ||
                    bendFace.GetBendGroupId() == Guid.Empty ||
                    bendGroupColors is null ||
                    !bendGroupColors.TryGetValue(bendFace.GetBendGroupId(), out var color))
                    return Color.LightGray;
                return color;

            case SheetDisplayModes.ByDirection:
                // Non-bendable faces, and directions missing from the table, are shown in light
                // gray.
                return face is BendableFace dirBendFace && directionColors.TryGetValue(dirBendFace.GetBendDirection(), out var direction)
                    ? direction
                    : Color.LightGray;

            case SheetDisplayModes.ByGrain:
                // Grain mode has no per-face coloring here, so every non-root face is light gray.
                return Color.LightGray;

            default:
                return Color.Red;
        }
    }

    // Get a point on the trimmed face from the average of the outer loop's edge end points
    private Point3d GetPointOnTrimmedFace(BrepFace face)
    {
        var loops = face.Loops;
        // With no loops there is nothing to average, and the caller gets Point3d.Unset.
        if (loops is null || loops.Count == 0) return Point3d.Unset;

        // Uses the outer loop, or the first loop if none is marked outer. Each trim adds both edge
        // endpoints, so each shared vertex is counted twice. A 10×10 square at the origin gives
        // each corner twice and averages to (5,5,0).
        var trimPoints = (loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer) ?? loops[0]).Trims
            .Where(trim => trim.Edge is not null)
            .SelectMany(trim => new[] { trim.Edge.PointAtStart, trim.Edge.PointAtEnd })
            .ToList();

        if (trimPoints.Count == 0) return Point3d.Unset;

        // The average point may lie off a curved face, so the next step projects it back onto the
        // surface.
        var averagePoint = trimPoints.Aggregate(new Point3d(0, 0, 0), (acc, point) => acc + point) / trimPoints.Count;

        face.ClosestPoint(averagePoint, out var u, out var v);
        // On an L-shaped face or a face with a hole, the projected average can land outside the
        // trimmed area. The code then tries the midpoint of the u and v domains.
        if (face.IsPointOnFace(u, v, Tolerances.VisualizationPointOnFaceTolerance) != PointFaceRelation.Interior)
        {
            var uDomain = face.Domain(0);
            var vDomain = face.Domain(1);
            u = (uDomain.Min + uDomain.Max) / 2.0;
            v = (vDomain.Min + vDomain.Max) / 2.0;

            // If the domain midpoint is also outside the trim, the first edge endpoint is returned
            // as it is, without the normal offset.
            if (face.IsPointOnFace(u, v, Tolerances.VisualizationPointOnFaceTolerance) !=
                PointFaceRelation.Interior) return trimPoints[0];
        }

        var normal = face.NormalAt(u, v);
        // Lifts the point 0.1 units along the surface normal at (u,v).
        var centerPoint = face.PointAt(u, v) + (normal * 0.1);
        return centerPoint;
    }
}
