// Stand-in for RhinoCommon (Rhino 3D SDK): only the members GalneVio calls. Not the real SDK.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// A face: a surface bounded by an outer loop and holes. As a Surface it answers from its underlying (untrimmed)
    /// surface, like RhinoCommon's. The stand-in orients each surface along its face, so OrientationIsReversed
    /// stays false unless a caller sets it.
    /// </summary>
    public partial class BrepFace : Surface
    {
        internal Brep B;
        internal int Index;
        internal Surface S;
        internal bool Rev;
        internal List<int> Li = new List<int>();
        internal Chart ChartCache;

        internal BrepFace(Brep b, Surface s, bool rev) { B = b; S = s; Rev = rev; Index = b.F.Count; b.F.Add(this); }

        /// <summary>The face's region in its chart (built on first use, dropped when the Brep changes).</summary>
        internal Chart Chart => ChartCache ?? (ChartCache = new Chart(this));

        public int FaceIndex => Index;
        public BrepLoopList Loops => new BrepLoopList(B, Li);
        public Brep Brep => B;
        public Surface UnderlyingSurface() => S;
        public BrepLoop OuterLoop => Li.Select(i => B.L[i]).FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
        public bool OrientationIsReversed { get => Rev; set { Rev = value; ChartCache = null; } }
        public bool IsSurface => Li.Count == 1 && B.L[Li[0]].Ti.Count == 4 && B.L[Li[0]].Ti.All(t => B.T[t].C2.IsLinear());

        public int[] AdjacentEdges() => Li.SelectMany(l => B.L[l].Ti).Select(t => B.T[t].Ei).Distinct().ToArray();

        public int[] AdjacentFaces() =>
            AdjacentEdges().SelectMany(e => B.E[e].AdjacentFaces()).Where(f => f != Index).Distinct().ToArray();

        public Brep DuplicateFace(bool duplicateMeshes) => Brep.Build(B.Defs(new[] { Index }), Brep.Tol);

        public PointFaceRelation IsPointOnFace(double u, double v) => IsPointOnFace(u, v, 1.490116119384766e-8);

        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance) => Chart.Classify(u, v, tolerance);

        // The surface answers come from the underlying surface.
        public override Interval Domain(int direction) => S.Domain(direction);
        public override Point3d PointAt(double u, double v) => S.PointAt(u, v);
        internal override void Derivatives(double u, double v, out Vector3d du, out Vector3d dv) => S.Derivatives(u, v, out du, out dv);
        public override Vector3d NormalAt(double u, double v) => S.NormalAt(u, v);
        public override bool IsClosed(int direction) => S.IsClosed(direction);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => S.ClosestPoint(testPoint, out u, out v);
        public override bool IsPlanar(double tolerance) => S.IsPlanar(tolerance);
        public override bool TryGetPlane(out Plane plane, double tolerance) => S.TryGetPlane(out plane, tolerance);
        internal override List<Point3d> DefiningPoints() => S.DefiningPoints();
        public override bool TryGetFiniteCylinder(out Cylinder cylinder, double tolerance) => S.TryGetFiniteCylinder(out cylinder, tolerance);
        public override Curve IsoCurve(int direction, double constantParameter) => S.IsoCurve(direction, constantParameter);
        public override Brep ToBrep() => DuplicateFace(false);
        public override bool IsValid => S != null && S.IsValid && OuterLoop != null;
        public override bool Transform(Transform xform) => throw new System.NotSupportedException("Transform of a BrepFace (transform its Brep)");

        /// <summary>The trimmed face's box: on a plane or a cylinder the extremes lie on the edges.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (int e in AdjacentEdges()) box.Union(B.E[e].C.GetBoundingBox(accurate));
            return box;
        }
    }
}
