// Stand-in for Grasshopper (the host program): IGH_DataAccess, what SolveInstance reads its inputs from and writes its outputs to. Not the real SDK.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// This stub's interface has only these members. Grasshopper's IGH_DataAccess also has others,
    /// such as DisableGapLogic and AbortComponentSolution, so component code that calls them does
    /// not build against it.
    /// </summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataList(string paramName, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        GH_Path ParameterTargetPath(int paramIndex);
    }

    /// <summary>One iteration's view of a component's data (see GH_Component.Iterations).</summary>
    internal sealed partial class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_owner;
        internal readonly IList[] m_branch;
        internal int m_item, m_iteration;
        internal GH_Path m_path = new GH_Path(0);
        internal bool m_growPath;

        internal GH_DataAccess(GH_Component owner)
        {
            m_owner = owner;
            m_branch = new IList[owner.Params.Input.Count];
        }

        public int Iteration => m_iteration;

        private int InputIndex(string name)
        {
            int i = m_owner.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);
            if (i < 0) throw new ArgumentException($"No input named {name}");
            return i;
        }
        private int OutputIndex(string name)
        {
            int i = m_owner.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);
            if (i < 0) throw new ArgumentException($"No output named {name}");
            return i;
        }

        private bool Cast<T>(int index, IGH_Goo goo, out T value)
        {
            if (GH_Convert.TryCast(goo, out value)) return true;
            m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Invalid cast: {goo.TypeName} » {typeof(T).Name} (input {m_owner.Params.Input[index].NickName})");
            return false;
        }

        /// <summary>This iteration's item (a tree input gives its first item); false when there is none or it does not convert.</summary>
        public bool GetData<T>(int index, ref T destination)
        {
            var branch = m_branch[index] ?? m_owner.Params.Input[index].VolatileData.AllData(false).ToList();
            if (branch.Count == 0) return false;
            var goo = branch[Math.Min(m_item, branch.Count - 1)] as IGH_Goo;
            if (goo == null || !Cast(index, goo, out T value)) return false;
            destination = value;
            return true;
        }
        public bool GetData<T>(string name, ref T destination) => GetData(InputIndex(name), ref destination);

        /// <summary>The whole branch of this iteration, converted; false (list untouched) when it is empty.</summary>
        public bool GetDataList<T>(int index, List<T> list)
        {
            var branch = m_branch[index] ?? m_owner.Params.Input[index].VolatileData.AllData(false).ToList();
            if (branch.Count == 0) return false;
            list.Clear();
            foreach (IGH_Goo goo in branch)
                if (goo != null && Cast(index, goo, out T value)) list.Add(value);
            return true;
        }
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(InputIndex(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            var data = m_owner.Params.Input[index].VolatileData;
            foreach (var path in data.Paths)
            {
                tree.EnsurePath(path);
                foreach (IGH_Goo goo in data.get_Branch(path))
                    if (goo == null) tree.Append(default(T), path);
                    else if (Cast(index, goo, out T value)) tree.Append(value, path);
            }
            return true;
        }

        /// <summary>Item outputs land in the path of this iteration's branch; list outputs of item-driven iterations get their own sub-branch.</summary>
        public GH_Path ParameterTargetPath(int paramIndex) =>
            m_owner.Params.Output[paramIndex].Access == GH_ParamAccess.list && m_growPath ? m_path.AppendElement(m_item) : m_path;

        private IGH_Param Output(int index) => m_owner.Params.Output[index];

        public bool SetData(int paramIndex, object data) => Output(paramIndex).AddVolatileData(ParameterTargetPath(paramIndex), data);
        public bool SetData(string paramName, object data) => SetData(OutputIndex(paramName), data);

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            var p = Output(paramIndex);
            var path = ParameterTargetPath(paramIndex);
            bool ok = true;
            p.VolatileData.EnsurePath(path);
            if (data != null) foreach (var item in data) ok &= p.AddVolatileData(path, item);
            return ok;
        }
        public bool SetDataList(string paramName, IEnumerable data) => SetDataList(OutputIndex(paramName), data);

        public bool SetDataTree(int paramIndex, IGH_Structure tree) => SetBranches(paramIndex, tree.Paths, tree.get_Branch);
        public bool SetDataTree(int paramIndex, IGH_DataTree tree) => SetBranches(paramIndex, tree.Paths, tree.get_Branch);

        private bool SetBranches(int paramIndex, IList<GH_Path> paths, Func<GH_Path, IList> branch)
        {
            var p = Output(paramIndex);
            bool ok = true;
            foreach (var path in paths)
            {
                p.VolatileData.EnsurePath(path);
                foreach (var item in branch(path)) ok &= p.AddVolatileData(path, item);
            }
            return ok;
        }
    }
}
