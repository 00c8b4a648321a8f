using System;
using System.Collections.Generic;
using System.Linq;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Corner;
using GalneVio.Core.Creation.NonManifoldConversion.Relief.Edge;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    /// <summary>
    /// obsolete components of older definitions solve, and Upgrade Components takes each, step by step along its
    /// chain of upgraders, to the current component with its wires and typed-in values on the mapped ports.
    /// </summary>
    public class UpgradeTests
    {
        /// <summary>One version of a component: its GUID, the index on it of each of the chain's inputs and outputs read (-1: it has none).</summary>
        private sealed class V
        {
            public string Id;
            public int[] In, Out;
            public V(string id, int[] inputs, params int[] outputs) { Id = id; In = inputs; Out = outputs.Length > 0 ? outputs : new[] { 0 }; }
        }

        private static IGH_Param Source(GH_Document doc, object value)
        {
            if (value is IGH_Param p) return p;
            var src = new Param_GenericObject();
            foreach (var v in value as object[] ?? new[] { value }) src.PersistentData.Append(GH_Convert.ToGoo(v), new GH_Path(0));
            doc.AddObject(src, false);
            return src;
        }

        private static IGH_Param Target(GH_Document doc, IGH_Param output)
        {
            var t = new Param_GenericObject();
            doc.AddObject(t, false);
            t.AddSource(output);
            return t;
        }

        private static List<IGH_Goo> Data(IGH_Param p) => p.VolatileData.AllData(true).ToList();
        private static IGH_Structure Stored(IGH_Param p) => (IGH_Structure)p.GetType().GetProperty("PersistentData").GetValue(p);

        /// <summary>
        /// Places each older version (all but the last) in one document beside a current component (the last version) fed
        /// alike: a wired input by one shared source, other inputs typed in; each output read feeds a target parameter.
        /// Every older version solves without errors and gives on its first output read what its current twin gives; Upgrade
        /// Components leaves only current components, each with the sources, typed-in values and targets on the mapped ports,
        /// and each gives what its current twin gives.
        /// </summary>
        private static void Chain(object[] inputs, bool[] wired, Func<object, string> key, params V[] versions)
        {
            var current = versions.Last();
            var first = Host.Emit(current.Id);
            var doc = first.OnPingDocument();
            doc.RemoveObject(first, false);
            var sources = inputs.Select((v, k) => wired[k] ? Source(doc, v) : null).ToArray();

            List<IGH_Param> Place(string id, int[] at, int[] outs, int[] has)
            {
                var c = Host.Emit(id, doc);
                for (int k = 0; k < inputs.Length; k++)
                {
                    if (at[k] < 0 || has[k] < 0) continue;
                    if (wired[k]) c.Params.Input[at[k]].AddSource(sources[k]);
                    else Host.Set(c, at[k], inputs[k] as object[] ?? new[] { inputs[k] });
                }
                return outs.Select(o => o < 0 ? null : Target(doc, c.Params.Output[o])).ToList();
            }

            var older = versions.Take(versions.Length - 1).ToList();
            var targets = older.Select(v => Place(v.Id, v.In, v.Out, v.In)).ToList();
            var twins = older.Select(v => Place(current.Id, current.In, current.Out.Zip(v.Out, (c, o) => o < 0 ? -1 : c).ToArray(), v.In)).ToList();
            doc.NewSolution(true);
            for (int i = 0; i < older.Count; i++)
            {
                var c = GH_Document.TopLevel(targets[i][0].Sources.Single());
                Assert.True(Host.Errors(c).Count == 0, older[i].Id + ": " + string.Join("; ", Host.Errors(c)));
                Assert.NotEmpty(Data(targets[i][0]));
                Assert.Equal(Data(twins[i][0]).Select(g => key(g.ScriptVariable())), Data(targets[i][0]).Select(g => key(g.ScriptVariable())));
            }

            Host.Server.UpgradeComponents(doc);
            Assert.DoesNotContain(doc.Objects, o => older.Any(v => o.ComponentGuid == new Guid(v.Id)));
            doc.NewSolution(true);
            for (int i = 0; i < older.Count; i++)
            {
                var c = (IGH_Component)GH_Document.TopLevel(targets[i][0].Sources.Single());
                Assert.Equal(new Guid(current.Id), c.ComponentGuid);
                Assert.NotEmpty(Data(targets[i][0]));
                for (int o = 0; o < current.Out.Length; o++)
                    if (targets[i][o] != null) Assert.Same(c.Params.Output[current.Out[o]], targets[i][o].Sources.Single());
                for (int k = 0; k < inputs.Length; k++)
                {
                    if (current.In[k] < 0 || older[i].In[k] < 0) continue;
                    var p = c.Params.Input[current.In[k]];
                    if (wired[k]) Assert.Same(sources[k], p.Sources.Single());
                    else Assert.Equal(string.Join(",", inputs[k] as object[] ?? new[] { inputs[k] }), string.Join(",", Stored(p).AllData(true).Select(g => g.ScriptVariable())));
                }
                for (int o = 0; o < current.Out.Length; o++)
                    if (targets[i][o] != null) Assert.Equal(Data(twins[i][o]).Select(g => key(g.ScriptVariable())), Data(targets[i][o]).Select(g => key(g.ScriptVariable())));
            }
        }

        private static readonly bool[] WiredFirst = { true, false, false, false, false, false, false, false, false, false };

        private static string SheetKey(object s) => s is Nesting.Sheet sheet
            ? $"{sheet.NumberOfFlanges} flanges, {sheet.Bends.Count} bends ({sheet.Bends.Count(b => b.IsHem)} hems), T {sheet.Thickness:F3}, V {sheet.Brep.GetVolume():F3}, root {sheet.RootFaceIndex}"
            : s?.ToString();

        private static string BoxKey(object g)
        {
            var b = g is GeometryBase geo ? geo.GetBoundingBox(true) : ((Rectangle3d)g).ToPolyline().BoundingBox;
            return string.Join(" ", new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z }.Select(x => x.ToString("F3")));
        }

        // Non-Manifold To Sheet 0.5 → 0.7 → 0.8 → 0.9 → current, and 1.0 → current: the L with Flip Offset (once
        // Flip Normals) and a hem detection width (input 4, then 5) comes out as the current component's sheet.
        [Fact]
        public void NonManifoldToSheet_UpgradesToTheCurrentComponent()
        {
            var same = new[] { 0, 1, 2, 3, 5 };
            Chain(new object[] { SurfaceModels.L(10, 20, 15), 2.0, 2.0, true, 4.0 }, WiredFirst, SheetKey,
                new V("CD1721AD-8F34-4EC6-AC64-D7420113019B", new[] { 0, 1, 2, 3, 4 }),
                new V("F17CDA80-0168-4E3F-9AAA-26B6B76EB17D", same),
                new V("2EFE23F8-E407-4370-976A-AF8C1A441229", same),
                new V("70AE26CC-B96A-4DF4-9952-C21C3A8EF64B", same),
                new V("3C9E1B24-7A56-4D8E-B3F1-5E7A9C2D4881", same),
                new V("B6D3F2A8-4C1E-4E7B-9A05-7F2C8D1E3B64", same));

            // 0.9 cannot unjoin edges any more: it says so instead of ignoring them silently.
            var v09 = Host.Emit("70AE26CC-B96A-4DF4-9952-C21C3A8EF64B");
            Host.Set(v09, 0, SurfaceModels.L(10, 20, 15));
            Host.Set(v09, 1, 2.0);
            Host.Set(v09, 2, 2.0);
            Host.Set(v09, 8, 0);
            Host.Solve(v09);
            Assert.Contains(Host.Warnings(v09), w => w.StartsWith("Unjoin Edges is ignored"));
        }

        // C4 and C6: Non-Manifold Flange 0.6 → current (From Start/End become Inset Start/End, Flip moves up) gives the
        // same flange on the plate's far edge; Bend Relief Options → Edge Relief Options gives the same options.
        [Fact]
        public void FlangeAndReliefOptions_UpgradeToTheCurrentComponents()
        {
            var plate = SurfaceModels.Rectangle(10, 20);
            Chain(new object[] { plate, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0)), 5.0, Math.PI / 2, 1.0, 2.0, true }, WiredFirst,
                g => BoxKey(g) + $" A {SurfaceModels.Area((Brep)g):F3}",
                new V("56E2D672-1682-44F9-BD01-1460CD63ED33", new[] { 0, 1, 2, 3, 4, 5, 6 }),
                new V("081159D2-3BFE-47BA-A6D1-199CEC1D6793", new[] { 0, 1, 2, 3, 5, 6, 4 }));

            var all = new[] { 0, 1, 2, 3, 4 };
            Chain(new object[] { 2, 0.8, 1.0, 0.5, 1.5 }, WiredFirst,
                g => g is EdgeReliefOptions o ? $"{o.Shape} {o.Width} {o.Setback} {o.InnerExtension} {o.CircleRadius} {o.Depth}" : null,
                new V("094E4C68-1FA2-48D1-9536-66DBC57CA51F", all),
                new V("41781CE8-2E36-4248-B458-BD96C5E801F9", all));

            // The old flange's angle typed in degrees (90) stands the flange up before and after the upgrade.
            var old = Host.Emit("56E2D672-1682-44F9-BD01-1460CD63ED33");
            var doc = old.OnPingDocument();
            foreach (var (input, value) in new (int, object)[] { (0, plate), (1, SurfaceModels.EdgeAt(plate, new Point3d(5, 20, 0))), (2, 6.0), (3, 90.0) }) Host.Set(old, input, value);
            ((Param_Number)old.Params.Input[3]).UseDegrees = true;
            var target = Target(doc, old.Params.Output[0]);
            doc.NewSolution(true);
            var standing = BoxKey(Data(target).Single().ScriptVariable());
            Assert.Equal("0.000 20.000 0.000 10.000 20.000 6.000", standing);
            Host.Server.UpgradeComponents(doc);
            doc.NewSolution(true);
            Assert.Equal(new Guid("081159D2-3BFE-47BA-A6D1-199CEC1D6793"), GH_Document.TopLevel(target.Sources.Single()).ComponentGuid);
            Assert.Equal(standing, BoxKey(Data(target).Single().ScriptVariable()));
        }

        // Corner Relief Options 1.0 and its beta, wired into Non-Manifold To Sheet on the box corner (root the
        // wall), upgrade to the current component with the wire and the beta's values on inputs 0-5; the sheet is then
        // the one the current component gives with those values.
        [Fact]
        public void CornerReliefOptions_UpgradeToTheCurrentComponent()
        {
            var seam = new LineCurve(new Point3d(0, 0, 0), new Point3d(20, 20, 0));
            foreach (var (id, values) in new[] { ("57219D0A-1F15-4C65-95EB-C91A537893FD", new object[] { 1, 0.5 }),
                                                 ("3C4E2B7A-9D51-4F0E-8B6C-2A7D1E5F9C31", new object[] { seam, false, null, 1.0, null, 0.0, true }) })
            {
                var doc = new GH_Document();
                bool beta = values.Length > 2;
                IGH_Component Sheet(string options, int count)
                {
                    var sheet = Host.Emit("B6D3F2A8-4C1E-4E7B-9A05-7F2C8D1E3B64", doc);
                    foreach (var (input, value) in new (int, object)[] { (0, SurfaceModels.BoxCorner()), (1, 2.0), (2, 2.0), (8, 1) }) Host.Set(sheet, input, value);
                    var o = Host.Emit(options, doc);
                    for (int i = 0; i < count; i++) if (values[i] != null) Host.Set(o, i, values[i]);
                    Host.Wire(o, 0, sheet, 7);
                    return sheet;
                }
                var upgraded = Sheet(id, values.Length);
                var twin = Sheet("CD805AB4-6569-4F0C-AD15-672F28257030", beta ? 6 : 0);
                doc.NewSolution(true);
                var old = (IGH_Component)GH_Document.TopLevel(upgraded.Params.Input[7].Sources.Single());
                Assert.Empty(Host.Errors(old));
                Assert.Equal(beta, Host.Out1<CornerReliefOptions>(old, 0).Automatic); // the beta's when asked, never the 1.0's

                Host.Server.UpgradeComponents(doc);
                doc.NewSolution(true);
                var current = (IGH_Component)GH_Document.TopLevel(upgraded.Params.Input[7].Sources.Single());
                Assert.Equal(new Guid("CD805AB4-6569-4F0C-AD15-672F28257030"), current.ComponentGuid);
                for (int i = 0; i < 6 && beta; i++)
                    Assert.Equal(values[i]?.ToString() ?? "", string.Join(",", Stored(current.Params.Input[i]).AllData(true).Select(g => g.ScriptVariable())));
                string Result(IGH_Component c) => string.Join("; ", Host.Out<Nesting.Sheet>(c, 0).Select(SheetKey).Concat(Host.Errors(c)));
                Assert.Equal(Result(twin), Result(upgraded));
            }
        }

        // Unroller 0.7 → before Analytic → V2 → before Finish → current: the L sheet with a K-factor, Back Side Up
        // (which 0.7 lacks: its Thicken moves from input 2 to 3) and Thicken unrolls alike; Unroll Result moves from output 3 to 5.
        [Fact]
        public void Unroller_UpgradesToTheCurrentComponent()
        {
            var pts = Geometry.SheetFrom(Geometry.LPolyline());
            var same = new[] { 0, 1, 2, 3 };
            Chain(new object[] { pts.Params.Output[0], 0.45, true, true }, WiredFirst,
                g => g is Brep b ? BoxKey(b) : g is Core.Unroller.UnrollerResult r ? BoxKey(r.GetOffsetOutcome(false).Brep) : null,
                new V("dbe01e61-39db-4e45-8340-a81629e4a432", new[] { 0, 1, -1, 2 }, 0, 3),
                new V("0119E026-2E8A-49B2-9899-F5486A3ADCBE", same, 0, 3),
                new V("4F8E2B1C-7A3D-4D9E-9C6F-2A1B3C4D5E6F", same, 0, 3),
                new V("7B3A5C9E-1D64-4E27-B8F0-3C5A9E6D204B", same, 0, 3),
                new V("3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA", same, 0, 5));
        }

        // Sheet Properties before Nesting and before Grain → before Flip → current: the properties wired to the L
        // sheet carry over, and Spacing and Grain move from inputs 8 and 9 to 7 and 8 when Allow Flip goes.
        [Fact]
        public void SheetProperties_UpgradesToTheCurrentComponent()
        {
            var pts = Geometry.SheetFrom(Geometry.LPolyline());
            Func<object, string> key = g => g is Nesting.Sheet s ? $"{SheetKey(s)} {s.Metadata}" : g?.ToString();
            int[] Ports(int spacing, int grain) => Enumerable.Range(0, 7).Concat(new[] { spacing, grain }).ToArray();
            V Version(string id, int spacing, int grain) => new V(id, Ports(spacing, grain), Ports(spacing, grain));
            Chain(new object[] { pts.Params.Output[0], "Steel", 3, "Bracket", "P-1", "Paint", "Raw", 4.0, new Vector3d(0, 1, 0) }, Enumerable.Repeat(true, 9).ToArray(), key,
                Version("7B3D91E4-06AC-4F52-9D18-C4A7E5028B6F", -1, -1),
                Version("2E5C81B7-4A93-4D06-BF17-6C0A8E32D95F", 8, -1),
                Version("896DE655-FE36-41CC-BADB-D5DFDD3534C5", 8, 9),
                Version("625D3143-1764-41EE-A712-E49A1E9B87EF", 7, 8));
        }

        // Nest Parts 1.0 → with outputs → before Flip → current, and before Grain → before Flip: the parts nest on
        // the stock with the gap and margin as the current component nests them; Info moves from output 3 to 4.
        [Fact]
        public void NestParts_UpgradesToTheCurrentComponent()
        {
            var parts = new object[] { Rect(0, 0, 100, 50), Rect(0, 0, 60, 40) };
            Func<object, string> key = g => g is Curve c ? BoxKey(c) : g?.ToString();
            Chain(new object[] { parts, new Rectangle3d(Plane.WorldXY, 400, 300), 5.0, 10.0 }, WiredFirst, key,
                new V("8B4F0E73-5A91-4C2E-B7D4-31F8A6590DE2", new[] { 0, 2, 5, 6 }, 0, 3),
                new V("2F7C1A64-9D3E-4B85-A0C6-5E42B98D7F10", new[] { 0, 2, 5, 6 }, 0, 3),
                new V("D4E82B1A-3C67-49F0-8A25-1E9B6F0C7D34", new[] { 0, 1, 3, 4 }, 0, 4),
                new V("9A6C3E17-5B42-4D8F-A1E0-6C27F4B93D58", new[] { 0, 1, 3, 4 }, 0, 4),
                new V("B170E51C-9311-4FEA-9A00-81AA570B2F3B", new[] { 0, 1, 3, 4 }, 0, 4));
        }

        // Sheet Converter → Manifold To Sheet 0.5, as far as that chain goes. Sheep Migration takes the older
        // plug-in's Manifold To Sheet (a stand-in with its GUID) there as well, with its wires.
        [Fact]
        public void ManifoldToSheet_UpgradesAndMigratesToVersion0_5()
        {
            const string version0_5 = "1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D";
            var inputs = new object[] { Geometry.SheetOf(Geometry.LPolyline()).Brep, 4, false };
            var all = new[] { 0, 1, 2 };
            Chain(inputs, new[] { true, false, false }, SheetKey,
                new V("ce1b508d-3445-46b8-8675-0e9a86c6d317", all),
                new V(version0_5, all));

            var doc = new GH_Document();
            var sources = inputs.Select(v => Source(doc, v)).ToList();
            var targets = new IGH_Component[] { new OlderManifoldToSheet(), Host.Emit(version0_5, doc) }.Select(c =>
            {
                doc.AddObject(c, false);
                for (int i = 0; i < 3; i++) c.Params.Input[i].AddSource(sources[i]);
                return Target(doc, c.Params.Output[0]);
            }).ToList();
            var migration = Host.Emit("2FA1E5B4-F03B-447E-8AA8-C8638874315D", doc);
            Assert.Equal("Found 1 old components to migrate:\nSheet: 1", migration.Message);
            var button = doc.Objects.OfType<GH_ButtonObject>().Single();
            button.ButtonDown = true;
            doc.NewSolution(true);
            button.ButtonDown = false;
            doc.NewSolution(true);

            Assert.DoesNotContain(doc.Objects, o => o is OlderManifoldToSheet);
            var migrated = (IGH_Component)GH_Document.TopLevel(targets[0].Sources.Single());
            Assert.Equal(new Guid(version0_5), migrated.ComponentGuid);
            Assert.Equal(sources, migrated.Params.Input.Select(p => p.Sources.Single()));
            Assert.Equal(SheetKey(Data(targets[1]).Single().ScriptVariable()), SheetKey(Data(targets[0]).Single().ScriptVariable()));
        }

        /// <summary>Stands in for Manifold To Sheet of the plug-in's forerunner, which a definition of that time holds.</summary>
        private class OlderManifoldToSheet : GH_Component
        {
            public OlderManifoldToSheet() : base("Manifold To Sheet", "MTS", "", "GalneVio", "Creation") { }
            public override Guid ComponentGuid => new Guid("4c91aaee-69f0-4968-8cd6-7a5c003015d2");
            protected override void RegisterInputParams(GH_InputParamManager pManager)
            {
                pManager.AddBrepParameter("Brep", "B", "", GH_ParamAccess.item);
                pManager.AddIntegerParameter("Root Face Index", "RFI", "", GH_ParamAccess.item);
                pManager.AddBooleanParameter("Merge Coplanar Faces", "MCF", "", GH_ParamAccess.item);
            }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddGenericParameter("Sheet", "S", "", GH_ParamAccess.item);
            protected override void SolveInstance(IGH_DataAccess DA) { }
        }

        // Sheep Tolerance → Set Tolerances: the typed-in angle in radians becomes degrees, the wired absolute
        // tolerance moves from input 2 to 1, and the status is what Set Tolerances gives for the same tolerances.
        [Fact]
        public void SheepTolerance_UpgradesToSetTolerancesInDegrees()
        {
            var old = Host.Emit("D00FC8DA-3B05-40FD-AADC-4DCC0B57FC6D");
            var doc = old.OnPingDocument();
            var fresh = Host.Emit("EFDEDB98-D067-4439-8A63-F5597CB98AC3");
            try
            {
                Host.Set(old, 0, 3 * Math.PI / 180);
                Host.Set(old, 1, 3.0);
                var absolute = Source(doc, 0.01);
                old.Params.Input[2].AddSource(absolute);
                var target = Target(doc, old.Params.Output[0]);
                doc.NewSolution(true);
                Assert.Empty(Host.Errors(old));
                Assert.Equal(0.01, Common.UnitSettings.AbsoluteTolerance(), 12);

                Host.Server.UpgradeComponents(doc);
                var upgraded = (IGH_Component)GH_Document.TopLevel(target.Sources.Single());
                Assert.Equal(fresh.ComponentGuid, upgraded.ComponentGuid);
                Assert.Same(absolute, upgraded.Params.Input[1].Sources.Single());
                Assert.Equal(3.0, (double)Stored(upgraded.Params.Input[0]).AllData(true).Single().ScriptVariable(), 9);
                doc.NewSolution(true);

                Host.Set(fresh, 0, 3.0);
                Host.Set(fresh, 1, 0.01);
                Host.Solve(fresh);
                Assert.Equal(Host.Out1<string>(fresh, 0), Data(target).Single().ScriptVariable());
            }
            finally
            {
                foreach (var c in new[] { fresh }.Concat(doc.Objects.OfType<IGH_Component>().ToList())) c.OnPingDocument().RemoveObject(c, false);
            }
        }

        // Obsolete components that no upgrader replaces still solve: Polyline To Sheet 0.4 and its radians copy make the
        // L sheet with its angle in radians, Edge Relief Options 1.0 reads 0 as automatic, and Set Tolerances in radians
        // sets the angle in radians.
        [Fact]
        public void ObsoleteComponentsWithoutAnUpgrader_StillSolve()
        {
            var pts = new[] { "12e846e1-0acb-4815-9d62-c87e1c1d938e", "E9FDF3AA-B321-4B76-A945-4826513B24E5" }.Select(id =>
            {
                var c = Host.Emit(id);
                Host.Set(c, 0, Geometry.LPolyline());
                Host.Set(c, 1, 2.0);
                Host.Set(c, 2, 2.0);
                Host.Set(c, 4, 50.0);
                Host.Solve(c);
                return c;
            }).ToList();
            Assert.All(pts, c => Assert.Equal(2, Host.Out1<Nesting.Sheet>(c, 0).NumberOfFlanges));
            Assert.All(pts, c => Assert.Equal(Math.PI / 2, Math.Abs(Host.Out1<double>(c, 1)), 9));

            var edge = Host.Emit("E0344C08-4218-4BDA-976F-7EABB190DBC6");
            Host.Set(edge, 0, 1);
            Host.Solve(edge);
            var o = Host.Out1<EdgeReliefOptions>(edge, 0);
            Assert.Equal((EdgeReliefShape.Filleted, (double?)null, (double?)null), (o.Shape, o.Width, o.Setback));

            var tolerance = Host.Emit("3C7E9A15-6B24-4E88-9D0F-5A1C82B7E436");
            Host.Set(tolerance, 0, 0.05);
            Host.Solve(tolerance);
            try { Assert.Equal(0.05, Common.UnitSettings.AngleTolerance(), 12); }
            finally { tolerance.OnPingDocument().RemoveObject(tolerance, false); }
        }

        private static Curve Rect(double x, double y, double w, double h) => new PolylineCurve(new[] {
            new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0), new Point3d(x, y + h, 0), new Point3d(x, y, 0) });
    }
}
