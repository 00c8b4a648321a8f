// Stand-in for Grasshopper (the host program): plug-in loading (GH_AssemblyInfo, component server), emitting objects, and Upgrade Components. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel
{
    /// <summary>Describes a plug-in assembly; each plug-in has one public subclass.</summary>
    public abstract partial class GH_AssemblyInfo
    {
        public virtual string Name => Assembly?.GetName().Name ?? "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string Version => Assembly?.GetName().Version?.ToString() ?? "";
        public virtual string AuthorName => "";
        public Assembly Assembly => GetType().Assembly;
        public string Location => Assembly.Location;
    }

    /// <summary>Maps objects saved under an old ComponentGuid to a new object (Upgrade Components).</summary>
    public interface IGH_UpgradeObject
    {
        DateTime Version { get; }
        Guid UpgradeFrom { get; }
        Guid UpgradeTo { get; }
        IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document);
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        Type Type { get; }
        IGH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        GH_AssemblyInfo Library { get; }
        IGH_DocumentObject CreateInstance();
    }

    internal sealed partial class GH_ObjectProxy : IGH_ObjectProxy
    {
        internal GH_ObjectProxy(IGH_DocumentObject sample, GH_AssemblyInfo library)
        {
            Guid = sample.ComponentGuid;
            Type = sample.GetType();
            Desc = new GH_InstanceDescription(sample);
            Exposure = sample.Exposure;
            Library = library;
        }
        public Guid Guid { get; }
        public Type Type { get; }
        public IGH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; }
        public GH_AssemblyInfo Library { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
        public override string ToString() => $"{Desc.Name} {{{Guid}}} ({Type.FullName})";
    }

    public partial class GH_ComponentServer
    {
        private readonly Dictionary<Guid, IGH_ObjectProxy> m_proxies = new Dictionary<Guid, IGH_ObjectProxy>();

        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();
        public IEnumerable<IGH_ObjectProxy> ObjectProxies => m_proxies.Values;
        public List<IGH_UpgradeObject> Upgraders { get; } = new List<IGH_UpgradeObject>();
        /// <summary>Every problem met while loading: types that failed to load or construct, duplicate GUIDs, a missing GH_AssemblyInfo.</summary>
        public List<string> LoadingExceptions { get; } = new List<string>();

        /// <summary>Loads the plug-in assembly at path (the one already in the process when its identity is loaded).</summary>
        public bool LoadAssembly(string path)
        {
            var full = Path.GetFullPath(path);
            Assembly asm;
            try
            {
                var name = AssemblyName.GetAssemblyName(full);
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName) ?? Assembly.LoadFrom(full);
            }
            catch (Exception e)
            {
                LoadingExceptions.Add($"{full}: {e.Message}");
                return false;
            }
            return LoadAssembly(asm);
        }

        /// <summary>
        /// Registers the assembly's GH_AssemblyInfo, every public non-abstract IGH_DocumentObject type with a
        /// parameterless constructor, and every IGH_UpgradeObject. A type whose ComponentGuid is already loaded is
        /// refused (a loading exception). False when the assembly is already loaded.
        /// </summary>
        public bool LoadAssembly(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
                foreach (var le in e.LoaderExceptions.Distinct()) LoadingExceptions.Add($"{asm.GetName().Name}: {le.Message}");
            }
            types = types.Where(t => t.IsVisible && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null).ToArray();

            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
            GH_AssemblyInfo info = null;
            if (infoType == null) LoadingExceptions.Add($"{asm.GetName().Name}: no GH_AssemblyInfo");
            else
            {
                info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);
                if (Libraries.Any(l => l.Id == info.Id || l.Assembly == asm))
                {
                    LoadingExceptions.Add($"{info.Name}: a library with Id {info.Id} is already loaded");
                    return false;
                }
                Libraries.Add(info);
            }

            foreach (var t in types)
            {
                if (typeof(IGH_DocumentObject).IsAssignableFrom(t)) AddProxy(t, info);
                if (typeof(IGH_UpgradeObject).IsAssignableFrom(t))
                {
                    try { Upgraders.Add((IGH_UpgradeObject)Activator.CreateInstance(t)); }
                    catch (Exception e) { LoadingExceptions.Add($"{t.FullName}: {(e.InnerException ?? e).Message}"); }
                }
            }
            return true;
        }

        /// <summary>Registers one object type; refused (false, with a loading exception) when it fails to construct or its GUID is taken.</summary>
        public bool AddProxy(Type type, GH_AssemblyInfo library)
        {
            IGH_DocumentObject sample;
            try { sample = (IGH_DocumentObject)Activator.CreateInstance(type); }
            catch (Exception e)
            {
                LoadingExceptions.Add($"{type.FullName}: {(e.InnerException ?? e).GetType().Name}: {(e.InnerException ?? e).Message}");
                return false;
            }
            if (m_proxies.TryGetValue(sample.ComponentGuid, out var existing))
            {
                LoadingExceptions.Add($"{type.FullName}: ComponentGuid {sample.ComponentGuid} is already used by {existing.Type.FullName}; not loaded");
                return false;
            }
            m_proxies.Add(sample.ComponentGuid, new GH_ObjectProxy(sample, library));
            return true;
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => m_proxies.TryGetValue(id, out var p) ? p : null;
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();

        /// <summary>By name, else nickname; a shown (not hidden) object first.</summary>
        public IGH_DocumentObject EmitObject(string name)
        {
            var matches = m_proxies.Values.Where(p => p.Desc.Name == name).ToList();
            if (matches.Count == 0) matches = m_proxies.Values.Where(p => p.Desc.NickName == name).ToList();
            return (matches.FirstOrDefault(p => p.Exposure != GH_Exposure.hidden) ?? matches.FirstOrDefault())?.CreateInstance();
        }

        /// <summary>
        /// Upgrade Components: every object whose ComponentGuid is some upgrader's UpgradeFrom (the newest such upgrader,
        /// whose UpgradeTo is loaded) is passed to Upgrade; the returned object stays in the document and the old one
        /// leaves it. Repeats until nothing is left to upgrade, so chains run to their end. Returns the number of upgrades.
        /// </summary>
        public int UpgradeComponents(GH_Document document)
        {
            int count = 0;
            for (bool again = true; again;)
            {
                again = false;
                foreach (var obj in document.Objects.ToList())
                {
                    var up = Upgraders.Where(u => u.UpgradeFrom == obj.ComponentGuid && m_proxies.ContainsKey(u.UpgradeTo))
                        .OrderByDescending(u => u.Version).FirstOrDefault();
                    if (up == null || !document.Objects.Contains(obj)) continue;
                    var result = up.Upgrade(obj, document);
                    if (result == null || result == obj) continue;
                    if (!document.Objects.Contains(result)) document.AddObject(result, false);
                    document.RemoveObject(obj, false);
                    if (result is IGH_ActiveObject a) GH_Document.ExpireDownstream(a);
                    count++;
                    again = true;
                }
                if (count > 10000) throw new InvalidOperationException("Upgrade Components does not end (an upgrade cycle)");
            }
            return count;
        }
    }
}

namespace Grasshopper
{
    public static partial class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        /// <summary>The canvas, with an empty document until the host (or a test) sets another.</summary>
        public static GH_Canvas ActiveCanvas { get; set; } = new GH_Canvas(new GH_Document());
    }
}
