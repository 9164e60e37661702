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
    // Toggle Merge: many toggles gathered into one component, each row driving one output.
    // A click on a row flips its state as one undoable step.
    public class AntlionToggleMergeComponent : AntlionComponent, IGH_VariableParameterComponent
    {
        internal const string OneOutputDesc =
            "Every row's state as one list. Add outputs to get one row per output";
        private readonly List<bool> _states = new List<bool> { false };

        public AntlionToggleMergeComponent()
            : base(
                "Toggle Merge",
                "Toggle Merge",
                Desc.Wrap(
                "A stack of toggles in one component — each row Dk drives output Rk. Click a row to flip "
                + "it. Zoom in to see the small + and - buttons: the ones beside the toggles add or "
                + "remove rows, the ones on the right add or remove outputs. Saves wiring a dozen "
                + "separate toggles into per-tier inputs."),
                "Antlion",
                "Util")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // No inputs: every state comes from the rows.
        }

        // Outputs are DYNAMIC (IGH_VariableParameterComponent): R1 plus any the user adds.
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // One list output; more are added with the +/- buttons.
            pManager.AddBooleanParameter("Rows", "R1", OneOutputDesc, GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                // An empty list is refilled with a single false row. This keeps the index
                // _states.Count - 1 valid below.
                if (_states.Count == 0) _states.Add(false);
                // A single output carries every row as one list. With several outputs each
                // takes one row, the last row's state repeating when outputs outnumber rows.
                if (Params.Output.Count == 1) DA.SetDataList(0, _states);
                else for (int i = 0; i < Params.Output.Count; i++)
                    DA.SetData(i, _states[Math.Min(i, _states.Count - 1)]);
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
            m_attributes = new AntlionMergeAttributes<AntlionToggleMergeComponent>(this);
        }

        // IGH_VariableParameterComponent: outputs are resized only via the +/- buttons.
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_Boolean();
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance()
        {
            // A lone output is a list named "Rows"; several are named Row 1, Row 2 so each
            // wire is still identifiable. Rows map to outputs in order, the last row's
            // state repeating when there are more outputs than rows.
            bool one = Params.Output.Count == 1;
            for (int i = 0; i < Params.Output.Count; i++)
            {
                var p = Params.Output[i];
                p.Name = one ? "Rows" : "Row " + (i + 1);
                p.NickName = "R" + (i + 1);
                p.Description = one ? OneOutputDesc
                    : "State of row " + (i + 1) + ". With fewer rows than outputs, "
                      + "the last row's state repeats";
                // Switching between one and several outputs changes the access between list and
                // item. It has to run after every change to the output count.
                p.Access = one ? GH_ParamAccess.list : GH_ParamAccess.item;
            }
        }

        /// <summary>Add/Remove an OUTPUT. Outputs are renamed by maintenance; <see cref="_states"/> is left alone.</summary>
        internal void InsertOutput(int gap)
        {
            RecordUndoEvent("Toggle Merge Add R");
            // The position is clamped to between 0 and the current count, so any gap index from
            // the attributes is accepted.
            Params.RegisterOutputParam(new Param_Boolean(),
                Math.Max(0, Math.Min(Params.Output.Count, gap)));
            VariableParameterMaintenance();
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        internal void RemoveOutput(int i)
        {
            // The last output is never removed, and out-of-range indices do nothing.
            if (Params.Output.Count <= 1 || i < 0 || i >= Params.Output.Count) return;
            RecordUndoEvent("Toggle Merge Remove R");
            Params.UnregisterOutputParameter(Params.Output[i]);
            VariableParameterMaintenance();
            Params.OnParametersChanged();
            ExpireSolution(true);
        }
        internal int RowCount => _states.Count;
        /// <summary>
        /// An out-of-range index reads as false instead of throwing.
        /// </summary>
        internal bool StateAt(int i) => i >= 0 && i < _states.Count && _states[i];

        /// <summary>+/- insert: a new false row at the gap.</summary>
        internal void InsertRow(int gap)
        {
            RecordUndoEvent("Toggle Merge Insert");
            _states.Insert(Math.Max(0, Math.Min(_states.Count, gap)), false);
            ExpireSolution(true);
        }

        internal void RemoveRow(int i)
        {
            // At least one row is always kept, so outputs always have a state to repeat.
            if (_states.Count <= 1 || i < 0 || i >= _states.Count) return;
            RecordUndoEvent("Toggle Merge Remove");
            _states.RemoveAt(i);
            ExpireSolution(true);
        }

        internal void ToggleState(int i)
        {
            if (i < 0 || i >= _states.Count) return;
            // The undo step is recorded before the flip, so undo restores the earlier state.
            RecordUndoEvent("Toggle Merge Toggle");
            _states[i] = !_states[i];
            ExpireSolution(true);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Stack selected (flush, left-aligned)",
                (_, _) => AntlionStackUtil.StackSelected(this));
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            // The count is written before the states, because Read uses it to know how many atm_b
            // keys to look for.
            writer.SetInt32("atm_row_count", _states.Count);
            for (int i = 0; i < _states.Count; i++)
                writer.SetBoolean("atm_b" + i, _states[i]);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            try
            {
                int n = 0;
                // A missing count or a count below 1 leaves the current rows unchanged. Any
                // missing atm_b key reads as false.
                if (reader.TryGetInt32("atm_row_count", ref n) && n >= 1)
                {
                    _states.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        bool v = false;
                        reader.TryGetBoolean("atm_b" + i, ref v);
                        _states.Add(v);
                    }
                }
            }
            catch { if (_states.Count == 0) _states.Add(false); }

            // Reconcile the output names and access with the restored outputs.
            VariableParameterMaintenance();
            return true;
        }
        protected override Bitmap? Icon => IconLoader.Load("util-toggle-merge");

        public override Guid ComponentGuid =>
            new Guid("3e8a5d17-c2f4-49b0-9a61-84d7e6f2c5b9");
    }
}
