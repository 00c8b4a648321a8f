using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>
    /// Surface models (non-manifold input) for the non-manifold jobs.
    /// </summary>
    public static class SurfaceModels
    {
        /// <summary>
        /// Every face and join in these models uses this one tolerance, so edges built from the
        /// same corner points meet within it and join.
        /// </summary>
        public const double Tol = 0.001;

        /// <summary>A planar face on the closed polyline through the points.</summary>
        public static Brep Face(params Point3d[] corners) =>
            Brep.CreatePlanarBreps(new[] { new Polyline(corners.Concat(new[] { corners[0] })).ToNurbsCurve() }, Tol)[0];

        /// <summary>The rectangle 0..x by 0..y in the XY plane.</summary>
        public static Brep Rectangle(double x, double y) =>
            Face(new Point3d(0, 0, 0), new Point3d(x, 0, 0), new Point3d(x, y, 0), new Point3d(0, y, 0));

        /// <summary>
        /// Single() throws unless the faces join into exactly one brep, so each model's faces must
        /// share their edges exactly.
        /// </summary>
        public static Brep Join(params Brep[] faces) => Brep.JoinBreps(faces, Tol).Single();

        /// <summary>Two rectangles sharing the edge x = 0..w, y = 0, z = 0 at 90 degrees: a base (y 0..a) and a wall (z 0..b).</summary>
        public static Brep L(double w, double a, double b) => Join(
            Face(new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, a, 0), new Point3d(0, a, 0)),
            Face(new Point3d(0, 0, 0), new Point3d(0, 0, b), new Point3d(w, 0, b), new Point3d(w, 0, 0)));

        /// <summary>A box corner: the 20 x 20 base and two 15 high walls on its edges through the origin, all joined.</summary>
        public static Brep BoxCorner() => Join(
            Face(new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 20, 0), new Point3d(0, 20, 0)),
            Face(new Point3d(0, 0, 0), new Point3d(0, 0, 15), new Point3d(20, 0, 15), new Point3d(20, 0, 0)),
            Face(new Point3d(0, 0, 0), new Point3d(0, 20, 0), new Point3d(0, 20, 15), new Point3d(0, 0, 15)));

        /// <summary>A 10 wide, 10 high tab standing on the middle of the front edge of a 20 x 20 plate.</summary>
        public static Brep Tab() => Join(
            Face(new Point3d(0, 0, 0), new Point3d(5, 0, 0), new Point3d(15, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 20, 0), new Point3d(0, 20, 0)),
            Face(new Point3d(5, 0, 0), new Point3d(5, 0, 10), new Point3d(15, 0, 10), new Point3d(15, 0, 0)));

        /// <summary>A 10 x 20 plate with a strip w high standing on its far edge and a 6 long lip folded back over it.</summary>
        public static Brep Hem(double w) => Join(
            Face(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 20, 0), new Point3d(0, 20, 0)),
            Face(new Point3d(0, 20, 0), new Point3d(10, 20, 0), new Point3d(10, 20, w), new Point3d(0, 20, w)),
            Face(new Point3d(0, 20, w), new Point3d(10, 20, w), new Point3d(10, 14, w), new Point3d(0, 14, w)));

        /// <summary>Index of the edge whose midpoint is nearest the point.</summary>
        public static int EdgeAt(Brep brep, Point3d mid) =>
            Enumerable.Range(0, brep.Edges.Count).OrderBy(i => brep.Edges[i].PointAtNormalizedLength(0.5).DistanceTo(mid)).First();

        /// <summary>
        /// Area of all faces together; the flange and hem tests compare it with the trapezoid or
        /// rectangle sums they expect.
        /// </summary>
        public static double Area(Brep brep) => AreaMassProperties.Compute(brep).Area;
    }

    public class NonManifoldTests
    {
        /// <summary>
        /// Component ids passed to Host.Emit; each must match the id its component registers, or
        /// Emit finds nothing.
        /// </summary>
        const string FlangeId = "081159D2-3BFE-47BA-A6D1-199CEC1D6793";
        const string HemId = "5138B75C-C638-4B4F-B029-157FAA1342CB";
        const string EdgeReliefId = "41781CE8-2E36-4248-B458-BD96C5E801F9";
        const string CornerReliefId = "CD805AB4-6569-4F0C-AD15-672F28257030";
        const string CornerPreviewId = "8E2F6C41-3B7D-4A95-9C18-5D0E7B2A6F43";
        const string DebugId = "8B5B9A1C-3F4D-4E2A-9C71-2A2C2A2C2A2C";
        const string RebuildId = "59F3564A-C432-4D42-9C82-818B0A06FB78";

        const string ToSheetId = "B6D3F2A8-4C1E-4E7B-9A05-7F2C8D1E3B64";

        /// <summary>Non-Manifold To Sheet on the model with thickness and radius (and the optional inputs by index).</summary>
        static IGH_Component ToSheet(Brep model, double thickness, double radius, params (int input, object value)[] more)
        {
            // Inputs 0 to 2 are set first and the optional ones after, so an entry in more for
            // index 0, 1 or 2 overrides them; Solve runs only after every input is set.
            var c = Host.Emit(ToSheetId);
            Host.Set(c, 0, model);
            Host.Set(c, 1, thickness);
            Host.Set(c, 2, radius);
            foreach (var (input, value) in more) Host.Set(c, input, value);
            Host.Solve(c);
            return c;
        }

        // the 10 wide L (base 20, wall 15) with thickness 2 and bend radius 2 gives 2 flanges and a bend
        // of inner radius 2: with the material inside the corner the surfaces are the outside of the bend
        // and the flanges are 20 - 4 and 15 - 4 long, outside they are 20 - 2 and 15 - 2; the bend is a
        // quarter annulus of radii 2 and 4. Flip Offset puts the material on the other side of the surfaces.
        [Fact]
        public void NonManifoldToSheet_BendsTheL()
        {
            var model = SurfaceModels.L(10, 20, 15);
            // Width 10 times a quarter annulus of radii 2 and 4: 10 x pi/4 x (16 - 4) = 30 pi,
            // about 94.25. The volume is the same whichever side the material is on.
            double bend = 10 * Math.PI / 4 * (4 * 4 - 2 * 2);
            var boxes = new List<BoundingBox>();
            foreach (bool flip in new[] { false, true })
            {
                var c = ToSheet(model, 2.0, 2.0, (3, flip));
                Assert.Empty(Host.Errors(c));
                var sheet = Host.Out1<Nesting.Sheet>(c, 0);
                Assert.Equal(2, sheet.NumberOfFlanges);
                Assert.Equal(2.0, sheet.Thickness, 6);
                Assert.Equal(2.0, sheet.Bends.Single().Radius, 6);
                var box = sheet.Brep.GetBoundingBox(true);
                // The base lies at z = 0, so material inside the corner keeps Min.Z at 0 and
                // material outside reaches z = -2; -1 splits the two cases.
                bool inside = box.Min.Z > -1;
                // Inside gives 16 + 11 = 27, so the volume is 10 x 2 x 27 + 30 pi = 540 + 30 pi;
                // outside gives 18 + 13 = 31, so 620 + 30 pi.
                double flanges = inside ? 16 + 11 : 18 + 13;
                Assert.Equal(10 * 2 * flanges + bend, sheet.Brep.GetVolume(), 3);
                boxes.Add(box);
            }
            // The two Flip Offset values must put the material on opposite sides.
            Assert.NotEqual(boxes[0].Min.Z > -1, boxes[1].Min.Z > -1);
        }

        // C1 with C6: the edge relief options change the result. The 10 wide tab stands on the middle of a
        // 20 wide plate edge, so each end of its bend needs a relief slot: Circular slots take more material
        // than Basic ones; Root Face 1 builds the sheet from the tab.
        [Fact]
        public void NonManifoldToSheet_EdgeReliefAndRootFace()
        {
            var volumes = new List<double>();
            // Pairs of (relief shape, root face): Basic with root 0, Circular with root 0, and
            // Basic with root 1.
            foreach (var (shape, root) in new[] { (0, 0), (2, 0), (0, 1) })
            {
                var c = Host.Emit(ToSheetId);
                Host.Set(c, 0, SurfaceModels.Tab());
                Host.Set(c, 8, root);
                var ero = Host.Emit(EdgeReliefId, c.OnPingDocument());
                Host.Set(ero, 0, shape);
                // The relief options go into input 6 and the root face into input 8. Thickness and
                // radius are left unset, so the radius checked below is the component's own.
                Host.Wire(ero, 0, c, 6);
                Host.Solve(c);

                Assert.Empty(Host.Errors(c));
                var sheet = Host.Out1<Nesting.Sheet>(c, 0);
                Assert.Equal(1.0, sheet.Bends.Single().Radius, 6);
                var rootFace = sheet.GetRootFace().GetBrepFace();
                var normal = rootFace.NormalAt(rootFace.Domain(0).Mid, rootFace.Domain(1).Mid);
                // Root 0 is the plate, whose normal is along Z; root 1 is the tab standing in y =
                // 0, whose normal is along Y.
                Assert.Equal(1.0, Math.Abs(root == 0 ? normal.Z : normal.Y), 6);
                volumes.Add(sheet.Brep.GetVolume());
            }
            // Circular slots must remove at least 0.1 more material than Basic ones.
            Assert.True(volumes[1] < volumes[0] - 0.1);
            // Changing only the root face must leave the volume unchanged.
            Assert.Equal(volumes[0], volumes[2], 6);
        }

        // Hem Detection Widths turns the 4 wide strip folded back over the plate into a hem.
        [Fact]
        public void NonManifoldToSheet_HemDetection()
        {
            // Without input 5 no bend is taken for a hem.
            var plain = ToSheet(SurfaceModels.Hem(4), 1.0, 1.0);
            Assert.DoesNotContain(Host.Out1<Nesting.Sheet>(plain, 0).Bends, b => b.IsHem);

            // A detection width of 4 matches the strip height passed to Hem(4).
            var c = ToSheet(SurfaceModels.Hem(4), 1.0, 1.0, (5, 4.0));
            Assert.Empty(Host.Errors(c));
            var sheet = Host.Out1<Nesting.Sheet>(c, 0);
            Assert.Single(sheet.Bends, b => b.IsHem);
            Assert.Equal(2, sheet.NumberOfFlanges);
        }

        // C1 with C7: the box corner (three joined rectangles) is closed: without a seam it cannot be
        // relieved; with the seam across the base and Corner Relief Options the sheet is built with its
        // three bends, from the wall as root.
        [Fact]
        public void NonManifoldToSheet_CornerRelief()
        {
            // With no seam the job gives no sheet; the empty output is checked, not an error.
            var noSeam = ToSheet(SurfaceModels.BoxCorner(), 2.0, 2.0, (8, 1));
            Assert.Empty(Host.Out<Nesting.Sheet>(noSeam, 0));

            var c = Host.Emit(ToSheetId);
            Host.Set(c, 0, SurfaceModels.BoxCorner());
            Host.Set(c, 1, 2.0);
            Host.Set(c, 2, 2.0);
            Host.Set(c, 8, 1);
            var cro = Host.Emit(CornerReliefId, c.OnPingDocument());
            // The seam runs diagonally across the base from the shared corner at the origin to
            // (20, 20, 0).
            Host.Set(cro, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(20, 20, 0)));
            Host.Wire(cro, 0, c, 7);
            Host.Solve(c);

            Assert.Empty(Host.Errors(c));
            var sheet = Host.Out1<Nesting.Sheet>(c, 0);
            // All three bends must have the radius 2 that was passed in.
            Assert.Equal(3, sheet.Bends.Count(b => Math.Abs(b.Radius - 2) < 1e-6));
        }

        // Corner Preview plans the box corner: with no options it is a seam corner without a seam; with
        // the seam it can be cut, with one relief outline in each wall and one on each side of the seam.
        [Fact]
        public void CornerPreview_ListsTheCorner()
        {
            var c = Host.Emit(CornerPreviewId);
            Host.Set(c, 0, SurfaceModels.BoxCorner());
            Host.Set(c, 1, 2.0);
            Host.Set(c, 2, 2.0);
            Host.Solve(c);
            Assert.Equal(new Point3d(0, 0, 0), Host.Out1<Point3d>(c, 0));
            Assert.Equal("Seam", Host.Out1<string>(c, 1));
            Assert.StartsWith("A seam corner that does not close a full turn.", Host.Out1<string>(c, 2));
            // Without a seam the corner is reported with a warning and no relief outlines.
            Assert.NotEmpty(Host.Warnings(c));

            var cro = Host.Emit(CornerReliefId, c.OnPingDocument());
            Host.Set(cro, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(20, 20, 0)));
            // On Corner Preview the options go into input 4, not input 7 as on Non-Manifold To
            // Sheet.
            Host.Wire(cro, 0, c, 4);
            Host.Solve(c);
            // Once the seam is given, the message at output 2 is empty.
            Assert.Equal("", Host.Out1<string>(c, 2));
            var reliefs = Host.Out<Curve>(c, 3);
            Assert.Equal(4, reliefs.Count);
            Assert.All(reliefs, r => Assert.True(r.IsClosed));
            // Two of the four outlines lie in the base (z = 0), one on each side of the seam; the
            // other two are in the walls.
            Assert.Equal(2, reliefs.Count(r => r.GetBoundingBox(true).Max.Z < 1e-6));
        }

        // Non-Manifold Debug returns the offset solid of the L and the report of its face graph.
        [Fact]
        public void NonManifoldDebug_ReturnsTheOffsetBrep()
        {
            var c = Host.Emit(DebugId);
            Host.Set(c, 0, SurfaceModels.L(10, 20, 15));
            Host.Set(c, 1, 2.0);
            Host.Set(c, 2, 2.0);
            Host.Solve(c);

            Assert.Empty(Host.Errors(c));
            var solid = Host.Out1<Brep>(c, 0);
            Assert.True(solid.IsSolid);
            bool inside = solid.GetBoundingBox(true).Min.Z > -1;
            // The same L as above: 540 or 620 for the flanges, plus the bend 10 x pi/4 x 12 = 30
            // pi.
            Assert.Equal(10 * 2 * (inside ? 16 + 11 : 18 + 13) + 10 * Math.PI / 4 * 12, solid.GetVolume(), 3);
            // The report must state the face count of the same solid it returns.
            Assert.Contains("Faces: " + solid.Faces.Count, Host.Out1<string>(c, 1));
        }

        // Rebuild Sheet turns the L sheet of thickness 2 and radius 2 into one of thickness 1 and radius 3.
        [Fact]
        public void RebuildSheet_NewThicknessAndRadius()
        {
            var nm = ToSheet(SurfaceModels.L(10, 20, 15), 2.0, 2.0);
            var c = Host.Emit(RebuildId, nm.OnPingDocument());
            Host.Wire(nm, 0, c, 0);
            Host.Set(c, 1, 1.0);
            Host.Set(c, 2, 3.0);
            Host.Solve(c);

            Assert.Empty(Host.Errors(c));
            var sheet = Host.Out1<Nesting.Sheet>(c, 0);
            Assert.Equal(1.0, sheet.Thickness, 6);
            Assert.Equal(2, sheet.NumberOfFlanges);
            Assert.Equal(3.0, sheet.Bends.Single().Radius, 6);
        }

        // C1 rules: zero thickness is an error, and so is a root face past the last face.
        [Theory]
        [InlineData(0.0, 0, "thickness")]
        [InlineData(2.0, 5, "root face")]
        public void NonManifoldToSheet_RejectsBadInput(double thickness, int rootFace, string message)
        {
            // The L has two faces, so root face 5 is past the last one. The thickness case keeps
            // root 0 so that only the thickness is wrong.
            var c = ToSheet(SurfaceModels.L(10, 20, 15), thickness, 2.0, (8, rootFace));
            Assert.Contains(Host.Errors(c), e => e.Contains(message));
            Assert.Empty(Host.Out<Nesting.Sheet>(c, 0));
        }

        /// <summary>Non-Manifold Flange or Hem on the far edge (y = 20) of a 10 x 20 plate, with the other inputs by index, solved.</summary>
        static IGH_Component OnFarEdge(string id, params (int input, object value)[] more)
        {
            var plate = SurfaceModels.Rectangle(10, 20);
            var c = Host.Emit(id);
            Host.Set(c, 0, plate);
            // The edge is picked by its midpoint, not by a fixed index, so the test does not
            // depend on the brep's edge order.
            Host.Set(c, 1, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0)));
            foreach (var (input, value) in more) Host.Set(c, input, value);
            Host.Solve(c);
            return c;
        }

        // a 5 high flange at 90 degrees on the far edge (y = 20) of a 10 x 20 plate, kept 1 and 2 in
        // from the edge's ends, its top edge shortened by 1 and 0.5: a trapezoid standing on y = 20.
        [Fact]
        public void NonManifoldFlange_AddsTheFlangeOnTheEdge()
        {
            // Height 5; inset 1 and 2 from the ends, so the base is 10 - 3 = 7 wide; the top edge
            // is shortened by 1 and 0.5, leaving 5.5. The area is (7 + 5.5) / 2 x 5 = 31.25.
            var c = OnFarEdge(FlangeId, (2, 5.0), (5, 1.0), (6, 2.0), (7, 1.0), (8, 0.5));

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
            // An angle of 0 carries the 5 high flange on in the plate's plane, from y = 20 to y =
            // 25, at z = 0.
            var c = OnFarEdge(FlangeId, (2, 5.0), (3, 0.0));
            var flat = Host.Out1<Brep>(c, 0).GetBoundingBox(true);
            Assert.Equal(25, flat.Max.Y, 6);
            Assert.Equal(0, flat.Max.Z, 6);

            // The angle is in radians: pi/2 is square to the plate, and Flip turns the flange down
            // to z = -5.
            Host.Set(c, 3, Math.PI / 2);
            Host.Set(c, 4, true);
            Host.Solve(c);
            var down = Host.Out1<Brep>(c, 0).GetBoundingBox(true);
            Assert.Equal(-5, down.Min.Z, 6);
        }

        // a hem 4 deep with a gap of 3 on the far edge: up by the gap, then back over the plate.
        [Fact]
        public void NonManifoldHem_FoldsTheEdgeBack()
        {
            // The gap of 3 makes a 10 x 3 face up from y = 20; the depth of 4 brings it back to y
            // = 16. The area is 30 + 40 = 70.
            var c = OnFarEdge(HemId, (2, 4.0), (3, 3.0));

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
            // Inputs 2 and 3 are set for both ids, so only the edge index can cause the error. The
            // rectangle has edges 0 to 3, so 4 and -1 are both out of range.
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
            // The edge at (5, 0, 0) is the one shared by the base and the wall, so it is not
            // naked.
            var l = SurfaceModels.L(10, 20, 5);
            var c = Host.Emit(FlangeId);
            Host.Set(c, 0, l);
            Host.Set(c, 1, SurfaceModels.EdgeAt(l, new Point3d(5, 0, 0)));
            Host.Set(c, 2, 4.0);
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("naked"));
        }

        // C6 rules: a shape outside -1..2 and a slot width of zero are errors.
        [Theory]
        [InlineData(3, 1.0)]
        [InlineData(0, 0.0)]
        public void EdgeReliefOptions_RejectBadInput(int shape, double width)
        {
            // Shape 3 is past the upper end of -1..2; shape 0 with width 0 tests only the width.
            var c = Host.Emit(EdgeReliefId);
            Host.Set(c, 0, shape);
            Host.Set(c, 1, width);
            Host.Solve(c);
            Assert.NotEmpty(Host.Errors(c));
            Assert.Empty(Host.Out<EdgeReliefOptions>(c, 0));
        }

        // C7 rules: a seam must be a straight line; a margin must be above zero.
        [Fact]
        public void CornerReliefOptions_RejectBadInput()
        {
            var c = Host.Emit(CornerReliefId);
            // An arc through three points is not straight, so it is rejected.
            Host.Set(c, 0, new Arc(new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 0, 0)).ToNurbsCurve());
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("straight"));

            // The line is straight this time, so the only fault left is the margin of 0 at input
            // 3.
            Host.Set(c, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, 5)));
            Host.Set(c, 3, 0.0);
            Host.Solve(c);
            Assert.Contains(Host.Errors(c), e => e.Contains("Margin"));
            Assert.Empty(Host.Out<CornerReliefOptions>(c, 0));
        }

        // C1 and C2 with a round hole (r 5) in a 60 x 40 plate. With a 40 x 15 wall joined on x = 60, Non-Manifold To
        // Sheet (T 2, R 3, material inside the corner) gives flanges 55 and 10 long, a bend of radii 3 and 5 and the
        // hole: 40 x 2 x 65 + 40 x pi / 4 x (25 - 9) - 2 x 25 pi. The plate face offset by 2 into a solid is a flat
        // part for Manifold To Sheet: 60 x 40 x 2 - 2 x 25 pi. Both keep the hole as an isolated hole.
        [Fact]
        public void RoundHole_IsAnIsolatedHoleInBothSheetJobs()
        {
            // Outline and hole form one planar face; the hole removes 2 x 25 pi from every plate
            // volume below.
            var outline = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(60, 0, 0), new Point3d(60, 40, 0), new Point3d(0, 40, 0), new Point3d(0, 0, 0) });
            var hole = new Circle(new Plane(new Point3d(30, 20, 0), Vector3d.ZAxis), 5).ToNurbsCurve();
            var plate = Brep.CreatePlanarBreps(new Curve[] { outline.ToNurbsCurve(), hole }, SurfaceModels.Tol)[0];
            var side = SurfaceModels.Face(new Point3d(60, 0, 0), new Point3d(60, 40, 0), new Point3d(60, 40, 15), new Point3d(60, 0, 15));
            var nm = ToSheet(SurfaceModels.Join(plate, side), 2.0, 3.0);
            // Flip Offset puts the material outside the corner: flanges 57 and 12, the bend's inner radius 3 on the surfaces.
            var flipped = ToSheet(SurfaceModels.Join(plate, side), 2.0, 3.0, (3, true));
            // The hole (r 4, centre (0, 20, 10)) in a 40 x 20 wall standing in the plane x = 0 on a 60 x 40 base: flanges 55
            // and 15, the same bend, and the hole: 40 x 2 x 70 + 40 x pi / 4 x 16 - 2 x 16 pi.
            var wall = Brep.CreatePlanarBreps(new Curve[] {
                new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(0, 40, 0), new Point3d(0, 40, 20), new Point3d(0, 0, 20), new Point3d(0, 0, 0) }).ToNurbsCurve(),
                new Circle(new Plane(new Point3d(0, 20, 10), Vector3d.XAxis), 4).ToNurbsCurve() }, SurfaceModels.Tol).Single();
            var standing = ToSheet(SurfaceModels.Join(SurfaceModels.Rectangle(60, 40), wall), 2.0, 3.0);
            // Joined wall first, the holed wall is the root face.
            var rooted = ToSheet(SurfaceModels.Join(wall, SurfaceModels.Rectangle(60, 40)), 2.0, 3.0);
            var mts = Host.Emit("118c9285-eba4-40dd-b8b3-aedc1002bea5");
            // The face is offset by 2 on one side only and closed into a solid.
            Host.Set(mts, 0, Brep.CreateFromOffsetFace(plate.Faces[0], 2, SurfaceModels.Tol, false, true));
            Host.Set(mts, 1, -1);
            // Expected values: nm is 40 x 2 x (55 + 10) = 5200, plus a bend of 40 x pi/4 x (25 -
            // 9) = 160 pi, minus 50 pi. flipped is 40 x 2 x 69 = 5520 with the same 110 pi.
            // standing and rooted are 40 x 2 x 70 = 5600 plus 160 pi - 32 pi. mts is 60 x 40 x 2 -
            // 50 pi.
            foreach (var (c, counts, volume) in new[] { (nm, new[] { 2.0, 1, 1 }, 5200 + 110 * Math.PI), (mts, new[] { 0.0, 0, 1 }, 4800 - 50 * Math.PI),
                                                                (flipped, new[] { 2.0, 1, 1 }, 5520 + 110 * Math.PI),
                                                                (standing, new[] { 2.0, 1, 1 }, 5600 + 128 * Math.PI), (rooted, new[] { 2.0, 1, 1 }, 5600 + 128 * Math.PI) })
            {
                var info = Host.Emit(Geometry.SheetInfo, c.OnPingDocument());
                Host.Wire(c, 0, info, 0);
                Host.Solve(info);
                // Outputs 0, 1 and 3 of Sheet Info; the third must be 1 for every job, the one
                // hole.
                Assert.Equal(counts, new[] { 0, 1, 3 }.Select(i => Host.Out1<double>(info, i)));
                Assert.Equal(volume, Host.Out1<Nesting.Sheet>(c, 0).Brep.GetVolume(), 6);
            }
            Assert.True(Host.Out1<Nesting.Sheet>(mts, 0).IsFlatPart);
        }
    }
}
