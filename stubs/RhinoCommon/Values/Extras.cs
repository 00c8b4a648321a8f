// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>
    /// RhinoCommon's LoftType also has Developable and Uniform values, which this stub lacks.
    /// </summary>
    public enum LoftType { Normal, Loose, Tight, Straight }
    public enum PipeCapMode { None, Flat, Round }
    public enum BlendType { Fillet, Chamfer, Blend }
    public enum RailType { DistanceFromEdge, RollingBall, DistanceBetweenRails }

    public partial struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
    }

    public partial struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }
}

namespace Rhino
{
    public partial class DocumentEventArgs : EventArgs { }
    public partial class DocumentOpenEventArgs : DocumentEventArgs { }
}
