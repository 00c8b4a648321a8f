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

namespace Rhino.Geometry.Collections
{
    public partial class MeshFaceList : System.Collections.Generic.IEnumerable<MeshFace>
    {
        public int Count { get; set; }
        public MeshFace this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public Point3d GetFaceCenter(int faceIndex) => throw new NotImplementedException();
        public System.Collections.Generic.IEnumerator<MeshFace> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
