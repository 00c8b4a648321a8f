// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>At least 4 points and the last one identical to the first.</summary>
        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

        /// <summary>Degree-1 curve through the points (segment i on i..i+1); null for fewer than 2 points.</summary>
        public NurbsCurve ToNurbsCurve() => Count >= 2 ? NurbsCurve.CreatePolyline(m_items) : null;
    }
}
