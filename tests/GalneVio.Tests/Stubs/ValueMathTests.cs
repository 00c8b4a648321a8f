// Rules of the RhinoCommon stand-in's value types (stubs/RhinoCommon/Values) that the plug-in's math relies on.
namespace GalneVio.Tests.Stubs
{
    // usings inside the namespace so that no project type under GalneVio hides a Rhino one
    using System;
    using Rhino.Geometry;
    using Xunit;

    public class ValueMathTests
    {
        const double Tol = 1e-12;

        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < Tol, $"expected {expected}, got {actual}");

        [Fact]
        public void RigidTransformsComposeInvertAndClassify()
        {
            var p = new Point3d(3, -2, 5);
            Transform move = Transform.Translation(10, 0, -4) * Transform.Rotation(0.7, new Vector3d(1, 2, 3), new Point3d(1, 1, 1));
            Assert.True(move.TryGetInverse(out Transform back));
            Near(p, back * (move * p));
            Assert.Equal(TransformRigidType.Rigid, move.IsRigid(1e-9));

            // a quarter turn about Z is exact, and composing applies the right factor first
            Transform quarter = Transform.Rotation(Math.PI / 2, Point3d.Origin);
            Assert.Equal(new Point3d(0, 1, 0), quarter * new Point3d(1, 0, 0));
            Assert.Equal(new Point3d(5, 1, 0), Transform.Translation(5, 0, 0) * quarter * new Point3d(1, 0, 0));

            Transform mirror = Transform.Mirror(new Plane(new Point3d(0, 0, 2), Vector3d.ZAxis));
            Near(new Point3d(1, 1, 3), mirror * new Point3d(1, 1, 1));
            Assert.Equal(TransformRigidType.RigidReversing, mirror.IsRigid(1e-9));
            Assert.Equal(-1.0, mirror.Determinant, 12);
            Assert.False(Transform.PlanarProjection(Plane.WorldXY).TryGetInverse(out _));

            var v = new Vector3d(1, 0, 0);
            v.Transform(Transform.Translation(7, 7, 7) * quarter); // vectors ignore translation
            Assert.Equal(new Vector3d(0, 1, 0), v);
        }

        [Fact]
        public void PlaneToPlaneScaleAndProjectionWorkInThePlaneFrame()
        {
            var from = new Plane(new Point3d(1, 2, 3), new Vector3d(1, 1, 0), new Vector3d(-1, 1, 1));
            var to = new Plane(new Point3d(-4, 0, 2), new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
            Transform x = Transform.PlaneToPlane(from, to);
            Near(to.Origin, x * from.Origin);
            Near(to.Origin + 2 * to.XAxis - 3 * to.YAxis + 0.5 * to.ZAxis, x * (from.Origin + 2 * from.XAxis - 3 * from.YAxis + 0.5 * from.ZAxis));
            Plane moved = from;
            Assert.True(moved.Transform(x));
            Assert.True((moved.XAxis - to.XAxis).Length < Tol && (moved.ZAxis - to.ZAxis).Length < Tol);

            Transform scale = Transform.Scale(from, 2, 1, 0);
            Near(from.Origin + 2 * from.XAxis + from.YAxis, scale * (from.Origin + from.XAxis + from.YAxis + 4 * from.ZAxis));
            var q = new Point3d(7, -1, 2);
            Point3d onPlane = Transform.PlanarProjection(from) * q;
            Near(from.ClosestPoint(q), onPlane);
            Assert.True(Math.Abs(from.DistanceTo(onPlane)) < Tol);
            Assert.True(from.DistanceTo(from.Origin - from.ZAxis) < 0); // signed
        }

        [Fact]
        public void PlanesAreOrthonormalFramesAndFitToPoints()
        {
            Plane xy = new Plane(new Point3d(1, 1, 1), new Vector3d(0, 0, 5));
            Assert.Equal(Vector3d.XAxis, xy.XAxis);
            Assert.Equal(Vector3d.YAxis, xy.YAxis);
            var tilted = new Plane(Point3d.Origin, new Vector3d(1, -2, 0.5));
            Assert.True(tilted.IsValid);
            Assert.True(Math.Abs(tilted.XAxis * tilted.ZAxis) < Tol);
            Assert.False(new Plane(Point3d.Origin, Vector3d.Zero).IsValid);
            Assert.False(Plane.Unset.IsValid);

            var pts = new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 4), new Point3d(0, 3, 0), new Point3d(4, 3, 4), new Point3d(2, 1, 2) };
            Assert.Equal(PlaneFitResult.Success, Plane.FitPlaneToPoints(pts, out Plane fit, out double dev));
            Assert.True(dev < 1e-9);
            Assert.NotEqual(0, fit.ZAxis.IsParallelTo(new Vector3d(1, 0, -1), 1e-9));
            Assert.Equal(PlaneFitResult.Failure, Plane.FitPlaneToPoints(new[] { pts[0], pts[1] }, out _, out _));
        }

        [Fact]
        public void VectorAnglesUnitizeAndParallelism()
        {
            Assert.Equal(Math.PI / 2, Vector3d.VectorAngle(Vector3d.XAxis, new Vector3d(0, 3, 0)), 12);
            Assert.Equal(Math.PI / 2, Vector3d.VectorAngle(Vector3d.XAxis, Vector3d.YAxis, Plane.WorldXY), 12);
            Assert.Equal(3 * Math.PI / 2, Vector3d.VectorAngle(Vector3d.YAxis, Vector3d.XAxis, Plane.WorldXY), 12);
            // the out-of-plane part is dropped
            Assert.Equal(Math.PI, Vector3d.VectorAngle(new Vector3d(1, 0, 5), new Vector3d(-1, 0, -2), Plane.WorldXY), 12);

            var zero = Vector3d.Zero;
            Assert.False(zero.Unitize());
            Assert.Equal(Point3d.Unset.X, Vector3d.VectorAngle(zero, Vector3d.XAxis)); // RhinoMath.UnsetValue

            Assert.Equal(1, new Vector3d(2, 0, 0).IsParallelTo(new Vector3d(5, 1e-4, 0), 1e-3));
            Assert.Equal(-1, new Vector3d(2, 0, 0).IsParallelTo(new Vector3d(-5, 0, 0), 1e-3));
            Assert.Equal(0, new Vector3d(2, 0, 0).IsParallelTo(new Vector3d(5, 1, 0), 1e-3));
        }

        [Fact]
        public void BoundingBoxesUnionInflateContainAndTransform()
        {
            BoundingBox box = BoundingBox.Empty;
            Assert.False(box.IsValid);
            box.Union(new BoundingBox(-1, 0, 0, 0, 5, 1));
            box.Union(new Point3d(1, 2, 3));
            box.Union(BoundingBox.Unset); // ignored
            Assert.Equal(new Point3d(-1, 0, 0), box.Min);
            Assert.Equal(new Point3d(1, 5, 3), box.Max);
            Assert.Equal(2 * 5 * 3, box.Volume, 12);
            box.Inflate(0.5);
            Assert.Equal(new Point3d(-1.5, -0.5, -0.5), box.Min);
            Assert.True(box.Contains(box.Max) && !box.Contains(new Point3d(0, 0, 3.6)));

            var square = new BoundingBox(-1, -1, 0, 1, 1, 0);
            Assert.True(square.Transform(Transform.Rotation(Math.PI / 4, Point3d.Origin)));
            Assert.Equal(Math.Sqrt(2), square.Max.X, 12);
            Assert.Equal(12, square.GetEdges().Length);
        }

        [Fact]
        public void LinesAndPolylines()
        {
            var line = new Line(new Point3d(0, 0, 0), new Point3d(2, 0, 0));
            Assert.Equal(new Point3d(3, 0, 0), line.ClosestPoint(new Point3d(3, 1, 0), false));
            Assert.Equal(new Point3d(2, 0, 0), line.ClosestPoint(new Point3d(3, 1, 0), true));
            Assert.Equal(Math.Sqrt(2), line.DistanceTo(new Point3d(3, 1, 0), true), 12);
            Assert.True(line.Extend(1, 0.5));
            Assert.Equal(new Point3d(-1, 0, 0), line.From);
            Assert.Equal(3.5, line.Length, 12);
            Assert.False(Line.Unset.IsValid);

            var rect = new Rectangle3d(new Plane(new Point3d(0, 0, 1), Vector3d.ZAxis), 3, 2).ToPolyline();
            Assert.True(rect.IsClosed);
            Assert.Equal(5, rect.Count);
            Assert.Equal(new Point3d(3, 2, 1), rect.BoundingBox.Max);
            rect.RemoveAt(4);
            Assert.False(rect.IsClosed);
        }

        [Fact]
        public void ArcsAndCirclesFromPointsBecomeExactCurves()
        {
            Point3d a = new Point3d(2, 0, 1), m = new Point3d(0, 2, 1), b = new Point3d(-2, 0, 1);
            NurbsCurve half = new Arc(a, m, b).ToNurbsCurve();
            Near(a, half.PointAtStart);
            Near(b, half.PointAtEnd);
            Near(m, half.PointAtNormalizedLength(0.5));
            Assert.Equal(2 * Math.PI, half.GetLength(), 9);

            // start point, start tangent, end point: a quarter arc here
            NurbsCurve quarter = new Arc(new Point3d(0, 0, 0), new Vector3d(0, 5, 0), new Point3d(-3, 3, 0)).ToNurbsCurve();
            Near(new Point3d(-3, 3, 0), quarter.PointAtEnd);
            Assert.True((quarter.TangentAtStart - Vector3d.YAxis).Length < 1e-9);
            Assert.Equal(1.5 * Math.PI, quarter.GetLength(), 9);

            NurbsCurve circle = new Circle(new Point3d(1, 0, 0), new Point3d(0, 1, 0), new Point3d(-1, 0, 0)).ToNurbsCurve();
            Assert.True(circle.IsClosed);
            Assert.Equal(2 * Math.PI, circle.GetLength(), 9);
            Assert.Null(new Arc(a, 0.5 * (a + b), b).ToNurbsCurve()); // collinear: no arc
        }
    }
}
