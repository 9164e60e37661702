using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// ANALYSIS-007 - C-value map sheets. Consumes a Character_CMD (SeatResult + CmapPlanData
    /// items) and draws one filled-zone map per tier label: each map item's cell, hatched in
    /// the colour its C-value status gets, over the tiers' geometry.
    ///
    /// Layout rule (same as ANALYSIS-006/008): every tier sheet sits at the common center and
    /// the common scale, geometry keeps its real coordinates and size, and the sheet rectangle
    /// is what is scaled. So tier 2 drops onto tier 1 exactly and the two bake at true size.
    /// </summary>
    public class Analysis007Logic
    {
        /// <summary>Draws the tier sheets and each tier's C-value map.</summary>
        /// <param name="perf">
        /// Timing breakdown in ms, "name=ms ..." - one figure per phase plus other and total.
        /// Alongside the buckets it carries sheets=/dup=/mh=/draw_n=, a census of how many
        /// sheets, curve duplications, hatch builds and drawing curves the run made - so a slow
        /// baseline says HOW MUCH work it did, not just how long it took.
        /// </param>
        public static (List<Curve>, List<Hatch>, List<Curve>, List<Curve> items, List<GeometryBase> labels, List<string> sheets, List<string> summary, (List<Warning> warnings, string perf)) RunAnalysis007(
            List<CmapPlanData> cmds, Point3d origin, string sheetSize, int sheetColumns, int scaleStep,
            double margin, double gap, DimensionStyle dimStyle, int hatchPatternIndex, out string perf)
        {
            perf = "perf_ms: n/a";
            List<Warning> warnings = new List<Warning>();

            double Ms(long t) { return t * 1000.0 / System.Diagnostics.Stopwatch.Frequency; }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            long tInput = 0, tGeom = 0, tBbox = 0, tDup = 0, tHatch = 0, tLabels = 0, tLegend = 0;
            int nHatchMade = 0, nDup = 0;

            // ---------------------------------------------------------- validate ----
            List<CmapPlanData> cm = (cmds ?? new List<CmapPlanData>()).Where(x => x != null).ToList();
            // A null list and a list holding only null entries both end up with cm empty. Only a
            // missing or zero-length input gets M301. A list made entirely of nulls reaches M311
            // below.
            if (cm.Count == 0)
            {
                // No CMD means no map has been built yet — say that, and point at the two
                // Chapter 3 producers, instead of the generic "no CMD" line.
                if (cmds == null || cmds.Count == 0)
                    return Empty(warnings, "M301",
                        "No map arrived - wire the CMD output of C-value Seat or C-value Tread.",
                        "CMD not connected");
            }
            if (cm.Count == 0)
                return Empty(warnings, "M311",
                    "The CMD is wired but carries nothing - C-value Seat or C-value Tread produced no map. "
                    + "Check its Tier Enabled and that the build chain reaches it.", "CMD empty");
            // Only cm[0] is used. Any later CMD inputs are reported here and then ignored.
            if (cm.Count > 1)
                warnings.Add(CmapCommon.Warn("WARNING", "M302",
                    $"{cm.Count} CMD inputs are wired, but a seat map and a tread map carry different " +
                    "c-values - mixing them would mislead. Using the first " +
                    $"({cm[0].producer} {cm[0].map_kind}); wire only one."));

            CmapPlanData cmd = cm[0];
            if (cmd.items.Count == 0)
                warnings.Add(CmapCommon.Warn("WARNING", "M303",
                    "The CMD carries no items - the map upstream produced nothing. Sheets hold the drawing only."));
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();

            // --------------------------------------------------------- collect ----
            SortedSet<int> tierSet = new SortedSet<int>(cmd.items.Select(i => i.tier));
            if (cmd.srd != null)
            {
                foreach (int t in cmd.srd.seat_tier) tierSet.Add(t);
                foreach (int t in cmd.srd.vom_tier) tierSet.Add(t);
                foreach (int t in cmd.srd.aisle_step_tier) tierSet.Add(t);
            }
            else
            {
                // Without a seat layout there is no footprint to draw - say so.
                warnings.Add(CmapCommon.Warn("WARNING", "M304",
                    "The CMD has no seat layout from Seat - sheets show the value hatches only, no drawing."));
            }

            List<int> tiers = tierSet.ToList();
            if (tiers.Count == 0)
                return Empty(warnings, "M307", "Nothing to draw - no items and no drawing tiers.", "empty CMD");

            Transform xform = Transform.PlanarProjection(Plane.WorldXY);
            Dictionary<int, List<CmapPlanItem>> itemsByTier = new Dictionary<int, List<CmapPlanItem>>();
            foreach (CmapPlanItem m in cmd.items)
            {
                List<CmapPlanItem> lst;
                if (!itemsByTier.TryGetValue(m.tier, out lst)) { lst = new List<CmapPlanItem>(); itemsByTier[m.tier] = lst; }
                lst.Add(m);
            }
            Dictionary<int, List<Curve>> geomByTier = new Dictionary<int, List<Curve>>();
            foreach (int t in tiers) geomByTier[t] = new List<Curve>();
            int nGeom = 0, nNoTier = 0;
            if (cmd.srd != null)
            {
                CmapCommon.CollectPlanCurves(cmd.srd, geomByTier, xform, ref nGeom, ref nNoTier);
                // Seat footprints are added only when the map is not a SEAT map. The comparison
                // ignores case.
                if (!string.Equals(cmd.map_kind, "SEAT", StringComparison.OrdinalIgnoreCase))
                {
                    double gWidth = Cut001Logic.MetaD(cmd.srd.metadata, "seat_width", SeatLogic.SeatWidthDefault);
                    double gDepth = Cut001Logic.MetaD(cmd.srd.metadata, "seat_depth", SeatLogic.SeatDepthDefault);
                    for (int i = 0; i < cmd.srd.seat_planes.Count; i++)
                    {
                        // A seat plane with no matching tier entry gets tier -1 and is counted in
                        // nNoTier. It is dropped only if -1 is not among the tiers being drawn.
                        int tier = i < cmd.srd.seat_tier.Count ? cmd.srd.seat_tier[i] : -1;
                        if (i >= cmd.srd.seat_tier.Count)
                            nNoTier += 1;
                        if (!geomByTier.ContainsKey(tier)) continue;
                        Curve foot = Analysis004Logic.SeatQuad(cmd.srd.seat_planes[i],
                            SeatLogic.SeatW(cmd.srd, i, gWidth), SeatLogic.SeatD(cmd.srd, i, gDepth));
                        // Projects onto world XY so every footprint lies flat before the sheet
                        // translation.
                        foot.Transform(xform);
                        geomByTier[tier].Add(foot);
                        nGeom += 1;
                    }
                }
            }
            if (nNoTier > 0)
                warnings.Add(CmapCommon.Warn("WARNING", "M309",
                    $"{nNoTier:N0} drawing curve(s) came without a tier number, so they are left off the sheets. " +
                    "The seat data upstream is inconsistent - rebuild the Seat chain."));
            tInput = System.Diagnostics.Stopwatch.GetTimestamp() - t1;
            t1 = System.Diagnostics.Stopwatch.GetTimestamp();

            // ------------------------------------------------------ bounding box ----
            BoundingBox bbox = BoundingBox.Empty;
            foreach (KeyValuePair<int, List<CmapPlanItem>> kv in itemsByTier)
                foreach (CmapPlanItem m in kv.Value)
                    if (m.outer != null) bbox.Union(m.outer.GetBoundingBox(true));
            foreach (KeyValuePair<int, List<Curve>> kv in geomByTier)
                foreach (Curve c in kv.Value) bbox.Union(c.GetBoundingBox(true));
            // An empty BoundingBox stays invalid after unions with nothing, so this catches the
            // case where no item outline and no drawing curve exist.
            if (!bbox.IsValid)
                return Empty(warnings, "M308", "Nothing to draw - all footprints were empty.", "empty geometry");
            tBbox = System.Diagnostics.Stopwatch.GetTimestamp() - t1;

            // ------------------------------------------------- sheet layout ----
            string sizeKey = CmapCommon.SheetSizes.ContainsKey(sheetSize ?? "") ? sheetSize : "A3";
            (double paperW, double paperH) = CmapCommon.SheetSizes[sizeKey];
            double paperWmm = Units.L(paperW), paperHmm = Units.L(paperH);
            // Columns and scale step are clamped to at least 1. This keeps si % cols and needScale
            // / step from dividing by zero.
            int cols = Math.Max(1, sheetColumns);
            int step = Math.Max(1, scaleStep);
            double margMm = Math.Max(0.0, margin), gapMm = Math.Max(0.0, gap);
            double margU = Units.L(margMm), gapU = Units.L(gapMm);
            double pw = paperWmm - 2.0 * margU;
            double ph = paperHmm - 2.0 * margU;
            // A margin this wide leaves a zero or negative printable area. The layout stops here,
            // before needScale is computed from it.
            if (pw <= 0.0 || ph <= 0.0)
                return Empty(warnings, "M312", $"Margin {margMm:F0} mm leaves no room on {sizeKey} - lower it in Sheet Setup.", "margin too large");

            // Scale denominator needed for the larger of the two spans to fit the printable area.
            // Example: a bowl 120000 wide on a pw of 400 needs 300, and a 180000 depth on a ph of
            // 277 needs about 650, so 650 governs.
            double needScale = Math.Max((bbox.Max.X - bbox.Min.X) / pw, (bbox.Max.Y - bbox.Min.Y) / ph);
            // Rounds needScale up to a whole multiple of step, and never below one step. Example:
            // step 50 and needScale 649.8 give 650, while needScale 12 still gives 50. All sheets
            // share this one scaleN, which keeps tiers the same size from sheet to sheet.
            double scaleN = Math.Max((double)step, Math.Ceiling(needScale / step) * step);

            List<Curve> sheets = new List<Curve>();
            List<Hatch> hatches = new List<Hatch>();
            List<Curve> itemOutlines = new List<Curve>();
            List<Curve> drawingOut = new List<Curve>();
            List<GeometryBase> labels = new List<GeometryBase>();
            List<string> sheetText = new List<string>();
            Vector3d up = Vector3d.ZAxis;
            Point3d commonC = bbox.Center;
            double zSheet = origin.Z;
            // The title height is in mm but applied verbatim as a model-space cap height.
            // The user owns the unit.
            double titleTh = CmapCommon.SheetTitleHeight;
            int nHatchFail = 0, nLabelFail = 0;

            // ----------------------------------- one sheet per map (tier label) ----
            // A tier label in "Table Section" groups tiers onto one sheet, all at the shared
            // center, so the tiers of a group are drawn together on that sheet.
            int nMap = 0, nNoOuter = 0;
            // The legend rides in the CMD's metadata under "legend".
            LegendScheme legend = null;
            object lsObj;
            if (cmd.metadata != null && cmd.metadata.TryGetValue("legend", out lsObj))
                legend = lsObj as LegendScheme;
            List<(string label, List<int> tiers)> sheetsByLabel = CmapCommon.SheetGroups(cmd.srd, tiers);
            // True only when SheetGroups returned fewer groups than tiers, which means at least
            // one group merged tiers.
            bool grouped = sheetsByLabel.Count < tiers.Count;
            for (int si = 0; si < sheetsByLabel.Count; si++)
            {
                List<int> members = sheetsByLabel[si].tiers;
                int sCol = si % cols, sRow = si / cols;
                // Sheets fill rows left to right and then step downward, with si % cols as the
                // column and si / cols as the row. Paper size and gap are multiplied by scaleN
                // because the sheet rectangle is scaled, not the geometry.
                Point3d sO = new Point3d(origin.X + sCol * (paperWmm + gapU) * scaleN,
                    origin.Y - sRow * (paperHmm + gapU) * scaleN, origin.Z);
                sheets.Add(CmapCommon.SheetRect(sO, paperWmm * scaleN, paperHmm * scaleN));
                string sTitle = sheetsByLabel[si].label;
                // The sheet list gets the plain label, before the tier suffix is added.
                sheetText.Add(sTitle);
                // A grouped sheet names the tiers on it (an integer label like "1" would be
                // ambiguous against the tier column) — but only when the group holds more than
                // one, so an ordinary one-tier sheet keeps its plain name.
                if (members.Count > 1) sTitle += " (TIER " + string.Join(", ", members.Select(t => t + 1)) + ")";
                // Moves the shared bbox centre onto this sheet's centre. Every tier uses the same
                // commonC, so the same seat lands at the same spot on every sheet. Only a
                // translation is applied, which keeps the geometry at true size.
                Transform toSheet = Transform.Translation(
                    new Point3d(sO.X + paperWmm * scaleN * 0.5, sO.Y + paperHmm * scaleN * 0.5, zSheet) - commonC);

                // Every member tier's drawing goes onto this one sheet, at the shared center.
                long tDup0 = System.Diagnostics.Stopwatch.GetTimestamp();
                foreach (int t in members)
                {
                    List<Curve> lst;
                    if (!geomByTier.TryGetValue(t, out lst)) continue;
                    foreach (Curve c in lst)
                    {
                        Curve g = c.DuplicateCurve(); g.Transform(toSheet);
                        drawingOut.Add(g);
                    }
                }
                tGeom += System.Diagnostics.Stopwatch.GetTimestamp() - tDup0;

                CmapCommon.Tally tileT = new CmapCommon.Tally(), tileW = new CmapCommon.Tally();
                int nTileItems = 0;
                // The statuses that actually SHOW on this sheet — the special keys in the legend
                // are listed only when one of these carries them.
                HashSet<string> tileBands = new HashSet<string>();
                // Colours of pads whose c-value lies below zero — the legend keys these apart.
                HashSet<int> tileGradedClamped = new HashSet<int>();
                foreach (int t in members)
                {
                    List<CmapPlanItem> cellMaps;
                    if (!itemsByTier.TryGetValue(t, out cellMaps)) continue;
                    foreach (CmapPlanItem m in cellMaps)
                    {
                        // An item without an outer curve is skipped for both hatching and the
                        // tallies. The title figures therefore leave it out, and warning M310
                        // reports it.
                        if (m.outer == null) { nNoOuter += 1; continue; }
                        nTileItems += 1;
                        // WC and WC_COMP go to the wheelchair tally and every other kind goes to
                        // the main tally. This keeps the two pass rates separate.
                        bool anyWC = m.kind == "WC" || m.kind == "WC_COMP";
                        // Each audience keeps its own tally.
                        string stLabel = m.status ?? "";
                        if (anyWC) tileW.Add(stLabel, m.c); else tileT.Add(stLabel, m.c);

                        // Copy the footprint and its holes onto the sheet; the item itself is
                        // left untouched.
                        long tg = System.Diagnostics.Stopwatch.GetTimestamp();
                        // The hatch is built from duplicates, which leaves the input item's curves
                        // as they were.
                        Curve hatchBoundary = m.outer.DuplicateCurve(); hatchBoundary.Transform(toSheet);
                        List<Curve> hatchHoles = new List<Curve>();
                        foreach (Curve hLoop in m.holes) { Curve hh = hLoop.DuplicateCurve(); hh.Transform(toSheet); hatchHoles.Add(hh); }
                        tDup += System.Diagnostics.Stopwatch.GetTimestamp() - tg;
                        nDup += 1;

                        string obst = string.IsNullOrEmpty(m.obstacle) ? "SEAT" : m.obstacle;
                        Color col = CmapCommon.ColorFor(stLabel, obst, m.c,
                            CmapCommon.MinCOf(cmd, m.tier), cmd.optimal_c, cmd.gradient, legend);
                        // A negative c-value lies outside the band scheme; its colour is noted so
                        // the legend can key it apart.
                        if (!double.IsNaN(m.c) && m.c < 0) tileGradedClamped.Add(col.ToArgb());

                        tg = System.Diagnostics.Stopwatch.GetTimestamp();
                        Hatch hat = CmapCommon.MakeHatch(hatchBoundary,
                            hatchHoles.Count > 0 ? hatchHoles : null,
                            zSheet, up, col, hatchPatternIndex);
                        tHatch += System.Diagnostics.Stopwatch.GetTimestamp() - tg;
                        nHatchMade += 1;
                        // A failed hatch is counted but adds nothing to the lists. tileBands only
                        // records statuses that actually show on the sheet.
                        if (hat == null) nHatchFail += 1;
                        else { hatches.Add(hat); nMap += 1; itemOutlines.Add(hatchBoundary); tileBands.Add(stLabel); }
                    }
                }

                long tLbl = System.Diagnostics.Stopwatch.GetTimestamp();
                // State the tiers the label merges, so a shared "1" cannot be mistaken for tier 1.
                string mapTitle = sTitle + " - " + cmd.map_kind + " C-VALUE MAP";
                string sline1;
                // Min and Average would throw on an empty list, so the statistics are printed only
                // when something is evaluable.
                if (tileT.Evaluable > 0)
                {
                    List<double> tv = tileT.values;
                    sline1 = $"min C {tv.Min():F1} | avg C {tv.Average():F1} | OK {tileT.ok:N0}/{tileT.Evaluable:N0} ({tileT.PassRate:F1}%)"
                        + $" | items {nTileItems:N0} | 1:{scaleN:0}";
                }
                else sline1 = $"no values | items {nTileItems:N0} | 1:{scaleN:0}";
                // The wheelchair audience's verdict is appended on its own, whenever that chain ran,
                // so a passenger pass can sit next to a wheelchair fail without either hiding the other.
                if (tileW.Evaluable > 0)
                    sline1 += $" | wheelchair min {tileW.values.Min():F1} OK {tileW.ok:N0}/{tileW.Evaluable:N0}";
                // The title sits at the top-left inside the margin. Its height, titleTh, is in
                // model units and is not scaled, while the margin offset is scaled by scaleN.
                Point3d tp1 = new Point3d(sO.X + margU * scaleN, sO.Y + (paperHmm - margU) * scaleN - titleTh, sO.Z);
                Point3d tp2 = new Point3d(tp1.X, tp1.Y - titleTh * 1.6, sO.Z);
                TextEntity te1 = AnnotationCommon.MakeText(mapTitle, tp1, titleTh, dimStyle);
                TextEntity te2 = AnnotationCommon.MakeText(sline1, tp2, titleTh, dimStyle);
                if (te1 != null) labels.Add(te1); else nLabelFail += 1;
                if (te2 != null) labels.Add(te2); else nLabelFail += 1;
                tLabels += System.Diagnostics.Stopwatch.GetTimestamp() - tLbl;

                // ---------------------------------------- legend swatches ----
                // A strip of pad-sized hatched patches at the sheet's RIGHT MARGIN, outside the
                // tiers and below the title block, one per band. Optional: absent when no C-value
                // Color Scheme is wired — the pads stand without a key rather than everything
                // collapsing onto one band's colour.
                long tLegend0 = System.Diagnostics.Stopwatch.GetTimestamp();
                if (legend != null && legend.colors.Count > 0)
                {
                    // Every legend dimension derives from the title height. With titleTh 10, a
                    // swatch is 22 by 11, rows are 14.85 apart, and labels are 8 high.
                    double swH = titleTh * 1.1, swW = titleTh * 2.2, rowGap = swH * 0.35, lblTh = titleTh * 0.8;
                    double rowStep = swH + rowGap;
                    int nBands = legend.colors.Count;

                    // Special keys are listed only when an item on this sheet actually carries
                    // them — a plan full of AISLE must not ADVERTISE a key for a pad that is not there.
                    List<LegendSpecial> specials = new List<LegendSpecial>();
                    foreach (LegendSpecial s in legend.specials)
                        if (tileBands.Contains(s.key)) specials.Add(s);
                    // Graded c-values OUTSIDE the status scheme (colour nobody declared). The key says
                    // WHY they are not in the band scheme rather than printing a rung for them.
                    List<LegendSpecial> gradedSpecials = new List<LegendSpecial>();
                    foreach (LegendSpecial gk in LegendScheme.GradedExtras())
                        if (tileGradedClamped.Contains(gk.color.ToArgb()))
                            gradedSpecials.Add(gk);
                    int labChars = 0;
                    foreach (string l in legend.labels) labChars = Math.Max(labChars, l.Length);
                    foreach (LegendSpecial s in specials) labChars = Math.Max(labChars, s.label.Length);
                    foreach (LegendSpecial s in gradedSpecials) labChars = Math.Max(labChars, s.label.Length);
                    // Label width is estimated at 0.55 of the text height per character, with a
                    // floor of seven title heights. Example: 20 characters at lblTh 8 give 88,
                    // which is above the floor of 70.
                    double lblWidth = Math.Max(titleTh * 7.0, labChars * lblTh * 0.55);
                    // Never let the labels push the strip across the sheet's middle.
                    lblWidth = Math.Min(lblWidth, pw * scaleN * 0.45);
                    // The strip's right edge is aligned to the right margin. lx is the left edge
                    // of the swatch.
                    double lx = sO.X + (paperWmm - margU) * scaleN - (swW + titleTh * 0.5 + lblWidth);
                    // y starts at the bottom margin and LegendRow moves it up one rowStep per row.
                    // The headings are placed after their rows, so they end up above them.
                    double y = sO.Y + margU * scaleN;

                    // Rows are stacked from the bottom margin upward: the special keys and their
                    // heading, the graded extras and their heading, then the bands, with the
                    // C-VALUE heading on top.
                    // Draws one legend row: a hatched pad swatch and its label, at (lx|y).
                    void LegendRow(Color col, string text)
                    {
                        Curve pad = CmapCommon.SheetRect(new Point3d(lx, y, sO.Z), swW, swH);
                        Hatch kh = CmapCommon.MakeHatch(pad, null, zSheet, up, col, hatchPatternIndex);
                        if (kh != null) { hatches.Add(kh); itemOutlines.Add(pad); } else nHatchFail += 1;
                        TextEntity lt = AnnotationCommon.MakeText(text,
                            new Point3d(lx + swW + titleTh * 0.5, y + swH * 0.5, sO.Z), lblTh, dimStyle,
                            TextHorizontalAlignment.Left, TextVerticalAlignment.Middle);
                        if (lt != null) labels.Add(lt); else nLabelFail += 1;
                        y += rowStep;
                    }
                    // Each special key renders ITS catalogue entry's colour — the aisle's is the
                    // aisle's, nothing is hardcoded here.
                    for (int ri = specials.Count - 1; ri >= 0; ri--)
                        LegendRow(specials[ri].color, specials[ri].label);
                    // Colours no status owns, flagged apart from the band scheme so a pad in one of
                    // them cannot be mistaken for a C-value rung.
                    if (specials.Count > 0)
                    {
                        TextEntity nh = AnnotationCommon.MakeText("NOT GRADED - no C-value here",
                            new Point3d(lx, y + swH * 0.5, sO.Z), lblTh, dimStyle,
                            TextHorizontalAlignment.Left, TextVerticalAlignment.Middle);
                        if (nh != null) labels.Add(nh); else nLabelFail += 1;
                        y += rowStep;
                    }
                    for (int gi = gradedSpecials.Count - 1; gi >= 0; gi--)
                        LegendRow(gradedSpecials[gi].color, gradedSpecials[gi].label);
                    if (gradedSpecials.Count > 0)
                    {
                        TextEntity gx = AnnotationCommon.MakeText("FIXED - graded, not in the scheme",
                            new Point3d(lx, y + swH * 0.5, sO.Z), lblTh, dimStyle,
                            TextHorizontalAlignment.Left, TextVerticalAlignment.Middle);
                        if (gx != null) labels.Add(gx); else nLabelFail += 1;
                        y += rowStep;
                    }
                    for (int i = 0; i < nBands; i++)
                        LegendRow(legend.colors[i], i < legend.labels.Count ? legend.labels[i] : "");

                    TextEntity head = AnnotationCommon.MakeText("C-VALUE (" + Units.Label + ")",
                        new Point3d(lx, y + swH * 0.5, sO.Z), lblTh, dimStyle,
                        TextHorizontalAlignment.Left, TextVerticalAlignment.Middle);
                    if (head != null) labels.Add(head); else nLabelFail += 1;
                }
                tLegend += System.Diagnostics.Stopwatch.GetTimestamp() - tLegend0;
            }

            double total = Ms(System.Diagnostics.Stopwatch.GetTimestamp() - t0);
            // The remainder after the timed phases is clamped to zero, so rounding cannot make it
            // negative.
            double other = Math.Max(0.0, total - (Ms(tInput) + Ms(tBbox) + Ms(tGeom) + Ms(tDup) + Ms(tHatch) + Ms(tLabels) + Ms(tLegend)));
            perf = $"perf_ms: tiers={Ms(tInput):F0} bbox={Ms(tBbox):F0} draw={Ms(tGeom):F0} dup={Ms(tDup):F0} hatch={Ms(tHatch):F0} title={Ms(tLabels):F0} legend={Ms(tLegend):F0} other={other:F0} total={total:F0} [sheets={sheets.Count} dup={nDup}/{Ms(tDup):F1} mh={nHatchMade}/{Ms(tHatch):F1} draw_n={drawingOut.Count}]";
            // Failures are reported once, after all sheets, as counts and not per item.
            if (nHatchFail > 0)
                warnings.Add(CmapCommon.Warn("WARNING", "M305", $"{nHatchFail} hatch(es) failed to rebuild on the sheets."));
            if (nLabelFail > 0)
                warnings.Add(CmapCommon.Warn("WARNING", "M306", $"{nLabelFail} title text(es) failed to build."));
            // A map item with no footprint is missing from the sheet - say so.
            if (nNoOuter > 0)
                warnings.Add(CmapCommon.Warn("WARNING", "M310",
                    $"{nNoOuter:N0} of {cmd.items.Count:N0} map items have no footprint - they are missing from the "
                    + "sheets and from the min/avg/pass figures in the titles."));

            // One STRING list only — a mixed List<object?> reaches Grasshopper as a Structure that
            // GetDataList silently skips (palette-map rule).
            List<string> summary = new List<string>();
            summary.Add($"Sheet {sizeKey} at 1:{scaleN:0} - {sheets.Count:N0} " + (grouped ? "tier-label" : "tier") + $" sheets, {cols} per row. Map kind: {cmd.map_kind} ({cmd.producer}).");
            // Inserting at index 1 places the grouping line right after the sheet line, ahead of
            // the lines added later.
            if (grouped) summary.Insert(1, "Tiers that share a tier label in Table Section are drawn on one sheet: "
                + string.Join(" | ", sheetsByLabel.Select(g => g.label + " = tier " + string.Join(",", g.tiers.Select(x => x + 1)))) + ".");
            summary.Add("Every tier sits at the same place on its sheet (common center, common scale) - flip between sheets and the bowl stays put, so tiers compare directly.");
            summary.Add("Geometry is placed at full size and the sheet rectangle is scaled instead, so anything you bake keeps "
                        + $"its real dimensions. Print the sheet at 1:{scaleN:0} to get the drawn scale.");
            summary.Add($"Items {cmd.items.Count:N0} ({nMap:N0} hatched), drawing curves {drawingOut.Count:N0}. "
                        + $"Everything is flat at the Origin's height (Z={Units.Fmt(zSheet)}) - this is a 2D plan set.");
            string sum = "ANALYSIS-007: "
                       + $"sheets={sheets.Count} scale_n={scaleN:0} size={sizeKey} cols={cols} | "
                       + $"map={cmd.map_kind}({cmd.producer}) items={cmd.items.Count:N0} hatched={nMap:N0}(+legend {hatches.Count - nMap:N0}) "
                       + $"hatch_fail={nHatchFail} no_outer={nNoOuter:N0} tier_missing={nNoTier:N0} | "
                       + $"draw_curves={drawingOut.Count:N0} label_fail={nLabelFail:N0} "
                       + $"legend={(legend == null ? "none" : legend.colors.Count + " bands+" + legend.specials.Count + " not-graded")} | "
                       + $"tiers=[{string.Join(",", tiers)}]" + (grouped
                           ? " groups=[" + string.Join(" ", sheetsByLabel.Select(g => g.label + ":" + string.Join(",", g.tiers))) + "]" : "")
                       + $" | title_text={titleTh:F0}{Units.Label}(fixed, top-left)" + $" | margin={margMm:F0} mm gap={gapMm:F0} mm (paper)";
            // The last tuple carries the summary string. The timing breakdown goes out only
            // through the perf parameter.
            return (sheets, hatches, itemOutlines, drawingOut, labels, sheetText, summary, (warnings, sum));
        }

        /// <summary>
        /// Every early exit goes through here. It adds an ERROR warning and returns empty lists of
        /// the same shape as the normal result, so outputs still line up.
        /// </summary>
        private static (List<Curve>, List<Hatch>, List<Curve>, List<Curve> items, List<GeometryBase> labels, List<string> sheets, List<string> summary, (List<Warning> warnings, string perf)) Empty(List<Warning> w, string code, string message, string summary)
        {
            w.Add(CmapCommon.Warn("ERROR", code, message));
            return (new List<Curve>(), new List<Hatch>(), new List<Curve>(), new List<Curve>(), new List<GeometryBase>(), new List<string>(), new List<string>(), (w, "ANALYSIS-007: " + summary));
        }
    }
}
