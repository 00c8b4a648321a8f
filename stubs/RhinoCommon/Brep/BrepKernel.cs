// Stand-in for RhinoCommon (Rhino 3D SDK): not the real SDK. Splits, offsets, lofts, pipes and merges of Breps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, 0.0174532925199433);
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => throw new NotSupportedException("Brep.MergeCoplanarFaces");
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid) => throw new NotSupportedException("Brep.CreateFromOffsetFace");
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians) => throw new NotSupportedException("Brep.CreatePipe");
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls) => throw new NotSupportedException("Brep.CreateOffsetBrep");
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance) => throw new NotSupportedException("Brep.CreateFilletEdges");
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) => throw new NotSupportedException("Brep.CreateFromLoft");
        internal int MergeAllEdges(double angleTolerance) => throw new NotSupportedException("BrepEdgeList.MergeAllEdges");
    }
}
