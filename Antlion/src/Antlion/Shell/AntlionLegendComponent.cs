/*
 * Turns a band range (min, max, step), an optional palette and a detail flag into a LegendScheme.
 * The scheme goes out alongside band colours, band labels and a report on the special states. Each
 * solve also refills the four _ui lists, which the nested LegendAttributes class reads in Layout
 * and Render to grow the component downward and draw one swatch row per band and state.
 * SolveLegend clears those lists before checking its inputs, and AfterSolveInstance then expires
 * the layout, so the canvas size always follows the latest solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Antlion.Contract;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Antlion.Shell
{
    /// <summary>
    /// Builds the band legend for the C-value maps. It emits one object (the
    /// scheme) plus the colours and labels as lists. The component itself
    /// shows the colour bars on the canvas - no panel needed.
    /// </summary>
    public class AntlionLegendComponent : AntlionComponent
    {
        /// <summary>
        /// Caps (max - min) / step before any edge is built, which bounds the edge loop, the label
        /// list and how tall the canvas block can grow.
        /// </summary>
        private const int MaxBands = 500;

        // The last solution's bands and states, read by the canvas attributes.
        internal readonly List<Color> _uiColors = new List<Color>();
        internal readonly List<string> _uiLabels = new List<string>();
        /// <summary>
        /// _uiSpecials is refilled from the scheme's specials on every valid solve, while _uiExtras
        /// is filled only in detail mode; after invalid input all four lists stay empty and nothing
        /// extra is drawn.
        /// </summary>
        internal readonly List<LegendSpecial> _uiSpecials = new List<LegendSpecial>();
        internal readonly List<LegendSpecial> _uiExtras = new List<LegendSpecial>();

        public AntlionLegendComponent()
            : base("C-value Legend", "C-value Legend",
                Desc.Wrap("Builds an explicit color legend for the C-value maps. Set the first number, the last number and the band size - the bands become <min, min to min+step, ... , >=max, each with its own color. Leave colors unwired for the built-in ramp, or supply your own (interpolated when fewer than the band count). Wire scheme into C-value Seat or C-value Tread; the map is then colored by these bands and C-value Map prints this legend on every sheet. Detail Mode on lists the two view-cut states (a seat row or a railing hiding the focal point, C<0) in their own colors; off folds them into the lowest band. It also carries the not-graded states - OPEN, FRONT, EMPTY and NA - as a fixed gray series, so every gray patch on the map is named on the sheet; the report output explains why each state appears and how to clear it. The component itself shows the legend on the canvas."),
                "Antlion", "Util")
        { }

        public override GH_Exposure Exposure { get { return GH_Exposure.secondary; } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Band Min", "Min", "First band boundary. Everything below it forms the first band (default " + Units.NormText(60, 2.5) + ")", GH_ParamAccess.item, Units.Norm(60, 2.5));
            pManager.AddNumberParameter("Band Max", "Max", "Last band boundary. Everything at or above it forms the last band (default " + Units.NormText(200, 8) + ")", GH_ParamAccess.item, Units.Norm(200, 8));
            pManager.AddNumberParameter("Band Step", "Step", "Band size. Bands run from Band Min upward to Band Max (default " + Units.NormText(10, 0.5) + ")", GH_ParamAccess.item, Units.Norm(10, 0.5));
            pManager.AddColourParameter("Colors", "Colors", "Your own band colors, low band first. Fewer than bands = interpolated", GH_ParamAccess.list);
            // Index 3 is the Colors input just added; it is the only optional input, so the
            // built-in ramp applies when it is unwired.
            pManager[3].Optional = true;
            pManager.AddBooleanParameter("Detail Mode", "Detail",
                Desc.Wrap("The C-value bands stay the same either way. On = the two view-cut states (seat row or railing hiding the focal point, C<0) get their own colors and legend rows. Off = they are folded into the lowest band color (default on)"),
                GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Scheme", "Scheme", "The legend as one object. Wire into the Color Scheme input of a C-value map", GH_ParamAccess.item);
            pManager.AddColourParameter("Colors", "Colors", "The color of each band, low band first", GH_ParamAccess.list);
            pManager.AddTextParameter("Band Labels", "Band Lbl", "The label of each band, as text", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Report", "Why the gray not-graded states appear and how to clear them", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Any exception becomes an error message on the component; the outputs are then left
            // unset for this solve.
            try { SolveLegend(DA); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + ex.GetType().Name + ": " + ex.Message)); }
        }

        private void SolveLegend(IGH_DataAccess DA)
        {
            // Whole numbers print with no decimals and others with at most two, always in
            // invariant culture: 60.0 gives "60", 12.5 gives "12.5", and 1.0000000001 gives "1".
            string F(double v) { return Math.Abs(v - Math.Round(v)) < 1e-9 ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture); }

            // These locals start at the same values the inputs register as defaults, so an unwired
            // input and the default agree.
            double min = Units.Norm(60, 2.5), max = Units.Norm(200, 8), step = Units.Norm(10, 0.5);
            DA.GetData(0, ref min);
            DA.GetData(1, ref max);
            DA.GetData(2, ref step);

            var custom = new List<Color>();
            DA.GetDataList(3, custom);
            bool detailMode = true;
            DA.GetData(4, ref detailMode);

            // Cleared before validation so a rejected input leaves no stale rows on the canvas.
            _uiColors.Clear(); _uiLabels.Clear(); _uiSpecials.Clear(); _uiExtras.Clear();
            // Besides guarding the band logic, step > 0 and max > min keep the edge loop below
            // finite.
            if (step <= 0 || max <= min) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Legend needs max > min and step > 0."); return; }
            // For example min 0, max 100, step 0.1 gives 1000 bands and is rejected.
            if ((max - min) / step > MaxBands) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"That makes more than {MaxBands} legend bands ((max - min) / step). Raise step or narrow the range.")); return; }

            var edges = new List<double>();
            // Edges run min, min + step, ... strictly below max (with a 1e-9 tolerance), each
            // rounded to 6 decimals to tame accumulated float error, then max is appended. With
            // min 60, max 200, step 10 that is 60..190 plus 200, 15 edges; with min 0, max 25,
            // step 10 it is 0, 10, 20, 25.
            for (double v = min; v < max - 1e-9; v += step) edges.Add(Math.Round(v, 6));
            edges.Add(Math.Round(max, 6));
            // The remainder test also accepts a remainder within 1e-9 of step, since floating
            // modulo can land just under step for an exact multiple.
            if (Math.Abs((max - min) % step) > 1e-9 && Math.Abs(step - (max - min) % step) > 1e-9)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    Diag.Wrap("max - min is not a multiple of step - the band before the last boundary is shorter than step."));
            // One band below the first edge, one between each neighbouring pair and one at or
            // above the last, so 15 edges give 16 bands.
            int n = edges.Count + 1;

            // Labels follow that order, for example "<60", "60-70", ..., "190-200", ">=200".
            var labels = new List<string>(n) { "<" + F(edges[0]) };
            for (int i = 0; i < edges.Count - 1; i++) labels.Add(F(edges[i]) + "-" + F(edges[i + 1]));
            labels.Add(">=" + F(edges[edges.Count - 1]));

            var colors = new List<Color>(n);
            if (custom.Count >= 2)
            {
                // User palette: spread evenly over the bands.
                for (int i = 0; i < n; i++)
                {
                    // Maps the band index onto a position along the palette. With 16 bands and 3
                    // colours, band 5 gets t = 5/15 * 2 = 0.667, so it blends colours 0 and 1 at
                    // 0.667; band 15 gets t = 2, and hi is clamped to 2.
                    double t = (n == 1 ? 0 : (double)i / (n - 1)) * (custom.Count - 1);
                    int lo = (int)Math.Floor(t), hi = Math.Min(custom.Count - 1, lo + 1);
                    colors.Add(Lerp(custom[lo], custom[hi], t - lo));
                }
            }
            else if (custom.Count == 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Only one color supplied - every band gets it. Supply at least two to interpolate."); for (int i = 0; i < n; i++) colors.Add(custom[0]); }
            else
            {
                // The built-in ramp spreads hue from 0 to 230 degrees over the bands at fixed
                // saturation 0.85 and value 0.92, so the lowest band is red and the highest sits
                // in the blue range.
                for (int i = 0; i < n; i++) { double h = n == 1 ? 0 : (double)i / (n - 1); colors.Add(Hsv(h * 230.0, 0.85, 0.92)); }
            }

            var scheme = new LegendScheme { range_min = min, range_max = max, step = step, edges = edges, colors = colors, labels = labels, specials = LegendScheme.DefaultSpecials(), detail = detailMode };
            scheme.metadata["producer_component"] = "STD-LEGEND-001";

            // The canvas lists mirror the outputs; extras are added only in detail mode, so the
            // FIXED section disappears from the canvas when detail is off.
            _uiColors.AddRange(colors); _uiLabels.AddRange(labels);
            _uiSpecials.AddRange(scheme.specials);
            if (detailMode) _uiExtras.AddRange(LegendScheme.GradedExtras());

            DA.SetData(0, new GH_ObjectWrapper(scheme));
            DA.SetDataList(1, colors);
            DA.SetDataList(2, labels);

            // Specials come first and then the extras, each headed by ReportHead, so the report
            // reads in the same order the canvas draws the two sections.
            var report = new List<string>(scheme.specials.Count + _uiExtras.Count);
            foreach (var s in scheme.specials) report.Add(ReportHead(s) + ": " + s.note);
            foreach (var s in _uiExtras) report.Add(ReportHead(s) + ": " + s.note);
            DA.SetDataList(3, report);
        }

        /// <summary>Fires after every solution, so the canvas attributes make
        /// room for the current number of legend rows.</summary>
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // m_attributes can be null before attributes exist; expiring the layout makes Layout
            // recompute the height for the new row count.
            m_attributes?.ExpireLayout();
        }

        /// <summary>The heading from a special's own label - the text before its
        /// first ' - ' - so the Report strings cannot drift from what the legend
        /// and its drawn bar show.</summary>
        private static string ReportHead(LegendSpecial sp)
        {
            // For a label "OPEN - ..." the head is "OPEN". When " - " is absent or sits at index
            // 0, the whole label is used, and a blank head falls back to the special's key.
            string lbl = sp.label ?? "";
            int sep = lbl.IndexOf(" - ", System.StringComparison.Ordinal);
            string head = sep > 0 ? lbl.Substring(0, sep) : lbl;
            return head.Trim().Length > 0 ? head.Trim() : sp.key;
        }

        private static Color Lerp(Color a, Color b, double u)
        {
            // Blends each RGB channel linearly and drops alpha, so the result is opaque; with u in
            // 0..1 each channel stays within 0..255.
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * u),
                (int)Math.Round(a.G + (b.G - a.G) * u),
                (int)Math.Round(a.B + (b.B - a.B) * u));
        }

        /// <summary>Hue in degrees, saturation and value 0..1.</summary>
        private static Color Hsv(double h, double s, double v)
        {
            // c is the chroma, x the second-largest component and m the offset added to all three.
            // For h = 0 this gives c = 0.782, x = 0 and m = 0.138, which yields RGB (234, 35, 35).
            double c = v * s, x = c * (1 - Math.Abs(h / 60.0 % 2 - 1)), m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // The casts truncate rather than round, which is why 0.92 * 255 = 234.6 becomes 234.
            return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }

        public override void CreateAttributes()
        {
            // Replaces the standard attributes with ones that reserve space for the legend rows
            // and draw them.
            m_attributes = new LegendAttributes(this);
        }

        protected override Bitmap Icon => IconLoader.Load("util-c-value-legend");

        public override Guid ComponentGuid => new Guid("5c1e6e2a-8f04-4b7e-9c2d-a1b2c3d4e5f6");

        /// <summary>
        /// Draws the band bar under the component block on the canvas, so the
        /// legend reads as part of the component rather than a separate panel.
        /// </summary>
        private sealed class LegendAttributes : GH_ComponentAttributes
        {
            private const float RowH = 14f;
            private const float SwW = 26f;
            private const float PadX = 6f;
            private const float PadY = 4f;
            private const float LabelW = 58f;
            private const float FontPt = 6.5f;
            /// <summary>
            /// CharW is an estimated per-character width used to size the label column without
            /// measuring text.
            /// </summary>
            private const float CharW = 4.5f;

            public LegendAttributes(AntlionLegendComponent owner) : base(owner) { }

            private static int RowCount(AntlionLegendComponent c)
            {
                // Each non-empty section adds one heading row. For example, 16 bands, no extras
                // and 4 specials give 16 + 0 + 5 = 21 rows.
                return c._uiColors.Count
                     + (c._uiExtras.Count > 0 ? c._uiExtras.Count + 1 : 0)
                     + (c._uiSpecials.Count > 0 ? c._uiSpecials.Count + 1 : 0);
            }

            protected override void Layout()
            {
                base.Layout();
                // Reserve room for the band bar under the component.
                var owner = (AntlionLegendComponent)Owner;
                int N = RowCount(owner);
                // With no rows, as after invalid input, the component keeps its standard size.
                if (N == 0) return;
                // Widen for the longest label.
                int maxLen = 0;
                foreach (string l in owner._uiLabels) maxLen = Math.Max(maxLen, l.Length);
                foreach (var s in owner._uiSpecials) maxLen = Math.Max(maxLen, s.label.Length);
                foreach (var s in owner._uiExtras) maxLen = Math.Max(maxLen, s.label.Length);
                // The label column is at least LabelW wide. The extra 18 covers the 6-unit gap
                // after the swatch plus side padding; for example, a 16-character label gives 72,
                // so wantW = 26 + 72 + 18 = 116.
                float labelW = Math.Max(LabelW, maxLen * CharW);
                float wantW = SwW + labelW + 18;
                if (Bounds.Width < wantW)
                {
                    // Widens the inner box by the shortfall, then lays out the params again and
                    // rebuilds Bounds so the input and output grips sit on the widened edges.
                    m_innerBounds.Width += wantW - Bounds.Width;
                    GH_ComponentAttributes.LayoutInputParams(Owner, m_innerBounds);
                    GH_ComponentAttributes.LayoutOutputParams(Owner, m_innerBounds);
                    Bounds = GH_ComponentAttributes.LayoutBounds(Owner, m_innerBounds);
                }
                var b = Bounds;
                // The 8 units added here equal PadY above and below the rows; Render anchors the
                // first row N rows plus PadY above the bottom edge.
                b.Height += N * RowH + 8;
                Bounds = b;
            }

            protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
            {
                base.Render(canvas, g, channel);
                // Drawing happens only on the Objects channel, so the rows are painted once per
                // frame on top of the component body.
                if (channel != GH_CanvasChannel.Objects) return;

                var owner = (AntlionLegendComponent)Owner;
                int n = owner._uiColors.Count, sp = owner._uiSpecials.Count;
                int N = RowCount(owner);
                if (N == 0) return;

                float x = Bounds.Left + PadX;
                float y = Bounds.Bottom - N * RowH - PadY;

                using (var font = new Font(FontFamily.GenericSansSerif, FontPt))
                using (var txt = new SolidBrush(Color.Black))
                using (var edge = new Pen(Color.FromArgb(90, 0, 0, 0)))
                {
                    // Draws a swatch inset 1.5 units top and bottom, outlines it, writes the text
                    // to its right and then advances the shared y to the next row.
                    void Row(Color col, string text)
                    {
                        var rect = new RectangleF(x, y + 1.5f, SwW, RowH - 3f);
                        using (var fill = new SolidBrush(col)) g.FillRectangle(fill, rect);
                        g.DrawRectangle(edge, rect.X, rect.Y, rect.Width, rect.Height);
                        g.DrawString(text, font, txt, x + SwW + 6, y + 1);
                        y += RowH;
                    }
                    // Highest band at the top, lowest band last.
                    for (int i = n - 1; i >= 0; i--) Row(owner._uiColors[i], owner._uiLabels[i]);
                    // The graded extras first, then the not-graded states.
                    if (owner._uiExtras.Count > 0)
                    {
                        // The heading takes a full RowH, matching the +1 that RowCount adds for a
                        // non-empty section.
                        g.DrawString("FIXED - graded, not in the scheme", font, txt, x, y + 1);  y += RowH;
                        foreach (var s in owner._uiExtras) Row(s.color, s.label);
                    }
                    if (sp > 0)
                    {
                        g.DrawString("NOT GRADED", font, txt, x, y + 1);  y += RowH;
                        foreach (var s in owner._uiSpecials) Row(s.color, s.label);
                    }
                }
            }
        }
    }
}
