using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>
    /// Surface models (non-manifold input) for the non-manifold jobs.
    /// </summary>
    public static class SurfaceModels
    {
        public const double Tol = 0.001;

        /// <summary>A planar face on the closed polyline through the points.</summary>
        public static Brep Face(params Point3d[] corners) =>
            Brep.CreatePlanarBreps(new[] { new Polyline(corners.Concat(new[] { corners[0] })).ToNurbsCurve() }, Tol)[0];

        /// <summary>The rectangle 0..x by 0..y in the XY plane.</summary>
        public static Brep Rectangle(double x, double y) =>
            Face(new Point3d(0, 0, 0), new Point3d(x, 0, 0), new Point3d(x, y, 0), new Point3d(0, y, 0));

        public static Brep Join(params Brep[] faces) => Brep.JoinBreps(faces, Tol).Single();

        /// <summary>Two rectangles sharing the edge x = 0..w, y = 0, z = 0 at 90 degrees: a base (y 0..a) and a wall (z 0..b).</summary>
        public static Brep L(double w, double a, double b) => Join(
            Face(new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, a, 0), new Point3d(0, a, 0)),
            Face(new Point3d(0, 0, 0), new Point3d(0, 0, b), new Point3d(w, 0, b), new Point3d(w, 0, 0)));

        /// <summary>Index of the edge whose midpoint is nearest the point.</summary>
        public static int EdgeAt(Brep brep, Point3d mid) =>
            Enumerable.Range(0, brep.Edges.Count).OrderBy(i => brep.Edges[i].PointAtNormalizedLength(0.5).DistanceTo(mid)).First();

        public static double Area(Brep brep) => AreaMassProperties.Compute(brep).Area;
    }

    public class NonManifoldTests
    {
        const string FlangeId = "081159D2-3BFE-47BA-A6D1-199CEC1D6793";
        const string HemId = "5138B75C-C638-4B4F-B029-157FAA1342CB";
        const string EdgeReliefId = "41781CE8-2E36-4248-B458-BD96C5E801F9";
        const string CornerReliefId = "CD805AB4-6569-4F0C-AD15-672F28257030";

        // C4: a 5 high flange at 90 degrees on the far edge (y = 20) of a 10 x 20 plate, kept 1 and 2 in
        // from the edge's ends, its top edge shortened by 1 and 0.5: a trapezoid standing on y = 20.
        [Fact]
        public void NonManifoldFlange_AddsTheFlangeOnTheEdge()
        {
            var plate = SurfaceModels.Rectangle(10, 20);
            var c = Host.Emit(FlangeId);
            Host.Set(c, 0, plate);
            Host.Set(c, 1, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0)));
            Host.Set(c, 2, 5.0);
            Host.Set(c, 5, 1.0);
            Host.Set(c, 6, 2.0);
            Host.Set(c, 7, 1.0);
            Host.Set(c, 8, 0.5);
            Host.Solve(c);

            Assert.Empty(Host.Errors(c));
            var flange = Host.Out1<Brep>(c, 0);
            var box = flange.GetBoundingBox(true);
            Assert.Equal(20, box.Min.Y, 6);
            Assert.Equal(20, box.Max.Y, 6);
            Assert.Equal(0, box.Min.Z, 6);
            Assert.Equal(5, box.Max.Z, 6);
            Assert.Equal(7, box.Max.X - box.Min.X, 6);
            Assert.Equal((7 + 5.5) / 2 * 5, SurfaceModels.Area(flange), 6);
        }

        // C4 rules: the angle turns the flange (0 continues flat), Flip bends it to the other side.
        [Fact]
        public void NonManifoldFlange_AngleAndFlip()
        {
            var plate = SurfaceModels.Rectangle(10, 20);
            var c = Host.Emit(FlangeId);
            Host.Set(c, 0, plate);
            Host.Set(c, 1, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0)));
            Host.Set(c, 2, 5.0);
            Host.Set(c, 3, 0.0);
            Host.Solve(c);
            var flat = Host.Out1<Brep>(c, 0).GetBoundingBox(true);
            Assert.Equal(25, flat.Max.Y, 6);
            Assert.Equal(0, flat.Max.Z, 6);

            Host.Set(c, 3, Math.PI / 2);
            Host.Set(c, 4, true);
            Host.Solve(c);
            var down = Host.Out1<Brep>(c, 0).GetBoundingBox(true);
            Assert.Equal(-5, down.Min.Z, 6);
        }

        // C5: a hem 4 deep with a gap of 3 on the far edge: up by the gap, then back over the plate.
        [Fact]
        public void NonManifoldHem_FoldsTheEdgeBack()
        {
            var plate = SurfaceModels.Rectangle(10, 20);
            var c = Host.Emit(HemId);
            Host.Set(c, 0, plate);
            Host.Set(c, 1, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0)));
            Host.Set(c, 2, 4.0);
            Host.Set(c, 3, 3.0);
            Host.Solve(c);

            Assert.Empty(Host.Errors(c));
            var hem = Host.Out1<Brep>(c, 0);
            var box = hem.GetBoundingBox(true);
            Assert.Equal(2, hem.Faces.Count);
            Assert.Equal(16, box.Min.Y, 6);
            Assert.Equal(20, box.Max.Y, 6);
            Assert.Equal(3, box.Max.Z, 6);
            Assert.Equal(10 * 3 + 10 * 4, SurfaceModels.Area(hem), 6);
        }

        // C4/C5 rules: an edge index out of range, and an edge that is not naked, give the error.
        [Theory]
        [InlineData(FlangeId, 4, "out of range")]
        [InlineData(HemId, -1, "out of range")]
        public void EdgeHelpers_RejectABadEdge(string id, int edge, string message)
        {
            var c = Host.Emit(id);
            Host.Set(c, 0, SurfaceModels.Rectangle(10, 20));
            Host.Set(c, 1, edge);
            Host.Set(c, 2, 4.0);
            Host.Set(c, 3, 3.0);
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains(message));
            Assert.Empty(Host.Out<Brep>(c, 0));
        }

        [Fact]
        public void NonManifoldFlange_RejectsAnInnerEdge()
        {
            var l = SurfaceModels.L(10, 20, 5);
            var c = Host.Emit(FlangeId);
            Host.Set(c, 0, l);
            Host.Set(c, 1, SurfaceModels.EdgeAt(l, new Point3d(5, 0, 0)));
            Host.Set(c, 2, 4.0);
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("naked"));
        }

        // C6: the shape and sizes go into the option object; empty sizes stay automatic (null).
        [Fact]
        public void EdgeReliefOptions_BuildTheOptions()
        {
            var c = Host.Emit(EdgeReliefId);
            Host.Set(c, 0, 2);
            Host.Set(c, 1, 0.8);
            Host.Set(c, 4, 1.5);
            Host.Solve(c);

            var o = Host.Out1<EdgeReliefOptions>(c, 0);
            Assert.Equal(EdgeReliefShape.Circular, o.Shape);
            Assert.Equal(0.8, o.Width);
            Assert.Equal(1.5, o.CircleRadius);
            Assert.Null(o.Setback);
            Assert.Null(o.Depth);

            Host.Set(c, 0, -1);
            Host.Solve(c);
            Assert.Equal(EdgeReliefShape.None, Host.Out1<EdgeReliefOptions>(c, 0).Shape);
        }

        // C6 rules: a shape outside -1..2 and a slot width of zero are errors.
        [Theory]
        [InlineData(3, 1.0)]
        [InlineData(0, 0.0)]
        public void EdgeReliefOptions_RejectBadInput(int shape, double width)
        {
            var c = Host.Emit(EdgeReliefId);
            Host.Set(c, 0, shape);
            Host.Set(c, 1, width);
            Host.Solve(c);
            Assert.NotEmpty(Host.Errors(c));
            Assert.Empty(Host.Out<EdgeReliefOptions>(c, 0));
        }

        // C7: seams, auto seams, overlaps and sizes go into an automatic corner relief option object.
        [Fact]
        public void CornerReliefOptions_BuildTheOptions()
        {
            var c = Host.Emit(CornerReliefId);
            Host.Set(c, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, 5)));
            Host.Set(c, 1, false);
            Host.Set(c, 2, new Point3d(1, 1, 0));
            Host.Set(c, 3, 1.0);
            Host.Set(c, 5, 0.0);
            Host.Solve(c);

            var o = Host.Out1<CornerReliefOptions>(c, 0);
            Assert.True(o.Automatic);
            Assert.False(o.AutoSeams);
            Assert.Equal(new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 5)), o.Seams.Single());
            Assert.Equal(new Point3d(1, 1, 0), o.Overlaps.Single());
            Assert.Equal(1.0, o.Margin);
            Assert.Null(o.SeamGap);
            Assert.Equal(0.0, o.CornerRadius);
        }

        // C7 rules: a seam must be a straight line; a margin must be above zero.
        [Fact]
        public void CornerReliefOptions_RejectBadInput()
        {
            var c = Host.Emit(CornerReliefId);
            Host.Set(c, 0, new Arc(new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 0, 0)).ToNurbsCurve());
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("straight"));

            Host.Set(c, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, 5)));
            Host.Set(c, 3, 0.0);
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("Margin"));
            Assert.Empty(Host.Out<CornerReliefOptions>(c, 0));
        }
    }
}
