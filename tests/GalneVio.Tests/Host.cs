using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace GalneVio.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: GalneVio.dll is loaded once through the component server; a test emits
    /// components by GUID into a document, sets their inputs (persistent data, or a wired source parameter), solves the
    /// document, and reads outputs and runtime messages.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// xUnit runs test classes in parallel, so the first load is guarded by this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool s_loaded;

        public static string PluginPath => Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "GalneVio.dll");

        /// <summary>The host's component server, with the plug-in loaded without load errors.</summary>
        public static GH_ComponentServer Server
        {
            get
            {
                lock (Gate)
                {
                    if (!s_loaded)
                    {
                        // Set before loading, so the assembly is loaded at most once, even when
                        // the load throws.
                        s_loaded = true;
                        Assembly.Load("GalneVio"); // the same assembly the tests compile against
                        Instances.ComponentServer.LoadAssembly(PluginPath);
                        if (Instances.ComponentServer.LoadingExceptions.Count > 0) // the plug-in loads with every component, one class per GUID
                            throw new InvalidOperationException(string.Join("; ", Instances.ComponentServer.LoadingExceptions));
                    }
                }
                return Instances.ComponentServer;
            }
        }

        /// <summary>A new object of the plug-in (by ComponentGuid), placed in doc (a new document, then on the canvas, when null).</summary>
        public static T Emit<T>(Guid id, GH_Document doc = null) where T : class, IGH_DocumentObject
        {
            var obj = Server.EmitObject(id) ?? throw new InvalidOperationException($"No object {id} is loaded");
            // A new document also becomes the active canvas's document, for components that look
            // it up there.
            if (doc == null) Instances.ActiveCanvas.Document = doc = new GH_Document();
            doc.AddObject(obj, false);
            return (T)obj;
        }
        public static IGH_Component Emit(Guid id, GH_Document doc = null) => Emit<IGH_Component>(id, doc);
        public static IGH_Component Emit(string id, GH_Document doc = null) => Emit(new Guid(id), doc);

        /// <summary>Replaces the input's persistent data by the values (each converted as the parameter converts typed-in data), in branch {0}.</summary>
        public static void Set(IGH_Component c, int input, params object[] values)
        {
            var p = c.Params.Input[input];
            // Wires are removed first, so the input reads only the persistent data set here.
            p.RemoveAllSources();
            // SetPersistentData(object[]) is not on IGH_Param, so it is looked up on the
            // parameter's runtime type.
            p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(p, new object[] { values });
        }

        /// <summary>Wires into the input a new generic parameter holding the values, one branch per list given.</summary>
        public static Param_GenericObject Wire(IGH_Component c, int input, params IEnumerable<object>[] branches)
        {
            var src = new Param_GenericObject();
            for (int b = 0; b < branches.Length; b++)
                foreach (var v in branches[b]) src.PersistentData.Append(GH_Convert.ToGoo(v), new GH_Path(b));
            c.OnPingDocument().AddObject(src, false);
            c.Params.Input[input].AddSource(src);
            return src;
        }

        /// <summary>Wires output of one component into input of another (both in the same document).</summary>
        public static void Wire(IGH_Component from, int output, IGH_Component to, int input) =>
            to.Params.Input[input].AddSource(from.Params.Output[output]);

        /// <summary>Solves the whole document the component sits in (every object afresh).</summary>
        public static void Solve(IGH_DocumentObject c) => c.OnPingDocument().NewSolution(true);

        /// <summary>Every item of the output (all branches, in path order) as a T: the goo itself, its value, or its cast.</summary>
        public static List<T> Out<T>(IGH_Component c, int output) =>
            c.Params.Output[output].VolatileData.AllData(false).Select(As<T>).ToList();

        /// <summary>The single item of the output.</summary>
        public static T Out1<T>(IGH_Component c, int output) => Out<T>(c, output).Single();

        /// <summary>The output's branches by path, as "{0;1}".</summary>
        public static Dictionary<string, List<T>> Tree<T>(IGH_Component c, int output)
        {
            var data = c.Params.Output[output].VolatileData;
            // GH_Path.ToString gives keys such as "{0;1}", which the tests compare against.
            return data.Paths.ToDictionary(p => p.ToString(), p => data.get_Branch(p).Cast<IGH_Goo>().Select(As<T>).ToList());
        }

        public static IList<string> Errors(IGH_ActiveObject c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Error);
        public static IList<string> Warnings(IGH_ActiveObject c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
        public static IList<string> Remarks(IGH_ActiveObject c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Remark);

        private static T As<T>(IGH_Goo g)
        {
            // Outputs are read with nulls kept, so a null item becomes default(T) rather than an
            // exception.
            if (g == null) return default(T);
            if (g is T t) return t;
            // ScriptVariable unwraps goo to its plain value, such as the Curve inside curve goo.
            if (g.ScriptVariable() is T v) return v;
            // A cast is tried only after both direct matches have failed.
            if (g.CastTo(out T c)) return c;
            throw new InvalidCastException($"{g.TypeName} ({g}) is not a {typeof(T).Name}");
        }
    }
}
