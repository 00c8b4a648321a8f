/*
 * Loads GalneVio.dll from the program's own folder into the Grasshopper component server, then
 * prints each loaded library, every object proxy and every loading exception. Only if all three
 * component IDs resolve to proxies does it build a document: one curve parameter feeds the sheet
 * component, whose first output feeds the other two. After one full solution it prints, for each
 * component, its runtime messages by level and the volatile data of every output.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

// The host's part: load the plug-in through the component server, list what it offers, then build, solve and print
// one small definition: a polyline into Polyline To Sheet, into Unroller and Sheet Info.
static class Program
{
    static readonly Guid PolylineToSheet = new Guid("7DB3C47C-2A74-480D-B334-C26C3E790428");
    static readonly Guid Unroller = new Guid("3F62D0A8-5B14-4C79-A6E3-90D2B7541CFA");
    static readonly Guid SheetInfo = new Guid("DE194124-5030-498A-BF9D-41AFE13C2788");

    static int Main()
    {
        var server = Instances.ComponentServer;
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalneVio.dll");
        // The path comes from BaseDirectory, so the plug-in must sit next to the executable, not
        // in the working directory.
        server.LoadAssembly(path);
        foreach (var lib in server.Libraries)
            Console.WriteLine($"Plug-in: {lib.Name} {lib.Version} by {lib.AuthorName} ({lib.Id})");
        // Sorting by name and then by the GUID text keeps the listing stable even when two objects
        // share a display name.
        var proxies = server.ObjectProxies.OrderBy(p => p.Desc.Name).ThenBy(p => p.Guid.ToString()).ToList();
        Console.WriteLine($"{proxies.Count} objects found:");
        foreach (var p in proxies)
            Console.WriteLine($"  {p.Desc.Name,-45} {p.Guid}  {p.Type.FullName}{(p.Exposure == GH_Exposure.hidden ? " (hidden)" : "")}");
        Console.WriteLine($"{server.LoadingExceptions.Count} load errors:");
        foreach (var e in server.LoadingExceptions) Console.WriteLine("  " + e);

        // Each ID is tried with EmitObjectProxy, and a null result marks it as missing. If any is
        // missing, Main returns 0 without building a definition, so a partial build still ends
        // with exit code 0.
        var missing = new[] { (PolylineToSheet, "Polyline To Sheet"), (Unroller, "Unroller"), (SheetInfo, "Sheet Info") }
            .Where(c => server.EmitObjectProxy(c.Item1) == null).Select(c => c.Item2).ToList();
        if (missing.Count > 0)
        {
            Console.WriteLine("Not in the build yet, so no definition is solved: " + string.Join(", ", missing));
            return 0;
        }

        var doc = new GH_Document();
        Instances.ActiveCanvas.Document = doc;
        // An L profile in the XY plane: 50 along X, then 30 up Y.
        var profile = new Param_Curve();
        profile.SetPersistentData(new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 30, 0) }));
        doc.AddObject(profile, false);

        var sheet = (IGH_Component)server.EmitObject(PolylineToSheet);
        var unroller = (IGH_Component)server.EmitObject(Unroller);
        var info = (IGH_Component)server.EmitObject(SheetInfo);
        doc.AddObject(sheet, false);
        doc.AddObject(unroller, false);
        doc.AddObject(info, false);

        sheet.Params.Input[0].AddSource(profile);
        ((Param_Number)sheet.Params.Input[1]).SetPersistentData(2.0);   // thickness
        ((Param_Number)sheet.Params.Input[2]).SetPersistentData(2.0);   // bend radius
        ((Param_Number)sheet.Params.Input[4]).SetPersistentData(100.0); // depth
        unroller.Params.Input[0].AddSource(sheet.Params.Output[0]);
        ((Param_GenericObject)unroller.Params.Input[1]).SetPersistentData(0.45); // K-factor
        info.Params.Input[0].AddSource(sheet.Params.Output[0]);

        // NewSolution(true) expires every object first, so all three components recompute from the
        // persistent data set above.
        doc.NewSolution(true);
        foreach (var c in new[] { sheet, unroller, info })
        {
            Console.WriteLine($"{c.Name}:");
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in c.RuntimeMessages(level)) Console.WriteLine($"  [{level}] {m}");
            foreach (var o in c.Params.Output)
                Console.WriteLine($"  {o.Name}: {string.Join(", ", o.VolatileData.AllData(false).Select(g => g?.ToString() ?? "<null>"))}");
        }
        return 0;
    }
}
