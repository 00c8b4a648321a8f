/*
 * Holds the display data for one face: a face Brep, a fill color, a label, an anchor point and the
 * source face index, all fixed at construction.
 */
using System.Drawing;
using Rhino.Geometry;
using GalneVio.Core.Utils;

namespace GalneVio.PluginGrasshopper.Display;

public class DisplayNode
{
    private readonly Color _TextColor = Color.Black;

    public DisplayNode(Brep displayFace, Color displayColor, string displayInfo, Point3d displayPoint, int faceIndex)
    {
        DisplayFace = displayFace;
        DisplayColor = displayColor;
        DisplayInfo = displayInfo;
        DisplayPoint = displayPoint;
        FaceIndex = faceIndex;
    }

    public Brep DisplayFace { get; }

    public Color DisplayColor { get; }

    public string DisplayInfo { get; }

    public Point3d DisplayPoint { get; }

    public int FaceIndex { get; }

    /// <summary>
    /// Recomputed from DisplayColor on every read, so the text color always follows the fill color.
    /// </summary>
    public Color TextColor => DisplayHelpers.AdjustColorBrightness(DisplayColor, 0.2f, 1f);
}
