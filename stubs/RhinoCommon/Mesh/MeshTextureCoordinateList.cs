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
    public partial class MeshTextureCoordinateList : System.Collections.Generic.IEnumerable<Point2f>
    {
        public void Clear() => throw new NotImplementedException();
        public int Count { get; set; }
        public bool SetTextureCoordinates(Point2f[] textureCoordinates) => throw new NotImplementedException();
        public Point2f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public System.Collections.Generic.IEnumerator<Point2f> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
