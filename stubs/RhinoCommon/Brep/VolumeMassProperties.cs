// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>Volume of a closed Brep (divergence theorem over its planar and cylindrical faces); null for an open one.</summary>
    public partial class VolumeMassProperties
    {
        public double Volume { get; private set; }

        public static VolumeMassProperties Compute(Brep brep) => brep == null || !brep.IsSolid ? null : new VolumeMassProperties { Volume = brep.GetVolume() };
    }
}
