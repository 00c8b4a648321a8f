// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
namespace Rhino.Geometry
{
    /// <summary>A point on a mesh face: the face and the weights of its four corners.</summary>
    public partial class MeshPoint
    {
        internal MeshPoint(int face, double[] t, Point3d point, double distance) { FaceIndex = face; T = t; Point = point; Distance = distance; }
        public double[] T { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
        internal double Distance;
    }
}
