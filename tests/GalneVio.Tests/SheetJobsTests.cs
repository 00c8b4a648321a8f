using System;
using System.Linq;
using Nesting;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    public class SheetJobsTests
    {
        private const string ManifoldToSheet = "118c9285-eba4-40dd-b8b3-aedc1002bea5";
        private const string Explode = "8E1B67AF-896D-4102-ABF4-A684A9CA8669";
        private const string ToNM = "F890AEDF-7697-4FFD-9860-C66C5EB9B803";
        private const string Debug = "9C6CAB2D-4E5F-4F3B-AD82-3B3D3B3D3B3D";

        static void P(string s) => Console.WriteLine(s);

        [Fact]
        public void Explore()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            Host.Solve(l);
            var sheet = Host.Out1<Sheet>(l, 0);
            for (int i = 0; i < sheet.Brep.Faces.Count; i++) P($"face {i} {sheet.GetFaceNodes()[i].GetType().Name} area {AreaMassProperties.Compute(sheet.Brep.Faces[i]).Area:F1} marked {sheet.GetFaceNodes()[i].GetMarked()} grp {sheet.GetFaceNodes()[i].GetGroupId()}");
            var ex = Geometry.Downstream(l, Explode);
            var nm = Geometry.Downstream(l, ToNM);
            Host.Solve(ex);
            P("explode " + string.Join(",", Enumerable.Range(0, 7).Select(i => Host.Out<Brep>(ex, i).Count)) + string.Join("|", Host.Errors(ex)));
            P("nm errors " + string.Join("|", Host.Errors(nm)));
            var b = Host.Out<Brep>(nm, 0).FirstOrDefault();
            if (b != null) P($"nm faces {b.Faces.Count} solid {b.IsSolid} area {AreaMassProperties.Compute(b).Area} bb {b.GetBoundingBox(true)}");

            var mts = Host.Emit(ManifoldToSheet);
            Host.Set(mts, 0, sheet.Brep);
            Host.Set(mts, 1, 3);
            Host.Solve(mts);
            var s2 = Host.Out1<Sheet>(mts, 0);
            P($"rf3 -> root {s2.RootFaceIndex} marked {s2.GetRootFace()?.GetIndex()}");
            Host.Set(mts, 1, -1);
            Host.Solve(mts);
            s2 = Host.Out1<Sheet>(mts, 0);
            P($"rf-1 -> root {s2.RootFaceIndex} marked {s2.GetRootFace()?.GetIndex()}");
            Host.Set(mts, 0, SurfaceModels.Rectangle(100, 50));
            Host.Solve(mts);
            P("open: " + string.Join("|", Host.Errors(mts)) + "/" + string.Join("|", Host.Warnings(mts)));

            var dbg = Host.Emit(Debug);
            Host.Set(dbg, 0, sheet.Brep);
            Host.Solve(dbg);
            P("dbg ok: [" + Host.Out1<string>(dbg, 0) + "] " + Host.Out1<string>(dbg, 1).Length);
            Try(dbg, "rod", Extrusion.Create(new Circle(Plane.WorldXY, 10).ToNurbsCurve(), 50, true).ToBrep());
            var d = Curve.JoinCurves(new Curve[] { new Arc(new Point3d(-10, 0, 0), new Point3d(0, 10, 0), new Point3d(10, 0, 0)).ToNurbsCurve(), new LineCurve(new Point3d(10, 0, 0), new Point3d(-10, 0, 0)) })[0];
            Try(dbg, "half", Extrusion.Create(d, 50, true).ToBrep());
            var cube = Extrusion.Create(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 50, 0), new Point3d(0, 50, 0), new Point3d(0, 0, 0) }), 50, true).ToBrep();
            Try(dbg, "cube", cube);
            var ring = Curve.JoinCurves(new Curve[] { new Arc(new Point3d(0, -10, 0), new Point3d(10, 0, 0), new Point3d(0, 10, 0)).ToNurbsCurve(), new LineCurve(new Point3d(0, 10, 0), new Point3d(0, 5, 0)),
                new Arc(new Point3d(0, 5, 0), new Point3d(5, 0, 0), new Point3d(0, -5, 0)).ToNurbsCurve(), new LineCurve(new Point3d(0, -5, 0), new Point3d(0, -10, 0)) })[0];
            Try(dbg, "halfring", Extrusion.Create(ring, 50, true).ToBrep());
        }

        [Fact]
        public void Explore2()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            var props = Geometry.Downstream(l, "625D3143-1764-41EE-A712-E49A1E9B87EF");
            Host.Wire(props, 1, new object[] { "S235" });
            Host.Wire(props, 2, new object[] { 3 });
            Host.Wire(props, 7, new object[] { 5.0 });
            Host.Wire(props, 8, new object[] { new Vector3d(1, 0, 0) });
            var props2 = Geometry.Downstream(props, "625D3143-1764-41EE-A712-E49A1E9B87EF");
            Host.Solve(props2);
            P("props: " + string.Join(",", Enumerable.Range(0, 9).Select(i => string.Join("/", Host.Out<object>(props2, i)))) + string.Join("|", Host.Errors(props)) + string.Join("|", Host.Errors(props2)));

            var json = Geometry.Downstream(l, "A8F7E123-4D5C-4A1B-9876-1234567890AB");
            var u = Geometry.SheetFrom(Geometry.UPolyline(), 2.5);
            var json2 = Geometry.Downstream(u, "A8F7E123-4D5C-4A1B-9876-1234567890AB");
            Host.Solve(json);
            Host.Solve(json2);
            var j1 = Host.Out1<string>(json, 0);
            P(j1.Substring(0, 600));
            var cmp = Host.Emit("C1D2E345-6F7A-4C3D-B098-34567890CDEF");
            Host.Set(cmp, 0, j1); Host.Set(cmp, 1, j1);
            Host.Solve(cmp);
            P("self: " + Host.Out1<bool>(cmp, 0) + " " + Host.Out1<string>(cmp, 2) + " " + Host.Out1<int>(cmp, 3));
            Host.Set(cmp, 1, Host.Out1<string>(json2, 0));
            Host.Solve(cmp);
            P("other: " + Host.Out1<bool>(cmp, 0) + " " + Host.Out1<int>(cmp, 3) + "\n" + string.Join("\n", Host.Out<string>(cmp, 1)));
            Host.Set(cmp, 1, "{ not json");
            Host.Solve(cmp);
            P("bad: " + string.Join("|", Host.Errors(cmp)));

            var disp = Geometry.Downstream(l, "71877A69-2D68-4F2F-A0CF-DB7D2EF7A0BD");
            Host.Solve(disp);
            P("disp: " + string.Join("|", Host.Errors(disp)) + string.Join("|", Host.Warnings(disp)) + " faces " + Host.Out<Brep>(disp, 0).Count + " inputs " + disp.Params.Input[5].SourceCount);
            var pipe = new Rhino.Display.DisplayPipeline();
            var args = new Grasshopper.Kernel.GH_PreviewArgs(disp.OnPingDocument(), pipe);
            ((Grasshopper.Kernel.IGH_PreviewObject)disp).DrawViewportMeshes(args);
            ((Grasshopper.Kernel.IGH_PreviewObject)disp).DrawViewportWires(args);
            foreach (var c in pipe.Calls) P(c.ToString());
        }

        [Fact]
        public void Explore3()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            var disp = Geometry.Downstream(l, "71877A69-2D68-4F2F-A0CF-DB7D2EF7A0BD");
            Host.Set(disp, 1, 3);
            Host.Set(disp, 2, true);
            Host.Set(disp, 6, 10.0);
            Host.Solve(disp);
            P("disp: " + string.Join("|", Host.Errors(disp)) + string.Join("|", Host.Warnings(disp)) + " faces " + Host.Out<Brep>(disp, 0).Count);
            var pipe = new Rhino.Display.DisplayPipeline();
            var args = new Grasshopper.Kernel.GH_PreviewArgs(disp.OnPingDocument(), pipe);
            ((Grasshopper.Kernel.IGH_PreviewObject)disp).DrawViewportMeshes(args);
            ((Grasshopper.Kernel.IGH_PreviewObject)disp).DrawViewportWires(args);
            foreach (var c in pipe.Calls) P(c.ToString() + " " + (c.Geometry is Line[] ls ? ls.Length + " lines" : ""));
            var lines = (Line[])pipe.CallsOf("Lines").Single().Geometry;
            P(string.Join(" ", lines.Take(12).Select(x => x.From + "->" + x.To)));
            P(string.Join(" ", lines.Where(x => Math.Abs(x.From.Y + 1) < 0.1 && Math.Abs(x.To.Y + 1) < 0.1).Select(x => Math.Round(x.From.Z, 3)).Distinct().OrderBy(z => z)));
            var doc = Rhino.RhinoDoc.ActiveDoc;
            int before = doc.Objects.Count;
            var ids = new System.Collections.Generic.List<Guid>();
            ((Grasshopper.Kernel.IGH_BakeAwareObject)disp).BakeGeometry(doc, ids);
            P("baked " + ids.Count + " doc " + (doc.Objects.Count - before));
        }

        [Fact]
        public void Explore4()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            Host.Solve(l);
            var sheet = Host.Out1<Sheet>(l, 0);
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sheetfx" + Guid.NewGuid().ToString("N"));
            var fx = Host.Emit("E4F5A678-9B0C-4E1F-D210-567890ABCDEF");
            Host.Set(fx, 0, sheet.Brep); Host.Set(fx, 1, "lbracket"); Host.Set(fx, 2, dir);
            Host.Solve(fx);
            P("off: " + Host.Out1<string>(fx, 0) + " | " + Host.Out1<string>(fx, 1) + " exists " + System.IO.Directory.Exists(dir));
            Host.Set(fx, 7, true);
            Host.Solve(fx);
            P("on: " + Host.Out1<string>(fx, 0) + " | " + Host.Out1<string>(fx, 1) + string.Join("|", Host.Errors(fx)));
            P(string.Join(",", System.IO.Directory.GetFiles(dir)));
            P(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "lbracket.json")));
            var f = Rhino.FileIO.File3dm.Read(System.IO.Path.Combine(dir, "lbracket.3dm"));
            P("3dm objs " + f.Objects.Count + " faces " + ((Brep)f.Objects.First().Geometry).Faces.Count);

            // P1
            var goo = new GalneVio.PluginGrasshopper.Components.Params.GH_Sheet(sheet);
            var ar = new GH_IO.Serialization.GH_Archive();
            P("append " + ar.AppendObject(goo, "sheet"));
            var xml = ar.Serialize_Xml();
            var ar2 = new GH_IO.Serialization.GH_Archive(); ar2.Deserialize_Xml(xml);
            var back = new GalneVio.PluginGrasshopper.Components.Params.GH_Sheet();
            P("extract " + ar2.ExtractObject(back, "sheet") + " faces " + back.Value?.GetFaceNodes().Count + " " + string.Join(",", back.Value?.GetFaceNodes().Values.Select(n => n.GetType().Name) ?? new string[0]));
            var param = (Grasshopper.Kernel.IGH_Param)l.Params.Output[0];
            var pipe = new Rhino.Display.DisplayPipeline();
            var args = new Grasshopper.Kernel.GH_PreviewArgs(l.OnPingDocument(), pipe);
            ((Grasshopper.Kernel.IGH_PreviewObject)param).DrawViewportMeshes(args);
            ((Grasshopper.Kernel.IGH_PreviewObject)param).DrawViewportWires(args);
            P("param preview: " + string.Join(";", pipe.Calls.GroupBy(c => c.Kind).Select(g => g.Key + " " + g.Count())));
            var doc = Rhino.RhinoDoc.ActiveDoc;
            int before = doc.Objects.Count;
            var ids = new System.Collections.Generic.List<Guid>();
            ((Grasshopper.Kernel.IGH_BakeAwareObject)param).BakeGeometry(doc, ids);
            P("baked " + ids.Count + " doc " + (doc.Objects.Count - before) + " " + (doc.Objects.FindId(ids[0]).Geometry as Brep)?.Faces.Count);
        }

        [Fact]
        public void Explore5()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            Host.Solve(l);
            var sheet = Host.Out1<Sheet>(l, 0);
            foreach (var g in new[] { "cfb69035-4a52-47ba-b8e6-15fc2789a123", "749498fe-b2ca-40f2-98ca-873b893c6aa1", "4A0F6A29-F575-4A62-9668-227C439B17F0",
                "7B3D91E4-06AC-4F52-9D18-C4A7E5028B6F", "2E5C81B7-4A93-4D06-BF17-6C0A8E32D95F", "896DE655-FE36-41CC-BADB-D5DFDD3534C5",
                "F8EB9E83-B40B-4A81-B635-EA6579A8D065", "954D93D7-9EBB-47E6-8FCE-EB030C39BBF7", "f0995518-1f45-4c28-9bfc-889470484cb2", "9491F805-797E-41B1-98AA-B6B1A01AA86F" })
            {
                var c = Geometry.Downstream(l, g);
                Host.Solve(c);
                P(c.Name + " " + c.GetType().Name + ": E[" + string.Join("|", Host.Errors(c)) + "] W[" + string.Join("|", Host.Warnings(c)) + "] " + string.Join(" ", Enumerable.Range(0, c.Params.Output.Count).Select(i => c.Params.Output[i].NickName + "=" + string.Join("/", Host.Out<object>(c, i).Take(3)) + "#" + Host.Out<object>(c, i).Count)));
            }
            foreach (var g in new[] { "ce1b508d-3445-46b8-8675-0e9a86c6d317", "1E3F3A23-C93B-4FEB-B4E4-0F4BB73C060D" })
            {
                var c = Host.Emit(g);
                Host.Set(c, 0, sheet.Brep);
                Host.Solve(c);
                P(c.Name + " " + c.GetType().Name + ": E[" + string.Join("|", Host.Errors(c)) + "] W[" + string.Join("|", Host.Warnings(c)) + "] " + string.Join(" ", Enumerable.Range(0, c.Params.Output.Count).Select(i => c.Params.Output[i].NickName + "=" + string.Join("/", Host.Out<object>(c, i).Take(3)) + "#" + Host.Out<object>(c, i).Count)));
            }
            foreach (var g in new[] { "12e846e1-0acb-4815-9d62-c87e1c1d938e", "E9FDF3AA-B321-4B76-A945-4826513B24E5" })
            {
                var c = Host.Emit(g);
                Host.Set(c, 0, Geometry.LPolyline()); Host.Set(c, 1, 2.0); Host.Set(c, 2, 2.0); Host.Set(c, 4, 50.0);
                Host.Solve(c);
                P(c.Name + " " + c.GetType().Name + ": E[" + string.Join("|", Host.Errors(c)) + "] W[" + string.Join("|", Host.Warnings(c)) + "] " + string.Join(" ", Enumerable.Range(0, c.Params.Output.Count).Select(i => c.Params.Output[i].NickName + "=" + string.Join("/", Host.Out<object>(c, i).Take(3)) + "#" + Host.Out<object>(c, i).Count)));
            }
            var m = Host.Emit("2FA1E5B4-F03B-447E-8AA8-C8638874315D");
            Host.Solve(m);
            P("migr: " + string.Join("|", Host.Errors(m)) + " objs " + m.OnPingDocument().ObjectCount);
        }

        static void Try(Grasshopper.Kernel.IGH_Component dbg, string name, Brep b)
        {
            Host.Set(dbg, 0, b);
            Host.Solve(dbg);
            P(name + $" solid {b?.IsSolid} faces {b?.Faces.Count}: [" + Host.Out<string>(dbg, 0).FirstOrDefault() + "] " + string.Join("|", Host.Warnings(dbg)) + string.Join("|", Host.Errors(dbg)));
        }
    }
}
