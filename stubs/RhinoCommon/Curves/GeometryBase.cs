// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using Rhino.Runtime;

namespace Rhino.Geometry
{
    /// <summary>Geometry that can be moved and boxed; each kind (curve, surface, Brep, mesh, point) overrides Transform and GetBoundingBox.</summary>
    public abstract partial class GeometryBase : CommonObject
    {
        public virtual BoundingBox GetBoundingBox(bool accurate) => throw new NotSupportedException("GetBoundingBox of " + GetType().Name);
        public virtual bool Transform(Transform xform) => throw new NotSupportedException("Transform of " + GetType().Name);
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
    }
}
