// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public partial class Point3dList : RhinoList<Point3d>
    {
        protected Point3dList() { }
        protected Point3dList(int initialCapacity) : base(initialCapacity) { }
        protected Point3dList(IEnumerable<Point3d> collection) : base(collection) { }

        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        /// <summary>The box around all points (BoundingBox.Empty when there are none).</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                BoundingBox box = BoundingBox.Empty;
                foreach (Point3d p in m_items) box.Union(p);
                return box;
            }
        }
    }
}
