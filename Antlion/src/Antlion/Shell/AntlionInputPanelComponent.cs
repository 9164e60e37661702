/*
 * Implements a Grasshopper component with no inputs that lets the user pick a target component
 * from PanelDescriptor.All and set each of its widget-backed inputs as editable rows drawn on the
 * canvas. Edits are stored in a dictionary keyed "Name#tier". Each solve reads that dictionary
 * back through Bundle, falling back to the port's default for rows the user never touched. The
 * nested attributes class lays out the rows from the current target, tier count, free row counts
 * and fold state, then draws them and turns clicks, drags and menu picks into SetValue calls
 * followed by ExpireSolution. Write and Read save and restore the target, tier count, free counts,
 * folded ports and stored values, mapping old port names through PortRenames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Antlion.Contract;
using Antlion.Shell.Panel;
using GH_IO.Serialization;

namespace Antlion.Shell;

/// <summary>
/// The panel. Pick an Antlion component, its whole input set appears as
/// editable rows with the component's own defaults shown.
///
/// One output, a bundle of every value set here. It solves on its own from
/// the targeted component's descriptor, so it needs no input wired to work.
/// Drags apply when you let go, not mid-drag, `ExpireSolution` is not cheap here.
/// </summary>
public class AntlionInputPanelComponent : AntlionComponent
{
    /// <summary>
    /// Both the name and the nickname are "Input Panel"; the component goes under the "Antlion" tab
    /// in the "Util" group.
    /// </summary>
    public AntlionInputPanelComponent() : base(
        "Input Panel", "Input Panel",
        Desc.Wrap("Pick an Antlion component and set every value it takes, with sensible defaults shown. For when you are not sure what to wire in."),
        "Antlion", "Util")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override System.Drawing.Bitmap Icon => IconLoader.Load("util-input-panel");
    public override Guid ComponentGuid => new("a7f1c3e8-2b64-4d95-8e07-3c9a5f1b6d24");

    /// <summary>
    /// Swaps in the custom attributes so that the capsule becomes the row editor and mouse input
    /// reaches it.
    /// </summary>
    public override void CreateAttributes() => m_attributes = new InputPanelAttributes(this);

    /// <summary>
    /// Left empty on purpose: every value comes from the rows, so there is nothing to wire in.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    /// <summary>
    /// The single output at index 0 carries the PanelValues that Bundle builds.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        => pManager.AddGenericParameter("Panel Values", "Values", "Every value set in this panel, as one bundle. Wire it into a panel to read it.", GH_ParamAccess.item);

    /// <summary>
    /// With no target the component posts a Blank-level hint and sets no data, so the output stays
    /// empty rather than holding a stale bundle.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Target is looked up again on each access, so a saved Guid that matches no descriptor
        // also ends up here as null.
        var t = Target;
        if (t == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Click the component row and pick what you want to set up.");
            return;
        }
        // Bundle reads stored values and defaults live, so it reflects any edit made since the
        // last solve.
        DA.SetData(0, Bundle(t));
    }

    /// <summary>
    /// Every drawn port by name: a single value for a plain port, a list of
    /// its rows for a list port. A list port with no rows is left out.
    /// </summary>
    internal PanelValues Bundle(CompDesc t)
    {
        // Keys are plain port names without the "#tier" suffix, so each port contributes at most
        // one entry.
        var values = new Dictionary<string, object>();
        foreach (var p in Drawn(t))
        {
            if (p.IsList)
            {
                // RepsOf gives the number of rows for this port. For example, a Gap port with 3
                // tiers yields 2 entries.
                int n = RepsOf(p);
                // A Gap port with one tier, or a list that currently has no rows, is left out of
                // the bundle entirely rather than sent as an empty list.
                if (n == 0) continue;
                var list = new List<object>();
                // Reads only rows 0 to n-1, so values kept at higher tiers after the tier count
                // shrinks stay out of the output.
                for (int i = 0; i < n; i++) list.Add(ValueOf(p, i)!);
                values[p.Name] = list;
            }
            else
            {
                // Plain ports always read tier 0, the only key they are ever stored under.
                values[p.Name] = ValueOf(p, 0)!;
            }
        }
        // The tier count goes in with the values, so anything reading the bundle knows how many
        // tiers the lists were built for.
        return new PanelValues(t.Guid, t.Display, TierCount, values);
    }

    // ---------------------------------------------------------------------
    // Targeting
    // ---------------------------------------------------------------------

    private string _targetGuid = "";
    /// <summary>
    /// An empty Guid, which is the state before any pick, means no target. An unknown Guid resolves
    /// to null through FirstOrDefault.
    /// </summary>
    internal CompDesc? Target => string.IsNullOrEmpty(_targetGuid)
        ? null
        : PanelDescriptor.All.FirstOrDefault(c => c.Guid == _targetGuid);

    /// <summary>
    /// One count decides how many tier rows every tiered port gets,
    /// clamped between one and MaxTiers.
    /// </summary>
    private int _tierCount = 1;
    /// <summary>
    /// Clamping happens on read, so a raw _tierCount loaded from a file that is outside 1..8 still
    /// behaves as 1 or 8 here.
    /// </summary>
    internal int TierCount => Math.Max(1, Math.Min(MaxTiers, _tierCount));
    /// <summary>
    /// Sets the length of the tiers menus and the upper clamp on TierCount.
    /// </summary>
    internal const int MaxTiers = 8;

    // ---------------------------------------------------------------------
    // Values
    // ---------------------------------------------------------------------

    private readonly Dictionary<string, object> _values = new();
    /// <summary>
    /// Holds the open row count per free port, keyed by port name. Ports missing from it count as 1
    /// through FreeCount.
    /// </summary>
    private readonly Dictionary<string, int> _freeCounts = new();

    /// <summary>
    /// The panel follows the ports' own order. Only ports with a widget are drawn.
    /// </summary>
    internal static IEnumerable<PortDesc> Drawn(CompDesc c) => c.Inputs.Where(p => p.Widget != PortWidget.Wire).OrderBy(p => p.Index);

    /// <summary>
    /// Tier is the zero-based row index, so tier 0 of "Rows" is stored as "Rows#0".
    /// </summary>
    internal static string Key(PortDesc p, int tier) => p.Name + "#" + tier;

    /// <summary>
    /// Stored values take priority; otherwise the port's Default delegate is invoked on each call,
    /// and a throwing or missing default yields null.
    /// </summary>
    internal object? ValueOf(PortDesc p, int tier)
    {
        // A stored null still counts as found here, so it hides the default.
        if (_values.TryGetValue(Key(p, tier), out var v)) return v;
        // Swallowing the exception keeps one bad default from breaking layout, drawing and the
        // solve, all of which call this.
        try { return p.Default?.Invoke(); } catch { return null; }
    }

    /// <summary>
    /// The value is stored as given, with no type check against the widget; callers pass int for
    /// Integer, double for Number, bool for Toggle and string or int for choices.
    /// </summary>
    internal void SetValue(PortDesc p, int tier, object? v) => _values[Key(p, tier)] = v!;

    /// <summary>Whether this row holds a value of its own.</summary>
    internal bool IsSet(PortDesc p, int tier) => _values.ContainsKey(Key(p, tier));

    /// <summary>
    /// Whether a stored value differs from the port's default, for the orange
    /// marker. Untouched values never do; a default that is missing or fails
    /// counts as different.
    /// </summary>
    internal bool DiffersFromDefault(PortDesc p, int tier)
    {
        // Rows the user never touched return false, so only stored values can get the orange
        // marker.
        if (!_values.TryGetValue(Key(p, tier), out var v)) return false;
        object? d;
        // A default that throws counts as different, so any stored value is marked.
        try { d = p.Default?.Invoke(); } catch { return true; }
        // Same for a missing default: a stored value with nothing to compare against is flagged.
        if (d is null) return true;
        // Numbers are compared as doubles within 1e-9, so a stored int 3 matches a default of 3.0
        // and the pair is not marked.
        if (IsNum(v) && IsNum(d)) return Math.Abs(Convert.ToDouble(v, CultureInfo.InvariantCulture) - Convert.ToDouble(d, CultureInfo.InvariantCulture)) > 1e-9;
        // Only choices stored as labels, meaning ports with no Values list, go through canonical
        // spelling; numeric choices fall through to the checks above.
        if (p.Widget == PortWidget.Dropdown && p.Values is null && v is string sv && d is string sd)
            return ChoiceCanon(p, sv) != ChoiceCanon(p, sd);
        // Everything else, such as bools and text, uses object equality.
        return !Equals(v, d);
    }

    /// <summary>
    /// Decimal is not in the list, so such values skip the tolerance compare and use Equals.
    /// </summary>
    private static bool IsNum(object? v) => v is double or int or long or float;

    /// <summary>
    /// A stored choice can be an older or other spelling and must still
    /// match its current option.
    /// </summary>
    internal static string ChoiceCanon(PortDesc p, string s)
        => p.CanonValues is null || p.Options is null
            ? PortValueLists.Canon(s)
            : PortValueLists.Canon(s, p.Options, p.CanonValues);

    // ------------------------------------------------------------------ reset

    internal bool ResetValue(PortDesc p, int tier) => _values.Remove(Key(p, tier));

    /// <summary>
    /// Returns how many rows were actually cleared, so the menu can skip expiring the solution when
    /// nothing changed.
    /// </summary>
    internal int ResetPort(PortDesc p)
    {
        int n = 0;
        // Tries tiers 0 to 23, which covers both MaxTiers and MaxFreeRows, so rows hidden by a
        // shrunk count are cleared too.
        for (int t = 0; t < 24; t++) if (ResetValue(p, t)) n++;
        return n;
    }

    /// <summary>
    /// Clears every stored row, including rows beyond the current tier or free counts, and returns
    /// how many there were.
    /// </summary>
    internal int ResetAll()
    {
        int n = _values.Count;
        _values.Clear();
        return n;
    }

    /// <summary>
    /// How many rows a free port has open, from one to MaxFreeRows.
    /// </summary>
    internal int FreeCount(PortDesc p)
        => Math.Max(1, Math.Min(MaxFreeRows, _freeCounts.TryGetValue(p.Name, out var n) ? n : 1));

    /// <summary>
    /// Called with FreeCount ± 1 from the minus and plus buttons.
    /// </summary>
    internal void SetFreeCount(PortDesc p, int n)
    {
        // Clamps to 1..16 first, so pressing minus at 1 turns into a request for 1.
        n = Math.Max(1, Math.Min(MaxFreeRows, n));
        // That clamped no-op returns here, before an undo record is made.
        if (n == FreeCount(p)) return;
        // The undo record is taken before the count changes, so undoing restores the previous
        // count.
        RecordUndoEvent("Antlion panel rows");
        _freeCounts[p.Name] = n;
        // The row set changes and so does the length of the output list, so layout, redraw and
        // solve are all needed.
        Relayout();
    }

    /// <summary>
    /// Whether any drawn list port follows the tier count, which is when the
    /// tiers row can be set.
    /// </summary>
    internal static bool UsesTiers(CompDesc c)
    {
        foreach (var p in c.Inputs)
            if (p.IsList && p.Widget != PortWidget.Wire && (p.Card == PortCard.Tier || p.Card == PortCard.Gap)) return true;
        return false;
    }

    /// <summary>
    /// Example with TierCount 4: a plain port gives 1, a Gap list gives 3, a Tier list gives 4, and
    /// a Free list gives its own FreeCount whatever the tier count is.
    /// </summary>
    internal int RepsOf(PortDesc p)
        => !p.IsList ? 1 : p.Card == PortCard.Gap ? Math.Max(0, TierCount - 1) : p.Card == PortCard.Free ? FreeCount(p) : TierCount;

    // ---------------------------------------------------------------------
    // Folding, one click away
    // ---------------------------------------------------------------------

    private readonly HashSet<string> _folded = new();

    /// <summary>
    /// A folded port shows only its first row; the others keep their values.
    /// </summary>
    internal bool IsFolded(PortDesc p) => _folded.Contains(p.Name);

    /// <summary>
    /// Adds the name if it was not folded and removes it if it was.
    /// </summary>
    internal void ToggleFold(PortDesc p)
    {
        if (!_folded.Remove(p.Name)) _folded.Add(p.Name);
        // Only the layout and the canvas are refreshed, with no ExpireSolution, because Bundle
        // never looks at _folded and folding leaves the output unchanged.
        m_attributes?.ExpireLayout();
        Instances.RedrawCanvas();
    }

    /// <summary>
    /// Which row a right click landed on, and which tier it was, for the menu.
    /// </summary>
    internal void SetMenuRow(PortDesc? p, int tier) { _menuPort = p; _menuTier = tier; }
    /// <summary>
    /// Set by each right click on the canvas; null when the click missed every value box.
    /// AppendAdditionalMenuItems reads both fields to decide whether to offer resets.
    /// </summary>
    private PortDesc? _menuPort;
    private int _menuTier;

    /// <summary>
    /// One drawn row, rebuilt on each Layout. Tier is the zero-based row index within the port, and
    /// the rectangles are in canvas coordinates.
    /// </summary>
    internal sealed class PanelRow
    {
        public PortDesc Port = null!;
        public int Tier;
        public bool ShowTier;
        public bool ShowFreeCtl;
        public RectangleF ValueBox, FreeMinus, FreePlus;
        public bool ShowFold;
        public RectangleF Fold, Bounds;
    }

    /// <summary>
    /// Renames whose old name has to keep meaning the same control, on
    /// documents written before they changed.
    /// </summary>
    private static readonly Dictionary<string, string> PortRenames = new()
    {
        { "Tier Gaps H", "Tier Step Back" },
        { "Tier Gaps V", "Tier Step Up" },
        { "WC Tiers", "Wheelchair Tiers" },
        { "WC Units", "Wheelchair Units" },
        { "WC Width", "Wheelchair Space Width" },
        { "WC Depth", "Wheelchair Space Depth" },
        { "WC Platforms", "Wheelchair Platforms" },
        { "WC Decks", "Wheelchair Decks" },
        { "WC Deck Mode", "Wheelchair Deck Mode" },
        { "WC Merge", "Wheelchair Merge" },
        { "WC Ratio Target", "Wheelchair Ratio Target" },
        { "WC Eye Vertical Offset", "Wheelchair Eye Vertical Offset" },
        { "WC Eye Horizontal Offset", "Wheelchair Eye Horizontal Offset" },
        { "WC Section Profiles", "Wheelchair Section Profiles" },
        { "Custom WCs", "Custom Wheelchair Spaces" },
    };

    // ---------------------------------------------------------------------
    // Rendering and editing
    // ---------------------------------------------------------------------

    private const float RowH = 15f, PadX = 8f, PadY = 6f;
    /// <summary>
    /// CharW is an estimated width per character, used to size columns from string lengths without
    /// measuring text. For example, a 20-character name gives 20 × 4.6 = 92.
    /// </summary>
    private const float HeadH = 18f, CfgH = 15f, FontPt = 6.5f, CharW = 4.6f, MinNameW = 96f, ValW = 66f;
    private const float TierW = 16f, FoldW = 11f, FreeCtlW = 32f;

    /// <summary>
    /// Owns layout, drawing, mouse handling and menus; all values live on the owner component,
    /// reached through C.
    /// </summary>
    private sealed class InputPanelAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Hit areas for the "component" and "tiers" header rows; clicking them opens the pick
        /// menus.
        /// </summary>
        private RectangleF _cfgComp, _cfgTier;
        private float _gripY;
        /// <summary>
        /// Rebuilt from scratch by each Layout; mouse and render code only read it.
        /// </summary>
        private readonly List<PanelRow> _rows = new();
        /// <summary>
        /// The value column width from the last Layout, never below ValW.
        /// </summary>
        private float _valW = ValW;
        public InputPanelAttributes(AntlionInputPanelComponent owner) : base(owner) { }
        private AntlionInputPanelComponent C => (AntlionInputPanelComponent)Owner;

        /// <summary>
        /// Sweep range for a number: half to twice its current value, keeping
        /// its sign; zero gets -1..1.
        /// </summary>
        internal static (double Lo, double Hi) RangeOf(double current)
            => current > 0 ? (current * 0.5, current * 2) : current < 0 ? (current * 2, current * 0.5) : (-1.0, 1.0);

        // ------------------------------------------------------------- layout

        protected override void Layout()
        {
            // Base layout runs first; Bounds is then replaced with the panel's own size.
            base.Layout();
            _rows.Clear();
            var t = C.Target;
            float nameW = MinNameW;
            if (t != null)
            {
                foreach (var p in AntlionInputPanelComponent.Drawn(t))
                {
                    // Between tiers has one fewer row than there are tiers,
                    // and a row names the two it separates.
                    bool isList = IsList(p);
                    // A folded port still counts its full rows here, so the fold button stays
                    // while it is folded.
                    int n = C.RepsOf(p);
                    // Free reps are not tiers. Each gets its own index instead
                    // of a tier, and the plus and minus ride on the first row.
                    bool free = isList && p.Card == PortCard.Free;
                    // A folded port shows only its first row, so entries that
                    // rarely change do not sit between the ones you set often.
                    bool foldable = n > 1;
                    // A port with a single row can't fold, so its fold state is ignored.
                    int show = foldable && C.IsFolded(p) ? 1 : n;
                    for (int i = 0; i < show; i++)
                        _rows.Add(new PanelRow { Port = p, Tier = i, ShowTier = isList, ShowFreeCtl = free && i == 0, ShowFold = foldable && i == 0 });
                    // The name column is sized for the longest port name plus the tier,
                    // free-control and fold extras that its rows carry, with MinNameW as the
                    // floor.
                    nameW = Math.Max(nameW, p.Name.Length * CharW + (isList ? TierW : 0) + (free ? FreeCtlW : 0) + (foldable ? FoldW : 0));
                }
            }
            // Prepending 7 sets a minimum of 7 characters, so 7 × 4.6 + 12 = 44.2 falls back to
            // ValW 66 for short values.
            var valLen = _rows.Select(r => Text(r).Length).Prepend(7).Max();
            // A choice's label can be longer than the value shown, so the
            // column is sized for every option too.
            foreach (var r in _rows) if (r.Port.Options != null) foreach (var s in r.Port.Options) valLen = Math.Max(valLen, s.Length);
            // Example: a 14-character option gives 14 × 4.6 + 12 = 76.4, which widens the column
            // past 66.
            _valW = Math.Max(ValW, valLen * CharW + 12);
            // The 10 is the gap between the name and the value columns.
            float width  = TierW + nameW + 10 + _valW;
            // 60 covers the header, the two config rows and the padding; each shown row adds RowH,
            // so 5 rows give 60 + 75 = 135.
            float height = 60 + _rows.Count * RowH;
            Bounds = new RectangleF(Pivot.X, Pivot.Y, width, height);
            // The output grip sits at the vertical middle of the title bar.
            _gripY = Bounds.Top + 6 + HeadH / 2;
            // The output param gets a thin 2 × 10 rectangle at the right edge, so wires attach at
            // the grip drawn in Render.
            foreach (var prm in Owner.Params.Output)
                prm.Attributes.Bounds = new RectangleF(Bounds.Right - 2, _gripY - 5, 2, 10);

            float x   = Bounds.Left + PadX;
            float ctl = Bounds.Right - PadX;
            float y   = Bounds.Top + 6 + HeadH;
            // The two config rows take fixed slots below the title, and y moves down past each one
            // before the port rows start.
            _cfgComp = new RectangleF(x, y, Bounds.Width - TierW, CfgH); y += CfgH;
            _cfgTier = new RectangleF(x, y, Bounds.Width - TierW, CfgH); y += CfgH;
            foreach (var r in _rows)
            {
                r.Bounds   = new RectangleF(x, y, Bounds.Width - TierW, RowH);
                r.ValueBox = new RectangleF(ctl - _valW, y, _valW, RowH);
                if (r.ShowFold)
                {
                    // The fold button sits left of the value box, and further left again when the
                    // free minus and plus take that space.
                    float fx = r.ValueBox.Left - (r.ShowFreeCtl ? FreeCtlW + 4 : 0) - FoldW - 3;
                    r.Fold = new RectangleF(fx, y + (RowH - 12) / 2, FoldW, 12);
                }
                if (r.ShowFreeCtl)
                {
                    // Minus and plus are each RowH wide, and plus ends one unit before TierW left
                    // of the value box.
                    r.FreeMinus = new RectangleF(r.ValueBox.Left - FreeCtlW - 2, y + (RowH - 12) / 2, RowH, 12);
                    r.FreePlus  = new RectangleF(r.ValueBox.Left - TierW - 1,    y + (RowH - 12) / 2, RowH, 12);
                }
                y += RowH;
            }
        }

        private static bool IsList(PortDesc p) => p.IsList;

        private static string RowTitle(PanelRow r)
            => !r.ShowTier ? r.Port.Name : r.Port.Card == PortCard.Gap
                ? $"{r.Port.Name}  (between tiers {r.Tier + 1}-{r.Tier + 2})"
                : r.Port.Card == PortCard.Free
                ? $"{r.Port.Name}  (item {r.Tier + 1})"
                : $"{r.Port.Name}  (tier {r.Tier + 1})";

        // ------------------------------------------------------------ drawing

        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            // Only the Objects channel is drawn by hand; wires and other channels go to the base
            // renderer.
            if (channel != GH_CanvasChannel.Objects) { base.Render(canvas, g, channel); return; }
            var pal = GH_CapsuleRenderEngine.GetImpliedPalette(Owner);
            using (var capsule = GH_Capsule.CreateCapsule(Bounds, pal))
            {
                if (Owner.Params.Output.Count > 0)
                    capsule.AddOutputGrip(_gripY);
                capsule.Render(g, Selected, Owner.Locked, Owner.Hidden);
            }

            using var body = new Font(FontFamily.GenericSansSerif, FontPt);
            using var bold = new Font(FontFamily.GenericSansSerif, FontPt, FontStyle.Bold);
            using var dark = new SolidBrush(Color.Black);
            using var faint = new SolidBrush(Color.FromArgb(125, 0, 0, 0));
            using var rule = new Pen(Color.FromArgb(55, 0, 0, 0));
            using var cell = new SolidBrush(Color.FromArgb(30, 0, 0, 0));
            using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
            using var mid = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };

            var t = C.Target;
            float tx = Bounds.Left + PadX;
            g.DrawString(t?.Display ?? "Input Panel", bold, dark,
                new RectangleF(tx, Bounds.Top + 6, Bounds.Width - TierW, HeadH), mid);

            g.DrawString("component", body, faint, _cfgComp, mid);
            g.DrawString(t == null ? "click to pick" : t.Display, body, dark, _cfgComp, right);
            bool tiered = t != null && AntlionInputPanelComponent.UsesTiers(t);
            g.DrawString("tiers", body, faint, _cfgTier, mid);
            g.DrawString(tiered ? C.TierCount.ToString() : "—", body, tiered ? dark : faint, _cfgTier, right);
            // With no target, only the header and config rows are drawn.
            if (t == null) return;
            g.DrawLine(rule, tx, _cfgTier.Bottom + 1, Bounds.Right - PadX, _cfgTier.Bottom + 1);

            // One rule between slots, drawn at the join of the rows.
            int prev = -1;
            foreach (var r in _rows)
            {
                // prev starts at -1, so no rule is drawn above the first row; later rules mark
                // each change of Slot.
                if (r.Port.Slot != prev && prev != -1)
                    g.DrawLine(rule, tx, r.Bounds.Top + 0.5f, Bounds.Right - PadX, r.Bounds.Top + 0.5f);

                prev = r.Port.Slot;
                // The leading index is one-based: tier 0 reads "1", and a Gap row between tiers 1
                // and 2 reads "1-2".
                string lead = !r.ShowTier ? "" : r.Port.Card == PortCard.Gap ? $"{r.Tier + 1}-{r.Tier + 2}" : (r.Tier + 1).ToString();
                var label = lead.Length == 0 ? r.Port.Name : lead.PadRight(4) + r.Port.Name;
                // Room kept for the value box and any fold or free buttons, so the label is cut
                // off with an ellipsis instead of running under them.
                float reserve = ValW + (r.ShowFreeCtl ? FreeCtlW + 4 : 0) + (r.ShowFold ? FoldW + 3 : 0);
                // Optional ports are drawn in the faint brush.
                g.DrawString(label, body, r.Port.Optional ? faint : dark,
                    new RectangleF(r.Bounds.X, r.Bounds.Y, r.Bounds.Width - reserve, RowH), mid);
                if (r.ShowFold)
                {
                    var b = new RectangleF(r.Fold.X, r.Bounds.Y + (RowH - 12) / 2, FoldW, 12);
                    g.FillRectangle(cell, b);
                    g.DrawString(C.IsFolded(r.Port) ? "▸" : "▾", body, dark, b, center);
                }
                if (r.ShowFreeCtl)
                {
                    g.FillRectangle(cell, r.FreeMinus); g.FillRectangle(cell, r.FreePlus);
                    g.DrawString("−", bold, dark, r.FreeMinus, center);
                    g.DrawString("+", bold, dark, r.FreePlus, center);
                }

                // The value box sits inside the row, 12 high.
                var box = new RectangleF(r.ValueBox.X, r.ValueBox.Y + 1.5f, r.ValueBox.Width, 12);
                // The orange stripe drawn later marks stored values that differ from the default.
                bool mod = C.DiffersFromDefault(r.Port, r.Tier);
                if (r.Port.Widget == PortWidget.Toggle)
                {
                    // Spelled out instead of drawn, since a switch at this
                    // size read as an ornament rather than a control.
                    bool on = C.ValueOf(r.Port, r.Tier) is true;
                    // Only a stored or default value that is exactly true counts as on; null or
                    // any other type reads as OFF.
                    using var track = new SolidBrush(on ? Color.FromArgb(96, 170, 88) : Color.FromArgb(186, 186, 186));
                    using var knob = new SolidBrush(on ? Color.White : Color.FromArgb(90, 90, 90));
                    g.FillRectangle(track, box);
                    g.DrawString(on ? "ON" : "OFF", bold, knob, box, center);
                }
                else
                {
                    g.FillRectangle(cell, box);
                    float insetLeft = 0;
                    if (r.Port.Widget == PortWidget.Dropdown)
                    {
                        insetLeft = 9;
                        g.DrawString("▾", body, dark, new RectangleF(box.X + 1, box.Y, insetLeft, box.Height), center);
                    }
                    g.DrawString(Text(r), body, dark,
                        new RectangleF(r.ValueBox.X + insetLeft, r.ValueBox.Y, r.ValueBox.Width - insetLeft, r.ValueBox.Height), right);
                }

                if (mod)
                {
                    using var hot = new SolidBrush(Color.FromArgb(210, 120, 40));
                    // A 2-unit stripe just left of the value box.
                    g.FillRectangle(hot, box.X - 2.5f, box.Y, 2f, box.Height);
                }
            }
        }

        /// <summary>The value as shown: a boolean writes on/off, a choice writes its label.</summary>
        private string Text(PanelRow r)
        {
            // Falls back to the default, so untouched rows show the port's default.
            var v = C.ValueOf(r.Port, r.Tier);
            // A missing or failing default is shown as a dash.
            if (v is null) return "—";
            if (v is bool b) return b ? "on" : "off";
            // A choice stored as text is shown by its option's label.
            if (v is string sv && r.Port.Widget == PortWidget.Dropdown && r.Port.Options != null)
            {
                var c = ChoiceCanon(r.Port, sv);
                foreach (var o in r.Port.Options) if (ChoiceCanon(r.Port, o) == c) return o;
            }
            // Numeric choices map by position: the value's spelling is looked up in Values and the
            // matching Options label is shown.
            if (r.Port.Widget == PortWidget.Dropdown && r.Port.Values != null && r.Port.Options != null && v is int or double)
            {
                // A double is rounded before the lookup, so 2.0 and 2 both find the entry "2".
                int iv = v is double dd ? (int)Math.Round(dd) : (int)v;
                string ivs = iv.ToString(CultureInfo.InvariantCulture);
                for (int i = 0; i < r.Port.Values.Length && i < r.Port.Options.Length; i++)
                    if (r.Port.Values[i] == ivs) return r.Port.Options[i];
            }
            // Whole numbers print without decimals and others with up to three, so 3.0 shows as
            // "3" and 1.23456 as "1.235". Ports with a unit are formatted by Units.Fmt.
            if (v is double d)
                return !r.Port.HasUnit
                    ? d.ToString(Math.Abs(d - Math.Round(d)) < 1e-9 ? "0" : "0.###", CultureInfo.InvariantCulture)
                    : Units.Fmt(d);
            // Anything else, such as text or ints that are not choices, shows through ToString.
            return v.ToString() ?? "—";
        }

        // ------------------------------------------------------------ editing

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A right click only records which value box it hit, if any, and then lets the base
            // class open the context menu, which AppendAdditionalMenuItems fills in.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                PortDesc? hit = null;
                int tier = 0;
                foreach (var r in _rows)
                    if (r.ValueBox.Contains(e.CanvasLocation)) { hit = r.Port; tier = r.Tier; break; }
                // Called even on a miss, so a null port clears the reset items left from an
                // earlier right click.
                C.SetMenuRow(hit, tier);
                return base.RespondToMouseDown(sender, e);
            }
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return base.RespondToMouseDown(sender, e);
            var p = e.CanvasLocation;
            if (_cfgComp.Contains(p) || _cfgTier.Contains(p))
            {
                // The tiers row does nothing while no drawn list port follows the tier count,
                // matching the dash drawn there.
                if (_cfgTier.Contains(p) && (C.Target is null || !AntlionInputPanelComponent.UsesTiers(C.Target))) return GH_ObjectResponse.Handled;
                var menu = new ContextMenuStrip();
                if (_cfgComp.Contains(p)) BuildTargetMenu(menu); else BuildTierMenu(menu);
                menu.Show(sender, sender.PointToClient(Cursor.Position));
                return GH_ObjectResponse.Handled;
            }
            // Fold, minus and plus are checked before the value box, so a click on those buttons
            // never starts an edit.
            foreach (var r in _rows)
            {
                if (r.ShowFold && r.Fold.Contains(p)) { C.ToggleFold(r.Port); return GH_ObjectResponse.Handled; }
                if (r.ShowFreeCtl && r.FreeMinus.Contains(p)) { C.SetFreeCount(r.Port, C.FreeCount(r.Port) - 1); return GH_ObjectResponse.Handled; }
                if (r.ShowFreeCtl && r.FreePlus.Contains(p)) { C.SetFreeCount(r.Port, C.FreeCount(r.Port) + 1); return GH_ObjectResponse.Handled; }
                if (!r.ValueBox.Contains(p)) continue;
                switch (r.Port.Widget)
                {
                    case PortWidget.Toggle:
                        Owner.RecordUndoEvent("Antlion panel value");
                        // A missing or non-bool value counts as false, so the first click on an
                        // untouched row stores true.
                        C.SetValue(r.Port, r.Tier, !((C.ValueOf(r.Port, r.Tier) as bool?) ?? false));
                        C.ExpireSolution(true);
                        return GH_ObjectResponse.Handled;
                    case PortWidget.Dropdown:
                        ShowOptions(sender, r);
                        return GH_ObjectResponse.Handled;
                    case PortWidget.Text:
                        TypeValue(sender, r);
                        return GH_ObjectResponse.Handled;
                    case PortWidget.Integer:
                    case PortWidget.Number:
                        // An unset number has nothing to sweep from, so a
                        // click opens the typed entry instead.
                        if (C.ValueOf(r.Port, r.Tier) == null) { TypeValue(sender, r); return GH_ObjectResponse.Handled; }
                        // Numbers start a drag, and RespondToMouseUp turns a click without
                        // movement into typed entry.
                        BeginDrag(r, p);
                        // Capture routes the following move and up events to this object until
                        // Release.
                        return GH_ObjectResponse.Capture;
                }
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_drag is null) return base.RespondToMouseMove(sender, e);
            // Only horizontal movement counts; vertical motion is ignored.
            float dx = e.CanvasLocation.X - _dragX;
            // Movement under DragSlop is treated as part of a click, so small jitter does not
            // change the value.
            if (!_dragMoved && Math.Abs(dx) < DragSlop) return GH_ObjectResponse.Handled;
            // The undo record is taken once, when movement first passes the slop, so a whole drag
            // undoes as one step.
            if (!_dragMoved) Owner.RecordUndoEvent("Antlion panel value");
            _dragMoved = true;
            double span = _dragHi - _dragLo;
            // 200 canvas units cover the whole span. Example: start 10, range 5..20, dragging 40
            // right gives 10 + 0.2 × 15 = 13, and values beyond the range stop at its ends.
            double v = Math.Max(_dragLo, Math.Min(_dragHi, _dragStart + dx / 200.0 * span));
            C.SetValue(_drag!.Port, _drag.Tier,
                _drag.Port.Widget == PortWidget.Integer ? (int)Math.Round(v) : v);
            // Only the canvas is repainted while dragging; the solution is expired once on
            // release.
            sender.Refresh();
            return GH_ObjectResponse.Handled;
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_drag is null) return base.RespondToMouseUp(sender, e);
            var r = _drag;
            // Read before _drag is cleared, since clearing it ends the drag.
            bool moved = _dragMoved;
            _drag = null;
            // A press without movement opens the typed entry; a real drag commits with a single
            // ExpireSolution.
            if (!moved) TypeValue(sender, r); else C.ExpireSolution(true);
            return GH_ObjectResponse.Release;
        }

        // ------------------------------------------------------- text entry

        private void TypeValue(GH_Canvas canvas, PanelRow r)
        {
            // Non-numeric values, including null, seed the box with 0.
            double current = C.ValueOf(r.Port, r.Tier) is double dd ? dd : C.ValueOf(r.Port, r.Tier) is int id ? id : 0;
            var inv = CultureInfo.InvariantCulture;
            bool isText = r.Port.Widget == PortWidget.Text;
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripLabel(RowTitle(r)));
            var tb = new ToolStripTextBox
            {
                Text = isText
                    ? (C.ValueOf(r.Port, r.Tier) as string ?? "")
                    : current.ToString("0.###", inv),
                Width = 96
            };
            // Enter runs Commit. Text is stored as typed; a number that fails to parse, using
            // invariant culture, stores nothing, and the menu still closes.
            void Commit()
            {
                if (isText)
                {
                    Owner.RecordUndoEvent("Antlion panel value");
                    C.SetValue(r.Port, r.Tier, tb.Text ?? "");
                    C.ExpireSolution(true);
                }
                else if (double.TryParse(tb.Text?.Trim(), NumberStyles.Float, inv, out double v))
                {
                    Owner.RecordUndoEvent("Antlion panel value");
                    // Integer ports round the typed value, so "2.6" stores 3.
                    C.SetValue(r.Port, r.Tier, r.Port.Widget == PortWidget.Integer ? (int)Math.Round(v) : v);
                    C.ExpireSolution(true);
                }
                // Closing the menu is the only step every Commit path shares.
                menu.Close();
            }
            tb.KeyDown += (_, ke) =>
            {
                // SuppressKeyPress stops the Enter key from also reaching the text box after the
                // commit.
                if (ke.KeyCode == System.Windows.Forms.Keys.Enter) { ke.SuppressKeyPress = true; Commit(); }
                else if (ke.KeyCode == System.Windows.Forms.Keys.Escape) menu.Close();
            };
            menu.Items.Add(tb);
            menu.Show(canvas, canvas.PointToClient(Cursor.Position));
            // Focus and select-all come after Show, so typing replaces the current value at once.
            tb.SelectAll(); tb.Focus();
        }

        // --------------------------------------------------------- tooltips

        /// <summary>
        /// Hovering a row gives the port's description plus how to change it,
        /// which differs per widget: numbers type or drag, toggles and
        /// dropdowns click.
        /// </summary>
        public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            foreach (var r in _rows)
            {
                if (!r.Bounds.Contains(point)) continue;
                e.Title = RowTitle(r);
                // The description delegate is guarded like defaults; if it throws, the tooltip
                // body is left empty.
                try { e.Text = Desc.Wrap(r.Port.Desc?.Invoke() ?? ""); } catch { e.Text = ""; }
                e.Description = r.Port.Widget switch
                {
                    PortWidget.Integer or PortWidget.Number => "Click to type a value, drag to sweep.",
                    PortWidget.Toggle => "Click to flip.",
                    PortWidget.Dropdown => "Click to choose.",
                    _ => "",
                };
                // Stops at the first row that contains the point, so the base tooltip is used only
                // outside every row.
                return;
            }
            base.SetupTooltip(point, e);
        }

        // -------------------------------------------------------- drag sweep

        private const float DragSlop = 3f;      // canvas pixels before a drag counts
        private PanelRow? _drag;
        private float _dragX;
        private bool _dragMoved;
        private double _dragStart, _dragLo, _dragHi;

        /// <summary>
        /// A number starts as a drag: move right to raise it, left to lower.
        /// 200 canvas units cover the whole range, clamped at its ends.
        /// Letting go without moving opens the typed entry instead.
        /// </summary>
        private void BeginDrag(PanelRow r, PointF at)
        {
            // The range comes from the value at press time. Example: -4 gives -8..-2, and 0 gives
            // -1..1.
            double current = C.ValueOf(r.Port, r.Tier) is double dd ? dd : C.ValueOf(r.Port, r.Tier) is int id ? id : 0;
            (_dragLo, _dragHi) = RangeOf(current);
            _dragStart = current;
            _dragX = at.X;
            _drag = r;
            _dragMoved = false;
        }

        // -------------------------------------------------- dropdown picking

        /// <summary>
        /// A flat menu of the port's options, with the current one checked.
        /// </summary>
        private void ShowOptions(GH_Canvas sender, PanelRow r)
        {
            var opts = r.Port.Options ?? Array.Empty<string>();
            if (opts.Length == 0) return;
            var vals = r.Port.Values;
            // cur may come from the default. When the port has Values, a non-number becomes
            // int.MinValue, so no numeric entry is checked.
            object? cur = C.ValueOf(r.Port, r.Tier);
            // Without values the stored choice is the label itself; otherwise
            // it is the number, spelled the way the values list spells it.
            string curS = vals == null
                ? (cur as string ?? "")
                : ((cur is double dd ? (int)Math.Round(dd) : (cur as int?) ?? int.MinValue).ToString(CultureInfo.InvariantCulture));
            var menu = new ContextMenuStrip();
            for (int i = 0; i < opts.Length; i++)
            {
                // A port can list more labels than values; stop where the
                // values end rather than index past them.
                if (vals != null && i >= vals.Length) break;
                string cap = opts[i];
                string val = vals != null ? vals[i] : cap;
                // Labels compare by canonical spelling, so an older or other
                // spelling still checks its row.
                bool on = vals != null
                    ? val == curS
                    : ChoiceCanon(r.Port, cap) == ChoiceCanon(r.Port, curS);
                GH_DocumentObject.Menu_AppendItem(menu, cap, (_, _) =>
                {
                    Owner.RecordUndoEvent("Antlion panel value");
                    // When Values is present and the value parses as an int, the int is stored;
                    // otherwise the label itself is stored, which ChoiceCanon later matches.
                    if (vals != null && int.TryParse(val, out int iv)) C.SetValue(r.Port, r.Tier, iv);
                    else C.SetValue(r.Port, r.Tier, cap);
                    C.ExpireSolution(true);
                }, enabled: true, @checked: on);
            }
            menu.Show(sender, sender.PointToClient(Cursor.Position));
        }

        private void BuildTargetMenu(ContextMenuStrip menu)
        {
            // Submenus group targets by Sub, and groups are ordered by the smallest Order they
            // contain.
            foreach (var grp in PanelDescriptor.All.GroupBy(c => c.Sub).OrderBy(g => g.Min(x => x.Order)))
            {
                var sub = new ToolStripMenuItem(grp.Key);
                menu.Items.Add(sub);
                foreach (var c in grp.OrderBy(x => x.Order))
                {
                    GH_DocumentObject.Menu_AppendItem(sub.DropDown, c.Display, (_, _) =>
                    {
                        C.PickFromCanvas(c);
                    }, enabled: true, @checked: c.Guid == C._targetGuid);
                }
            }
        }

        private void BuildTierMenu(ContextMenuStrip menu)
        {
            for (int n = 1; n <= MaxTiers; n++)
            {
                // The loop variable is copied, so each menu item's lambda holds its own count.
                int n2 = n;
                GH_DocumentObject.Menu_AppendItem(menu, n.ToString(), (_, _) => C.TiersFromCanvas(n2),
                    enabled: true, @checked: n == C.TierCount);
            }
        }
    }

    // ------------------------------------------------ canvas-page callbacks

    internal void PickFromCanvas(CompDesc c) => PickTarget(c);
    /// <summary>
    /// Both forward straight to PickTarget and SetTiers, which each record undo and relayout.
    /// </summary>
    internal void TiersFromCanvas(int n) => SetTiers(n);

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalMenuItems(menu);
        // Reset items appear only when the last right click landed on a value box.
        if (_menuPort is PortDesc mp)
        {
            int mt = _menuTier;
            GH_DocumentObject.Menu_AppendSeparator(menu);
            // Enabled only when this row has a stored value, since an untouched row already shows
            // its default.
            GH_DocumentObject.Menu_AppendItem(menu, $"Reset “{mp.Name}” to default", (_, _) =>
            {
                RecordUndoEvent("Antlion panel reset");
                ResetValue(mp, mt);
                ExpireSolution(true);
            }, enabled: IsSet(mp, mt));
            GH_DocumentObject.Menu_AppendItem(menu, $"Reset “{mp.Name}” (all rows)", (_, _) =>
            {
                RecordUndoEvent("Antlion panel reset");
                if (ResetPort(mp) > 0) ExpireSolution(true);
            });
            // Clears every row of every port, including rows hidden by the current counts.
            GH_DocumentObject.Menu_AppendItem(menu, "Reset every value on this panel", OnResetAll);
        }

        GH_DocumentObject.Menu_AppendSeparator(menu);

        // Same grouping and order as the canvas target menu.
        foreach (var grp in PanelDescriptor.All.GroupBy(c => c.Sub).OrderBy(g => g.Min(x => x.Order)))
        {
            var sub = GH_DocumentObject.Menu_AppendItem(menu, grp.Key);
            foreach (var c in grp.OrderBy(x => x.Order))
            {
                // The tooltip counts the target's widget-backed inputs, which is the number of
                // ports the panel would draw.
                GH_DocumentObject.Menu_AppendItem(sub.DropDown, c.Display, (_, _) => PickTarget(c),
                    enabled: true, @checked: c.Guid == _targetGuid).ToolTipText = $"{c.Inputs.Count(p => p.Widget != PortWidget.Wire)} values";
            }
        }

        GH_DocumentObject.Menu_AppendSeparator(menu);
        var tiers = GH_DocumentObject.Menu_AppendItem(menu, "Tiers");
        for (int n = 1; n <= MaxTiers; n++)
        {
            int n2 = n;
            GH_DocumentObject.Menu_AppendItem(tiers.DropDown, n.ToString(), (_, _) => SetTiers(n2),
                enabled: true, @checked: n == TierCount);
        }
    }

    /// <summary>Changing the target swaps the row set, so the old values are dropped as they no longer mean anything.</summary>
    private void PickTarget(CompDesc c)
    {
        // Re-picking the current target returns early and keeps its values.
        if (_targetGuid == c.Guid) return;
        RecordUndoEvent("Antlion panel target");
        _targetGuid = c.Guid;
        // The tier count is kept across a target change; the values, fold state and free counts
        // are cleared.
        _values.Clear(); _folded.Clear(); _freeCounts.Clear(); Relayout();
    }

    /// <summary>
    /// One number sets how many tiers the rows offer. Shrinking keeps typed
    /// values, so growing again brings them back.
    /// </summary>
    private void SetTiers(int n)
    {
        // Compared against the raw field, so a loaded count outside 1..8 still accepts a pick of
        // the same clamped number.
        if (n == _tierCount) return;
        RecordUndoEvent("Antlion panel tiers");
        // Stored values at higher tiers stay in _values, so growing the count again brings them
        // back; Bundle ignores them meanwhile.
        _tierCount = n;
        Relayout();
    }

    /// <summary>
    /// Shared by every change to the row set: rebuild the layout, repaint, and solve again.
    /// </summary>
    internal void Relayout()
    {
        m_attributes?.ExpireLayout();
        Instances.RedrawCanvas();
        // Solving again is needed because tier, free count and target changes all change the
        // bundle.
        ExpireSolution(true);
    }

    // ------------------------------------------------------------ reset

    private void OnResetAll(object? s, EventArgs e)
    {
        RecordUndoEvent("Antlion panel reset");
        // Expires only when something was actually cleared.
        if (ResetAll() > 0) ExpireSolution(true);
    }

    // ------------------------------------------------------------ back-half

    private static string TypeTag(object? v) => v is bool ? "b" : v is double ? "d" : v is int ? "i" : "s";

    /// <summary>
    /// Restores a value from its type tag: an unparseable bool reads as false, a bad double as 0.0,
    /// a bad int as 0, and any other tag keeps the raw string.
    /// </summary>
    private static object? Parse(string tag, string raw)
    {
        var inv = CultureInfo.InvariantCulture;
        return tag switch
        {
            "b" => bool.TryParse(raw, out var b) && b,
            "d" => double.TryParse(raw, NumberStyles.Float, inv, out var d) ? d : 0.0,
            "i" => int.TryParse(raw, NumberStyles.Integer, inv, out var i) ? i : 0,
            _ => raw
        };
    }

    /// <summary>
    /// Each collection is saved as a count followed by indexed keys, all written in invariant
    /// culture, so Read can walk them by index.
    /// </summary>
    public override bool Write(GH_IWriter writer)
    {
        writer.SetString("antlion_panel_target", _targetGuid);
        writer.SetInt32("antlion_panel_tiers", _tierCount);
        // Free counts are saved as name and count pairs under matching indexes.
        writer.SetInt32("antlion_panel_fcount", _freeCounts.Count);
        {
            int i = 0;
            foreach (var kv in _freeCounts) { writer.SetString("antlion_panel_fk_" + i, kv.Key); writer.SetInt32("antlion_panel_fv_" + i, kv.Value); i++; }
        }
        writer.SetInt32("antlion_panel_dcount", _folded.Count);
        {
            int i = 0;
            foreach (var n in _folded) writer.SetString("antlion_panel_dk_" + i++, n);
        }
        // Each value gets three entries: its key, a one-letter type tag from TypeTag, and its
        // invariant text.
        writer.SetInt32("antlion_panel_vcount", _values.Count);
        {
            int i = 0;
            foreach (var kv in _values)
            {
                // Rows are keyed "Name#tier".
                writer.SetString("antlion_panel_vk_" + i, kv.Key);
                writer.SetString("antlion_panel_vt_" + i, TypeTag(kv.Value));
                // Types other than bool, double and int get tag "s" and read back as their
                // invariant text.
                writer.SetString("antlion_panel_vv_" + i, Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "");
                i++;
            }
        }
        // Base data is written after the panel's own items.
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        // Clears all three stores first, so nothing from the current state mixes with the loaded
        // document.
        _values.Clear(); _freeCounts.Clear(); _folded.Clear();
        if (reader.ItemExists("antlion_panel_dcount"))
        {
            int n = reader.GetInt32("antlion_panel_dcount");
            for (int i = 0; i < n; i++)
                if (reader.ItemExists("antlion_panel_dk_" + i))
                {
                    // Old port names are mapped to current ones, so a fold saved before a rename
                    // still applies.
                    var nm = Renamed(reader.GetString("antlion_panel_dk_" + i) ?? "");
                    if (nm.Length > 0) _folded.Add(nm);
                }
        }
        if (reader.ItemExists("antlion_panel_target")) _targetGuid = reader.GetString("antlion_panel_target") ?? "";
        // Only the lower bound is applied here; TierCount applies the upper one.
        if (reader.ItemExists("antlion_panel_tiers")) _tierCount = Math.Max(1, reader.GetInt32("antlion_panel_tiers"));
        if (reader.ItemExists("antlion_panel_fcount"))
        {
            int n = reader.GetInt32("antlion_panel_fcount");
            for (int i = 0; i < n; i++)
                if (reader.ItemExists("antlion_panel_fk_" + i))
                {
                    var nm = Renamed(reader.GetString("antlion_panel_fk_" + i) ?? "");
                    // The loaded count is clamped to 1..MaxFreeRows, as SetFreeCount does.
                    if (nm.Length > 0) _freeCounts[nm] = Math.Max(1, Math.Min(MaxFreeRows, reader.GetInt32("antlion_panel_fv_" + i)));
                }
        }
        if (reader.ItemExists("antlion_panel_vcount"))
        {
            int n = reader.GetInt32("antlion_panel_vcount");
            for (int i = 0; i < n; i++)
            {
                if (!reader.ItemExists("antlion_panel_vk_" + i)) continue;
                var k = reader.GetString("antlion_panel_vk_" + i) ?? "";
                // A missing type tag counts as "s", so the value is kept as a string.
                var t = reader.ItemExists("antlion_panel_vt_" + i) ? reader.GetString("antlion_panel_vt_" + i) ?? "s" : "s";
                var raw = reader.GetString("antlion_panel_vv_" + i) ?? "";
                // Entries with an empty key are skipped.
                if (k.Length == 0) continue;
                // LastIndexOf splits at the final '#', so a port name that contains '#' keeps it.
                int sep = k.LastIndexOf('#');
                // Only the name part is renamed. Example: "WC Tiers#1" becomes "Wheelchair
                // Tiers#1". A key that starts with '#' is kept as it is.
                if (sep > 0) k = Renamed(k.Substring(0, sep)) + k.Substring(sep);
                // A later entry with the same key, for example after two old names map to one,
                // overwrites the earlier one.
                _values[k] = Parse(t, raw)!;
            }
        }
        return base.Read(reader);
    }

    /// <summary>
    /// Names missing from PortRenames pass through unchanged.
    /// </summary>
    private static string Renamed(string portName)
        => PortRenames.TryGetValue(portName, out var now) ? now : portName;

    /// <summary>
    /// Upper bound for a free port's rows, used by FreeCount, SetFreeCount and Read.
    /// </summary>
    internal const int MaxFreeRows = 16;
}
