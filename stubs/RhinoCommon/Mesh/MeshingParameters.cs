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
    public partial class MeshingParameters
    {
        public static MeshingParameters Default { get; }
        public static MeshingParameters QualityRenderMesh { get; }
    }
}
