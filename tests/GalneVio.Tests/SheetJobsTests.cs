/*
 * Tests the sheet-metal components by creating each one by its identifier through Host, setting or
 * wiring its inputs, solving, and asserting on its outputs, errors, warnings and remarks. Mts and
 * Counts are the shared path: Mts builds the solid-to-sheet component without solving it, and
 * Counts hangs an info component below any sheet source and reads three of its outputs. Most tests
 * attach new components below a source with Geometry.Downstream. The two tests that add objects to
 * the active Rhino document delete them again before asserting, so later tests start from the same
 * document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalneVio.PluginGrasshopper.Components.Params;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Nesting;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>The jobs that make a sheet from a solid or read one: C2, C9, A4, T1, T2, T4, P1 and their obsolete copies.</summary>
    public class SheetJobsTests
    {
        /// <summary>
        /// Host.Emit and Geometry.Downstream take these identifiers to create components.
        /// </summary>
        private const string ManifoldToSheet = "118c9285-eba4-40dd-b8b3-aedc1002bea5";
        private const string ExplodeSheet = "8E1B67AF-896D-4102-ABF4-A684A9CA8669";
        private const string SheetProperties = "625D3143-1764-41EE-A712-E49A1E9B87EF";
        private const string SheetToNonManifold = "F890AEDF-7697-4FFD-9860-C66C5EB9B803";
        private const string ManifoldDebug = "9C6CAB2D-4E5F-4F3B-AD82-3B3D3B3D3B3D";
        private const string RootFaceSelector = "2180DFFD-1EE9-40DF-8265-F7DE55D29865";

        /// <summary>
        /// Returns the component with the brep on input 0 and the root face on input 1 but not yet
        /// solved; callers solve it directly or through Counts.
        /// </summary>
        private static IGH_Component Mts(Brep brep, int rootFace = -1)
        {
            var mts = Host.Emit(ManifoldToSheet);
            Host.Set(mts, 0, brep);
            Host.Set(mts, 1, rootFace);
            return mts;
        }

        /// <summary>
        /// Reads outputs 0, 1 and 6 of the downstream info component in that order; for the L sheet
        /// the test below expects 2, 1 and 2.
        /// </summary>
        private static double[] Counts(IGH_Component sheetSource)
        {
            var info = Geometry.Downstream(sheetSource, Geometry.SheetInfo);
            Host.Solve(info);
            return new[] { 0, 1, 6 }.Select(i => Host.Out1<double>(info, i)).ToArray();
        }

        [Fact]
        public void ManifoldToSheetClassifiesTheSolidsOfPolylineSheetsAndAPlatePicksTheRootAndRejectsOpenBreps()
        {
            // Going from the L to the U solid adds one to each of the first two counts, while the
            // third stays 2 for the L, the U and the plate.
            Assert.Equal(new[] { 2.0, 1, 2 }, Counts(Mts(Geometry.SheetOf(Geometry.LPolyline()).Brep)));
            Assert.Equal(new[] { 3.0, 2, 2 }, Counts(Mts(Geometry.SheetOf(Geometry.UPolyline()).Brep)));
            // A flat part has no bends, and the sheet counts flanges only between bends.
            var plate = Mts(Geometry.Plate());
            Assert.Equal(new[] { 0.0, 0, 2 }, Counts(plate));
            Assert.True(Host.Out1<Sheet>(plate, 0).IsFlatPart);

            // Face 4 of the L solid is the back of its long flange: as the root it becomes side 0.
            var rooted = Mts(Geometry.SheetOf(Geometry.LPolyline()).Brep, 4);
            Host.Solve(rooted);
            var sheet = Host.Out1<Sheet>(rooted, 0);
            Assert.Equal(4, sheet.RootFaceIndex);
            Assert.Equal(4, sheet.GetRootFace().GetIndex());
            Assert.Equal(0, sheet.GetRootFace().GetGroupId());

            // The four points close the polyline into a triangle, so CreatePlanarBreps gives one
            // flat open surface, not a solid; exactly one error naming a closed solid is expected,
            // with nothing at output 0.
            var open = Mts(Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 0, 0) }) }, 0.001)[0]);
            Host.Solve(open);
            Assert.Contains("closed solid", Host.Errors(open).Single());
            Assert.Empty(Host.Out<object>(open, 0));
        }

        [Fact]
        public void RootFaceSelectorButtonPicksTheFaceSelectedInTheDocument()
        {
            var solid = Geometry.SheetOf(Geometry.LPolyline()).Brep;
            var rhino = RhinoDoc.ActiveDoc;
            var id = rhino.Objects.AddBrep(solid);
            rhino.Objects.UnselectAll();
            // The document selection refers to face 6 of the solid, the index that both the
            // selector and the sheet are expected to report.
            rhino.Objects.Select(new ObjRef(rhino, id, 6));

            var selector = Host.Emit(RootFaceSelector);
            // The selector feeds input 1, the same root-face input that Mts sets.
            var mts = Geometry.Downstream(selector, ManifoldToSheet, 1);
            Host.Set(mts, 0, solid);
            selector.Attributes.Pivot = new PointF(300, 300);
            var canvas = new GH_Canvas(selector.OnPingDocument());
            // Bounds is only read after PerformLayout has placed the component at the fixed pivot.
            selector.Attributes.PerformLayout();
            var button = selector.Attributes.Bounds;
            // The left click lands at the horizontal centre, 5 pixels above the bottom edge of the
            // bounds.
            canvas.MouseDown(new MouseEventArgs(MouseButtons.Left, 1, (int)(button.Left + button.Width / 2), (int)(button.Bottom - 5), 0));
            // The selection and the object are gone before the solve, yet 6 is still expected, so
            // the selector must keep the face it picked at click time.
            rhino.Objects.UnselectAll();
            rhino.Objects.Delete(id, true);
            Host.Solve(mts);

            Assert.Equal(6, Host.Out1<int>(selector, 0));
            Assert.Equal(6, Host.Out1<Sheet>(mts, 0).GetRootFace().GetIndex());
        }

        [Fact]
        public void ExplodeSheetGivesEachFaceOfBothSidesByType()
        {
            var explode = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), ExplodeSheet);
            Host.Solve(explode);
            // Two flanges and one bend, each with a face on either side; two caps and two leg ends.
            Assert.Equal(new[] { 4, 2, 0, 0, 0, 0, 4 }, Enumerable.Range(0, 7).Select(i => Host.Out<Brep>(explode, i).Count));
            // The faces at output 1 are the bend faces, so none of them may be planar within 1e-6.
            Assert.All(Host.Out<Brep>(explode, 1), b => Assert.False(b.Faces[0].IsPlanar(1e-6)));
        }

        [Fact]
        public void SheetPropertiesSetsWhatIsWiredAndTheSheetCarriesItDownstream()
        {
            var props = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), SheetProperties);
            var values = new object[] { "S235", 3, "Bracket", "A-1042/B", "brushed", "RAL 7016", 5.0, new Vector3d(0, 0, 1) };
            // Input 0 carries the sheet, so the eight values go to inputs 1 through 8.
            for (int i = 0; i < values.Length; i++) Host.Wire(props, i + 1, new[] { values[i] });
            // A second properties component, left unwired, shows that the values travel inside the
            // sheet.
            var downstream = Geometry.Downstream(props, SheetProperties);
            Host.Solve(downstream);

            Assert.Empty(Host.Errors(props));
            Assert.Contains("different finish", Host.Remarks(props).Single());
            foreach (var c in new[] { props, downstream })
            {
                // The first six values are compared as text, so the int 3 and the strings match
                // whatever type each output has.
                Assert.Equal(values.Take(6).Select(v => v.ToString()), Enumerable.Range(1, 6).Select(i => Host.Out1<object>(c, i).ToString()));
                Assert.Equal(5.0, Host.Out1<double>(c, 7));
                Assert.Equal(new Vector3d(0, 0, 1), Host.Out1<Vector3d>(c, 8));
            }
            Assert.Equal("S235", Host.Out1<Sheet>(downstream, 0).Metadata.Material);
        }

        [Fact]
        public void SheetToNonManifoldGivesTheSurfaceOfOneSideWithSharpCorners()
        {
            var nm = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), SheetToNonManifold);
            Host.Solve(nm);
            // The profile is the mid-line (legs 100 and 60); side 0 is the outside, 1 further out on each leg.
            var outside = Host.Out1<Brep>(nm, 0);
            Assert.Equal(2, outside.Faces.Count);
            Assert.False(outside.IsSolid);
            // The outside adds 1 to each leg, and the width is 50: (101 + 61) × 50 = 8100.
            Assert.Equal((101 + 61) * 50, AreaMassProperties.Compute(outside).Area, 6);

            Host.Set(nm, 1, 1);
            Host.Solve(nm);
            // Side 1 loses 1 per leg: (99 + 59) × 50 = 7900.
            Assert.Equal((99 + 59) * 50, AreaMassProperties.Compute(Host.Out1<Brep>(nm, 0)).Area, 6);

            Host.Set(nm, 1, 2);
            Host.Solve(nm);
            // Only sides 0 and 1 exist, so side 2 must give a single error that mentions the 2.
            Assert.Contains("2", Host.Errors(nm).Single());
        }

        [Fact]
        public void ManifoldDebugNamesTheClassifierThatFailsOnABrepThatIsNoSheet()
        {
            var debug = Host.Emit(ManifoldDebug);
            Host.Set(debug, 0, Geometry.SheetOf(Geometry.LPolyline()).Brep);
            Host.Solve(debug);
            // For a valid sheet output 0 stays empty and output 1 names BendFace among its
            // findings.
            Assert.Equal("", Host.Out1<string>(debug, 0));
            Assert.Contains("BendFace", Host.Out1<string>(debug, 1));

            // A capped cylinder of radius 10 and height 50 has a curved wall, so it is expected to
            // fail at "Base" with one "not flat" warning.
            var rod = Extrusion.Create(new Circle(Plane.WorldXY, 10).ToNurbsCurve(), 50, true).ToBrep();
            Host.Set(debug, 0, rod);
            Host.Solve(debug);
            Assert.Equal("Base", Host.Out1<string>(debug, 0));
            Assert.Contains("not flat", Host.Warnings(debug).Single());
        }

        [Fact]
        public void SheetParameterPreviewsBakesAndReadsBackFromAnArchive()
        {
            var pts = Geometry.SheetFrom(Geometry.LPolyline());
            Host.Solve(pts);
            var param = (Param_Sheet)pts.Params.Output[0];

            // The pipeline is expected to record each draw call by its name, which CallsOf reads
            // back: one shaded mesh and 24 curves.
            var pipeline = new DisplayPipeline();
            var args = new GH_PreviewArgs(pts.OnPingDocument(), pipeline);
            param.DrawViewportMeshes(args);
            param.DrawViewportWires(args);
            Assert.Single(pipeline.CallsOf("MeshShaded"));
            Assert.Equal(24, pipeline.CallsOf("Curve").Count());

            var rhino = RhinoDoc.ActiveDoc;
            var ids = new List<Guid>();
            param.BakeGeometry(rhino, ids);
            // The baked L solid has 10 faces: 2 flanges and 1 bend with a face on each side make
            // 6, plus 2 caps and 2 leg ends, matching the explode counts 4 + 2 + 4.
            Assert.Equal(10, ((Brep)rhino.Objects.FindId(ids.Single()).Geometry).Faces.Count);
            rhino.Objects.Delete(ids[0], true);

            var sheet = Host.Out1<Sheet>(pts, 0);
            var archive = new GH_Archive();
            Assert.True(archive.AppendObject(new GH_Sheet(sheet), "sheet"));
            var read = new GH_Archive();
            // The archive round-trips through its binary form, not just in memory.
            read.Deserialize_Binary(archive.Serialize_Binary());
            var back = new GH_Sheet();
            Assert.True(read.ExtractObject(back, "sheet"));
            // The face node types must come back in the same order, with the thickness equal to 9
            // digits and the Id unchanged.
            Assert.Equal(sheet.GetFaceNodes().Values.Select(n => n.GetType()), back.Value.GetFaceNodes().Values.Select(n => n.GetType()));
            Assert.Equal(sheet.Thickness, back.Value.Thickness, 9);
            Assert.Equal(sheet.Id, back.Value.Id);
        }

        [Fact]
        public void ObsoleteCopiesOfTheSheetJobsStillSolve()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            // Every component here is created in the document of l, so the error check below
            // covers all of them.
            var infos = new[] { "cfb69035-4a52-47ba-b8e6-15fc2789a123", "749498fe-b2ca-40f2-98ca-873b893c6aa1" }.Select(g => Geometry.Downstream(l, g)).ToList();
            var explode = Geometry.Downstream(l, "4A0F6A29-F575-4A62-9668-227C439B17F0");
            var props = new[] { "7B3D91E4-06AC-4F52-9D18-C4A7E5028B6F", "2E5C81B7-4A93-4D06-BF17-6C0A8E32D95F", "896DE655-FE36-41CC-BADB-D5DFDD3534C5" }
                .Select(g => Geometry.Downstream(l, g)).ToList();
            var displays = new[] { "F8EB9E83-B40B-4A81-B635-EA6579A8D065", "954D93D7-9EBB-47E6-8FCE-EB030C39BBF7", "f0995518-1f45-4c28-9bfc-889470484cb2" }
                .Select(g => Geometry.Downstream(l, g)).ToList();
            var flip = Geometry.Downstream(l, "9491F805-797E-41B1-98AA-B6B1A01AA86F");
            var solid = Geometry.SheetOf(Geometry.LPolyline()).Brep;
            // The converters take the solid directly and are not wired to l.
            var converters = new[] { "ce1b508d-3445-46b8-8675-0e9a86c6d317", "1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D" }
                .Select(g => { var c = Host.Emit(g, l.OnPingDocument()); Host.Set(c, 0, solid); return c; }).ToList();
            var migration = Host.Emit("2FA1E5B4-F03B-447E-8AA8-C8638874315D", l.OnPingDocument());
            // All the asserts below rely on this single solve of l leaving every component of its
            // document solved.
            Host.Solve(l);

            // The migration component has no other assert; it only has to solve without errors.
            Assert.All(l.OnPingDocument().Objects.OfType<IGH_Component>(), c => Assert.Empty(Host.Errors(c)));
            Assert.All(infos, c => Assert.Equal(new[] { 2.0, 1 }, new[] { Host.Out1<double>(c, 0), Host.Out1<double>(c, 1) }));
            // Output 9 of the first info component is expected to be π/2 to 9 digits.
            Assert.Equal(Math.PI / 2, Host.Out1<double>(infos[0], 9), 9);
            Assert.Equal(4, Host.Out<Brep>(explode, 0).Count);
            Assert.All(props.Concat(new[] { flip }), c => Assert.Equal(2, Host.Out1<Sheet>(c, 0).NumberOfFlanges));
            // Each display component gives 10 breps, the same as the baked face count.
            Assert.All(displays, c => Assert.Equal(10, Host.Out<Brep>(c, 0).Count));
            Assert.All(converters, c => Assert.Equal(1, Host.Out1<Sheet>(c, 0).Bounds.Item1));
        }
    }
}
