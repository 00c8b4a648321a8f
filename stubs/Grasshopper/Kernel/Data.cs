// Stand-in for Grasshopper (the host program): data paths, data trees (GH_Structure, DataTree). Not the real SDK.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}; ordered element by element, a prefix first.</summary>
    public partial class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_idx;

        public GH_Path() { m_idx = new int[0]; }
        public GH_Path(int index) { m_idx = new[] { index }; }
        public GH_Path(params int[] args) { m_idx = (int[])args.Clone(); }
        public GH_Path(GH_Path other) { m_idx = (int[])other.m_idx.Clone(); }

        public int Length => m_idx.Length;
        public int[] Indices => (int[])m_idx.Clone();
        public int this[int index] => m_idx[index];

        public GH_Path AppendElement(int index) => new GH_Path(m_idx.Concat(new[] { index }).ToArray());

        public override string ToString() => "{" + string.Join(";", m_idx) + "}";
        public bool Equals(GH_Path other) => other != null && m_idx.SequenceEqual(other.m_idx);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => m_idx.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(m_idx.Length, other.m_idx.Length); i++)
                if (m_idx[i] != other.m_idx[i]) return m_idx[i].CompareTo(other.m_idx[i]);
            return m_idx.Length.CompareTo(other.m_idx.Length);
        }
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        IList EnsurePath(GH_Path path);
        void Clear();
    }

    /// <summary>Branches of goo by path, kept in path order.</summary>
    public partial class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> m_branches = new SortedDictionary<GH_Path, List<T>>();

        public GH_Structure() { }
        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            foreach (var kv in other.m_branches)
                AppendRange(kv.Value.Select(g => shallowCopy || g == null ? g : (T)g.Duplicate()), kv.Key);
        }

        public IList<GH_Path> Paths => m_branches.Keys.ToList();
        public IList<List<T>> Branches => m_branches.Values.ToList();
        public int PathCount => m_branches.Count;
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> get_Branch(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        public List<T> this[GH_Path path] => get_Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var b)) m_branches[new GH_Path(path)] = b = new List<T>();
            return b;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        /// <summary>Appends to the last branch, or to {0} when there is none.</summary>
        public void Append(T data) => Append(data, m_branches.Count == 0 ? new GH_Path(0) : m_branches.Keys.Last());
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, m_branches.Count == 0 ? new GH_Path(0) : m_branches.Keys.Last());
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public IEnumerable<T> AllData(bool skipNulls) => m_branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null);
        public void Clear() => m_branches.Clear();
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);

        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        IList IGH_Structure.EnsurePath(GH_Path path) => EnsurePath(path);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

        public override string ToString() => $"Tree ({PathCount} branches, {DataCount} items)";
    }
}

namespace Grasshopper
{
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        int DataCount { get; }
        IList get_Branch(GH_Path path);
    }

    /// <summary>A tree of plain values (not goo), as scripts and components build it.</summary>
    public partial class DataTree<T> : IGH_DataTree
    {
        /// <summary>
        /// This stub's DataTree has no BranchCount or Branches members. Grasshopper's DataTree has
        /// both, so code that uses them does not build against this stub.
        /// </summary>
        private readonly SortedDictionary<GH_Path, List<T>> m_branches = new SortedDictionary<GH_Path, List<T>>();

        public DataTree() { }

        public IList<GH_Path> Paths => m_branches.Keys.ToList();
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public List<T> Branch(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var b)) m_branches[new GH_Path(path)] = b = new List<T>();
            return b;
        }
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void Add(T data) => Add(data, m_branches.Count == 0 ? new GH_Path(0) : m_branches.Keys.Last());
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, m_branches.Count == 0 ? new GH_Path(0) : m_branches.Keys.Last());
        public List<T> AllData() => m_branches.Values.SelectMany(b => b).ToList();

        IList IGH_DataTree.get_Branch(GH_Path path) => Branch(path);
    }
}
