using System;
using System.Collections.Generic;
using System.Globalization;
using Antlion.Contract;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Antlion.Shell.Panel
{
    /// <summary>
    /// Makes the panel's values arrive through <c>SolveInstance</c>, the same front door the wires
    /// use. Inputs that have a wire keep the wire's value; the panel only fills unwired ones.
    ///
    /// The panel's values come in through one of the component's own inputs, so this is a
    /// reference read, not a new trip. Values are used only when they name this component's id:
    /// it never scans the document, and values aimed at another component are left unused.
    /// </summary>
    internal sealed class PanelIntake : IGH_DataAccess
    {
        private readonly IGH_DataAccess _inner;
        private readonly GH_Component _owner;
        private readonly PanelValues _values;
        private readonly int _selfIndex;

        private PanelIntake(GH_Component owner, IGH_DataAccess inner, PanelValues values, int selfIndex)
        {
            _owner = owner;
            _inner = inner;
            _values = values;
            _selfIndex = selfIndex;
        }

        // One door per component, under the same name the panel uses. Reads the panel's values only
        // when they really came from this component; an unwired panel input leaves the access as it is.
        internal static IGH_DataAccess Wrap(GH_Component owner, IGH_DataAccess da, string portName)
        {
            if (owner == null) return da;

            int idx = -1;
            var inputs = owner.Params.Input;
            for (int i = 0; i < inputs.Count; i++)
                if (string.Equals(inputs[i].Name, portName, StringComparison.Ordinal)) { idx = i; break; }
            // A missing or unwired panel input leaves the original access in place, so the
            // component solves exactly as it would without the panel.
            if (idx < 0 || inputs[idx].SourceCount == 0) return da;

            IGH_Goo goo = null;
            // A failed read or a null item gives nothing to use and is not reported as an error.
            if (!da.GetData(idx, ref goo) || goo == null) return da;
            var vals = goo.ScriptVariable() as PanelValues;
            // Empty panel values would override nothing, so the wrapper is skipped entirely.
            if (vals == null || vals.IsEmpty) return da;

            // Values addressed to some other component are not used here, and the user is told so.
            if (!Guid.TryParse(vals.TargetGuid, out var targeted) || targeted != owner.ComponentGuid)
            {
                // A missing or unparsable target id counts as aimed elsewhere and triggers the
                // same warning.
                string who = string.IsNullOrEmpty(vals.TargetName) ? "another component" : vals.TargetName;
                Say(owner, GH_RuntimeMessageLevel.Warning,
                    "The panel is set up for " + who + ", so nothing from it is used here. " +
                    "Pick " + Diag.CompId(owner) + " in the panel, or use a second panel.");
                return da;
            }

            return new PanelIntake(owner, da, vals, idx);
        }

        // Grasshopper appends an identical runtime message rather than replacing it, so a message
        // raised on every solve must check first or the canvas fills with copies of one sentence.
        private static void Say(GH_Component comp, GH_RuntimeMessageLevel level, string text)
        {
            // The wrapped form is what gets stored, so the duplicate check has to compare against
            // that form.
            string w = Diag.Wrap(text);
            var live = comp.RuntimeMessages(level);
            for (int i = 0; i < live.Count; i++)
                if (live[i] == w) return;
            comp.AddRuntimeMessage(level, w);
        }

        // The panel fills an input only where the wire did not. The panel's own input is never
        // overridable.
        private bool Overridable(int index)
        {
            // Excluding the panel's own input stops the panel's values from being written back
            // over the input that carries them.
            if (index < 0 || index == _selfIndex) return false;
            var inputs = _owner.Params.Input;
            if (index >= inputs.Count) return false;
            // Only an input with no sources can be filled; a single wire always wins.
            return inputs[index].SourceCount == 0;
        }

        private string NameOf(int index) => _owner.Params.Input[index].Name;

        /// <summary>
        /// Unlike GetData, this also requires a non-null panel value, so a null entry never counts
        /// as supplied.
        /// </summary>
        private bool Supplies(int index) =>
            Overridable(index) && _values.TryGet(NameOf(index), out var v) && v != null;

        internal static double LegacyMinC => Units.Norm(90.0, 3.5);

        // On an older component, an unwired value equal to the legacy default cannot be told apart
        // from "no value given", so it is reported as not given.
        internal static bool TryGiven(GH_Component owner, IGH_DataAccess da, int index,
                                      double legacyDefault, out double value)
        {
            value = double.NaN;
            if (owner == null || index < 0 || index >= owner.Params.Input.Count) return false;
            double v = double.NaN;
            // A failed read or a NaN is treated as not given, even when it came from a wire.
            if (!da.GetData(index, ref v) || double.IsNaN(v)) return false;

            bool wired = owner.Params.Input[index].SourceCount > 0;
            bool panel = da is PanelIntake pi && pi.Supplies(index);

            // A panel or wire value always counts as given.
            bool oldAmbiguous = !(owner is AntlionComponent a) || a.BornBefore(AntlionComponent.GenMinCNoDefault);
            // The 1e-9 tolerance absorbs rounding in the stored default; for example, 3.5000000001
            // against 3.5 still counts as not given.
            if (!wired && !panel && oldAmbiguous && Math.Abs(v - legacyDefault) < 1e-9) return false;

            value = v;
            return true;
        }

        private int IndexOf(string name)
        {
            var inputs = _owner.Params.Input;
            for (int i = 0; i < inputs.Count; i++)
                if (string.Equals(inputs[i].Name, name, StringComparison.Ordinal)) return i;
            return -1;
        }

        private static bool Cast<T>(object v, out T result)
        {
            result = default;
            if (v is null) return false;
            // An exact type match is used as it stands, with no conversion.
            if (v is T t) { result = t; return true; }
            var core = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Only these primitive targets are converted; any other type must already match
            // exactly, or the wired value stays.
            if (core != typeof(double) && core != typeof(int) && core != typeof(bool) &&
                core != typeof(string) && core != typeof(long) && core != typeof(float) &&
                core != typeof(decimal)) return false;
            // The invariant culture makes "1.5" read as one and a half whatever the machine's
            // locale; a conversion that throws keeps the wired value.
            try { result = (T)Convert.ChangeType(v, core, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        public bool GetData<T>(int index, ref T destination)
        {
            // The inner read always runs first, so unfilled inputs still get their wire or default
            // value and its result.
            bool wired = _inner.GetData(index, ref destination);
            if (!Overridable(index)) return wired;
            if (!_values.TryGet(NameOf(index), out var v)) return wired;
            if (!Cast<T>(v, out var c)) return wired;
            destination = c;
            // A panel value makes the read succeed even when the inner access found nothing.
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            bool wired = _inner.GetDataList(index, list);
            if (!Overridable(index)) return wired;
            if (!_values.TryGetList(NameOf(index), out var vs) || vs.Count == 0) return wired;
            var conv = new List<T>(vs.Count);
            for (int i = 0; i < vs.Count; i++)
            {
                // One item that cannot be converted discards the whole panel list rather than
                // mixing panel and wired items.
                if (!Cast<T>(vs[i], out var c)) return wired;
                conv.Add(c);
            }
            // The list is replaced rather than appended to, so the inner access's items never
            // survive next to the panel's.
            list.Clear();
            list.AddRange(conv);
            return true;
        }

        // By name, the same rule as by index; a name this component does not have goes to the inner access.
        public bool GetData<T>(string name, ref T destination)
        {
            int i = IndexOf(name);
            return i >= 0 ? GetData(i, ref destination) : _inner.GetData(name, ref destination);
        }

        public bool GetDataList<T>(string name, List<T> list)
        {
            int i = IndexOf(name);
            return i >= 0 ? GetDataList(i, list) : _inner.GetDataList(name, list);
        }

        /// <summary>
        /// Iteration, gap logic, output writes and utilities all pass straight to the wrapped
        /// access; only item and list reads are filled by the panel.
        /// </summary>
        public int Iteration => _inner.Iteration;
        public void IncrementIteration() => _inner.IncrementIteration();
        public void DisableGapLogic() => _inner.DisableGapLogic();
        public void DisableGapLogic(int index) => _inner.DisableGapLogic(index);
        public GH_Path ParameterTargetPath(int index) => _inner.ParameterTargetPath(index);
        public int ParameterTargetIndex(int index) => _inner.ParameterTargetIndex(index);
        public void AbortComponentSolution() => _inner.AbortComponentSolution();

        /// <summary>
        /// Tree reads bypass the panel, so an input read as a tree never receives panel values.
        /// </summary>
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
            => _inner.GetDataTree(index, out tree);
        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo
            => _inner.GetDataTree(name, out tree);
        public bool BlitData<Q>(int index, GH_Structure<Q> tree, bool duplicate) where Q : IGH_Goo
            => _inner.BlitData(index, tree, duplicate);

        public bool SetData(int index, object data) => _inner.SetData(index, data);
        public bool SetData(int index, object data, int offset) => _inner.SetData(index, data, offset);
        public bool SetData(string name, object data) => _inner.SetData(name, data);
        public bool SetDataList(int index, System.Collections.IEnumerable data) => _inner.SetDataList(index, data);
        public bool SetDataList(int index, System.Collections.IEnumerable data, int offset) => _inner.SetDataList(index, data, offset);
        public bool SetDataList(string name, System.Collections.IEnumerable data) => _inner.SetDataList(name, data);
        public bool SetDataTree(int index, IGH_DataTree tree) => _inner.SetDataTree(index, tree);
        public bool SetDataTree(int index, IGH_Structure tree) => _inner.SetDataTree(index, tree);

        public List<T> Util_RemoveNullRefs<T>(List<T> list) => _inner.Util_RemoveNullRefs(list);
        public int Util_CountNullRefs<T>(List<T> list) => _inner.Util_CountNullRefs(list);
        public int Util_CountNonNullRefs<T>(List<T> list) => _inner.Util_CountNonNullRefs(list);
        public bool Util_EnsureNonNullCount<T>(List<T> list, int count) => _inner.Util_EnsureNonNullCount(list, count);
        public int Util_FirstNonNullItem<T>(List<T> list) => _inner.Util_FirstNonNullItem(list);
    }
}
