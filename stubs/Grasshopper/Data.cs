// Stand-in for Grasshopper (not the real library): data trees - paths, goo structures and the
// scripting DataTree<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}.</summary>
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path() : this(0) { }
        public GH_Path(params int[] indices) { _indices = indices == null ? new int[0] : (int[])indices.Clone(); }

        public int Length => _indices.Length;
        public int[] Indices => (int[])_indices.Clone();

        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is not null && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    public interface IGH_DataTree
    {
        int BranchCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
    }

    /// <summary>Branches of goo kept in path order.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public IList<List<T>> Branches => _branches.Values.ToList();

        public List<T> get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public GH_Path get_Path(int index) => _branches.Keys[index];
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var b)) _branches.Add(path, b = new List<T>());
            return b;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Clear() => _branches.Clear();

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

        public GH_Structure<T> Duplicate()
        {
            var d = new GH_Structure<T>();
            foreach (var kv in _branches) d.AppendRange(kv.Value.Select(g => g == null ? default : (T)g.Duplicate()), kv.Key);
            return d;
        }

        public override string ToString() => $"{PathCount} branches, {DataCount} items";
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    /// <summary>The scripting tree of plain values.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public int BranchCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        IList IGH_DataTree.get_Branch(GH_Path path) => Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var b)) _branches.Add(path, b = new List<T>());
            return b;
        }

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> AllData() => _branches.Values.SelectMany(b => b).ToList();
    }
}
