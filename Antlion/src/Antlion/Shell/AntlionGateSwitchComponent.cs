#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Undo;

namespace Antlion.Shell
{
    /// <summary>
    /// A single switch that controls every Antlion Data Gate on the canvas at once. Flip it to LIVE
    /// and all gates pass data as if PASS were held down, so the whole chain stays current hands-free.
    /// Flip it back to HOLD and each gate closes again, keeping the data it last passed.
    ///
    /// State lives on the switch and is pushed to the gates on every toggle. Keep one switch per document.
    /// </summary>
    public class AntlionGateSwitchComponent : AntlionComponent
    {
        internal bool _live;

        public AntlionGateSwitchComponent()
            : base("Gate Switch", "Gate Switch",
                Desc.Wrap("One switch for every Data Gate on the canvas - no wires needed. LIVE holds "
                        + "every gate open, so data flows as if PASS were held down and the whole chain "
                        + "stays current. HOLD closes them all again; each gate keeps the last data that "
                        + "went through. Keep a single switch per document."),
                "Antlion", "Util")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }

        internal void ToggleLive()
        {
            var doc = OnPingDocument();
            if (doc == null) return;
            // This is read before Apply changes _live, so it is the state being left. It picks the
            // undo label and the undo target.
            bool before = _live;
            var gates = doc.Objects.OfType<AntlionDataGateComponent>().ToList();

            // Snapshot each gate's own mode too - a flip only rewrites gates that actually change, so
            // undo has to replay each one back to whatever it was, not just flip them all the same way.
            var saved = new List<(Guid Id, bool Live)>(gates.Count);
            foreach (var g in gates) saved.Add((g.InstanceGuid, g._liveMode));
            // The event is recorded before Apply runs, so the snapshot holds each gate's mode from
            // before the flip. Undo restores the switch to `before` and each gate to its own saved
            // mode.
            try { doc.UndoUtil.RecordEvent(before ? "Gate Switch HOLD" : "Gate Switch LIVE",
                                            new LiveUndo(InstanceGuid, before, saved)); }
            catch { /* best effort */ }

            Apply(doc, !before);
        }

        // Guid-keyed rather than index-keyed: undo replays a stored snapshot per gate.
        private void Apply(GH_Document doc, bool live, Dictionary<Guid, bool> perGate = null)
        {
            _live = live;
            var gates = doc.Objects.OfType<AntlionDataGateComponent>().ToList();

            // Only flip gates that would actually change, and remember which went HOLD -> LIVE, so
            // a replayed snapshot only recomputes the gates it reopened.
            var leavingHold = new List<AntlionDataGateComponent>();
            foreach (var g in gates)
            {
                // A gate missing from the snapshot falls back to the switch's target state. This
                // covers a gate added after the event was recorded.
                bool want = perGate != null && perGate.TryGetValue(g.InstanceGuid, out bool v) ? v : live;
                bool was = g._liveMode;
                g.SetLive(want);
                if (want && !was) leavingHold.Add(g);
            }

            // On a plain toggle or a redo (no snapshot), going LIVE expires every gate and going
            // HOLD expires none, because a closing gate keeps what it last passed. On undo, only
            // the gates that the replay reopened are recomputed.
            List<AntlionDataGateComponent> expire =
                perGate == null
                    ? (live ? gates : new List<AntlionDataGateComponent>())
                    : leavingHold;
            if (expire.Count > 0)
                doc.ScheduleSolution(5, d =>
                {
                    foreach (var g in expire) g.ExpireSolution(false);
                });

            // Btn colour (HOLD / LIVE) is ours to paint, and per-gate colours are a gate's
            // own visual either way - most of the switch's recolouring does not need a fuller solution.
            OnDisplayExpired(true);
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetBoolean("ags_live", _live);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            bool live = false;
            // Files saved without the key keep the default false, so they open in HOLD.
            if (reader.TryGetBoolean("ags_live", ref live)) _live = live;
            return true;
        }

        public override void CreateAttributes() => m_attributes = new SwitchAttributes(this);

        protected override Bitmap Icon => IconLoader.Load("util-gate-switch");
        public override Guid ComponentGuid =>
            new Guid("2c7e9b44-5a18-4d3f-9e6b-8c0a2f5d7e91");

        private sealed class LiveUndo : GH_UndoAction
        {
            private readonly Guid _switch;
            private readonly bool _before;
            private readonly List<(Guid Id, bool Live)> _gates;

            public LiveUndo(Guid sw, bool before, List<(Guid Id, bool Live)> gates)
            { _switch = sw; _before = before; _gates = gates; }

            public override bool ExpiresDisplay => true;

            protected override void Internal_Undo(GH_Document doc)
            {
                var byId = new Dictionary<Guid, bool>();
                foreach (var (id, live) in _gates) byId[id] = live;
                // The switch is looked up by Guid when the action runs. If it is no longer in the
                // document, undo does nothing.
                doc.FindObject<AntlionGateSwitchComponent>(_switch, true)?.Apply(doc, _before, byId);
            }

            protected override void Internal_Redo(GH_Document doc) =>
                doc.FindObject<AntlionGateSwitchComponent>(_switch, true)?.Apply(doc, !_before);
        }

        // Custom attributes so the switch reads as a posh LIVE / HOLD pill instead of the stock
        // component box: our icon over a clear LIVE / HOLD mode button. _btn is in canvas coords and
        // is what the capsule is drawn from and what the click test hits from - one rect, one truth.
        private sealed class SwitchAttributes : GH_ComponentAttributes
        {
            // Absolute canvas units (one canvas unit == one screen pixel at zoom 1).
            private const float BodyW = 68f;   // fixed button-panel width
            private const float IconH = 28f;   // icon square height; the panel is exactly tall enough to hold it + the mode button
            private const float BtnH = 18f;    // LIVE / HOLD mode button height
            private const float Pad = 4f;      // inner margin around the icon and the button

            private RectangleF _icon;
            private RectangleF _btn;

            public SwitchAttributes(AntlionGateSwitchComponent owner) : base(owner) { }

            protected override void Layout()
            {
                // One panel, exactly tall enough for the icon and the mode button stacked with Pad top,
                // bottom and between them - sized from the fixed constants so nothing depends on a
                // Layout-time snapshot of Bounds.
                float h = IconH + BtnH + 3 * Pad;
                // Rounding keeps the panel edges on whole canvas units, so the capsule lines land
                // on pixels at zoom 1.
                Bounds = new RectangleF(
                    (float)Math.Round(Pivot.X - BodyW * 0.5f),
                    (float)Math.Round(Pivot.Y - h * 0.5f),
                    BodyW, h);
                _icon = new RectangleF(Bounds.X + Pad, Bounds.Y + Pad, BodyW - Pad * 2, IconH);
                // The button is anchored to the bottom edge, and the icon to the top edge.
                _btn = new RectangleF(Bounds.X + Pad, Bounds.Bottom - BtnH - Pad, BodyW - Pad * 2, BtnH);
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                // Only the object channel is custom-drawn. Wires and every other channel keep the
                // stock rendering.
                if (channel != GH_CanvasChannel.Objects) { base.Render(canvas, graphics, channel); return; }
                var c = (AntlionGateSwitchComponent)Owner;

                using (GH_Capsule cap = GH_Capsule.CreateCapsule(Bounds, GH_Palette.Normal))
                    cap.Render(graphics, Selected, Owner.Locked, false);

                // If the icon cannot be loaded, the nickname is drawn in the icon area instead.
                Bitmap ico = null; try { ico = Owner.Icon_24x24; } catch { }
                if (ico != null)
                    graphics.DrawImage(ico, _icon.X + (_icon.Width - 24f) * 0.5f,
                                       _icon.Y + (_icon.Height - 24f) * 0.5f, 24f, 24f);
                else using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(Owner.NickName, GH_FontServer.Small, Brushes.Black, _icon, f);

                // Both the text and the palette are read from _live on every render. That is why
                // Apply only has to expire the display.
                using (GH_Capsule cap = GH_Capsule.CreateTextCapsule(_btn, _btn,
                        c._live ? GH_Palette.Brown : GH_Palette.Black, c._live ? "LIVE" : "HOLD"))
                    cap.Render(graphics, Selected, Owner.Locked, false);
            }

            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Only a left click inside _btn on an unlocked switch toggles it. Any other click
                // falls through to the base, so selecting and dragging still work.
                if (e.Button == System.Windows.Forms.MouseButtons.Left && !Owner.Locked
                    && _btn.Contains(e.CanvasLocation))
                {
                    ((AntlionGateSwitchComponent)Owner).ToggleLive();
                    // Handled stops the click from also starting a drag or a selection.
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseDown(sender, e);
            }
        }
    }
}
