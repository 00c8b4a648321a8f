/*
 * Exercises the public API on the L plate made by Polyline To Sheet and on two joined surfaces.
 * CreateSheet must read the flanges, the single bend and the thickness from the solid, and Unroll
 * must develop it to a flat of a hand-computed size. Null or contradictory input must raise
 * argument exceptions with recognisable messages. ConvertNonManifold must build a sheet with the
 * thickness and radius it is given.
 */
using System;
using System.Linq;
using GalneVio.Contracts;
using GalneVio.Contracts.Creation;
using GalneVio.Contracts.Unrolling;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    public class ApiTests
    {
        // The L plate of the shared geometry: legs 100 and 60 on the mid plane, T = 2, inner R = 2, depth 50.
        private static Brep LPlate()
        {
            var pts = Geometry.SheetFrom(Geometry.LPolyline());
            Host.Solve(pts);
            // Out1<object> returns the goo itself, because every goo is an object, so its Value
            // property is read by reflection to reach the Sheet and then its Brep.
            return ((Nesting.Sheet)Host.Out1<object>(pts, 0).GetType().GetProperty("Value").GetValue(Host.Out1<object>(pts, 0))).Brep;
        }

        [Fact]
        public void CreateSheetUnrollsToTheDevelopedLength()
        {
            var sheet = Api.CreateSheet(LPlate());
            Assert.Equal(2, sheet.Flanges.Count(f => f.SideIndex == 0));
            Assert.Equal(2, sheet.Flanges.Count(f => f.SideIndex == 1));
            Assert.Single(sheet.Bends);
            // Only the size of the one bend's angle is checked, to six places; its sign is
            // ignored.
            Assert.Equal(Math.PI / 2, Math.Abs(sheet.Bends[0].Angle), 6);
            Assert.Equal(2, sheet.Thickness, 6);

            var flat = Api.Unroll(sheet);
            // Straight legs end where the bend starts (setback R_mid * tan 45° = 3); the bend develops on K = 0.45.
            double developed = (100 - 3) + (60 - 3) + Math.PI / 2 * (2 + 0.45 * 2);
            // The mid radius is 2 + 2 / 2 = 3, so each leg loses 3. The arc develops to pi / 2 ×
            // 2.9 ≈ 4.555, which gives 97 + 57 + 4.555 ≈ 158.555. The flat may lie either way
            // round, so the larger side is compared with this length and the smaller side with the
            // depth of 50.
            Assert.Equal(developed, Math.Max(flat.Width, flat.Height), 3);
            Assert.Equal(50, Math.Min(flat.Width, flat.Height), 3);
        }

        [Fact]
        public void ApiRejectsMissingBrepsAndContradictoryOptions()
        {
            Assert.Throws<ArgumentNullException>(() => Api.CreateSheet(null));
            var sheet = Api.CreateSheet(LPlate());
            // One thickness, two radii and one angle make a grid of two cells, but only one
            // correction is given.
            var mismatched = new UnrollOptions
            {
                FlangeMeasure = FlangeMeasure.Din6935,
                BendCorrection = new BendCorrectionTable { Thicknesses = new[] { 2.0 }, InnerRadii = new[] { 2.0, 3.0 }, AnglesDegrees = new[] { 90.0 }, Corrections = new[] { -1.0 } }
            };
            Assert.Contains("same Normalize grid", Assert.Throws<ArgumentException>(() => Api.Unroll(sheet, mismatched)).Message);
            // The options ask for a K of 0.4 while the table's own fallback is 0.3.
            var disagreeing = new UnrollOptions
            {
                FlangeMeasure = FlangeMeasure.Din6935,
                FallbackKFactor = 0.4,
                BendCorrection = new BendCorrectionTable { Thicknesses = new[] { 2.0 }, InnerRadii = new[] { 2.0 }, AnglesDegrees = new[] { 90.0 }, Corrections = new[] { -1.0 }, FallbackKFactor = 0.3 }
            };
            Assert.Contains("disagree", Assert.Throws<ArgumentException>(() => Api.Unroll(sheet, disagreeing)).Message);
        }

        [Fact]
        public void ConvertNonManifoldMakesASheetFromTwoRectanglesAtRightAngles()
        {
            var a = Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 50, 0), new Point3d(0, 0, 0) }) }, 1e-6)[0];
            var b = Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[] { new Point3d(100, 0, 0), new Point3d(100, 0, 60), new Point3d(100, 50, 60), new Point3d(100, 50, 0), new Point3d(100, 0, 0) }) }, 1e-6)[0];
            var model = Brep.JoinBreps(new[] { a, b }, 1e-6)[0];
            // The two faces share the edge at x = 100 and stand at right angles, with legs of 100
            // and 60 over a depth of 50. The single bend must keep the radius of 3 that is passed
            // in.
            var sheet = Api.ConvertNonManifold(model, 2, innerBendRadius: 3, new NonManifoldOptions());
            Assert.Equal(2, sheet.Thickness, 6);
            Assert.Equal(3, sheet.Bends.Single().Radius, 6);
        }
    }
}
