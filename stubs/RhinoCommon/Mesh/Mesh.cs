// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Runtime;

namespace Rhino.Geometry
{
    public partial class Mesh : GeometryBase
    {
        public Mesh() { throw new NotImplementedException(); }
        public MeshVertexList Vertices { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }
        public MeshFaceList Faces { get; }
        public void Append(Mesh other) => throw new NotImplementedException();
        public void Append(IEnumerable<Mesh> meshes) => throw new NotImplementedException();
        public MeshVertexNormalList Normals { get; }
        public bool Compact() => throw new NotImplementedException();
        public Mesh DuplicateMesh() => throw new NotImplementedException();
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => throw new NotImplementedException();
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance) => throw new NotImplementedException();
    }
}
