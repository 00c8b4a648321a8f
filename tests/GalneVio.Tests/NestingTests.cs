/*
 * Checks the nesting components and the engine behind them. Component tests emit Nest Parts, its
 * older variants, Sheet Stock and the stock parameter, wire each part in as its own branch and
 * solve. They then pair every placed outline with its sheet frame and index so that AssertLayout
 * can check margins and gaps with Clipper offsets. Engine tests build NestItem parts and NestPart
 * stock directly and call NestingEngine.Nest. They check stock matching by material and thickness,
 * limited quantities, separate sheets per part and the deep search. The last test reaches the
 * private candidate builder by reflection to see which rotations and mirrorings are tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Clipper2Lib;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using NestPart = Nesting.NestPart;

namespace GalneVio.Tests
{
    public class NestingTests
    {
        private const string NestParts = "B170E51C-9311-4FEA-9A00-81AA570B2F3B";
        private const string SheetStock = "4D07B93C-15EA-4826-9F51-8C63A0E74B2D";
        private const string SheetStockParam = "B62E9D41-08F5-4A73-BC10-5D8E27A6F394";

        /// <summary>
        /// Offsets come in x, y pairs relative to (x, y), so xy needs an even length; repeating the
        /// first point closes the outline.
        /// </summary>
        private static Curve Outline(double x, double y, params double[] xy)
        {
            var points = new List<Point3d>();
            for (int i = 0; i < xy.Length; i += 2) points.Add(new Point3d(x + xy[i], y + xy[i + 1], 0));
            points.Add(points[0]);
            return new PolylineCurve(points);
        }

        private static Curve Rect(double x, double y, double w, double h) => Outline(x, y, 0, 0, w, 0, w, h, 0, h);

        // An L: 80 x 80 with a 50 x 50 corner cut away.
        private static Curve L(double x, double y) => Outline(x, y, 0, 0, 80, 0, 80, 30, 30, 30, 30, 80, 0, 80);

        /// <summary>
        /// Drops Z and keeps the vertices in order, closing point included; the assertion fails the
        /// test if the curve is not a polyline.
        /// </summary>
        private static PathD Path(Curve c)
        {
            Assert.True(c.TryGetPolyline(out Polyline pl));
            return new PathD(pl.Select(p => new PointD(p.X, p.Y)));
        }

        /// <summary>Asserts every outline lies in its frame less the margin, and outlines on one sheet keep the gap.</summary>
        private static void AssertLayout(List<(Curve Outline, Rectangle3d Frame, int Sheet)> placed, double gap, double margin)
        {
            // Each outline's bounding box must sit inside its frame shrunk by the margin on every
            // side, with 1e-3 of slack for rounding.
            foreach (var p in placed)
            {
                BoundingBox b = p.Outline.GetBoundingBox(true), f = p.Frame.ToPolyline().BoundingBox;
                Assert.True(b.Min.X >= f.Min.X + margin - 1e-3 && b.Min.Y >= f.Min.Y + margin - 1e-3, $"{b.Min}..{b.Max} not in {f.Min}..{f.Max}");
                Assert.True(b.Max.X <= f.Max.X - margin + 1e-3 && b.Max.Y <= f.Max.Y - margin + 1e-3, $"{b.Min}..{b.Max} not in {f.Min}..{f.Max}");
            }
            // Only pairs on the same sheet are compared, and each pair only once.
            for (int i = 0; i < placed.Count; i++)
                for (int j = i + 1; j < placed.Count; j++)
                {
                    if (placed[i].Sheet != placed[j].Sheet) continue;
                    // Each outline grows by gap / 2 - 0.01, so two grown outlines overlap only
                    // when the originals are closer than the gap less 0.02. For a gap of 5, each
                    // grows by 2.49. Miter joins with limit 2 and precision 4 keep the corners
                    // sharp. A gap of 0.02 gives an offset of zero, so then only true overlap
                    // counts.
                    var a = Clipper.InflatePaths(new PathsD { Path(placed[i].Outline) }, gap / 2 - 0.01, JoinType.Miter, EndType.Polygon, 2, 4);
                    var b = Clipper.InflatePaths(new PathsD { Path(placed[j].Outline) }, gap / 2 - 0.01, JoinType.Miter, EndType.Polygon, 2, 4);
                    Assert.True(Clipper.Area(Clipper.Intersect(a, b, FillRule.NonZero, 4)) < 1e-6, $"parts {i} and {j} closer than the gap");
                }
        }

        [Fact]
        public void NestParts_PlacesEveryCopyInsideTheStockWithGapAndMargin_AndListsWhatDoesNotFit()
        {
            var nest = Host.Emit(NestParts);
            // Part 3, at 500 x 500, cannot fit the 400 x 300 stock at all. Parts 1 and 2 start
            // outside the stock frame, so their transforms must move them in.
            var parts = new[] { Rect(0, 0, 100, 50), Rect(500, 300, 60, 40), L(-200, 40), Rect(0, 0, 500, 500) };
            // One branch per part, so branch b of the input holds part b.
            Host.Wire(nest, 0, parts.Select(p => new object[] { p }).ToArray());
            Host.Set(nest, 1, new Rectangle3d(Plane.WorldXY, 400, 300));
            // Copies per part: 2, 1, 3 and 1.
            Host.Set(nest, 2, 2, 1, 3, 1);
            Host.Set(nest, 3, 5.0);
            Host.Set(nest, 4, 10.0);
            Host.Set(nest, 5, 4);
            Host.Solve(nest);

            Assert.Empty(Host.Errors(nest));
            var outlines = Host.Tree<Curve>(nest, 0);
            var frames = Host.Out<Rectangle3d>(nest, 1);
            var transforms = Host.Tree<Transform>(nest, 2);
            var onSheet = Host.Tree<int>(nest, 3);
            // Paths are {part;copy}. Part 0 appears twice, part 1 once and part 2 three times, and
            // part 3 has no path because it does not fit.
            Assert.Equal(new[] { "{0;0}", "{0;1}", "{1;0}", "{2;0}", "{2;1}", "{2;2}" }, outlines.Keys.OrderBy(k => k));
            Assert.Equal(outlines.Keys.OrderBy(k => k), transforms.Keys.OrderBy(k => k));
            Assert.Equal(outlines.Keys.OrderBy(k => k), onSheet.Keys.OrderBy(k => k));
            Assert.Single(frames);
            Assert.Equal(400, frames[0].Width, 6);
            Assert.Equal(300, frames[0].Height, 6);

            var placed = new List<(Curve, Rectangle3d, int)>();
            foreach (var path in outlines.Keys)
            {
                // The transform takes the incoming part onto its outline.
                var moved = parts[int.Parse(path.Substring(1, 1))].DuplicateCurve();
                // Character 1 of "{p;c}" is the part index, which works while there are fewer than
                // ten parts.
                moved.Transform(transforms[path].Single());
                Assert.True(moved.TryGetPolyline(out Polyline m));
                Assert.True(outlines[path][0].TryGetPolyline(out Polyline o));
                Assert.Equal(o.Count, m.Count);
                // The moved input and the output outline must agree vertex by vertex, so the
                // transform is the placement itself.
                for (int i = 0; i < o.Count; i++) Assert.True(o[i].DistanceTo(m[i]) < 1e-6);
                int sheet = onSheet[path].Single();
                placed.Add((outlines[path][0], frames[sheet], sheet));
            }
            AssertLayout(placed, 5.0, 10.0);

            var unplaced = Host.Out<string>(nest, 5);
            Assert.Single(unplaced);
            // Only the oversized part is reported, and only once.
            Assert.Contains("larger than any available sheet", unplaced[0]);
            Assert.Contains("Sheets used: 1", Host.Out1<string>(nest, 4));
        }

        private const string Unroller = "3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA";

        [Fact]
        public void NestParts_NestsAnUnrolledFlatLikeItsOutline_AndRespectGrainKeepsItsGrainAlongX()
        {
            var unroller = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), Unroller);
            Host.Set(unroller, 1, 0.45);
            Host.Solve(unroller);
            // The flat's naked edges are joined into one closed curve, which a second Nest Parts
            // nests as a plain outline for comparison.
            var outline = Curve.JoinCurves(Host.Out1<Brep>(unroller, 0).DuplicateNakedEdgeCurves(true, true), 0.01).Single();
            var nests = new[] { Host.Emit(NestParts, unroller.OnPingDocument()), Host.Emit(NestParts, unroller.OnPingDocument()) };
            // Output 5 of the unroller feeds the first nest directly; the outline feeds the
            // second.
            Host.Wire(unroller, 5, nests[0], 0);
            Host.Wire(nests[1], 0, new object[] { outline });
            foreach (var n in nests)
            {
                Host.Set(n, 1, new Rectangle3d(Plane.WorldXY, 400, 300));
                Host.Set(n, 3, 5.0);
                Host.Set(n, 4, 10.0);
            }
            // Both nests sit in the unroller's document, so solving it solves them too.
            Host.Solve(unroller);

            Assert.Empty(Host.Errors(nests[0]));
            BoundingBox flat = Host.Out1<Brep>(unroller, 0).GetBoundingBox(true), placed = Host.Out1<Curve>(nests[0], 0).GetBoundingBox(true);
            // Equal bounding-box diagonals show that the placed outline keeps the flat's size.
            Assert.Equal(flat.Diagonal.Length, placed.Diagonal.Length, 6);
            var x = Host.Out1<Transform>(nests[0], 2);
            // The same transform for both inputs shows that the unrolled result nests exactly like
            // its outline.
            Assert.True(x.Equals(Host.Out1<Transform>(nests[1], 2)), $"{x} differs");

            // The flat's grain runs across its bend, along its length: on stock too narrow for that
            // length, the flat only fits turned, which Respect Grain forbids.
            double width = Math.Min(flat.Max.X - flat.Min.X, flat.Max.Y - flat.Min.Y) + 30;
            // The stock is 30 wider than the flat's short side, which leaves 10 spare between the
            // two margins of 10. So the flat fits only with its long side along Y. For example, a
            // flat 50 across gets stock 80 wide, with 60 usable inside the margins.
            Host.Set(nests[0], 1, new Rectangle3d(Plane.WorldXY, width, 400));
            Host.Solve(unroller);
            Assert.Empty(Host.Out<string>(nests[0], 5));
            Host.Set(nests[0], 11, true);
            Host.Solve(unroller);
            Assert.Contains("larger than any available sheet", Host.Out1<string>(nests[0], 5));
        }

        [Fact]
        public void OlderNesting_PacksUnrolledFlatsInsideTheBoundsWithoutOverlaps()
        {
            // Each profile gets its own document and unroller. Output 5 is read as the unroller's
            // result object and passed on unchanged.
            var flats = new[] { Geometry.LPolyline(), Geometry.UPolyline() }.Select(p =>
            {
                var unroller = Geometry.Downstream(Geometry.SheetFrom(p), Unroller);
                Host.Set(unroller, 1, 0.45);
                Host.Solve(unroller);
                return (object)Host.Out1<GalneVio.Core.Unroller.UnrollerResult>(unroller, 5);
            }).ToArray();
            var nesting = Host.Emit("3E3C2D87-2094-473F-9706-DB8D0052BC3E");
            Host.Wire(nesting, 0, flats);
            // The 400 x 400 bounds sit on a plane at x = 500, away from the flats' own position.
            var bounds = new Rectangle3d(new Plane(new Point3d(500, 0, 0), Vector3d.ZAxis), 400, 400);
            Host.Set(nesting, 1, bounds);
            Host.Solve(nesting);

            Assert.Empty(Host.Errors(nesting));
            var placed = Host.Out<Curve>(nesting, 0).Select(c => (c, bounds, 0)).ToList();
            Assert.Equal(2, placed.Count);
            // A gap of 0.02 makes the Clipper offset zero, so only overlap is checked; a margin of
            // 0 keeps the parts within the bounds.
            AssertLayout(placed, 0.02, 0.0);
            Assert.Equal(new[] { 0, 0 }, Host.Out<int>(nesting, 3));
            // Output 2 labels each part with its thickness to two decimals.
            Assert.Equal(new[] { "t=2.00", "t=2.00" }, Host.Out<string>(nesting, 2));
            Assert.StartsWith("Thickness 2.00 - Bound 0: 2 parts", Host.Out1<string>(nesting, 4));
        }

        /// <summary>
        /// The stock and gap inputs sit at different indices in each variant, and in every row the
        /// margin is the input right after the gap.
        /// </summary>
        [Theory]
        [InlineData("8B4F0E73-5A91-4C2E-B7D4-31F8A6590DE2", 2, 5)] // until 1.0: rectangles as sheets
        [InlineData("2F7C1A64-9D3E-4B85-A0C6-5E42B98D7F10", 2, 5)] // until 1.0, outputs reordered
        [InlineData("D4E82B1A-3C67-49F0-8A25-1E9B6F0C7D34", 1, 3)] // Nest Parts without Respect Grain and Allow Flip
        [InlineData("9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58", 1, 3)] // Nest Parts without Allow Flip
        public void OlderNestParts_NestTheSameWay(string id, int stockInput, int gapInput)
        {
            var nest = Host.Emit(id);
            // The rectangle and the L come in as one branch of two items.
            Host.Wire(nest, 0, new object[] { Rect(0, 0, 100, 50), L(300, 0) });
            Host.Set(nest, stockInput, new Rectangle3d(Plane.WorldXY, 300, 200));
            Host.Set(nest, gapInput, 5.0);
            Host.Set(nest, gapInput + 1, 10.0);
            Host.Solve(nest);

            Assert.Empty(Host.Errors(nest));
            var frame = Host.Out1<Rectangle3d>(nest, 1);
            var placed = Host.Out<Curve>(nest, 0).Select(c => (c, frame, 0)).ToList();
            Assert.Equal(2, placed.Count);
            AssertLayout(placed, 5.0, 10.0);
        }

        [Fact]
        public void SheetStock_MakesStockOfItsShape_AndNestPartsUsesOnlyStockOfThePartsThickness()
        {
            var thick = Host.Emit(SheetStock);
            var doc = thick.OnPingDocument();
            // Thick stock is a 500 x 500 rectangle, 2 thick, whose material has spaces around it.
            Host.Set(thick, 0, new Rectangle3d(Plane.WorldXY, 500, 500));
            Host.Set(thick, 1, 2.0);
            Host.Set(thick, 2, " S235 ");
            var shaped = Host.Emit(SheetStock, doc);
            // Shaped stock comes from a curve lying away from the origin. Inputs 3 to 5 give a
            // quantity of 1, the remnant flag and a margin of 7.
            Host.Wire(shaped, 0, new object[] { Rect(1000, 1000, 250, 200) });
            Host.Set(shaped, 3, 1);
            Host.Set(shaped, 4, true);
            Host.Set(shaped, 5, 7.0);
            var open = Host.Emit(SheetStock, doc);
            // An open polyline is not a valid stock shape and must raise the error checked below.
            Host.Wire(open, 0, new object[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 100, 0) }) });

            var nest = Host.Emit(NestParts, doc);
            Host.Wire(nest, 0, new object[] { Rect(0, 0, 100, 50) }, new object[] { Rect(0, 0, 100, 50) });
            // Both stock components feed input 1 of the nest.
            Host.Wire(thick, 0, nest, 1);
            Host.Wire(shaped, 0, nest, 1);
            Host.Set(nest, 3, 5.0);
            Host.Solve(nest);

            Assert.Contains("Shape must be a rectangle or a closed planar curve.", Host.Errors(open));
            Assert.IsType<GalneVio.PluginGrasshopper.Components.Params.Param_SheetStock>(thick.Params.Output[0]);
            var t = Host.Out1<NestPart>(thick, 0);
            // The material comes back trimmed. Stock with no quantity given has a null quantity
            // and is not a remnant.
            Assert.Equal((500.0, 500.0, 2.0, "S235", (int?)null, false), (t.Width(), t.Height(), t.Thickness(), t.Material(), t.Quantity(), t.IsRemnant()));
            var s = Host.Out1<NestPart>(shaped, 0);
            // Stock made from a curve takes its size from the curve's extent, 250 x 200, and has
            // thickness 0.
            Assert.Equal((250.0, 200.0, 0.0, 1, true, 7.0), (s.Width(), s.Height(), s.Thickness(), s.Quantity().Value, s.IsRemnant(), s.Margin().Value));

            // Curves have no thickness: both go onto the 250 x 200 stock, 7 from its edge.
            Assert.Empty(Host.Errors(nest));
            var frame = Host.Out1<Rectangle3d>(nest, 1);
            // Only the 250 x 200 stock has thickness 0 like the parts, so the 2-thick stock is
            // left unused. Its margin of 7 leaves 236 x 186 inside, room for both 100 x 50 parts 5
            // apart.
            Assert.Equal((250.0, 200.0), (frame.Width, frame.Height));
            var placed = Host.Out<Curve>(nest, 0).Select(c => (c, frame, 0)).ToList();
            Assert.Equal(2, placed.Count);
            AssertLayout(placed, 5.0, 7.0);
        }

        [Fact]
        public void SheetStockParameter_CarriesStockIntoNestParts()
        {
            var param = Host.Emit<GalneVio.PluginGrasshopper.Components.Params.Param_SheetStock>(new Guid(SheetStockParam));
            // The parameter is used on its own, holding a rectangle as persistent data.
            param.SetPersistentData(new object[] { new Rectangle3d(Plane.WorldXY, 120, 80) });
            var nest = Host.Emit(NestParts, param.OnPingDocument());
            Host.Wire(nest, 0, new object[] { Rect(0, 0, 100, 50) });
            nest.Params.Input[1].AddSource(param);
            Host.Set(nest, 4, 10.0);
            Host.Solve(nest);

            // Stock with no quantity prints as unlimited.
            Assert.Equal("120×80, unlimited", param.VolatileData.AllData(true).Single().ToString());
            var frame = Host.Out1<Rectangle3d>(nest, 1);
            Assert.Equal((120.0, 80.0), (frame.Width, frame.Height));
            // A 100 x 50 part in a 120 x 80 frame with a margin of 10 leaves exactly 100 x 60
            // free, so the width fits with nothing to spare. The gap is 0 because a single part
            // has no neighbour.
            AssertLayout(new List<(Curve, Rectangle3d, int)> { (Host.Out1<Curve>(nest, 0), frame, 0) }, 0.0, 10.0);
        }

        private static Nesting.NestItem Item(string material, double thickness, double w, double h, int quantity = 1)
        {
            // The part's name is its material joined with its thickness: "S235" and 2 give
            // "S2352", the name the unplaced messages below quote.
            var item = Nesting.PartFactory.FromOuterCurves(new[] { Rect(0, 0, w, h) }, material + thickness, 0.1);
            item.Material = material;
            item.Thickness = thickness;
            item.Quantity = quantity;
            return item;
        }

        private static NestPart Stock(double w, double h, string material, double thickness, int? quantity = null)
        {
            var stock = new NestPart(w, h);
            stock.Material(material);
            stock.Thickness(thickness);
            stock.Quantity(quantity);
            return stock;
        }

        [Fact]
        public void Engine_MatchesStockByMaterialAndThickness_AndCountsLimitedStock()
        {
            var s235 = Item("S235", 2, 100, 100, 3);
            var al = Item("AL", 3, 100, 100);
            var cu = Item("CU", 1, 100, 100);
            // Stock 0 is lower-case s235, 2 thick, two pieces. Stock 1 has no material and is 3
            // thick. Stock 2 is S235, 3 thick.
            var stock = new List<NestPart> { Stock(150, 150, "s235", 2, 2), Stock(500, 500, "", 3), Stock(500, 500, "S235", 3) };
            var result = new Nesting.NestingEngine(null).Nest(new[] { s235, al, cu }, stock, new Nesting.NestSettings { DefaultSpacing = 5 });

            var sheets = result.SheetList();
            // Only one 100 x 100 part fits a 150 x 150 sheet with spacing 5, so the three S235
            // copies use both pieces of stock 0 and one copy is left over. The lower-case stock
            // material still matches S235.
            Assert.Equal(new[] { 0, 0, 1 }, sheets.Select(s => stock.IndexOf(s.GetStock())).OrderBy(i => i));
            Assert.All(sheets, s => Assert.Single(s.GetPlacements()));
            // AL went onto the stock with no material rather than the S235 stock of the same
            // thickness, and the sheet reports the part's material.
            Assert.Equal("AL", sheets.Single(s => s.GetStock() == stock[1]).Material);
            var unplaced = result.UnplacedList().Select(u => u.ToString()).OrderBy(u => u).ToList();
            Assert.Equal(2, unplaced.Count);
            // CU at thickness 1 has no matching stock at all.
            Assert.Equal("CU1: 1 unplaced - No stock for material/thickness CU/1.", unplaced[0]);
            Assert.Equal("S2352: 1 unplaced - stock exhausted", unplaced[1]);
        }

        [Fact]
        public void Engine_SeparatePartsGivesEachPartItsOwnSheets()
        {
            var parts = new[] { Item("", 0, 50, 50, 2), Item("", 0, 40, 40) };
            var stock = new[] { Stock(300, 300, "", 0) };
            // Without SeparateParts, all three small parts share one 300 x 300 sheet.
            Assert.Single(new Nesting.NestingEngine(null).Nest(parts, stock, new Nesting.NestSettings()).SheetList());
            var separate = new Nesting.NestingEngine(null).Nest(parts, stock, new Nesting.NestSettings { SeparateParts = true }).SheetList();
            // With it, the two 50 x 50 copies share one sheet and the 40 x 40 part gets another.
            Assert.Equal(new[] { 2, 1 }, separate.Select(s => s.GetPlacements().Count));
        }

        [Fact]
        public void Engine_DeepModeSearchesWithinItsBudget_AndPlacesEveryPart()
        {
            var parts = new[] { Item("", 0, 120, 40, 3), Item("", 0, 60, 60, 2), Item("", 0, 90, 30, 2) };
            // The deep search gets a budget of 300 ms and a fixed seed.
            var settings = new Nesting.NestSettings { DefaultSpacing = 4, Mode = GalneVio.Core.Nesting.Model.NestMode.Deep, TimeBudgetMs = 300, Seed = 1 };
            var result = new Nesting.NestingEngine(null).Nest(parts, new[] { Stock(200, 150, "", 0) }, settings);

            // When the budget ends the search, the best layout found is kept: never more sheets than the plain (Fast) order.
            var fast = new Nesting.NestingEngine(null).Nest(parts, new[] { Stock(200, 150, "", 0) }, new Nesting.NestSettings { DefaultSpacing = 4 });
            Assert.InRange(result.SheetList().Count, 1, fast.SheetList().Count);
            Assert.Empty(result.UnplacedList());
            // 3 + 2 + 2 = 7 copies, all placed.
            Assert.Equal(7, result.SheetList().Sum(s => s.GetPlacements().Count));
            var placed = result.SheetList().SelectMany((s, i) => s.GetPlacements().Select(p =>
            {
                // Each placement's first curve, moved by its sheet transform, gives the outline on
                // its sheet, and i is that sheet's index.
                var c = p.GetPart().Curves[0].DuplicateCurve();
                c.Transform(p.GetSheetTransform());
                return (c, new Rectangle3d(Plane.WorldXY, 200, 150), i);
            })).ToList();
            // The spacing of 4 is checked both between parts and from the sheet edge.
            AssertLayout(placed, 4.0, 4.0);
        }

        private static List<(double Rotation, bool Mirrored)> Candidates(Nesting.NestItem part, Nesting.NestSettings settings)
        {
            // BuildCandidatesForPart is private and static, so it is found by reflection and
            // called with the part, the settings and a shape builder.
            var builder = new Nesting.ShapeBuilder(new global::Model.NfpCalculator(), settings);
            var build = typeof(Nesting.NestingEngine).GetMethod("BuildCandidatesForPart", BindingFlags.NonPublic | BindingFlags.Static);
            var shapes = (IEnumerable<Nesting.RotatedShape>)build.Invoke(null, new object[] { part, settings, builder });
            // Rotations are rounded to six places so that float noise does not break the
            // comparisons.
            return shapes.Select(s => (Math.Round(s.Rotation(), 6), s.IsMirrored())).ToList();
        }

        [Fact]
        public void Engine_RespectGrainAndAllowFlipChooseTheRotationsTried()
        {
            var part = Item("", 0, 100, 20);
            var steps = new Nesting.NestSettings { RotationAngles = new[] { 10.0, 100.0 } };
            // Each listed angle gives one unmirrored candidate, in the order given.
            Assert.Equal(new[] { (10.0, false), (100.0, false) }, Candidates(part, steps));

            steps.AllowMirroring = true;
            // With mirroring allowed, each angle is followed by its mirrored twin.
            Assert.Equal(new[] { (10.0, false), (10.0, true), (100.0, false), (100.0, true) }, Candidates(part, steps));
            part.HasSideFinish = true;
            // A side finish removes the mirrored candidates even though mirroring is allowed.
            Assert.Equal(new[] { (10.0, false), (100.0, false) }, Candidates(part, steps));

            // Grain along the part's 45° diagonal: it is laid along the sheet's X, either way round.
            part.HasSideFinish = false;
            part.Grain = new Vector3d(1, 1, 0);
            steps.RespectGrain = true;
            // The 45° diagonal reaches +X by turning 315° and -X by turning 135°. Mirrored, it
            // lies on the -45°/135° line, which 45° and 225° bring onto X. The listed angles 10
            // and 100 are no longer tried.
            Assert.Equal(new[] { (315.0, false), (135.0, false), (45.0, true), (225.0, true) }, Candidates(part, steps));
        }
    }
}
