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
    public partial class Unroller
    {
        public void AddFollowingGeometry(Curve curve) => throw new NotImplementedException();
        public int FollowingGeometryIndex(Curve curve) => throw new NotImplementedException();
        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots) => throw new NotImplementedException();
        public Unroller(Brep brep) => throw new NotImplementedException();
    }
}
