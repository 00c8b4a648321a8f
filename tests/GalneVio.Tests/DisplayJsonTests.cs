/*
 * Drives four components from the shared L plate. Display Sheet's preview is captured by replaying
 * its draw calls into a recording pipeline, and its bake goes into the active Rhino document.
 * Sheet to JSON snapshots three sheets, and Compare Sheet JSON compares them. Export Test Fixture
 * writes a .3dm file and a JSON manifest to a temporary folder. Each test sets inputs by index,
 * solves the whole document and reads the outputs or runtime messages. Compare Sheet JSON is
 * reused across solves, so inputs set earlier, such as the tolerance, stay in force.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>Display Sheet (A1), Sheet to JSON (T7), Compare Sheet JSON (T9) and Export Test Fixture (T11).</summary>
    public class DisplayJsonTests
    {
        private const string DisplaySheet = "71877A69-2D68-4F2F-A0CF-DB7D2EF7A0BD";
        private const string SheetToJson = "A8F7E123-4D5C-4A1B-9876-1234567890AB";
        private const string CompareSheetJson = "C1D2E345-6F7A-4C3D-B098-34567890CDEF";
        private const string ExportTestFixture = "E4F5A678-9B0C-4E1F-D210-567890ABCDEF";

        /// <summary>
        /// Runs the mesh pass and then the wire pass with one pair of preview arguments, so CallsOf
        /// on the returned pipeline sees the shaded faces, texts and lines from both passes.
        /// </summary>
        private static DisplayPipeline Preview(IGH_Component c)
        {
            var pipeline = new DisplayPipeline();
            var args = new GH_PreviewArgs(c.OnPingDocument(), pipeline);
            ((IGH_PreviewObject)c).DrawViewportMeshes(args);
            ((IGH_PreviewObject)c).DrawViewportWires(args);
            return pipeline;
        }

        [Fact]
        public void DisplaySheetColoursTheFacesByTypeLabelsThemFiltersThemAndBakesThem()
        {
            var display = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), DisplaySheet);
            Host.Set(display, 2, true);
            Host.Solve(display);

            // The face-type checklist placed with the component selects every type.
            Assert.Equal(10, Host.Out<Brep>(display, 0).Count);
            var preview = Preview(display);
            // Shaded calls are grouped by colour name. Their counts, 3 + 1 + 2 + 4, add up to the
            // plate's 10 faces.
            var colours = preview.CallsOf("BrepShaded").GroupBy(c => c.Color.Name).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(new Dictionary<string, int> { ["LightGray"] = 3, ["DarkSeaGreen"] = 1, ["CornflowerBlue"] = 2, ["IndianRed"] = 4 }, colours);
            // Empty texts are dropped and the rest are sorted, so the order of drawing does not
            // matter.
            Assert.Equal(new[] { "B-A", "B-A", "F-0", "F-2", "F-4", "F-6" },
                preview.CallsOf("2dText").Select(c => c.Text).Where(t => t != "").OrderBy(t => t));

            var rhino = RhinoDoc.ActiveDoc;
            var ids = new List<Guid>();
            ((IGH_BakeAwareObject)display).BakeGeometry(rhino, ids);
            Assert.Equal(10, ids.Distinct().Count(id => rhino.Objects.FindId(id)?.Geometry is Brep));
            // The baked breps are removed again so that the shared active document does not carry
            // them into other tests.
            foreach (var id in ids) rhino.Objects.Delete(id, true);

            // Input 2 is switched off together with this filter, which is why no 2D text is
            // expected below.
            Host.Set(display, 5, 1); // bends only
            Host.Set(display, 2, false);
            Host.Solve(display);
            Assert.Equal(2, Host.Out<Brep>(display, 0).Count);
            preview = Preview(display);
            Assert.All(preview.CallsOf("BrepShaded"), c => Assert.Equal(Color.CornflowerBlue, c.Color));
            Assert.Empty(preview.CallsOf("2dText"));

            // Face Types left empty shows every face.
            Host.Set(display, 5);
            Host.Solve(display);
            Assert.Equal(10, Host.Out<Brep>(display, 0).Count);
        }

        [Fact]
        public void DisplaySheetDrawsGrainLinesAtTheGivenSpacing()
        {
            var display = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), DisplaySheet);
            Host.Set(display, 1, 3);
            Host.Set(display, 6, 10.0);
            Host.Solve(display);

            Assert.Empty(Host.Warnings(display));
            var lines = (Line[])Preview(display).CallsOf("Lines").Single().Geometry;
            // The grain runs across the bend, so every line lies in a plane across the bend axis (z), 10 apart.
            Assert.All(lines, l => Assert.Equal(l.From.Z, l.To.Z, 6));
            // Line heights are rounded to three places so that lines at one height collapse into
            // one level.
            var levels = lines.Select(l => Math.Round(l.From.Z, 3)).Distinct().OrderBy(z => z).ToList();
            // With a depth of 50 and a spacing of 10, there must be at least four distinct
            // heights.
            Assert.True(levels.Count >= 4);
            // Zipping the levels with the same list shifted by one gives the gap between each pair
            // of neighbouring levels.
            Assert.All(levels.Skip(1).Zip(levels, (z, below) => z - below), gap => Assert.Equal(10, gap, 3));
        }

        [Fact]
        public void SheetToJsonWritesTheSnapshotAndCompareSheetJsonFindsTheDifferences()
        {
            var l = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline()), SheetToJson);
            var thicker = Geometry.Downstream(Geometry.SheetFrom(Geometry.LPolyline(), 2.5), SheetToJson);
            var u = Geometry.Downstream(Geometry.SheetFrom(Geometry.UPolyline()), SheetToJson);
            Host.Solve(l);
            Host.Solve(thicker);
            Host.Solve(u);
            var json = Host.Out1<string>(l, 0);
            Assert.Contains("\"NumberOfBends\": 1", json);
            Assert.Contains("\"BendDirection\": \"Up\"", json);
            // Split yields one more piece than the number of times the key occurs, so this counts
            // 10 FaceIndex entries, one per face.
            Assert.Equal(10, json.Split(new[] { "\"FaceIndex\"" }, StringSplitOptions.None).Length - 1);

            var compare = Host.Emit(CompareSheetJson);
            Host.Set(compare, 0, json);
            Host.Set(compare, 1, json);
            Host.Solve(compare);
            Assert.True(Host.Out1<bool>(compare, 0));
            // Output 3 counts the differences; identical snapshots give none.
            Assert.Equal(0, Host.Out1<int>(compare, 3));

            // The thicker sheet has the same faces and inner bend radius: only the thickness differs.
            Host.Set(compare, 1, Host.Out1<string>(thicker, 0));
            Host.Solve(compare);
            Assert.False(Host.Out1<bool>(compare, 0));
            // Numbers in a difference line are printed with six decimals.
            Assert.Equal("Thickness: Reference=2.000000, Comparison=2.500000, Diff=0.500000", Host.Out<string>(compare, 1).Single());
            // A tolerance of 0.6 exceeds the 0.5 difference in thickness, so the snapshots now
            // compare equal. The tolerance stays set for the rest of this test.
            Host.Set(compare, 2, 0.6);
            Host.Solve(compare);
            Assert.True(Host.Out1<bool>(compare, 0));

            Host.Set(compare, 1, Host.Out1<string>(u, 0));
            Host.Solve(compare);
            // Even with the 0.6 tolerance still set, the U snapshot differs in 9 places, one of
            // them the bend count.
            Assert.Equal(9, Host.Out1<int>(compare, 3));
            Assert.Contains("NumberOfBends: Reference=1, Comparison=2", Host.Out<string>(compare, 1));

            // A number against null is a difference, not an error.
            Host.Set(compare, 0, "{ \"Thickness\": null }");
            Host.Set(compare, 1, "{ \"Thickness\": 2 }");
            Host.Solve(compare);
            Assert.False(Host.Out1<bool>(compare, 0));
            // A null prints as nothing, and no Diff is given when one side has no number.
            Assert.Equal("Thickness: Reference=, Comparison=2", Host.Out<string>(compare, 1).Single());

            Host.Set(compare, 1, "{ not json");
            Host.Solve(compare);
            // A malformed snapshot gives an error message instead of a list of differences.
            Assert.StartsWith("Invalid JSON", Host.Errors(compare).Single());
        }

        [Fact]
        public void ExportTestFixtureWritesTheBrepAndItsManifestOnlyWhenAsked()
        {
            // A new folder named after a fresh GUID keeps runs apart and lets the finally block
            // remove everything at once.
            var folder = Path.Combine(Path.GetTempPath(), "galnevio-fixture-" + Guid.NewGuid().ToString("N"));
            var export = Host.Emit(ExportTestFixture);
            Host.Set(export, 0, Geometry.SheetOf(Geometry.LPolyline()).Brep);
            Host.Set(export, 1, "l-bracket");
            Host.Set(export, 2, folder);
            Host.Set(export, 3, 2.0);
            Host.Solve(export);
            var path = Path.Combine(folder, "l-bracket.3dm");
            Assert.Equal(path, Host.Out1<string>(export, 0));
            // Without input 7 the component still reports the path it would write, but it creates
            // nothing on disk.
            Assert.False(Directory.Exists(folder));

            Host.Set(export, 7, true);
            Host.Solve(export);
            try
            {
                Assert.Equal(path, Host.Out1<string>(export, 0));
                Assert.Contains("Manifold", Host.Out1<string>(export, 1));
                // The file holds exactly one object: the plate solid with its 10 faces.
                Assert.Equal(10, ((Brep)File3dm.Read(path).Objects.Single().Geometry).Faces.Count);
                var manifest = File.ReadAllText(Path.Combine(folder, "l-bracket.json"));
                Assert.Contains("\"Workflow\": \"Manifold\"", manifest);
                Assert.Contains("\"Thickness\": 2", manifest);
            }
            finally
            {
                // The folder is deleted recursively, so the .3dm file and the manifest are removed
                // even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
