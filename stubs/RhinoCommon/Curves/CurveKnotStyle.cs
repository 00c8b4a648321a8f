// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    public enum CurveKnotStyle { Chord = 1, ChordPeriodic = 4 }
}
