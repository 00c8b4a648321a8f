using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Xunit;

namespace GalneVio.Tests
{
    // Tiny components for the host's own rules (the server loads them from this assembly in the loading test).
    public class HostAdd : GH_Component
    {
        public HostAdd() : base("Host Add", "Add", "A + B, and the sum of list C", "Test", "Host") { }
        public override Guid ComponentGuid => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0001");
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("C", "C", "", GH_ParamAccess.list);
            pManager[2].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Sum", "S", "", GH_ParamAccess.item);
            pManager.AddNumberParameter("List Sum", "L", "", GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            var c = new List<double>();
            DA.GetData(0, ref a);
            DA.GetData(1, ref b);
            DA.SetData(0, a + b);
            if (DA.GetDataList(2, c)) DA.SetData(1, c.Sum());
        }
    }

    // Same GUID as HostAdd: the server must refuse one of the two.
    public class HostAddCopy : HostAdd { }

    public class HostOldAdd : HostAdd
    {
        public override Guid ComponentGuid => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0002");
    }

    // Upgrades HostOldAdd to HostAdd, moving the wires as the project's upgraders do.
    public class HostAddUpgrader : IGH_UpgradeObject
    {
        public DateTime Version => new DateTime(2024, 1, 1);
        public Guid UpgradeFrom => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0002");
        public Guid UpgradeTo => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0001");
        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            var old = (IGH_Component)target;
            var fresh = new HostAdd();
            document.AddObject(fresh, false);
            fresh.Attributes.Pivot = old.Attributes.Pivot;
            for (int i = 0; i < old.Params.Input.Count; i++)
                foreach (var s in old.Params.Input[i].Sources.ToList()) fresh.Params.Input[i].AddSource(s);
            for (int i = 0; i < old.Params.Output.Count; i++)
                foreach (var r in old.Params.Output[i].Recipients.ToList()) r.AddSource(fresh.Params.Output[i]);
            return fresh;
        }
    }

    public class HostDouble : GH_TaskCapableComponent<double>
    {
        public static int TasksStarted;
        public HostDouble() : base("Host Double", "Dbl", "2 x", "Test", "Host") { }
        public override Guid ComponentGuid => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0003");
        protected override void RegisterInputParams(GH_InputParamManager pManager) => pManager.AddNumberParameter("X", "X", "", GH_ParamAccess.item);
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddNumberParameter("Y", "Y", "", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0;
            if (InPreSolve)
            {
                DA.GetData(0, ref x);
                Interlocked.Increment(ref TasksStarted);
                TaskList.Add(Task.Run(() => 2 * x, CancelToken));
                return;
            }
            if (!GetSolveResults(DA, out double y)) { DA.GetData(0, ref x); y = -1; }
            DA.SetData(0, y);
        }
    }

    public class HostKind : GH_Component
    {
        public HostKind() : base("Host Kind", "Kind", "What a generic input holds", "Test", "Host") { }
        public override Guid ComponentGuid => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0004");
        protected override void RegisterInputParams(GH_InputParamManager pManager) => pManager.AddGenericParameter("G", "G", "", GH_ParamAccess.item);
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddTextParameter("T", "T", "", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var wrapper = new GH_ObjectWrapper();
            if (DA.GetData(0, ref wrapper)) DA.SetData(0, wrapper.ScriptVariable().GetType().Name);
        }
    }

    public class HostTestsInfo : GH_AssemblyInfo
    {
        public override string Name => "Host tests";
        public override Guid Id => new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A00FF");
    }

    public class HostTests
    {
        [Fact]
        public void PluginLoadsWithoutErrors()
        {
            var server = Host.Server;
            Assert.Empty(server.LoadingExceptions);
            Assert.Contains(server.Libraries, l => l.Name == "GalneVio");
        }

        [Fact]
        public void LoadingRegistersEachGuidOnceAndRecordsTheRefusal()
        {
            var server = new GH_ComponentServer();
            Assert.True(server.LoadAssembly(typeof(HostTests).Assembly));
            Assert.False(server.LoadAssembly(typeof(HostTests).Assembly));

            var addGuid = new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0001");
            Assert.Single(server.ObjectProxies, p => p.Guid == addGuid);
            Assert.Single(server.LoadingExceptions, e => e.Contains(addGuid.ToString()));
            Assert.IsType<HostDouble>(server.EmitObject(new Guid("0D9C3B52-6A0E-4C55-9C52-6E7B1F0A0003")));
            Assert.IsType<HostDouble>(server.EmitObject("Host Double"));
            Assert.Single(server.Upgraders.OfType<HostAddUpgrader>());
        }

        [Fact]
        public void ItemsMatchByLongestListAndBranchesByPath()
        {
            var add = new HostAdd();
            new GH_Document().AddObject(add, false);
            Host.Wire(add, 0, new object[] { 1.0, 2, "3" }, new object[] { 4.0 });
            Host.Set(add, 1, 10.0, 20.0);
            Host.Wire(add, 2, new object[] { 1.0, 2.0 }, new object[] { 5.0 });
            Host.Solve(add);

            var sums = Host.Tree<double>(add, 0);
            Assert.Equal(new[] { 11.0, 22.0, 23.0 }, sums["{0}"]);
            Assert.Equal(new[] { 14.0, 24.0 }, sums["{1}"]);
            Assert.Equal(new[] { 3.0, 3.0, 3.0, 5.0, 5.0 }, Host.Out<double>(add, 1));
            Assert.Empty(Host.Errors(add));

            add.Params.Input[0].RemoveAllSources();
            Host.Solve(add);
            Assert.Contains(Host.Warnings(add), w => w.Contains("failed to collect data"));
            Assert.Empty(Host.Out<double>(add, 0));
        }

        [Fact]
        public void GenericInputReadAsWrapperKeepsTypedGooOrThePlainObject()
        {
            var kind = new HostKind();
            new GH_Document().AddObject(kind, false);
            Host.Set(kind, 0, 0.45);
            Host.Solve(kind);
            Assert.Equal("GH_Number", Host.Out1<string>(kind, 0));

            Host.Wire(kind, 0, new object[] { new Version(1, 2) });
            Host.Solve(kind);
            Assert.Equal("Version", Host.Out1<string>(kind, 0));
        }

        [Fact]
        public void TaskCapableComponentStartsTasksThenCollectsThem()
        {
            var dbl = new HostDouble();
            new GH_Document().AddObject(dbl, false);
            Host.Set(dbl, 0, 1.0, 2.5, 4.0);
            HostDouble.TasksStarted = 0;
            Host.Solve(dbl);
            Assert.Equal(3, HostDouble.TasksStarted);
            Assert.Equal(new[] { 2.0, 5.0, 8.0 }, Host.Out<double>(dbl, 0));
        }

        [Fact]
        public void UpgradeReplacesTheObjectAndKeepsItsWires()
        {
            var server = new GH_ComponentServer();
            server.AddProxy(typeof(HostAdd), null);
            server.AddProxy(typeof(HostOldAdd), null);
            server.Upgraders.Add(new HostAddUpgrader());

            var doc = new GH_Document();
            var old = new HostOldAdd();
            var next = new HostAdd();
            doc.AddObject(old, false);
            doc.AddObject(next, false);
            Host.Wire(old, 0, new object[] { 2.0 });
            Host.Wire(old, 0, next, 0);

            Assert.Equal(1, server.UpgradeComponents(doc));
            Assert.DoesNotContain(old, doc.Objects);
            var fresh = doc.Objects.OfType<HostAdd>().Single(o => o.GetType() == typeof(HostAdd) && o != next);
            Assert.Equal(fresh.Params.Output[0], next.Params.Input[0].Sources.Single());
            doc.NewSolution(true);
            Assert.Equal(2.0, Host.Out1<double>(next, 0));
        }
    }
}
