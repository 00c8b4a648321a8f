// Rules of the RhinoCommon stand-in's curves and surfaces (stubs/RhinoCommon/Curves, Surfaces, Kernel) that the jobs rely on.
using System;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Xunit;

namespace GalneVio.Tests.Stubs
{
    public class CurveTests
    {
        const double Tol = 1e-9;

        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < Tol, $"expected {expected}, got {actual}");

        static Curve Rectangle(double x0, double y0, double x1, double y1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });

        // Area enclosed by a closed polyline curve in XY (shoelace).
        static double Area(Curve c)
        {
            Assert.True(c.TryGetPolyline(out Polyline pl));
            double a = 0;
            for (int i = 0; i + 1 < pl.Count; i++) a += pl[i].X * pl[i + 1].Y - pl[i + 1].X * pl[i].Y;
            return Math.Abs(a) / 2;
        }

        [Fact]
        public void OffsetOfLPolylineKeepsSharpCornerOnTheRightSide()
        {
            var l = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0) }).ToNurbsCurve();

            // positive distances go right of the direction of travel (seen from +Z), negative ones left
            Assert.True(l.Offset(Plane.WorldXY, 1, 1e-6, CurveOffsetCornerStyle.Sharp)[0].TryGetPolyline(out Polyline outer));
            Assert.Equal(3, outer.Count);
            Near(new Point3d(0, -1, 0), outer[0]);
            Near(new Point3d(11, -1, 0), outer[1]);
            Near(new Point3d(11, 10, 0), outer[2]);

            Assert.True(l.Offset(Plane.WorldXY, -1, 1e-6, CurveOffsetCornerStyle.Sharp)[0].TryGetPolyline(out Polyline inner));
            Near(new Point3d(9, 1, 0), inner[1]);
            Assert.Equal(2, l.DuplicateSegments().Length);
        }

        [Fact]
        public void OffsetOfFilletedProfileMovesTheArcAndDropsItWhenItCollapses()
        {
            var profile = new PolyCurve();
            profile.Append(new Line(new Point3d(0, 0, 0), new Point3d(8, 0, 0)));
            profile.Append(new Arc(new Point3d(8, 0, 0), new Point3d(8 + Math.Sqrt(2), 2 - Math.Sqrt(2), 0), new Point3d(10, 2, 0)));
            profile.Append(new Line(new Point3d(10, 2, 0), new Point3d(10, 10, 0)));
            Assert.Equal(3, profile.Explode().Length);

            Curve outside = profile.Offset(Plane.WorldXY, 3, 1e-6, CurveOffsetCornerStyle.None)[0];
            Assert.Equal(16 + 2.5 * Math.PI, outside.GetLength(), 9); // arc radius 2 + 3
            Curve inside = profile.Offset(Plane.WorldXY, -1, 1e-6, CurveOffsetCornerStyle.None)[0];
            Assert.Equal(16 + 0.5 * Math.PI, inside.GetLength(), 9); // arc radius 2 - 1, same center
            Assert.True(inside.ClosestPoint(new Point3d(8, 2, 0), out double t));
            Assert.Equal(1.0, inside.PointAt(t).DistanceTo(new Point3d(8, 2, 0)), 9);

            // past the arc's center the arc vanishes and the lines meet in a sharp corner
            Curve sharp = profile.Offset(Plane.WorldXY, -3, 1e-6, CurveOffsetCornerStyle.None)[0];
            Assert.True(sharp.TryGetPolyline(out Polyline pl));
            Assert.Equal(3, pl.Count);
            Near(new Point3d(7, 3, 0), pl[1]);
        }

        [Fact]
        public void ArcMeasuresProjectsAndTrimsExactly()
        {
            double r = 2, h = Math.Sqrt(2);
            NurbsCurve arc = new Arc(new Point3d(r, 0, 0), new Point3d(h, h, 0), new Point3d(0, r, 0)).ToNurbsCurve();
            Assert.Equal(Math.PI, arc.GetLength(), 12);
            Near(new Point3d(h, h, 0), arc.PointAtNormalizedLength(0.5));
            Assert.True(arc.ClosestPoint(new Point3d(5, 5, 0), out double t));
            Near(new Point3d(h, h, 0), arc.PointAt(t));
            Near(new Point3d(-h / 4, -h / 4, 0), Point3d.Origin + arc.CurvatureAt(t)); // toward the center, length 1/r

            Curve half = arc.Trim(arc.Domain.Min, t);
            Assert.Equal(Math.PI / 2, half.GetLength(), 12);
            Curve shorter = arc.Trim(CurveEnd.Both, Math.PI / 4);
            Assert.Equal(Math.PI / 2, shorter.GetLength(), 12);
            Assert.Null(arc.Trim(CurveEnd.Start, 4));

            // a line extension continues along the end tangent
            Curve longer = arc.Extend(CurveEnd.End, 1, CurveExtensionStyle.Line);
            Near(new Point3d(-1, r, 0), longer.PointAtEnd);
            Assert.Equal(Math.PI + 1, longer.GetLength(), 12);
        }

        [Fact]
        public void SplitOfAClosedCurveCountsItsSeamAsASplitPoint()
        {
            // B13 (Hem Detection, ThicknessBuilder.BuildSlice): a circle split at pi and at its seam gives the two halves
            Curve[] halves = new Circle(Plane.WorldXY, 2).ToNurbsCurve().Split(new[] { Math.PI, 0 });
            Assert.Equal(2, halves.Length);
            Assert.All(halves, h => Assert.Equal(2 * Math.PI, h.GetLength(), 12));
            Near(new Point3d(-2, 0, 0), halves[0].PointAtEnd);
            Near(new Point3d(2, 0, 0), halves[1].PointAtEnd);
        }

        [Fact]
        public void FilletBetweenLinesTouchesEachLineOnce()
        {
            var a = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var b = new LineCurve(new Point3d(10, 0, 0), new Point3d(10, 10, 0));
            NurbsCurve fillet = Curve.CreateFillet(a, b, 2, a.Domain.Max, b.Domain.Min).ToNurbsCurve();
            Near(new Point3d(8, 0, 0), fillet.PointAtStart);
            Near(new Point3d(10, 2, 0), fillet.PointAtEnd);
            Assert.Equal(Math.PI, fillet.GetLength(), 12);

            CurveIntersections touch = Intersection.CurveCurve(a, fillet, 1e-6, 1e-6);
            Assert.Equal(1, touch.Count);
            Assert.Equal(8, touch[0].ParameterA, 9);

            // a line through the arc crosses it twice, a far line not at all
            var cut = new LineCurve(new Point3d(0, 1, 0), new Point3d(20, 1, 0));
            var cross = Intersection.CurveCurve(cut, fillet, 1e-6, 1e-6);
            Assert.Equal(1, cross.Count); // the circle's second crossing lies outside the quarter arc
            Near(new Point3d(8 + Math.Sqrt(3), 1, 0), cross[0].PointA);
            Assert.Equal(0, Intersection.CurveCurve(new LineCurve(new Point3d(0, 5, 0), new Point3d(5, 5, 0)), fillet, 1e-6, 1e-6).Count);
        }

        [Fact]
        public void JoinCurvesChainsUnorderedAndReversedPiecesIntoOneClosedCurve()
        {
            var pieces = new Curve[]
            {
                new LineCurve(new Point3d(10, 10, 0), new Point3d(0, 10, 0)),
                new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 10, 0)), // runs against the loop
                new LineCurve(new Point3d(10, 0, 0), new Point3d(10, 10, 0) + new Vector3d(1e-8, 0, 0)),
            };
            Curve[] joined = Curve.JoinCurves(pieces, 1e-6);
            Assert.Single(joined);
            Assert.True(joined[0].IsClosed);
            Assert.Equal(40, joined[0].GetLength(), 6);
            Assert.Equal(100, Area(joined[0]), 6);
            Assert.Equal(2, Curve.JoinCurves(new[] { pieces[0], pieces[1] }, 1e-6).Length); // opposite sides do not meet
        }

        [Fact]
        public void BooleansAndContainmentOfClosedRegions()
        {
            Curve a = Rectangle(0, 0, 10, 10), b = Rectangle(5, 5, 15, 15);
            Curve[] union = Curve.CreateBooleanUnion(new[] { a, b }, 1e-6);
            Assert.Single(union);
            Assert.Equal(175, Area(union[0]), 6);

            Curve[] diff = Curve.CreateBooleanDifference(a, new[] { b }, 1e-6);
            Assert.Single(diff);
            Assert.Equal(75, Area(diff[0]), 6);

            // the L-shaped difference: its notch is outside, its body inside, its edge coincident
            Assert.Equal(PointContainment.Outside, diff[0].Contains(new Point3d(7, 7, 0), Plane.WorldXY, 1e-6));
            Assert.Equal(PointContainment.Inside, diff[0].Contains(new Point3d(2, 8, 0), Plane.WorldXY, 1e-6));
            Assert.Equal(PointContainment.Coincident, diff[0].Contains(new Point3d(5, 7, 0), Plane.WorldXY, 1e-6));
        }

        [Fact]
        public void ExtrudedArcIsACylinderAndRuledLinesArePlanar()
        {
            NurbsCurve quarter = new Arc(new Point3d(3, 0, 0), new Point3d(3 / Math.Sqrt(2), 3 / Math.Sqrt(2), 0), new Point3d(0, 3, 0)).ToNurbsCurve();
            Surface side = Surface.CreateExtrusion(quarter, new Vector3d(0, 0, 5));
            Assert.True(side.TryGetFiniteCylinder(out Cylinder cyl, 1e-9));
            Assert.Equal(3, cyl.Radius, 12);
            Assert.Equal(5, cyl.Height2 - cyl.Height1, 12);
            Assert.False(side.IsPlanar(1e-6));
            Assert.True(side.ClosestPoint(new Point3d(10, 10, 2), out double u, out double v));
            Near(new Point3d(3 / Math.Sqrt(2), 3 / Math.Sqrt(2), 2), side.PointAt(u, v));
            Vector3d n = side.NormalAt(u, v);
            Assert.Equal(1, n * new Vector3d(1, 1, 0) / Math.Sqrt(2), 9); // counter-clockwise arc swept up: normal points out

            var ruled = NurbsSurface.CreateRuledSurface(new LineCurve(new Point3d(0, 0, 0), new Point3d(4, 0, 0)), new LineCurve(new Point3d(0, 0, 2), new Point3d(4, 0, 2)));
            Assert.True(ruled.TryGetPlane(out Plane pl, 1e-9));
            Assert.Equal(1, Math.Abs(pl.Normal * Vector3d.YAxis), 12);
            Near(new Point3d(2, 0, 1), ruled.PointAt(2, 0.5));
        }

        [Fact]
        public void InterpolatedCurvePassesItsPointsAndStaysStraightOnALine()
        {
            var pts = new[] { new Point3d(0, 0, 0), new Point3d(1, 2, 0), new Point3d(3, 3, 0), new Point3d(6, 1, 0) };
            Curve c = Curve.CreateInterpolatedCurve(pts, 3);
            foreach (var p in pts)
            {
                Assert.True(c.ClosestPoint(p, out double t));
                Near(p, c.PointAt(t));
            }
            Assert.False(c.IsLinear(1e-3));
            Curve line = Curve.CreateInterpolatedCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(5, 5, 0) }, 3);
            Assert.True(line.IsLinear(1e-12));
            Assert.Equal(Math.Sqrt(50), line.GetLength(), 9);
        }
    }
}
