/*
 * Exercises the canvas utility components inside GH_Document instances built by Doc, wired by Wire
 * and solved with NewSolution. Input Panel tests pick a target from PanelDescriptor, set values
 * and check both the bundle and what FieldPastGate reads through PanelIntake. Slider and Toggle
 * Merge are driven through their setters, saved chunks and mouse events on their attributes. Data
 * Gate and Gate Switch are checked through pass, live mode and undo records, with outputs read
 * through Host.Out.
 */
using System.Drawing;
using System.Windows.Forms;
using Antlion.Contract;
using Antlion.Shell;
using Antlion.Shell.Panel;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Xunit;

namespace Antlion.Tests
{
    // The canvas utilities on a stand-in document: Input Panel, Slider/Toggle Merge, Data Gate, Gate Switch.
    public class UtilTests
    {
        // Field as its SolveInstance runs past the gate: the wrapped data access reads the inputs.
        private sealed class FieldPastGate : AntlionFieldComponent
        {
            /// <summary>
            /// Seen keeps the four inputs last read, for the tests to compare.
            /// </summary>
            public (string Sport, string FocalPos, double Offset, bool Rotate) Seen;
            /// <summary>
            /// Overriding without calling the base solve means only the values passed through the
            /// wrapped access reach Seen.
            /// </summary>
            protected override void SolveInstance(IGH_DataAccess DA)
            {
                // Reads go through the access Wrap returns for the Panel Values input, so a panel
                // value can answer for an input.
                DA = PanelIntake.Wrap(this, DA, "Panel Values");
                // Locals start at fixed values so a read that supplies nothing shows up in Seen.
                string sport = "", pos = ""; double off = double.NaN; bool rot = false;
                // Inputs 3, 4, 6 and 7 are read by index into sport, focal position, offset and
                // rotate.
                DA.GetData(3, ref sport); DA.GetData(4, ref pos); DA.GetData(6, ref off); DA.GetData(7, ref rot);
                Seen = (sport, pos, off, rot);
            }
        }

        /// <summary>
        /// Adds each component to a new document so the tests can solve it and read its undo
        /// records.
        /// </summary>
        private static GH_Document Doc(params GH_Component[] comps)
        {
            var doc = new GH_Document();
            foreach (var c in comps) doc.AddObject(c, false);
            return doc;
        }

        /// <summary>
        /// Connects the first output of from to the named input of to; First throws when no input
        /// has that name.
        /// </summary>
        private static void Wire(GH_Component from, GH_Component to, string input) =>
            to.Params.Input.First(p => p.Name == input).AddSource(from.Params.Output[0]);

        /// <summary>
        /// Target looks up a component description by display name, and Port finds one of its
        /// inputs by name.
        /// </summary>
        private static CompDesc Target(string name) => PanelDescriptor.All.First(c => c.Display == name);
        private static PortDesc Port(CompDesc c, string name) => c.Inputs.First(p => p.Name == name);

        /// <summary>
        /// Builds an Input Panel aimed at target, setting each listed port's value at index 0.
        /// </summary>
        private static AntlionInputPanelComponent Panel(string target, params (string Port, object Value)[] values)
        {
            var panel = new AntlionInputPanelComponent();
            panel.PickFromCanvas(Target(target));
            foreach (var (port, v) in values) panel.SetValue(Port(Target(target), port), 0, v);
            return panel;
        }

        [Fact]
        public void InputPanelFillsTheUnwiredInputsOfItsTarget()
        {
            // The panel sets three Field inputs; Rotate 90 is also wired from a Toggle Merge on
            // past.
            var panel = Panel("Field", ("Sport Mode", "RUGBY"), ("Focal Offset", 1200.0), ("Rotate 90", true));
            var toggles = new AntlionToggleMergeComponent();
            var (gated, past) = (new AntlionFieldComponent(), new FieldPastGate());
            var doc = Doc(panel, toggles, gated, past);
            Wire(panel, gated, "Panel Values"); Wire(panel, past, "Panel Values"); Wire(toggles, past, "Rotate 90");
            doc.NewSolution(false);

            // The bundle carries the target name and five values, three of them set here.
            var bundle = Assert.IsType<PanelValues>(Host.Out(panel, "Panel Values").Single());
            Assert.Equal(("Field", 5, "RUGBY"), (bundle.TargetName, bundle.Values.Count, bundle.Values["Sport Mode"]));
            Assert.False(bundle.Values.ContainsKey("Base Plane")); // a wire-only port has no row
            Assert.Equal(("RUGBY", "HALF_S", 1200.0, false), past.Seen); // the wired toggle wins over the panel
            // The plain Field component on the same bundle reports the license error.
            Assert.Contains(gated.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("No license found."));
        }

        [Fact]
        public void PanelValuesOfTheWrongTypeOrAimedElsewhereAreLeftUnused()
        {
            var wrong = new FieldPastGate();
            var elsewhere = new FieldPastGate();
            // p1 gives Focal Offset text where a number is expected, next to a valid sport.
            var p1 = Panel("Field", ("Focal Offset", "far"), ("Sport Mode", "TENNIS"));
            // p2 is set up for another target, Startline Rect.
            var p2 = Panel("Startline Rect", ("Offset Long", 9000.0));
            var doc = Doc(p1, p2, wrong, elsewhere);
            Wire(p1, wrong, "Panel Values"); Wire(p2, elsewhere, "Panel Values");
            doc.NewSolution(false);

            // The sport is taken and the unusable offset dropped without a warning; the offset
            // reads 0.0, not the NaN the local started with.
            Assert.Equal(("TENNIS", 0.0), (wrong.Seen.Sport, wrong.Seen.Offset));
            Assert.Empty(wrong.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // The bundle aimed elsewhere is not used at all: the sport is SOCCER, not one from p2,
            // and a warning names the panel's target.
            Assert.Equal(("SOCCER", 0.0), (elsewhere.Seen.Sport, elsewhere.Seen.Offset));
            Assert.Contains(elsewhere.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("The panel is set up for Startline Rect"));
        }

        [Fact]
        public void PanelRowsFollowTheTierCountAndSurviveSaving()
        {
            var auto = Target("Auto Section");
            // Auto Section has per-tier inputs, Field has none.
            Assert.True(AntlionInputPanelComponent.UsesTiers(auto));
            Assert.False(AntlionInputPanelComponent.UsesTiers(Target("Field")));
            var panel = Panel("Auto Section");
            Assert.False(panel.Bundle(auto).Values.ContainsKey("Tier Step Back")); // one tier: no gap between tiers
            // With three tiers the per-tier list has three entries and the between-tier list one
            // fewer; Minimum Riser stays a single value.
            panel.TiersFromCanvas(3);
            var b = panel.Bundle(auto).Values;
            Assert.Equal((3, 2), (((List<object>)b["Minimum C-Values"]).Count, ((List<object>)b["Tier Step Back"]).Count));
            Assert.Equal(150.0, b["Minimum Riser"]);

            // Saved under an old port name, with too many tiers: renamed and clamped on reading.
            var saved = new GH_Chunk("panel");
            // The chunk is written by hand with the panel's keys: target by Guid, a tier count of
            // 12, and one value given as key, type and value text.
            saved.SetString("antlion_panel_target", Target("Section Plus").Guid);
            saved.SetInt32("antlion_panel_tiers", 12);
            saved.SetInt32("antlion_panel_vcount", 1);
            saved.SetString("antlion_panel_vk_0", "WC Tiers#1"); saved.SetString("antlion_panel_vt_0", "b"); saved.SetString("antlion_panel_vv_0", "True");
            var read = new AntlionInputPanelComponent();
            // Reading clamps the tier count to 8 and maps the old name WC Tiers onto Wheelchair
            // Tiers; the #1 suffix becomes index 1, and True with type b becomes a bool.
            read.Read(saved);
            Assert.Equal((8, (object)true), (read.TierCount, read.ValueOf(Port(Target("Section Plus"), "Wheelchair Tiers"), 1)));
        }

        [Fact]
        public void SliderMergeGivesItsRowsClampedAndRounded()
        {
            var s = new AntlionSliderMergeComponent();
            var doc = Doc(s);
            // Two inserted rows make three; SetRange takes row, minimum, maximum, digits and
            // value, so row 0 gets 4 on a 0 to 10 range with no decimals.
            s.InsertRow(1); s.InsertRow(2);
            s.SetRange(0, 0, 10, 0, 4);
            // At zero digits 2.6 rounds to 3, and 12 is clamped to the maximum 10.
            s.SetValueUndoable(1, 2.6); s.SetValueUndoable(2, 12);
            doc.NewSolution(false);
            Assert.Equal(new object[] { 4.0, 3.0, 10.0 }, Host.Out(s, "Rows"));
            // After InsertOutput(1), outputs Row 1 and Row 2 give rows 0 and 1 one by one.
            s.InsertOutput(1);
            Assert.Equal((4.0, 3.0), ((double)Host.Out(s, "Row 1").Single(), (double)Host.Out(s, "Row 2").Single()));
        }

        [Fact]
        public void SliderMergeRulesAndSavedState()
        {
            var s = new AntlionSliderMergeComponent();
            var doc = Doc(s);
            s.SetValue(0, 0.0005); // three digits, midpoints away from zero
            Assert.Equal(0.001, s.ValueAt(0));
            // The undo record count is taken so the next three calls can be shown to record
            // nothing.
            int records = doc.UndoUtil.Records.Count;
            // A range with equal ends and one with a NaN end are both refused, and setting the
            // value a row already has is not recorded; the default range 0 to 1 stays.
            s.SetRange(0, 5, 5, 2, 1); s.SetRange(0, double.NaN, 5, 2, 1); s.SetValueUndoable(0, 0.001);
            Assert.Equal((0.0, 1.0, records), (s.MinValue, s.MaxValue, doc.UndoUtil.Records.Count));
            // Removing the only row leaves the component with its one row.
            s.RemoveRow(0);
            Assert.Equal(1, s.RowCount);

            // Row 1 is added and the range set to -2 to 2 at one digit; -1.26 rounds to -1.3.
            s.InsertRow(1); s.SetRange(1, -2, 2, 1, -1.26);
            var chunk = new GH_Chunk("slider");
            // Write then Read into a new component restores range, digits, row count and row
            // values.
            s.Write(chunk);
            var back = new AntlionSliderMergeComponent();
            back.Read(chunk);
            Assert.Equal((-2.0, 2.0, 1, 2, 0.0, -1.3), (back.MinValue, back.MaxValue, back.DigitsValue, back.RowCount, back.ValueAt(0), back.ValueAt(1)));
        }

        /// <summary>
        /// A left-button mouse event at the given canvas point.
        /// </summary>
        private static GH_CanvasMouseEvent At(float x, float y) => new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(x, y));

        // Rows sit in a box padded by 3, a track starts 24 in; row i is centred at its share of the height.
        private static float RowY(RectangleF b, int i, int rows) => b.Y + 3 + (b.Height - 6) * (i + 0.5f) / rows;

        [Fact]
        public void ToggleAndSliderMergeRowsAnswerTheMouse()
        {
            var canvas = new GH_Canvas();
            var (s, t) = (new AntlionSliderMergeComponent(), new AntlionToggleMergeComponent());
            var doc = Doc(s, t);
            s.SetRange(0, 0, 10, 0, 0);
            var sa = (GH_ComponentAttributes)s.Attributes;
            sa.PerformLayout();
            // Row 0's centre and the start of its track; with one row the centre lies half the
            // padded height below the top pad.
            float y = RowY(sa.Bounds, 0, 1), x = sa.Bounds.X + 24;
            // Pressing 5 units into the track captures the mouse for a drag.
            Assert.Equal(GH_ObjectResponse.Capture, sa.RespondToMouseDown(canvas, At(x + 5, y)));
            sa.RespondToMouseMove(canvas, At(x + 67 * 0.75f, y)); // three quarters along: 7.5, shown with 0 digits
            sa.RespondToMouseUp(canvas, At(x + 67 * 0.75f, y));
            // 7.5 shown at zero digits becomes 8.
            Assert.Equal(new object[] { 8.0 }, Host.Out(s, "Rows"));

            var ta = (GH_ComponentAttributes)t.Attributes;
            ta.PerformLayout();
            ta.RespondToMouseDown(canvas, At(ta.Bounds.X + 99.5f, ta.Bounds.Bottom - 3)); // the + under the last row
            // Layout is redone because the inserted row makes the box taller, moving every row's
            // centre.
            ta.PerformLayout();
            // Row 1 of two is clicked, turning it on while row 0 stays off.
            ta.RespondToMouseDown(canvas, At(ta.Bounds.X + 30, RowY(ta.Bounds, 1, 2)));
            Assert.Equal(new object[] { false, true }, Host.Out(t, "Rows"));
            // The first two undo records are skipped; the two after them name the insert and the
            // toggle.
            Assert.Equal(new[] { "Toggle Merge Insert", "Toggle Merge Toggle" }, doc.UndoUtil.Records.Skip(2).Select(r => r.Name));
        }

        [Fact]
        public void DataGateHoldsItsWireUntilPass()
        {
            var s = new AntlionSliderMergeComponent();
            var g = new AntlionDataGateComponent();
            var doc = Doc(s, g);
            Wire(s, g, "Data");
            // Solving alone passes nothing: the gate shows EMPTY and Result is empty.
            doc.NewSolution(false);
            Assert.Equal(("EMPTY", 0), (g.Message, Host.Out(g, "Result").Count));
            // FirePass takes the slider's current row, 0.5, and holds it.
            g.FirePass();
            Assert.Equal("HELD 1", g.Message);
            Assert.Equal(new object[] { 0.5 }, Host.Out(g, "Result"));
            // A new upstream value does not reach Result while the gate holds.
            s.SetValue(0, 0.25);
            Assert.Equal(new object[] { 0.5 }, Host.Out(g, "Result"));
        }

        [Fact]
        public void AGateThatHeldDataTakesItAgainOnOpeningAndFollowsALiveSwitch()
        {
            var saved = new GH_Chunk("gate");
            // A gate written before it held anything reads back empty.
            new AntlionDataGateComponent().Write(saved);
            var empty = new AntlionDataGateComponent(); empty.Read(saved);
            // Setting adg_had in the same chunk marks a gate that held data when saved.
            saved.SetBoolean("adg_had", true);
            var had = new AntlionDataGateComponent(); had.Read(saved);
            var s = new AntlionSliderMergeComponent();
            var doc = Doc(s, empty, had);
            Wire(s, empty, "Data"); Wire(s, had, "Data");
            doc.NewSolution(false);
            // On the first solution only the gate read with adg_had takes the data.
            Assert.Equal((0, 1), (Host.Out(empty, "Result").Count, Host.Out(had, "Result").Count));
            s.SetValue(0, 0.25);
            // It then holds that value; the later 0.25 does not reach it.
            Assert.Equal(new object[] { 0.5 }, Host.Out(had, "Result"));

            // A Gate Switch already live in the document puts a gate added afterwards into live
            // mode.
            var sw = new AntlionGateSwitchComponent { _live = true };
            var late = new AntlionDataGateComponent();
            Doc(sw, late);
            Assert.True(late._liveMode);
        }

        [Fact]
        public void GateSwitchFlipsEveryGateAndUndoesEachToItsOwnMode()
        {
            var (s, t) = (new AntlionSliderMergeComponent(), new AntlionToggleMergeComponent());
            var (g1, g2, sw) = (new AntlionDataGateComponent(), new AntlionDataGateComponent(), new AntlionGateSwitchComponent());
            var doc = Doc(s, t, g1, g2, sw);
            Wire(s, g1, "Data"); Wire(t, g2, "Data");
            // g1 is live before the switch is used, g2 is not.
            g1.SetLive(true);
            doc.NewSolution(false);
            // ToggleLive turns every gate live, and a live gate passes its input straight away.
            sw.ToggleLive();
            Assert.Equal(("LIVE", "LIVE", false), (g1.Message, g2.Message, (bool)Host.Out(g2, "Result").Single()));
            // Toggling the upstream row flows through the live gate.
            t.ToggleState(0);
            Assert.Equal(new object[] { true }, Host.Out(g2, "Result"));

            // The last record with an action is the switch's.
            var (name, undo) = doc.UndoUtil.Records.Last(r => r.Action != null);
            Assert.Equal("Gate Switch LIVE", name);
            // Undo returns each gate to its own mode before the switch: g1 live, g2 not.
            undo.Undo(doc);
            Assert.Equal((false, true, false), (sw._live, g1._liveMode, g2._liveMode));
            // Redo makes all three live again.
            undo.Redo(doc);
            Assert.Equal((true, true, true), (sw._live, g1._liveMode, g2._liveMode));
        }

        [Fact]
        public void StackSelectedLaysTheBoxesFlushUnderTheTopmost()
        {
            var comps = new GH_Component[] { new AntlionToggleMergeComponent(), new AntlionSliderMergeComponent(), new AntlionDataGateComponent() };
            var doc = Doc(comps);
            // Pivot heights are 300, 50 and 170, so the slider box is topmost.
            var pivots = new[] { new PointF(100, 300), new PointF(40, 50), new PointF(0, 170) };
            for (int i = 0; i < 3; i++) { comps[i].Attributes.Pivot = pivots[i]; comps[i].Attributes.PerformLayout(); comps[i].Attributes.Selected = true; }
            // Called through the toggle, which is not the topmost component.
            AntlionStackUtil.StackSelected(comps[0]);
            var boxes = comps.Select(c => { c.Attributes.PerformLayout(); return c.Attributes.Bounds; }).ToArray();
            // The topmost box keeps its pivot.
            Assert.Equal(new PointF(40, 50), comps[1].Attributes.Pivot);
            // The other boxes take its left edge.
            Assert.Equal((boxes[1].Left, boxes[1].Left), (boxes[2].Left, boxes[0].Left));
            // Boxes stack in their former height order, each top on the bottom above it: slider,
            // then gate, then toggle.
            Assert.Equal((boxes[1].Bottom, boxes[2].Bottom), (boxes[2].Top, boxes[0].Top));
            // The whole stacking is one undo record.
            Assert.Equal("Antlion stack selected", doc.UndoUtil.Records.Last().Name);
        }
    }
}
