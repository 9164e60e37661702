/*
 * Draws a Grasshopper component whose owner is a slider-merge or toggle-merge component, and
 * handles its mouse input, with one row per value showing a label and a track or toggle box, plus
 * a value readout for sliders. Layout computes every hit rectangle and button centre into lists
 * indexed by row or output, and Render, the mouse handlers and the popups read those lists back,
 * so Layout must run before they are used. Left-clicking the round buttons inserts or removes rows
 * and outputs. Pressing a slider track starts a drag, while a toggle track flips at once.
 * Double-clicking a slider row opens a modal dialog for the shared range or for one value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Antlion.Shell
{
    // Custom capsule renderer for the merged slider/toggle components: one row per value
    // (label, track, value), '+'/'−' buttons between rows and between outputs, and an icon.
    public class AntlionMergeAttributes<T> : GH_ComponentAttributes where T : GH_Component
    {
        /// <summary>
        /// All sizes are canvas units, and Layout adds most of them into the minimum width, so
        /// enlarging one widens the whole capsule.
        /// </summary>
        private const float LabelW = 18f;   // D1..Dn labels
        private const float TrackW = 67f;   // track width
        private const float TrackBarH = 4f; // slider bar height
        private const float RowH = 14f;
        private const float RowGap = 3f;
        private const float KnobW = 6.5f;   // thumb width
        private const float Gap = 3f;
        private const float TrackValGap = 8f; // track→value
        private const float ValTextW = 34f; // value text
        private const float ZuiW = 11f;
        private const float IconW = 15f;
        private const float OutPad = 5f;
        private const float OutZuiW = 11f;
        private const float Pad = 3f;
        /// <summary>
        /// Minimum viewport zoom for the '+'/'−' buttons; Render and RespondToMouseDown both
        /// compare against it, so buttons that are not drawn cannot be clicked either.
        /// </summary>
        private const float ZuiZoom = 1.0f;
        /// <summary>
        /// Drawn radius is 3 while HitZui accepts clicks within ZuiW/2 = 5.5, so a click just
        /// outside the visible circle still counts.
        /// </summary>
        private const float ZuiR = 3f;
        private RectangleF _iconBounds;
        /// <summary>
        /// Canvas x of the press that started a slider drag; _dragMoved turns true once the pointer
        /// has moved DragSlop away from it.
        /// </summary>
        private float _dragX;
        private bool _dragMoved;
        /// <summary>
        /// Example: with a press at x=100, moving to 102.9 is ignored, and 103 or beyond starts the
        /// drag.
        /// </summary>
        private const float DragSlop = 3f;

        /// <summary>
        /// Both casts run on every access; for a toggle owner Sl is null and IsSlider is false, and
        /// Rows falls back to 1 when neither cast succeeds.
        /// </summary>
        private AntlionSliderMergeComponent Sl => Owner as AntlionSliderMergeComponent;
        private AntlionToggleMergeComponent Tg => Owner as AntlionToggleMergeComponent;
        private int Rows => Sl?.RowCount ?? (Tg?.RowCount ?? 1);
        private bool IsSlider => Sl != null;
        /// <summary>
        /// Parallel per-row lists refilled by Layout; _valueBounds stays empty for toggles, which
        /// is why the double-click handler checks its Count before indexing it.
        /// </summary>
        private readonly List<RectangleF> _labelBounds = new List<RectangleF>();
        private readonly List<RectangleF> _trackBounds = new List<RectangleF>();
        private readonly List<RectangleF> _valueBounds = new List<RectangleF>();
        /// <summary>
        /// _gapPlus holds Rows+1 centres and _rowMinus holds Rows; the two output lists follow the
        /// same pattern against the output count.
        /// </summary>
        private readonly List<PointF> _gapPlus = new List<PointF>();
        private readonly List<PointF> _rowMinus = new List<PointF>();
        private readonly List<PointF> _outGapPlus = new List<PointF>();
        private readonly List<PointF> _outRowMinus = new List<PointF>();
        /// <summary>
        /// -1 means no slider drag is in progress; otherwise it is the row being dragged.
        /// </summary>
        private int _dragIndex = -1;

        public AntlionMergeAttributes(T owner) : base(owner) { }

        protected override void Layout()
        {
            // Layout rebuilds every list from scratch; without clearing, entries would pile up and
            // indices would no longer match rows.
            _labelBounds.Clear(); _trackBounds.Clear(); _valueBounds.Clear();
            _gapPlus.Clear(); _rowMinus.Clear(); _outGapPlus.Clear(); _outRowMinus.Clear();

            // Layout divides by both counts, so each is assumed to be at least 1; a zero would give
            // infinite spacing.
            int rowCount = Rows, outputCount = Owner.Params.Output.Count;

            // Starts from the standard component box, then only grows it to fit the custom
            // content.
            RectangleF overallBounds = LayoutComponentBox(Owner);
            // Example: a slider gives 67+8+34 = 109, and a toggle gives 67.
            float trackWidth = IsSlider ? (TrackW + TrackValGap + ValTextW) : TrackW; // track plus value column for sliders
            // Sums to 184 for sliders and 142 for toggles.
            float neededW = Pad + LabelW + Gap + trackWidth + Gap + ZuiW + Gap + IconW + OutPad + OutZuiW + Gap;
            if (overallBounds.Width < neededW) overallBounds.Width = neededW;

            // Each row or output needs 17 units plus 9 of padding, so 3 rows with 1 output need
            // 3*17+9 = 60.
            float neededH = Math.Max(rowCount, outputCount) * (RowH + RowGap) + Pad + 6.0f;
            if (overallBounds.Height < neededH) overallBounds.Height = neededH;

            // Outputs are laid out against the enlarged box before Bounds is set, so their grips
            // sit on the final capsule height.
            LayoutOutputParams(Owner, overallBounds);
            Bounds = LayoutBounds(Owner, overallBounds);

            float x0 = overallBounds.X + Pad;
            float trkLeft = x0 + LabelW + Gap;                   // track left edge
            // Horizontal centre of the row button column, which lies just right of the track or
            // value column.
            float plusX = trkLeft + trackWidth + Gap + ZuiW * 0.5f;  // row '+'/'−' column
            float iconLeft = plusX + ZuiW * 0.5f + Gap;             // icon left edge
            float outButtonX = iconLeft + IconW + OutPad + OutZuiW * 0.5f; // output '+'/'−' column
            float topY = overallBounds.Y + Pad;
            float usable = overallBounds.Height - Pad * 2f;
            // Rows share the usable height evenly: height 60 leaves 54, so 3 rows get 18 units
            // each.
            float yspace = usable / rowCount;
            for (int i = 0; i < rowCount; i++)
            {
                // Despite its name, this is the row's vertical centre, e.g. topY+9, +27 and +45
                // for the example above; the '−' button sits there, and the '+' buttons sit on the
                // boundaries topY+yspace*i.
                float rowTop = topY + yspace * (i + 0.5f);
                // Subtracting 7, half of RowH, centres the 14-unit-high rectangles on the row
                // centre.
                float cy = rowTop - 7f;
                _labelBounds.Add(new RectangleF(x0, cy, LabelW, RowH));
                _trackBounds.Add(new RectangleF(trkLeft, cy, TrackW, RowH));
                if (IsSlider)
                    _valueBounds.Add(new RectangleF(trkLeft + TrackW + TrackValGap, cy, ValTextW, RowH)); // right of track
                _rowMinus.Add(new PointF(plusX, rowTop));
            }
            // The loop uses <= so there are rowCount+1 plus buttons: one above the first row, one
            // between each pair of rows and one below the last. Index i inserts before row i, and
            // index rowCount appends.
            for (int i = 0; i <= rowCount; i++)
                _gapPlus.Add(new PointF(plusX, topY + yspace * i));

            // icon: vertically centred in the component box.
            _iconBounds = new RectangleF(iconLeft, overallBounds.Y + (overallBounds.Height - RowH) * 0.5f, IconW, RowH);

            // Outputs are spaced over the same height independently of the rows, so with 3 rows
            // and 1 output the output '+' buttons sit at the top and bottom edges and the single
            // '−' sits in the middle.
            float oUsable = overallBounds.Height - Pad * 2f;
            float oYs = oUsable / outputCount;
            // outputCount+1 plus buttons surround the outputs in the same way the row plus buttons
            // surround the rows.
            for (int i = 0; i <= outputCount; i++)
                _outGapPlus.Add(new PointF(outButtonX, overallBounds.Y + Pad + oYs * i));
            for (int i = 0; i < outputCount; i++)
                _outRowMinus.Add(new PointF(outButtonX, overallBounds.Y + Pad + oYs * (i + 0.5f)));
        }

        /// <summary>
        /// Only the Objects channel is custom-drawn, in this order: capsule with grips, output
        /// names, rows, icon, then buttons. Other channels, such as wires, are left to the base
        /// class.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) { base.Render(canvas, graphics, channel); return; }

            GH_Capsule capsule = GH_Capsule.CreateCapsule(Bounds, GH_Palette.Normal);
            // Each output grip is placed at the Y that LayoutOutputParams gave that parameter, so
            // wires attach where the names are drawn.
            foreach (IGH_Param param in Owner.Params.Output)
                capsule.AddOutputGrip(param.Attributes.OutputGrip.Y);
            capsule.Render(graphics, Selected, Owner.Locked, false);
            capsule.Dispose();

            // Shared by all centred text below and disposed in the finally block even if drawing
            // throws.
            StringFormat middle = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            try
            {
                foreach (IGH_Param param in Owner.Params.Output)
                    graphics.DrawString(param.NickName, GH_FontServer.Small, Brushes.Black, param.Attributes.Bounds, middle);

                int q = Rows;
                // Bounded by both Rows and the rectangle count, so if the row count changes before
                // the next Layout, only rows that already have rectangles are drawn.
                for (int i = 0; i < q && i < _trackBounds.Count; i++)
                {
                    graphics.DrawString("D" + (i + 1), GH_FontServer.Small, Brushes.Black, _labelBounds[i], middle);

                    RectangleF tr = _trackBounds[i];
                    if (IsSlider)
                    {
                        double v = Sl.ValueAt(i);
                        // centred thin bar
                        GH_Capsule track = GH_Capsule.CreateCapsule(new RectangleF(tr.X, tr.Y + (tr.Height - TrackBarH) * 0.5f, tr.Width, TrackBarH), GH_Palette.Grey);
                        track.Render(graphics, Selected, Owner.Locked, false);
                        track.Dispose();

                        // Normalises the value into 0..1: with min 0, max 10 and v 2.5, t is 0.25
                        // and the knob centres at tr.X + 16.75. A span of 1e-12 or less yields t =
                        // 0 instead of a huge ratio.
                        double span = Sl.MaxValue - Sl.MinValue;
                        double t = span > 1e-12 ? (v - Sl.MinValue) / span : 0.0;
                        t = Math.Max(0, Math.Min(1, t));
                        GH_Capsule knob = GH_Capsule.CreateCapsule(new RectangleF(tr.X + (float)t * tr.Width - KnobW / 2f, tr.Y, KnobW, tr.Height), GH_Palette.Black);
                        knob.Render(graphics, Selected, Owner.Locked, false);
                        knob.Dispose();

                        // Math.Max keeps the format string valid when DigitsValue is negative;
                        // with 2 digits, 3.14159 shows as "3.14".
                        string vt = v.ToString("F" + Math.Max(0, Sl.DigitsValue), CultureInfo.InvariantCulture);
                        GH_Capsule valCaps = GH_Capsule.CreateTextCapsule(_valueBounds[i], _valueBounds[i], GH_Palette.White, vt);
                        valCaps.Render(graphics, Selected, Owner.Locked, false);
                        valCaps.Dispose();
                    }
                    else
                    {
                        bool tVal = Tg.StateAt(i);
                        // A true state is drawn as a black box and a false state as a white box.
                        GH_Capsule tBox = GH_Capsule.CreateTextCapsule(tr, tr, tVal ? GH_Palette.Black : GH_Palette.White, tVal ? "True" : "False");
                        tBox.Render(graphics, Selected, Owner.Locked, false);
                        tBox.Dispose();
                    }
                }

                // component icon in its dead zone
                using (Pen iconPen = new Pen(Color.Black, 1.0f))
                {
                    // A small glyph: a horizontal line with a filled dot near 45% of its length
                    // for sliders, or a hollow circle at the right end for toggles.
                    RectangleF ir = _iconBounds;
                    float iy = ir.Y + ir.Height * 0.5f;
                    graphics.DrawLine(iconPen, ir.X + 2f, iy, ir.Right - 3.5f, iy);
                    if (IsSlider)
                    {
                        graphics.FillEllipse(Brushes.Black, ir.X + ir.Width * 0.45f - 1.8f, iy - 1.8f, 3.6f, 3.6f);
                    }
                    else
                    {
                        graphics.DrawEllipse(iconPen, ir.Right - KnobW, iy - 2.5f, 5f, 5f);
                    }
                }

                // '+'/'−' buttons, only when zoomed in far enough
                if (canvas.Viewport.Zoom >= ZuiZoom)
                {
                    // Semi-transparent dark outline, so the buttons stay subtle over the capsule.
                    using (Pen zp = new Pen(Color.FromArgb(150, 30, 30, 30), 1f))
                    {
                        foreach (PointF pt in _gapPlus) DrawZui(graphics, zp, pt, true);
                        // '−' buttons appear only with more than one row, matching the Rows > 1
                        // test in RespondToMouseDown, so the last row cannot be removed from the
                        // canvas.
                        if (q > 1) foreach (PointF pt in _rowMinus) DrawZui(graphics, zp, pt, false);
                        foreach (PointF pt in _outGapPlus) DrawZui(graphics, zp, pt, true);
                        // Same rule for outputs: with one output, no '−' is drawn or accepted.
                        if (Owner.Params.Output.Count > 1) foreach (PointF pt in _outRowMinus) DrawZui(graphics, zp, pt, false);
                    }
                }
            }
            finally { middle.Dispose(); }
        }

        /// <summary>
        /// White disc of radius ZuiR with a 3.3-unit horizontal stroke; a vertical stroke is added
        /// for '+'.
        /// </summary>
        private static void DrawZui(Graphics g, Pen pen, PointF c, bool plus)
        {
            RectangleF r = new RectangleF(c.X - ZuiR, c.Y - ZuiR, ZuiR * 2f, ZuiR * 2f);
            g.FillEllipse(Brushes.White, r);
            g.DrawEllipse(pen, r.X, r.Y, r.Width, r.Height);
            g.DrawLine(pen, c.X - 1.65f, c.Y, c.X + 1.65f, c.Y);
            if (plus) g.DrawLine(pen, c.X, c.Y - 1.65f, c.X, c.Y + 1.65f);
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed.
        /// </summary>
        private static bool HitZui(PointF c, PointF p)
        {
            float dx = p.X - c.X, dy = p.Y - c.Y;
            return dx * dx + dy * dy <= (ZuiW * 0.5f) * (ZuiW * 0.5f); // hit radius = half the button column
        }

        /// <summary>
        /// Maps canvas x onto the range: with track X 30, width 67 and mouse x 63.5, t is 0.5,
        /// giving the midpoint of min..max. Clamping pins drags beyond either end to min or max.
        /// </summary>
        private void UpdateFromMouse(int i, float mouseX)
        {
            if (Sl == null || i < 0 || i >= _trackBounds.Count) return;
            RectangleF tr = _trackBounds[i];
            float t = tr.Width > 1e-6f ? (mouseX - tr.X) / tr.Width : 0f; // canvas space throughout
            t = Math.Max(0f, Math.Min(1f, t));
            Sl.SetValue(i, Sl.MinValue + t * (Sl.MaxValue - Sl.MinValue));
        }

        /// <summary>
        /// Checks run in order: row '+', row '−', output '+', output '−', then tracks; the first
        /// hit acts and returns Handled.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != MouseButtons.Left) return base.RespondToMouseDown(sender, e);

            PointF cp = e.CanvasLocation;

            if (sender.Viewport.Zoom >= ZuiZoom)
            {
                // The gap index is passed as the insertion position, so gap 0 inserts before row 0
                // and gap Rows appends.
                for (int i = 0; i < _gapPlus.Count; i++)
                    if (HitZui(_gapPlus[i], cp)) { if (IsSlider) Sl.InsertRow(i); else Tg.InsertRow(i); return GH_ObjectResponse.Handled; }
                if (Rows > 1)
                    for (int i = 0; i < _rowMinus.Count; i++)
                        if (HitZui(_rowMinus[i], cp)) { if (IsSlider) Sl.RemoveRow(i); else Tg.RemoveRow(i); return GH_ObjectResponse.Handled; }
                for (int i = 0; i < _outGapPlus.Count; i++)
                    if (HitZui(_outGapPlus[i], cp)) { if (IsSlider) Sl.InsertOutput(i); else Tg.InsertOutput(i); return GH_ObjectResponse.Handled; }
                if (Owner.Params.Output.Count > 1)
                    for (int i = 0; i < _outRowMinus.Count; i++)
                        if (HitZui(_outRowMinus[i], cp)) { if (IsSlider) Sl.RemoveOutput(i); else Tg.RemoveOutput(i); return GH_ObjectResponse.Handled; }
            }

            // A slider press returns Capture so the canvas sends the following move and up events
            // here; a toggle press flips the state immediately.
            for (int i = 0; i < _trackBounds.Count && i < Rows; i++)
            {
                if (_trackBounds[i].Contains(cp))
                {
                    if (IsSlider) { _dragIndex = i; _dragX = cp.X; _dragMoved = false; return GH_ObjectResponse.Capture; } // no write yet: a click without movement stays a click
                    Tg.ToggleState(i); return GH_ObjectResponse.Handled;
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The Rows check ends drag handling if rows were removed while the mouse was held.
            if (_dragIndex >= 0 && _dragIndex < Rows)
            {
                // Small movements are still reported as Handled, so the canvas does not start
                // moving the component.
                if (!_dragMoved && Math.Abs(e.CanvasLocation.X - _dragX) < DragSlop)
                    return GH_ObjectResponse.Handled;
                // Undo is recorded once, before the first value write, so a whole drag is one undo
                // step and a plain click records none.
                if (!_dragMoved) Sl?.RecordValueUndo(); // once, on confirmed drag start
                _dragMoved = true;
                UpdateFromMouse(_dragIndex, e.CanvasLocation.X);
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseMove(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Release ends the capture started in RespondToMouseDown; both flags are reset for the
            // next press.
            if (_dragIndex >= 0)
            {
                _dragIndex = -1; _dragMoved = false;
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }

        // double-click label → range popup; double-click track or value → value popup.
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Toggles have no popups and fall through to the base behaviour.
            if (e.Button != MouseButtons.Left || !IsSlider) return base.RespondToMouseDoubleClick(sender, e);
            PointF cp = e.CanvasLocation;
            // Labels are tested before the track and value areas, and the first match wins.
            for (int i = 0; i < _labelBounds.Count && i < Rows; i++)
                if (_labelBounds[i].Contains(cp)) { OpenRangePopup(sender, i); return GH_ObjectResponse.Handled; }
            for (int i = 0; i < _trackBounds.Count && i < Rows; i++)
                if (_trackBounds[i].Contains(cp) || (i < _valueBounds.Count && _valueBounds[i].Contains(cp)))
                { OpenValuePopup(sender, i); return GH_ObjectResponse.Handled; }
            return base.RespondToMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// Places the popup at the bottom-left of the row's track: canvas point to control
        /// coordinates via the viewport, then to screen. It falls back to the component Bounds for
        /// an out-of-range index.
        /// </summary>
        private Point PopupScreenLocation(GH_Canvas canvas, int index)
        {
            RectangleF r = index >= 0 && index < _trackBounds.Count ? _trackBounds[index] : Bounds;
            PointF just = canvas.Viewport.ProjectPoint(new PointF(r.X, r.Bottom));
            return canvas.PointToScreen(Point.Round(just));
        }

        /// <summary>
        /// Parses with the invariant culture, so a period is the decimal separator; text that does
        /// not parse returns the fallback, so a cleared field keeps the current value.
        /// </summary>
        private static double ParseOr(string s, double fallback)
            => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : fallback;

        /// <summary>
        /// The label is nudged down 3 pixels to line its text up with the box; callers keep the
        /// returned box to read its Text after the dialog closes.
        /// </summary>
        private static TextBox AddField(Form form, string label, int top, string value)
        {
            form.Controls.Add(new Label { Text = label, Left = 12, Top = top + 3, Width = 52 });
            var box = new TextBox { Left = 68, Top = top, Width = 116, Text = value };
            form.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Shows a modal dialog prefilled with the shared min, max and digits and this row's value.
        /// On OK, each field falls back to its own current value when unparseable and digits are
        /// rounded to an integer; Cancel or closing the dialog writes nothing.
        /// </summary>
        private void OpenRangePopup(GH_Canvas canvas, int index)
        {
            if (Sl == null) return;
            double curValue = Sl.ValueAt(index);
            using (var form = new Form { Text = "Slider Settings (all rows)", FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.Manual, ClientSize = new Size(196, 172), ShowInTaskbar = false, TopMost = true })
            {
                TextBox minBox = AddField(form, "Min", 12, Sl.MinValue.ToString(CultureInfo.InvariantCulture));
                TextBox maxBox = AddField(form, "Max", 40, Sl.MaxValue.ToString(CultureInfo.InvariantCulture));
                TextBox digBox = AddField(form, "Digits", 68, Sl.DigitsValue.ToString(CultureInfo.InvariantCulture));
                TextBox valBox = AddField(form, "Value", 96, curValue.ToString("F" + Sl.DigitsValue, CultureInfo.InvariantCulture));
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 28, Top = 132, Width = 72 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 108, Top = 132, Width = 72 };
                form.Controls.Add(ok); form.Controls.Add(cancel); form.AcceptButton = ok; form.CancelButton = cancel;
                form.Location = PopupScreenLocation(canvas, index);
                // The row index and its edited value go to SetRange together with the range
                // settings.
                if (form.ShowDialog() == DialogResult.OK)
                    Sl.SetRange(index, ParseOr(minBox.Text, Sl.MinValue), ParseOr(maxBox.Text, Sl.MaxValue), (int)Math.Round(ParseOr(digBox.Text, Sl.DigitsValue)), ParseOr(valBox.Text, curValue));
            }
        }

        /// <summary>
        /// Single-field modal dialog for one row's value, shown with the current digit count; the
        /// write goes through SetValueUndoable only on OK.
        /// </summary>
        private void OpenValuePopup(GH_Canvas canvas, int index)
        {
            if (Sl == null) return;

            double cur = Sl.ValueAt(index);
            using (Form form = new Form { Text = "D" + (index + 1) + " Value", FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.Manual, ClientSize = new Size(160, 72), ShowInTaskbar = false, TopMost = true })
            {
                TextBox box = new TextBox { Left = 12, Top = 12, Width = 136, Text = cur.ToString("F" + Sl.DigitsValue, CultureInfo.InvariantCulture) };
                // The text is preselected, so typing replaces the old value straight away.
                box.SelectAll();
                form.Controls.Add(box);
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 12, Top = 42, Width = 64 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 84, Top = 42, Width = 64 };
                form.Controls.Add(ok); form.Controls.Add(cancel); form.AcceptButton = ok; form.CancelButton = cancel;
                form.Location = PopupScreenLocation(canvas, index);
                if (form.ShowDialog() == DialogResult.OK)
                    Sl.SetValueUndoable(index, ParseOr(box.Text, cur));
            }
        }
    }
}
