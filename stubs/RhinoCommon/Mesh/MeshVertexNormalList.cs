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
    public partial class MeshVertexNormalList : System.Collections.Generic.IEnumerable<Vector3f>
    {
        public int Count { get; set; }
        public Vector3f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool ComputeNormals() => throw new NotImplementedException();
        public System.Collections.Generic.IEnumerator<Vector3f> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
