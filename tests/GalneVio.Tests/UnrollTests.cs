/*
 * Unrolls sheet components (mostly the L sheet) through Grasshopper components emitted by id, and
 * checks each result against flat lengths worked out by hand. Unroll builds the unroller
 * downstream of a sheet, and Strategy builds compensation components in the same document.
 * Downstream then wires the unroller's output 5 into later components: mapper, reroll, bend info,
 * transforms and JSON. A strategy component must exist before Unroll wires it, and Downstream can
 * only follow an unroller that Unroll has already solved. Most expected areas are a developed
 * length times the depth of 50.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    public class UnrollTests
    {
        /// <summary>
        /// Component ids handed to Host.Emit and Geometry.Downstream; the tests reach every
        /// component only through these strings.
        /// </summary>
        const string Unroller = "3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA";
        const string KFactorTable = "92AAE2BD-32D3-449C-80A2-33E95AF42B24";
        const string DirectionTable = "e0a84ae9-f706-4a2d-9105-4bfa0ab049e0";
        const string BendDeduction = "0C85E837-6B67-4DB5-948D-5B9E493867A0";
        const string CorrectionTable = "707AB3C3-792A-407C-8A88-5826C14FAC86";
        const string HemAllowance = "5C0A9E4B-3D7F-4A16-9E28-1B6F4D2C8A73";
        const string Mapper = "a3f4d8e7-1b6c-4d2e-9a3f-5c8b7d6e9f1a";
        const string Reroll = "B7D31E5A-9C42-4F0B-8E6D-7A5C2F9B1D43";
        const string BendInfo = "5abbfcc1-4c3b-478b-9059-17c938ffd638";
        const string Transforms = "0447FEA6-4421-4759-A240-190D2013C2E7";
        const string Debug = "AD7E1F4B-5C6D-4E8F-9A1B-2C3D4E5F6A7B";
        const string ToJson = "B9E8F234-5E6D-4B2C-A987-234567890BCD";
        const string CompareJson = "D2E3F456-7A8B-4D5E-C109-4567890DEFAB";
        const string ManifoldToSheet = "118c9285-eba4-40dd-b8b3-aedc1002bea5";

        // Geometry.LPolyline as a sheet (T 2, R 2, depth 50, centred on the polyline): the flanges are 97 and 57
        // long on either side, their outer mould lines 101 and 61; the outside (y = -1, x = 101) is unrolled.
        static double Flat(double k) => 97 + 57 + Math.PI / 2 * (2 + k * 2);

        /// <summary>
        /// Gives input 1 either a wire from output 0 of a compensation component or a plain value
        /// such as a K-factor. Then it sets each extra (input, value) pair and solves once, so
        /// every pair is in place before any output is read.
        /// </summary>
        static IGH_Component Unroll(IGH_Component sheet, object compensation, params (int input, object value)[] more)
        {
            var u = Geometry.Downstream(sheet, Unroller);
            if (compensation is IGH_Component strategy) Host.Wire(strategy, 0, u, 1);
            else Host.Set(u, 1, compensation);
            foreach (var (input, value) in more) Host.Set(u, input, value);
            Host.Solve(u);
            return u;
        }

        /// <summary>
        /// Emits into the sheet's document so Unroll can wire it there. A null entry leaves that
        /// input unset. It is not solved here; its errors are read after the unroller it feeds has
        /// been solved, or after an explicit solve.
        /// </summary>
        static IGH_Component Strategy(IGH_Component sheet, string id, params object[][] inputs)
        {
            var c = Host.Emit(id, sheet.OnPingDocument());
            for (int i = 0; i < inputs.Length; i++)
                if (inputs[i] != null) Host.Set(c, i, inputs[i]);
            return c;
        }

        /// <summary>
        /// Each call builds a fresh sheet component, so tests that need one sheet for several
        /// unrollers keep it in a local.
        /// </summary>
        static IGH_Component L() => Geometry.SheetFrom(Geometry.LPolyline());

        /// <summary>
        /// Area of the first flat on output 0. For K 0.45, Flat gives 154 + π/2 × 2.9 ≈ 158.555, so
        /// the expected area is about 7927.8.
        /// </summary>
        static double Area(IGH_Component u) => AreaMassProperties.Compute(Host.Out1<Brep>(u, 0)).Area;

        /// <summary>
        /// Feeds the unroller's output 5 into input 0 of a new component in the same document, sets
        /// the given inputs, and solves that component.
        /// </summary>
        static IGH_Component Downstream(IGH_Component u, string id, params (int input, object value)[] more)
        {
            var c = Host.Emit(id, u.OnPingDocument());
            Host.Wire(u, 5, c, 0);
            foreach (var (input, value) in more) Host.Set(c, input, value);
            Host.Solve(c);
            return c;
        }

        /// <summary>
        /// The flat must be planar, its area must match the developed length, the bend axis must
        /// span the depth of 50, and the two bend-region curves must straddle the axis by the bend
        /// allowance.
        /// </summary>
        [Fact]
        public void Unroller_DevelopsTheLToFlangesPlusBendAllowance()
        {
            var u = Unroll(L(), 0.45);
            Assert.Empty(Host.Errors(u));
            var flat = Host.Out1<Brep>(u, 0);
            var box = flat.GetBoundingBox(true);
            Assert.Equal(0, box.Max.Z - box.Min.Z, 9);
            Assert.Equal(Flat(0.45) * 50, Area(u), 6);
            var axis = Host.Out1<Curve>(u, 1);
            Assert.Equal(50, axis.GetLength(), 6);
            var region = Host.Out<Curve>(u, 2);
            Assert.Equal(2, region.Count);
            // Distance from the middle of the bend axis to the infinite line through a region
            // curve's ends; false keeps the line unbounded.
            double Gap(Curve c) => new Line(c.PointAtStart, c.PointAtEnd).DistanceTo(axis.PointAtNormalizedLength(0.5), false);
            // π/2 × (R 2 + 0.45 × T 2) ≈ 4.555, the bend allowance split between the two sides of
            // the axis.
            Assert.Equal(Math.PI / 2 * (2 + 0.45 * 2), Gap(region[0]) + Gap(region[1]), 6);

            // No compensation given: the area still equals the K 0.45 value, so the unroller's
            // default behaves like K 0.45 here, and the region is centred on the axis.
            var byDefault = Geometry.Downstream(L(), Unroller);
            Host.Solve(byDefault);
            Assert.Equal(Flat(0.45) * 50, Area(byDefault), 6);
            Assert.Equal(Gap(region[0]), Gap(region[1]), 6);
        }

        [Fact]
        public void Unroller_BackSideUpMirrorsTheFlat()
        {
            // Signed area of the flat images of two points along the first flange and one on the second one.
            double Turn(IGH_Component sheet, bool back, double side)
            {
                var u = Unroll(sheet, 0.45, (2, back));
                var map = Downstream(u, Mapper);
                Host.Set(map, 1, new Point3d(50, -side, -10), new Point3d(50, -side, -40), new Point3d(100 + side, 30, -25));
                Host.Solve(map);
                var p = Host.Out<Point3d>(map, 0);
                Assert.Equal(Flat(0.45) * 50, Area(u), 6);
                // The z of the cross product is the signed area of the triangle, so its sign gives
                // the winding of the three flat images.
                return Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]).Z;
            }
            var l = L();
            // A negative product means opposite windings, so turning the back side up mirrors the
            // flat instead of rotating it.
            Assert.True(Turn(l, false, 1) * Turn(l, true, -1) < 0);
            // Exactly one remark mentions mirroring, and that remark also names the back side.
            Assert.Contains("back side", Host.Remarks(Unroll(l, 0.45, (2, true))).Single(r => r.Contains("mirrored")));
        }

        [Fact]
        public void Unroller_OrientPlacesTheFlatAsDescribed()
        {
            var l = L();
            // Input 4 selects the placement mode. In each of modes 1 to 3 the flat's box corner
            // lands on the origin.
            foreach (int mode in new[] { 1, 2, 3 })
            {
                var u = Unroll(l, 0.45, (4, mode));
                var box = Host.Out1<Brep>(u, 0).GetBoundingBox(true);
                Assert.Equal(0, box.Min.DistanceTo(Point3d.Origin), 6);
                var axis = Host.Out1<Curve>(u, 1);
                // Mode 1 lays the bend axis along X; the other two modes lay the developed length
                // Flat(0.45) along X.
                if (mode == 1) Assert.Equal(axis.PointAtStart.Y, axis.PointAtEnd.Y, 6); // bend axis horizontal
                else Assert.Equal(Flat(0.45), box.Max.X, 6);                               // long side along X
            }

            // A plate notched at one corner, its material toward -X: oriented along +X, the flat is turned a half turn in its plane, not mirrored.
            var plate = Host.Emit(ManifoldToSheet);
            // A 60 × 40 rectangle with a 20 × 10 notch cut from the corner at (60, 40), closed
            // back at the origin.
            var rim = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(60, 0, 0), new Point3d(60, 30, 0), new Point3d(40, 30, 0), new Point3d(40, 40, 0), new Point3d(0, 40, 0), new Point3d(0, 0, 0) });
            // Thickened by 2 into a solid plate, with -1 set on input 1 of the sheet component.
            Host.Set(plate, 0, Brep.CreateFromOffsetFace(Brep.CreatePlanarBreps(new Curve[] { rim.ToNurbsCurve() }, 0.001)[0].Faces[0], 2, 0.001, false, true));
            Host.Set(plate, 1, -1);
            // The notch moves the centroid off the box centre. In the rim's frame the centroid is
            // at about (28.18, 18.64) against a box centre of (30, 20).
            var shifts = new[] { 0, 2 }.Select(mode => Host.Out1<Brep>(Unroll(plate, 0.45, (4, mode)), 0))
                .Select(flat => AreaMassProperties.Compute(flat).Centroid - flat.GetBoundingBox(true).Center).ToList();
            // The two shifts cancel, so both components flip. That means a half turn in the plane,
            // because a mirror would flip only one of them.
            Assert.Equal(0, (shifts[0] + shifts[1]).Length, 6);

            // Reference: the flat image of the plane on the first flange lands on the target frame.
            var r3d = new Plane(new Point3d(50, -1, -25), Vector3d.XAxis, -Vector3d.ZAxis);
            // Mode 4 uses the reference plane on input 5 and the target frame on input 6, here
            // world XY.
            var r = Unroll(l, 0.45, (4, 4), (5, r3d), (6, Plane.WorldXY));
            var map = Downstream(r, Mapper);
            Host.Set(map, 1, r3d.Origin, r3d.Origin + r3d.XAxis);
            Host.Solve(map);
            Assert.Equal(0, Host.Out<Point3d>(map, 0)[0].DistanceTo(Point3d.Origin), 6);
            Assert.Equal(0, Host.Out<Point3d>(map, 0)[1].DistanceTo(new Point3d(1, 0, 0)), 6);

            // Mode 2 does not use a reference plane, so giving one on input 5 yields exactly one
            // warning.
            var ignored = Unroll(l, 0.45, (4, 2), (5, r3d));
            Assert.Contains("were ignored", Host.Warnings(ignored).Single());
        }

        [Fact]
        public void Unroller_RejectsAnInvalidKFactorAndThickensToTheSheetThickness()
        {
            // Both 1.5, which is out of range, and "abc", which is not a number, fail with the
            // same single error. The text "0.45" is accepted as a K-factor.
            Assert.Contains("K-factor between 0 and 1", Host.Errors(Unroll(L(), 1.5)).Single());
            Assert.Contains("K-factor between 0 and 1", Host.Errors(Unroll(L(), "abc")).Single());
            Assert.Empty(Host.Errors(Unroll(L(), "0.45")));

            // Input 3 thickens the flat, so the volume is the area times T 2.
            var solid = Host.Out1<Brep>(Unroll(L(), 0.45, (3, true)), 0);
            Assert.True(solid.IsSolid);
            Assert.Equal(Flat(0.45) * 50 * 2, VolumeMassProperties.Compute(solid).Volume, 6);
        }

        [Fact]
        public void KFactorTable_InterpolatesUsesTheFallbackOrReportsTheAngle()
        {
            // Inputs 0 and 1 hold angle and K rows, input 2 a fallback K, and input 3 chooses
            // interpolation.
            var l = L();
            var angles = new object[] { 0.0, 180.0 };
            var ks = new object[] { 0.3, 0.5 };
            // Interpolating at 90°: 0.3 + (0.5 − 0.3) × 90 / 180 = 0.4.
            Assert.Equal(Flat(0.4) * 50, Area(Unroll(l, Strategy(l, KFactorTable, angles, ks, null, new object[] { true }))), 6);
            // Without interpolation 90° has no row, so the fallback 0.42 on input 2 is used.
            Assert.Equal(Flat(0.42) * 50, Area(Unroll(l, Strategy(l, KFactorTable, angles, ks, new object[] { 0.42 }, new object[] { false }))), 6);
            // No interpolation and no fallback gives the "not in table" error.
            Assert.Contains("not in the K-factor table", Host.Errors(Unroll(l, Strategy(l, KFactorTable, angles, ks, null, new object[] { false }))).Single());
            // A table that only reaches 45° cannot be interpolated out to 90°, so it errors.
            Assert.Contains("outside the K-factor table", Host.Errors(Unroll(l, Strategy(l, KFactorTable, new object[] { 0.0, 45.0 }, ks, null, new object[] { true }))).Single());
        }

        [Fact]
        public void KFactorTableByDirection_PicksTheBendDirectionsRow()
        {
            // Two 90° rows that differ only by bend direction (0.3 Up, 0.5 Down). Bend Info output
            // 1 tells which row the L's bend should take.
            var l = L();
            var dirs = new object[] { "up", "down" };
            var u = Unroll(l, Strategy(l, DirectionTable, new object[] { 90.0, 90.0 }, new object[] { 0.3, 0.5 }, dirs, null, new object[] { true }));
            bool up = Host.Out1<string>(Downstream(u, BendInfo), 1).EndsWith("Up");
            Assert.Equal(Flat(up ? 0.3 : 0.5) * 50, Area(u), 6);

            // A table holding only the other direction's row counts as outside the table, even
            // with interpolation on.
            var other = new object[] { up ? "down" : "up" };
            var strict = Unroll(l, Strategy(l, DirectionTable, new object[] { 90.0 }, new object[] { 0.3 }, other, null, new object[] { true }));
            Assert.Contains("outside the K-factor table", Host.Errors(strict).Single());
        }

        [Fact]
        public void BendDeduction_TakesTheDeductionFromTheOuterMouldLines()
        {
            // Outer mould lines 101 + 61, less the deduction of the 90 degree row.
            var l = L();
            // Inputs are deductions, angles and a strict flag. The 90° row gives 162 − 3.5 =
            // 158.5.
            var u = Unroll(l, Strategy(l, BendDeduction, new object[] { 1.0, 3.5, 6.0 }, new object[] { 45.0, 90.0, 135.0 }, new object[] { false }));
            Assert.Equal((162 - 3.5) * 50, Area(u), 6);
            // When strict, a missing 90° row is an error; it is not interpolated between 45° and
            // 135°.
            var strict = Unroll(l, Strategy(l, BendDeduction, new object[] { 1.0, 6.0 }, new object[] { 45.0, 135.0 }, new object[] { true }));
            Assert.Contains("not in the bend deduction table", Host.Errors(strict).Single());
            // Rows covering only 120° to 135° cannot give 90°, and the error names the range.
            var outside = Unroll(l, Strategy(l, BendDeduction, new object[] { 5.0, 6.0 }, new object[] { 120.0, 135.0 }, new object[] { false }));
            Assert.Contains("Table range: 120° to 135°.", Host.Errors(outside).Single());
        }

        [Fact]
        public void BendCorrectionTable_AddsTheCorrectionOfTheMatchingBucket()
        {
            // Outer mould lines 101 + 61, plus the correction (DIN 6935, 90 degrees) of the T 2 / R 2 rows.
            var l = L();
            // Inputs are thickness, radius, angle and correction rows. Only rows with matching T 2
            // and R 2 fit the L.
            var t = new object[] { 2.0, 2.0, 2.0 };
            var angles = new object[] { 45.0, 90.0, 135.0 };
            var c = new object[] { -1.5, -3.5, -6.0 };
            Assert.Equal((162 - 3.5) * 50, Area(Unroll(l, Strategy(l, CorrectionTable, t, new object[] { 2.0, 2.0, 2.0 }, angles, c))), 6);
            // Radius 3 rows do not fit the sheet's R 2, so no bucket applies.
            var none = Unroll(l, Strategy(l, CorrectionTable, t, new object[] { 3.0, 3.0, 3.0 }, angles, c));
            Assert.Contains("no bucket fits", Host.Errors(none).Single());
            var two = new object[] { 2.0, 2.0 };
            // Matching T and R, but the angle rows do not reach 90°.
            var outside = Unroll(l, Strategy(l, CorrectionTable, two, two, new object[] { 120.0, 135.0 }, new object[] { -7.0, -8.0 }));
            Assert.Contains("outside supported range [120, 135]", Host.Errors(outside).Single());
        }

        [Fact]
        public void BendCorrectionTable_FlangeMeasureDecidesTheLegsFrom90DegreesOn()
        {
            // T 2, R 2, correction -2 at 120 degrees: DIN 6935 measures to the outside tangent (legs 2(R+T)),
            // Virtual Sharp to the sharp (legs 2(R+T) tan 60).
            double K(GalneVio.Contracts.Unrolling.FlangeMeasure measure) =>
                new GalneVio.Core.Unroller.CompensationStrategies.BendCorrectionTableStrategy(
                    new[] { 2.0, 2.0 }, new[] { 2.0, 2.0 }, new[] { 90.0, 150.0 }, new[] { -2.0, -2.0 }, measure)
                .GetBendCompensation(2 * Math.PI / 3, 2, 2, GalneVio.Core.FaceNodes.Enums.BendDirection.Up);
            // K = (legs + correction) / (θ × T) − R / T with T = R = 2 and θ = 120°. For DIN 6935
            // that is 6 / 4.189 − 1 ≈ 0.432, and for Virtual Sharp (8 × 1.732 − 2) / 4.189 − 1 ≈
            // 1.830.
            double theta = 2 * Math.PI / 3;
            Assert.Equal((8 - 2) / (theta * 2) - 1, K(GalneVio.Contracts.Unrolling.FlangeMeasure.Din6935), 9);
            Assert.Equal((8 * Math.Tan(Math.PI / 3) - 2) / (theta * 2) - 1, K(GalneVio.Contracts.Unrolling.FlangeMeasure.VirtualSharp), 9);
        }

        // A closed hem as a solid: a 100 long plate (T 1) folded back by 180 degrees around an inner radius
        // of 0.5 onto a 40 long lip, 50 deep; Manifold To Sheet on its underside.
        static IGH_Component ClosedHem()
        {
            // Plate from x 0 to 100 at y 0 to 1, lip from x 60 to 100 at y 2 to 3. The inner arc
            // has radius 0.5 and the outer arc radius 1.5, both centred at (100, 1.5). The four
            // pieces join into one closed profile.
            var profile = Curve.JoinCurves(new Curve[]
            {
                new Polyline(new[] { new Point3d(100, 3, 0), new Point3d(60, 3, 0), new Point3d(60, 2, 0), new Point3d(100, 2, 0) }).ToNurbsCurve(),
                new Arc(new Point3d(100, 2, 0), new Point3d(100.5, 1.5, 0), new Point3d(100, 1, 0)).ToNurbsCurve(),
                new Polyline(new[] { new Point3d(100, 1, 0), new Point3d(0, 1, 0), new Point3d(0, 0, 0), new Point3d(100, 0, 0) }).ToNurbsCurve(),
                new Arc(new Point3d(100, 0, 0), new Point3d(101.5, 1.5, 0), new Point3d(100, 3, 0)).ToNurbsCurve(),
            }, 0.001).Single();
            // The profile is extruded 50 deep and capped into a solid.
            var solid = Extrusion.Create(profile, 50, true).ToBrep();
            var sheet = Host.Emit(ManifoldToSheet);
            Host.Set(sheet, 0, solid);
            // The face whose box lies at y ≤ 0 is the plate's underside, and its index goes to
            // input 1.
            Host.Set(sheet, 1, Enumerable.Range(0, solid.Faces.Count).First(i => solid.Faces[i].GetBoundingBox(true).Max.Y < 1e-9));
            return sheet;
        }

        [Fact]
        public void HemAllowance_SetsTheFlatLengthOfAClosedHem()
        {
            // Plate and lip 100 + 40, plus the hem allowance: 2.793 x T by default, else the component's multiple of T.
            var sheet = ClosedHem();
            // With only a K-factor, the hem takes the default allowance, and exactly one remark
            // says so.
            var plain = Unroll(sheet, 0.45);
            Assert.Equal((140 + 2.793) * 50, Area(plain), 6);
            Assert.Contains("default allowance", Host.Remarks(plain).Single());
            // A Hem Allowance component with 2.0 on input 1 adds 2 × T 1 in place of 2.793.
            Assert.Equal((140 + 2.0) * 50, Area(Unroll(sheet, Strategy(sheet, HemAllowance, null, new object[] { 2.0 }))), 6);
            var bad = Strategy(sheet, HemAllowance, null, new object[] { -1.0 });
            // The unroller's solve also solves the strategy; the error for -1 is read from the
            // strategy, not the unroller.
            Unroll(sheet, bad);
            Assert.Contains("greater than zero", Host.Errors(bad).Single());
        }

        [Fact]
        public void UnrollMapperAndReroll_MapPointsAndCurvesBothWays()
        {
            // Point a is on the outside of the first flange, and point b is on the outside of the
            // second flange, 30 along it.
            var u = Unroll(L(), 0.45);
            var a = new Point3d(50, -1, -25);
            var b = new Point3d(101, 30, -25);
            var map = Downstream(u, Mapper);
            Host.Set(map, 1, a, b);
            Host.Solve(map);
            var flat = Host.Out<Point3d>(map, 0);
            // Along the developed path: 97 - 50 on the first flange, the bend allowance, 30 - 3 on the second one.
            Assert.Equal(47 + Math.PI / 2 * 2.9 + 27, flat[0].DistanceTo(flat[1]), 6);
            // Output 3 holds one transform per flange, and each point is carried by one of them
            // onto its flat image.
            var xforms = Host.Out<Transform>(map, 3);
            Assert.Equal(2, xforms.Count);
            Assert.Contains(xforms, x => (x * a).DistanceTo(flat[0]) < 1e-6);
            Assert.Contains(xforms, x => (x * b).DistanceTo(flat[1]) < 1e-6);

            // Back onto the outside of the sheet; the middle of the bend axis onto the middle of the outer arc.
            var reroll = Downstream(u, Reroll, (1, new LineCurve(flat[0], flat[1])));
            Host.Set(reroll, 3, flat[0], flat[1], Host.Out1<Curve>(u, 1).PointAtNormalizedLength(0.5));
            Host.Solve(reroll);
            var back = Host.Out<Point3d>(reroll, 2);
            Assert.Equal(0, back[0].DistanceTo(a), 6);
            Assert.Equal(0, back[1].DistanceTo(b), 6);
            // The outer arc has radius R + T = 4 about (97, 3), and its middle at 45° is (97 +
            // 2.83, 3 − 2.83).
            Assert.Equal(0, back[2].DistanceTo(new Point3d(97 + 4 * Math.Sqrt(0.5), 3 - 4 * Math.Sqrt(0.5), -25)), 6);
            var curve = Host.Out1<Curve>(reroll, 1);
            Assert.Equal(0, curve.PointAtStart.DistanceTo(a), 6);
            Assert.Equal(0, curve.PointAtEnd.DistanceTo(b), 6);
        }

        [Fact]
        public void BendInfoAndUnrollTransforms_ListTheBendAndEachFace()
        {
            var l = L();
            var u = Unroll(l, 0.45);
            var info = Downstream(u, BendInfo);
            // Bend Info gives one entry per bend, labelled by its two faces. Output 2 is the
            // allowance rounded to three places, 4.555.
            Assert.Equal("B-A: 90", Host.Out1<string>(info, 0));
            Assert.Matches("^B-A: (Up|Down)$", Host.Out1<string>(info, 1));
            Assert.Equal($"B-A: {Math.Round(Math.PI / 2 * 2.9, 3)}", Host.Out1<string>(info, 2));
            Assert.Equal("B-A: 2", Host.Out1<string>(info, 3));
            Assert.Equal(0, Host.Out1<Point3d>(info, 4).DistanceTo(Host.Out1<Curve>(u, 1).PointAtNormalizedLength(0.5)), 6);
            Assert.Equal("B-A", Host.Out1<string>(info, 5));

            // A Z profile bends once each way: the Down bend's allowance is a length, the Up bend's.
            var z = Unroll(Geometry.SheetFrom(new PolylineCurve(new[] { new Point3d(0, 60, 0), new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, -60, 0) })), 0.45);
            var zInfo = Downstream(z, BendInfo);
            // Each direction text ends with Up or Down after a space; sorting lets the test ignore
            // bend order.
            Assert.Equal(new[] { "Down", "Up" }, Host.Out<string>(zInfo, 1).Select(d => d.Split(' ').Last()).OrderBy(d => d));
            Assert.All(Host.Out<string>(zInfo, 2), a => Assert.EndsWith($": {Math.Round(Math.PI / 2 * 2.9, 3)}", a));

            // Each unrolled flange's transform takes its 3D face onto its flat face.
            var t = Downstream(u, Transforms);
            var faces = Host.Out<Brep>(t, 0);
            var xforms = Host.Out<Transform>(t, 1);
            Assert.Equal(3, faces.Count);
            var flanges = Host.Out1<Nesting.Sheet>(l, 0).GetFaceNodes().Values
                .Where(n => n is GalneVio.Core.FaceNodes.FlangeFace && n.GetGroupId() == 0).ToList();
            Assert.Equal(2, flanges.Count);
            foreach (var node in flanges)
            {
                var face = node.GetBrepFace().DuplicateFace(false);
                Assert.Contains(Enumerable.Range(0, faces.Count), k =>
                {
                    var moved = face.DuplicateBrep();
                    moved.Transform(xforms[k]);
                    var a = moved.GetBoundingBox(true);
                    var b = faces[k].GetBoundingBox(true);
                    return a.Min.DistanceTo(b.Min) < 1e-6 && a.Max.DistanceTo(b.Max) < 1e-6;
                });
            }
        }

        [Fact]
        public void UnrollerDebug_ListsTheFacesThatFailed()
        {
            // Input 2 takes the compensation. Output 1 lists the indices of failed faces and
            // output 2 describes the strategy used.
            var l = L();
            var ok = Geometry.Downstream(l, Debug);
            Host.Set(ok, 2, 0.45);
            Host.Solve(ok);
            Assert.Empty(Host.Out<int>(ok, 1));
            Assert.Contains("constant K-factor 0.45", Host.Out1<string>(ok, 2));

            // A strict table without the 90 degree row fails the bend and the flange behind it.
            var dbg = Geometry.Downstream(l, Debug);
            // A strict table without a 90° row fails the bend, and every face behind the root
            // fails with it.
            Host.Wire(Strategy(l, KFactorTable, new object[] { 0.0, 180.0 }, new object[] { 0.3, 0.5 }, null, new object[] { false }), 0, dbg, 2);
            Host.Solve(dbg);
            var sheet = Host.Out1<Nesting.Sheet>(l, 0);
            // These are the faces of group 0 other than the root; for the L that is two faces.
            var behindRoot = sheet.GetFaceNodes().Values.Where(n => n.GetGroupId() == 0 && n != sheet.GetRootFace()).Select(n => n.GetIndex());
            Assert.Equal(behindRoot.OrderBy(i => i), Host.Out<int>(dbg, 1).OrderBy(i => i));
            Assert.Contains("2 face(s) failed", Host.Warnings(dbg).Single());
            Assert.Contains("LookupTableKFactorStrategy", Host.Out1<string>(dbg, 2));
        }

        [Fact]
        public void UnrollResultJson_ComparesEqualToItselfAndDiffersForAnotherSheet()
        {
            // Unrolls a sheet made from the profile with K 0.45 and returns the JSON text from
            // ToJson output 0.
            string Json(Curve profile) => Host.Out1<string>(Downstream(Unroll(Geometry.SheetFrom(profile), 0.45), ToJson), 0);
            var l = Json(Geometry.LPolyline());
            var u = Json(Geometry.UPolyline());
            IGH_Component Compare(string a, string b)
            {
                var c = Host.Emit(CompareJson);
                Host.Set(c, 0, a);
                Host.Set(c, 1, b);
                Host.Solve(c);
                return c;
            }
            // A result compared with itself must be equal, with a count of 0 on output 3.
            var same = Compare(l, l);
            Assert.True(Host.Out1<bool>(same, 0));
            Assert.Equal(0, Host.Out1<int>(same, 3));
            // The L and U results must differ, with a positive count.
            var other = Compare(l, u);
            Assert.False(Host.Out1<bool>(other, 0));
            Assert.True(Host.Out1<int>(other, 3) > 0);
        }

        [Fact]
        public void ObsoleteUnrollUtilities_StillSolve()
        {
            var u = Unroll(L(), 0.45);
            // Obsolete utilities fed from the same output 5; the transforms component pairs each
            // index on output 0 with a transform on output 1.
            var transforms = Downstream(u, "b7e2d4f1-3a5c-4e9b-8d6a-2f9c1b4e7d3a");
            Assert.Empty(Host.Errors(transforms));
            Assert.Equal(Host.Out<int>(transforms, 0).Count, Host.Out<Transform>(transforms, 1).Count);
            Assert.NotEmpty(Host.Out<int>(transforms, 0));
            var result = Downstream(u, "951D7D96-2810-4DAC-ACBF-95166C70E4EE");
            Assert.Empty(Host.Errors(result));
            Assert.Single(Host.Out<string>(result, 0));

            // Old K-by-angle component: it raises one error that points to the direction-sensitive
            // component, yet still outputs one strategy.
            var kByAngle = Strategy(L(), "80E06D9F-D8D8-4F4A-B129-27C127692DAB", new object[] { 0.0, 180.0 }, new object[] { 0.4, 0.5 });
            Host.Solve(kByAngle);
            Assert.Contains("Use the Direction-Sensitive K-Factor", Host.Errors(kByAngle).Single());
            Assert.Single(Host.Out<object>(kByAngle, 0));
            var table = Strategy(L(), "A1EB2622-FC4C-4CFF-9D1C-B7FC92F5E082", new object[] { 2.0 }, new object[] { 2.0 }, new object[] { 90.0 }, new object[] { -3.5 });
            Host.Solve(table);
            Assert.Empty(Host.Errors(table));
            Assert.Single(Host.Out<object>(table, 0));
        }

        // U8 with a cut curve: a circle of radius 3 drawn on the flat of the long flange of the L sheet of thickness 3
        // (flanges 96.5 and 56.5, bend radii 2 and 5, depth 50) is cut through the sheet, which loses a disc 3 thick.
        [Fact]
        public void Reroll_CutsACircleThroughTheSheet()
        {
            // Thickness 3 with inner radius 2 gives an outer radius of 5.
            var u = Unroll(Geometry.SheetFrom(Geometry.LPolyline(), 3), 0.45);
            var reroll = Downstream(u, Reroll, (2, new Circle(new Plane(new Point3d(40, 25, 0), Vector3d.ZAxis), 3).ToNurbsCurve()));
            Assert.Empty(Host.Errors(reroll));
            // Flanges 153 × 3 × 50, plus the quarter ring π/4 × (5² − 2²) × 50 ≈ 824.7, less the
            // disc π × 3² × 3 ≈ 84.8.
            Assert.Equal(50 * 3 * (96.5 + 56.5) + 50 * Math.PI / 4 * (25 - 4) - Math.PI * 9 * 3, Host.Out1<Brep>(reroll, 0).GetVolume(), 4);
        }
    }
}
