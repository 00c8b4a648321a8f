// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>How finely Mesh.CreateFromBrep divides arcs and bends: the largest angle a mesh edge may turn through.</summary>
    public partial class MeshingParameters
    {
        internal double MaxAngle;
        MeshingParameters(double maxAngle) { MaxAngle = maxAngle; }
        public static MeshingParameters Default => new MeshingParameters(System.Math.PI / 12);
        public static MeshingParameters QualityRenderMesh => new MeshingParameters(System.Math.PI / 36);
    }
}
