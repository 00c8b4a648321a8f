// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;

namespace Rhino.Geometry
{
    /// <summary>A deformation of space given point by point; the stand-in morphs points and meshes only.</summary>
    public abstract partial class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);

        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point p: p.Location = MorphPoint(p.Location); return true;
                case Mesh m:
                    for (int i = 0; i < m.V.Count; i++) { Point3d q = MorphPoint(m.V[i]); m.V[i] = new Point3f((float)q.X, (float)q.Y, (float)q.Z); }
                    if (m.N.Count > 0) m.Normals.ComputeNormals();
                    return true;
                default: throw new NotSupportedException("SpaceMorph of a " + geometry?.GetType().Name + " (points and meshes only)");
            }
        }
    }
}
