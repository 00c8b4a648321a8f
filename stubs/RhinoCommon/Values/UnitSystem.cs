// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino
{
    // Numeric values as in RhinoCommon (the code casts stored bytes to this enum).
    public enum UnitSystem : byte { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10 }
}
