// Stand-in for Grasshopper (not the real library): the data access a component's SolveInstance
// reads its inputs from and writes its outputs to, one iteration at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        void IncrementIteration();
        void DisableGapLogic();
        void DisableGapLogic(int index);
        GH_Path ParameterTargetPath(int index);
        int ParameterTargetIndex(int index);
        void AbortComponentSolution();
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool BlitData<Q>(int index, GH_Structure<Q> tree, bool duplicate) where Q : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(int index, object data, int offset);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(int index, IEnumerable data, int offset);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
        List<T> Util_RemoveNullRefs<T>(List<T> list);
        int Util_CountNullRefs<T>(List<T> list);
        int Util_CountNonNullRefs<T>(List<T> list);
        bool Util_EnsureNonNullCount<T>(List<T> list, int count);
        int Util_FirstNonNullItem<T>(List<T> list);
    }

    /// <summary>
    /// Iterates the way the inputs' access implies: branch by branch (the input with the most
    /// branches leads, the others repeat their last branch), and within a branch once per item of
    /// the longest item-access input (shorter ones repeat their last item). List inputs see the
    /// whole branch, tree inputs the whole tree.
    /// </summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        private readonly IList<GH_Path> _paths;
        private int _branch, _item, _count;
        private bool _aborted;

        internal GH_DataAccess(GH_Component owner)
        {
            _owner = owner;
            var lead = owner.Params.Input.Where(p => p.Access != GH_ParamAccess.tree)
                .OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            _paths = lead != null && lead.VolatileData.PathCount > 0 ? lead.VolatileData.Paths : new List<GH_Path> { new GH_Path(0) };
        }

        internal void Run(Action<IGH_DataAccess> solve)
        {
            for (_branch = 0; _branch < _paths.Count && !_aborted; _branch++)
            {
                _count = 1;
                foreach (var p in _owner.Params.Input.Where(p => p.Access == GH_ParamAccess.item))
                    _count = Math.Max(_count, Branch(p).Count);
                for (_item = 0; _item < _count && !_aborted; _item++)
                {
                    solve(this);
                    Iteration++;
                }
            }
        }

        private IList Branch(IGH_Param p)
        {
            var paths = p.VolatileData.Paths;
            if (paths.Count == 0) return new List<IGH_Goo>();
            return p.VolatileData.get_Branch(paths[Math.Min(_branch, paths.Count - 1)]);
        }

        private int In(string name) => _owner.Params.IndexOfInputParam(name);
        private int Out(string name) => _owner.Params.IndexOfOutputParam(name);

        private bool Convert<T>(object goo, out T value)
        {
            value = default;
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (GH_Convert.ToType(goo, typeof(T), out var r)) { value = (T)r; return true; }
            var name = goo is IGH_Goo g ? g.TypeName : goo.GetType().Name;
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {name} » {typeof(T).Name}");
            return false;
        }

        public int Iteration { get; private set; }
        public void IncrementIteration() => Iteration++;
        /// <summary>
        /// In this stub both overloads do nothing, unlike Grasshopper, where disabling gap logic
        /// stops outputs from being padded for missing data.
        /// </summary>
        public void DisableGapLogic() { }
        public void DisableGapLogic(int index) { }
        public void AbortComponentSolution() => _aborted = true;

        public GH_Path ParameterTargetPath(int index)
        {
            var path = _paths[_branch];
            return _owner.Params.Output[index].Access == GH_ParamAccess.list && _count > 1 ? path.AppendElement(_item) : path;
        }

        public int ParameterTargetIndex(int index) => _item;

        public bool GetData<T>(int index, ref T destination)
        {
            var b = Branch(_owner.Params.Input[index]);
            if (b.Count == 0 || !Convert(b[Math.Min(_item, b.Count - 1)], out T v)) return false;
            destination = v;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(In(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            var b = Branch(_owner.Params.Input[index]);
            foreach (var g in b)
            {
                if (g == null) { if (!typeof(T).IsValueType) list.Add(default); }
                else if (Convert(g, out T v)) list.Add(v);
            }
            return b.Count > 0;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(In(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var data = _owner.Params.Input[index].VolatileData;
            tree = data as GH_Structure<T>;
            if (tree != null) return true;
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var g in data.get_Branch(path))
                    if (g == null) branch.Add(default);
                    else if (Convert(g, out T v)) branch.Add(v);
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(In(name), out tree);

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            ((IGH_ParamData)_owner.Params.Output[index]).AddData(data, ParameterTargetPath(index));
            return true;
        }

        /// <summary>
        /// In this stub the offset is ignored, unlike Grasshopper, which uses it to shift the
        /// target path.
        /// </summary>
        public bool SetData(int index, object data, int offset) => SetData(index, data);
        public bool SetData(string name, object data) => SetData(Out(name), data);

        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            var p = (IGH_ParamData)_owner.Params.Output[index];
            var path = ParameterTargetPath(index);
            p.EnsurePath(path);
            if (data != null) foreach (var d in data) p.AddData(d, path);
            return true;
        }

        /// <summary>
        /// In this stub the offset is ignored, unlike Grasshopper, which uses it to shift the
        /// target path.
        /// </summary>
        public bool SetDataList(int index, IEnumerable data, int offset) => SetDataList(index, data);
        public bool SetDataList(string name, IEnumerable data) => SetDataList(Out(name), data);

        private bool SetTree(int index, IList<GH_Path> paths, Func<GH_Path, IList> branch)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            var p = (IGH_ParamData)_owner.Params.Output[index];
            foreach (var path in paths)
            {
                p.EnsurePath(path);
                foreach (var d in branch(path)) p.AddData(d, path);
            }
            return true;
        }

        public bool SetDataTree(int index, IGH_DataTree tree) => tree != null && SetTree(index, tree.Paths, tree.get_Branch);
        public bool SetDataTree(int index, IGH_Structure tree) => tree != null && SetTree(index, tree.Paths, tree.get_Branch);
        public bool BlitData<Q>(int index, GH_Structure<Q> tree, bool duplicate) where Q : IGH_Goo =>
            SetDataTree(index, duplicate ? tree.Duplicate() : tree);

        public List<T> Util_RemoveNullRefs<T>(List<T> list) => list.Where(x => x != null).ToList();
        public int Util_CountNullRefs<T>(List<T> list) => list.Count(x => x == null);
        public int Util_CountNonNullRefs<T>(List<T> list) => list.Count(x => x != null);
        public bool Util_EnsureNonNullCount<T>(List<T> list, int count) => Util_CountNonNullRefs(list) >= count;
        public int Util_FirstNonNullItem<T>(List<T> list) => list.FindIndex(x => x != null);
    }
}
