using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using Antlion.Contract;

namespace Antlion.Shell
{
    // Slider Merge: many sliders drawn as one component, each row driving its own output.
    //
    // Every row shares ONE range and display precision, and every value is stored already
    // clamped and rounded, so the numbers shown, the numbers output to Grasshopper and the
    // numbers saved with the document are all the same value.
    public class AntlionSliderMergeComponent : AntlionComponent, IGH_VariableParameterComponent
    {
        // Shared range and precision. Read() overwrites these from the persisted state.
        private double _min;
        private double _max = 1.0;
        private int _digits = 3;
        private readonly List<double> _values = new List<double> { 0.5 };

        public AntlionSliderMergeComponent()
            : base(
                "Slider Merge",
                "Slider Merge",
                Desc.Wrap(
                "A stack of sliders in one component — each row Dk drives output Rk. "
                + "Zoom in to see the small + and - buttons: the ones beside the sliders add or remove rows, "
                + "the ones on the right add or remove outputs. Double-click a row label to set the range all "
                + "rows share, or double-click a value to type it. Saves wiring a dozen separate sliders "
                + "into per-tier inputs."),
                "Antlion",
                "Util")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // Outputs are DYNAMIC (IGH_VariableParameterComponent): R1 plus any the user adds.
        internal const string OneOutputDesc = "Every row's value as one list. " +
                                               "Add outputs to get one row per output";
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // No inputs: every value comes from the rows.
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // One list output; more are added with the +/- buttons.
            pManager.AddNumberParameter("Rows", "R1", OneOutputDesc, GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                // An empty list is refilled with a single row at the minimum. This keeps the index
                // _values.Count - 1 valid below.
                if (_values.Count == 0) _values.Add(_min);
                // A single output carries every row as one list. With several outputs each
                // takes one row, the last row's value repeating when outputs outnumber rows.
                if (Params.Output.Count == 1) DA.SetDataList(0, _values);
                else for (int i = 0; i < Params.Output.Count; i++)
                    DA.SetData(i, _values[Math.Min(i, _values.Count - 1)]);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {ex.GetType().Name}: {ex.Message}"));
            }
        }

        /// <summary>
        /// The shared merge attributes draw the rows and the +/- buttons that call
        /// <see cref="InsertRow"/>/<see cref="RemoveRow"/> and <see cref="InsertOutput"/>/<see cref="RemoveOutput"/>.
        /// </summary>
        public override void CreateAttributes()
        {
            // Must be created here; the merge attributes call InsertRow, RemoveRow, InsertOutput
            // and RemoveOutput on this type.
            m_attributes = new AntlionMergeAttributes<AntlionSliderMergeComponent>(this);
        }
        // IGH_VariableParameterComponent: outputs are resized only via the +/- buttons.
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_Number();

        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance()
        {
            // A lone output is a list named "Rows"; several are named Row 1, Row 2 so each
            // wire is still identifiable. Rows map to outputs in order, the last row's value
            // repeating when there are more outputs than rows.
            bool one = Params.Output.Count == 1;
            for (int i = 0; i < Params.Output.Count; i++)
            {
                var p = Params.Output[i];
                p.Name = one ? "Rows" : "Row " + (i + 1);
                p.NickName = "R" + (i + 1);
                p.Description = one ? OneOutputDesc
                    : "Value of row " + (i + 1) + ". With fewer rows than outputs, "
                      + "the last row's value repeats";
                // Switching between one and several outputs changes the access between list and
                // item. It has to run after every change to the output count.
                p.Access = one ? GH_ParamAccess.list : GH_ParamAccess.item;
            }
        }

        /// <summary>
        /// Add/Remove an OUTPUT. Outputs are renamed by maintenance; the rows are left alone.
        /// </summary>
        internal void InsertOutput(int gap)
        {
            RecordUndoEvent("Slider Merge Add R");
            // Slider's outputs are numbers (_values holds numbers).
            Params.RegisterOutputParam(new Param_Number(),
                Math.Max(0, Math.Min(Params.Output.Count, gap)));
            VariableParameterMaintenance();
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        internal void RemoveOutput(int i)
        {
            // The last output is never removed, and out-of-range indices do nothing.
            if (Params.Output.Count <= 1 || i < 0 || i >= Params.Output.Count) return;
            RecordUndoEvent("Slider Merge Remove R");
            Params.UnregisterOutputParameter(Params.Output[i]);
            VariableParameterMaintenance();
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        internal int RowCount => _values.Count;
        internal double ValueAt(int i) => i >= 0 && i < _values.Count ? _values[i] : _min;
        internal double MinValue => _min;
        internal double MaxValue => _max;
        internal int DigitsValue => _digits;

        // Clamp, then round to the precision the slider DISPLAYS: the stored value IS the display,
        // so output and displayed numbers agree.
        private double ClampRound(double v)
        {
            if (v < _min) v = _min;
            if (v > _max) v = _max;
            // Negative digits count as 0. With range [0, 1] and 3 digits, 1.23456 clamps to 1 and
            // 0.12345 becomes 0.123. Midpoints round away from zero, so 0.0005 becomes 0.001.
            return Math.Round(v, Math.Max(0, _digits), MidpointRounding.AwayFromZero);
        }

        /// <summary>+/- insert: new row takes the shared MIDPOINT.</summary>
        internal void InsertRow(int gap)
        {
            RecordUndoEvent("Slider Merge Insert");
            // With the defaults, range [0, 1] and 3 digits, a new row is 0.5.
            _values.Insert(Math.Max(0, Math.Min(_values.Count, gap)), ClampRound((_min + _max) * 0.5));
            ExpireSolution(true);
        }

        internal void RemoveRow(int i)
        {
            // At least one row is always kept, so outputs always have a value to repeat.
            if (_values.Count <= 1 || i < 0 || i >= _values.Count) return;
            RecordUndoEvent("Slider Merge Remove");
            _values.RemoveAt(i);
            ExpireSolution(true);
        }

        /// <summary>Drag / typed single value; clamps to [min, max].</summary>
        internal void SetValue(int i, double v)
        {
            if (i < 0 || i >= _values.Count) return;
            double c = ClampRound(v);
            // An unchanged value needs no new solution.
            if (_values[i] == c) return;
            _values[i] = c;
            ExpireSolution(true);
        }

        /// <summary>Records the undo step for a value change.</summary>
        internal void RecordValueUndo()
        {
            RecordUndoEvent("Slider Merge Value");
        }

        /// <summary>
        /// Sets a value with its own undo step. Skips when the new value is the value
        /// already there, so no undo event is recorded for a change that changed nothing.
        /// </summary>
        internal void SetValueUndoable(int i, double v)
        {
            // Runs the same clamp as SetValue beforehand, so no undo step is recorded for a value
            // that would not change.
            if (i < 0 || i >= _values.Count || _values[i] == ClampRound(v)) return;
            RecordValueUndo();
            SetValue(i, v);
        }

        /// <summary>One range for every row; re-clamps and re-rounds each value.</summary>
        internal void SetRange(int i, double min, double max, int digits, double v)
        {
            // The negated test also rejects NaN bounds, because every comparison with NaN is
            // false.
            if (!(max > min)) return; // an empty or reversed range is ignored
            RecordUndoEvent("Slider Merge Range");
            _min = min;
            _max = max;
            _digits = Math.Max(0, Math.Min(10, digits));
            // Existing rows are clamped into the new range first, then row i takes the typed
            // value. Digits are limited to 0 to 10.
            for (int k = 0; k < _values.Count; k++) _values[k] = ClampRound(_values[k]);
            if (i >= 0 && i < _values.Count) _values[i] = ClampRound(v);
            ExpireSolution(true);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Stack selected (flush, left-aligned)",
                (_, _) => AntlionStackUtil.StackSelected(this));
        }

        // Range, precision and every row value are written explicitly.
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetDouble("asm_min", _min);
            writer.SetDouble("asm_max", _max);
            writer.SetInt32("asm_digits", _digits);
            // The count is written before the values, because Read uses it to know how many asm_v
            // keys to look for.
            writer.SetInt32("asm_row_count", _values.Count);
            for (int i = 0; i < _values.Count; i++)
                writer.SetDouble("asm_v" + i, _values[i]);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;

            try
            {
                double d = 0.0;
                int n = 0;
                // Min, max and digits are read before the rows, so a missing asm_v key falls back
                // to the restored minimum. The values are kept as stored and are not clamped
                // again.
                if (reader.TryGetDouble("asm_min", ref d)) _min = d;
                if (reader.TryGetDouble("asm_max", ref d)) _max = d;
                if (reader.TryGetInt32("asm_digits", ref n)) _digits = Math.Max(0, Math.Min(10, n));
                // A missing count or a count below 1 leaves the current rows unchanged.
                if (reader.TryGetInt32("asm_row_count", ref n) && n >= 1)
                {
                    _values.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        double v = _min;
                        reader.TryGetDouble("asm_v" + i, ref v);
                        _values.Add(v);
                    }
                }
            }
            catch { if (_values.Count == 0) _values.Add(_min); }

            // Reconcile the output names and access with the restored outputs.
            VariableParameterMaintenance();
            return true;
        }

        protected override Bitmap? Icon => IconLoader.Load("util-slider-merge");

        public override Guid ComponentGuid =>
            new Guid("7c1f4e2a-93b6-4d15-a8e7-2f5c90d1b3a4");
    }
}
