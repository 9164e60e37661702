using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Antlion.Contract;

namespace Antlion.Shell
{
    // Data Gate — holds whatever passes through shut, until PASS is pressed.
    //
    // It is a window in a wire. Everything upstream still computes live;
    // downstream does not hear about it, because nothing flows past D while
    // the gate is shut. Press PASS and D's value goes through R once and
    // stays. While the Gate Switch is live, R simply follows D.
    //
    // R is deliberately a parameter that does not expire itself while shut,
    // so an upstream change stops at the gate.
    public class AntlionDataGateComponent : AntlionComponent
    {
        // ---- persistence -------------------------------------------------
        //
        // The value is not serialized; the state is. A gate that was holding
        // data picks it up again on load (one full compute), one that was
        // empty stays shut.

        // ---- runtime state ------------------------------------------------

        // LIVE passes through. Set by the Gate Switch, and taken from it when
        // the gate is added to a document.
        internal bool _liveMode;
        /// <summary>
        /// _fire is a one-shot PASS request. _primeOnce is set on load so the gate captures D once
        /// again. Both are cleared at the end of every solve.
        /// </summary>
        private bool _fire;
        private bool _primeOnce;

        // What the gate is holding. Only SolveInstance writes it, and only
        // while the gate is open somehow; everywhere else it is read-only.
        internal GH_Structure<IGH_Goo> _held = new GH_Structure<IGH_Goo>();

        public AntlionDataGateComponent()
            : base(
                "Data Gate",
                "Data Gate",
                Desc.Wrap(
                    "Holds the wire shut. Whatever changes upstream, nothing downstream recomputes until you press PASS - then the data at D goes through R once and stays there. Put it between the 2D bowl chain and the heavy 3D build or analysis components: edit the bowl lag-free, press to update. The Gate Switch component opens and closes every gate on the canvas at once. Reopening a file behaves like the moment it was saved: a gate that was holding data picks it up again on load (one full compute, like opening any normal file), and a gate that was empty stays shut."),
                "Antlion",
                "Util")
        {
            Message = "EMPTY";
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Data",
                "D",
                "The data to hold back. Trees pass through branch for branch",
                GH_ParamAccess.tree);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new GateParam(this)
            {
                Name = "Result",
                NickName = "R",
                Description = "The data as it was when PASS was last pressed. While the Gate Switch is live it simply follows D",
                Access = GH_ParamAccess.tree
            });
        }

        // ------------------------------------------------------------------

        // True while the downstream side is allowed to hear about D.
        internal bool PassesExpiry => _liveMode || _fire;

        // PASS: exactly one hand-off of D.
        internal void FirePass()
        {
            // The flag is set before expiring so that GateParam sees PassesExpiry and lets the
            // expiry reach downstream.
            _fire = true;
            ExpireSolution(recompute: true);
        }

        // Applied from the Gate Switch.
        internal void SetLive(bool live)
        {
            _liveMode = live;
            Message = live ? "LIVE" : HoldLabel();

            // This only redraws. Switching to live does not push data; D flows on the next solve
            // that reaches the gate.
            OnDisplayExpired(true);
        }

        private string HoldLabel()
        {
            return _held.DataCount > 0
                ? "HELD " + _held.DataCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                : "EMPTY";
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Shut, the held tree is handed on unchanged.
            try
            {
                DA.GetDataTree(0, out GH_Structure<IGH_Goo> input);

                // With none of the three set, _held is left as it was and re-emitted, so a shut
                // gate repeats its last capture.
                if (_liveMode || _fire || _primeOnce)
                {
                    // A fresh tree, always, never the input instance itself.
                    var captured = new GH_Structure<IGH_Goo>();
                    // Branches are appended path for path into the new tree. Empty branches are
                    // kept, so the tree structure matches D.
                    for (int i = 0; i < input.PathCount; i++)
                        captured.AppendRange(input.Branches[i], input.Paths[i]);
                    _held = captured;
                }

                // R is set on every solve, but downstream only reads it again when R is expired,
                // which GateParam blocks while shut.
                DA.SetDataTree(0, _held);

                // Message is assigned only when its text changes.
                string label = _liveMode ? "LIVE" : HoldLabel();
                if (Message != label)
                    Message = label;
            }
            catch (Exception ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    Diag.Wrap("Compute exception: " + ex.GetType().Name + ": " + ex.Message));
            }

            // These are reset outside the try, so a failing solve still consumes the PASS and the
            // load prime instead of leaving the gate open.
            _fire = false;
            _primeOnce = false;
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            // Only the first Gate Switch in the document is consulted. With none present, the gate
            // keeps its current mode.
            var gateSwitch = document.Objects
                .OfType<AntlionGateSwitchComponent>()
                .FirstOrDefault();
            if (gateSwitch != null)
                _liveMode = gateSwitch._live;
        }

        // ------------------------------------------------------------------
        // Serialization
        // ------------------------------------------------------------------

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            writer.SetBoolean("adg_live", _liveMode);
            // Only whether data was held is stored, never the data itself.
            writer.SetBoolean("adg_had", _held.DataCount > 0);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            bool live = false;
            if (reader.TryGetBoolean("adg_live", ref live))
                _liveMode = live;
            bool had = false;
            // A missing key or false leaves _primeOnce unset, so a gate that was empty stays shut
            // on load.
            if (reader.TryGetBoolean("adg_had", ref had) && had)
                _primeOnce = true;
            return true;
        }

        public override void CreateAttributes()
        {
            m_attributes = new GateAttributes(this);
        }

        // ------------------------------------------------------------------
        // Result parameter
        // ------------------------------------------------------------------

        // Does not expire while shut; open, a normal generic data parameter.
        private sealed class GateParam : Param_GenericObject
        {
            private readonly AntlionDataGateComponent _gate;

            public GateParam(AntlionDataGateComponent gate)
            {
                _gate = gate;
            }

            public override Guid ComponentGuid =>
                new Guid("d4b81f6a-3e57-4c29-8b0d-7f2a9c5e1d63");

            /// <summary>
            /// While shut, expiry stops here, so downstream objects keep their solutions and do not
            /// recompute.
            /// </summary>
            public override void ExpireSolution(bool recompute)
            {
                if (_gate.PassesExpiry)
                    base.ExpireSolution(recompute);
            }
        }

        // ------------------------------------------------------------------
        // On-canvas button: PASS below the component, LIVE while the switch
        // is live.
        // ------------------------------------------------------------------

        private sealed class GateAttributes : GH_ComponentAttributes
        {
            private const float BtnH = 18f;
            private const float Pad = 4f;

            private RectangleF _btn;

            public GateAttributes(AntlionDataGateComponent owner)
                : base(owner)
            {
            }

            protected override void Layout()
            {
                base.Layout();
                var b = Bounds;
                // The bounds grow by the button height plus padding, and the button is drawn in
                // that added strip.
                b.Height += BtnH + Pad;
                Bounds = b;
                _btn = new RectangleF(
                    b.X + Pad,
                    b.Bottom - BtnH - Pad / 2,
                    b.Width - 2 * Pad,
                    BtnH);
            }

            protected override void Render(
                GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // The button is drawn only on the Objects channel. The other channels are left to
                // the base rendering.
                if (channel != GH_CanvasChannel.Objects)
                    return;

                var gate = (AntlionDataGateComponent)Owner;
                var capsule = GH_Capsule.CreateTextCapsule(
                    _btn,
                    _btn,
                    gate._liveMode ? GH_Palette.Blue : GH_Palette.White,
                    gate._liveMode ? "LIVE" : "PASS");
                // The capsule is disposed right after drawing because it is rebuilt on every
                // render.
                capsule.Render(graphics, Selected, Owner.Locked, false);
                capsule.Dispose();
            }

            public override GH_ObjectResponse RespondToMouseDown(
                GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
            {
                // Clicks on a locked component, or outside the button, fall through to the default
                // handling.
                if (e.Button == MouseButtons.Left &&
                    !Owner.Locked &&
                    _btn.Contains(e.CanvasLocation))
                {
                    ((AntlionDataGateComponent)Owner).FirePass();
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseDown(sender, e);
            }
        }
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("util-data-gate");

        public override Guid ComponentGuid =>
            new Guid("8f3a5c21-7d4e-4b96-a2c8-1e6f9d0b3a57");
    }
}
