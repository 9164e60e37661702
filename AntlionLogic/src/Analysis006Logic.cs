/*
 * Lays out one drawing sheet per section of a C-value section dataset and returns the sheet
 * frames, the curves sorted by kind and visibility, the annotations, a digest, warnings and a
 * summary. RunAnalysis006 checks the input, picks a paper size and derives one shared scale from
 * the largest section's bounding box. It then translates copies of each section selected by the
 * axis filter into a grid cell, routing curves through a local Emit helper. C-value, riser and
 * tread dimensions and two title lines come from shared builders, and any that fail are counted.
 * Tick counters gathered along the way feed the perf string.
 */
using Antlion.Contract;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Diagnostics;
using static Antlion.Logic.CmapCommon;
using static Antlion.Logic.AnnotationCommon;

namespace Antlion.Logic;

/// <summary>
/// ANALYSIS-006 C-value sheets. Every section gets its own sheet. Geometry is placed at real size and
/// the sheet rectangle is scaled to the drawing scale instead.
/// </summary>
public class Analysis006Logic
{
    // Sheet paper sizes and the title text height come from CmapCommon.
    private static Dictionary<string, (double, double)> Sheets => CmapCommon.SheetSizes;
    private static double TitleHeight => CmapCommon.SheetTitleHeight;
    private const double LineSpacing = 1.6; // title band only: height x this between lines

    /// <summary>
    /// The thirteen outputs always come back in this order, and Empty returns the same shape on
    /// early exits. On those exits perf keeps its "n/a" value.
    /// </summary>
    public static (List<Curve> sheets, List<Curve> tread, List<Curve> treadHidden, List<Curve> sight,
        List<Curve> sightHidden, List<Curve> field, List<Curve> part, List<Curve> partHidden,
        List<GeometryBase> labels, List<string> labelText, List<string> digest, List<Warning> warnings, string summary) RunAnalysis006(
        CmapSectionData csd, Point3d origin, string sheetSize, int sheetColumns, int scaleStep,
        double margin, double gap, double textHeight, double textOffset, string labelMode,
        DimensionStyle? dimStyle, List<int>? axisFilter, out string perf)
    {
        // tkEmit, tkDim and tkDigest accumulate raw Stopwatch ticks for curve copying, dimension
        // building and title text, and nEmit and nDim count the calls that were timed.
        var tkEmit = 0L; long tkDim = 0, tkDigest = 0; int nEmit = 0, nDim = 0;
        // Converts raw ticks to milliseconds; at a frequency of 10,000,000 ticks per second,
        // 25,000 ticks gives 2.5 ms.
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        var warnings = new List<Warning>();
        // Assigned before the first return so every exit path satisfies the out parameter.
        perf = "perf_ms: n/a";

        var tkTotal = Stopwatch.GetTimestamp();
        if (csd == null)
            return Empty(warnings, "M401", "No sections arrived - wire the CSD output of C-value Tread.",
                summary: "CSD not connected");
        // Besides the warning, this guarantees csd.sections is non-empty, which the Min and Max
        // calls in the Axis Filter warning rely on; on an empty sequence they would throw.
        if (csd.sections.Count == 0)
            return Empty(warnings, "M403",
                "The CSD is wired but carries no sections - C-value Tread produced none. Read the " +
                "warnings on C-value Tread first (no tread face matched a row, the section lines miss the " +
                "treads that are left, or its Tier Enabled turns every tier off).",
                summary: "CSD empty");

        // ---- sheet layout ---------------------------------------------------------------
        string sz = Sheets.ContainsKey(sheetSize ?? "") ? sheetSize! : "A3";
        // sz is always a key here. A null or unknown size falls back to A3, and the ?? "" keeps
        // ContainsKey from receiving null.
        var (wmm, hmm) = Sheets[sz];
        double pw = Units.L(wmm), ph = Units.L(hmm);                    // sheet paper, in model units
        // Columns and the scale step are clamped to at least 1, because they are used as a modulus
        // and a divisor further down.
        int cols = Math.Max(1, sheetColumns);
        int step = Math.Max(1, scaleStep);
        // Negative margin or gap values become 0; both stay in paper millimetres until they are
        // converted on the next line.
        double mg = Math.Max(0, margin), gp = Math.Max(0, gap);
        double mg_L = Units.L(mg), gp_L = Units.L(gp);                  // gaps are paper mm up here
        // A text height or offset of zero or less falls back to Units.Norm defaults.
        double tx = textHeight > 0 ? textHeight : Units.Norm(50.0, 2.0), ox = textOffset > 0 ? textOffset : Units.Norm(100.0, 4.0);
        // Upper-cased so the NONE and C_AND_TR checks ignore case; any other string, C_ONLY
        // included, gets C-value dimensions only.
        string mode = (labelMode ?? "C_ONLY").ToUpperInvariant();
        double titleH = TitleHeight;

        var bb = csd.bbox_max;
        if (!bb.IsValid)
            return Empty(warnings, "M402", "CSD carries no usable section geometry (bounding box is empty).",
                "empty CSD");

        // All sheets share one origin, one size and one scale. The largest section sets the scale,
        // the rest sit in the same place - a shorter one just leaves more room beside it.
        double uw = pw - 2 * mg_L, uh = ph - 2 * mg_L;                  // usable area
        // Checked before the scale ratio is taken, because a zero or negative usable area would
        // make that ratio infinite or negative.
        if (uw <= 0 || uh <= 0)
            return Empty(warnings, "M405",
                $"Margin {mg:F0} mm leaves no room on {sz} - lower it in Sheet Setup.",
                summary: "margin too large");
        double bboxW = bb.Max.X - bb.Min.X, bboxH = bb.Max.Y - bb.Min.Y;
        // The scale denominator is rounded up to a multiple of step so the largest section always
        // fits. For example, 60000 wide over 400 usable gives 150, and 20000 high over 277 gives
        // about 72.2; with step 25 the result is ceil(150/25)*25 = 150, while 151 would become
        // 175.
        double nominalN = Math.Ceiling(Math.Max(bboxW / uw, bboxH / uh) / step) * step;
        // A section with zero width and height yields 0; clamping to step keeps the sheets from
        // collapsing to zero size.
        if (nominalN < step) nominalN = step;

        // The Axis Filter picks which sheets are drawn, but it must not change the scale: while you
        // preview one axis the drawing should stay where it is.
        var want = axisFilter != null && axisFilter.Count > 0 ? new HashSet<int>(axisFilter) : null;
        // An empty filter list counts as no filter, so every section is drawn.
        var pick = want == null
            ? csd.sections
            : csd.sections.Where(x => want.Contains(x.axis_from)).ToList();
        // Drawing continues after this warning; the loop simply runs zero times and the other
        // outputs come back empty.
        if (pick.Count == 0)
            warnings.Add(Warn("WARNING", "M404", "Axis Filter matched no axis, so nothing was drawn. " +
                $"Axis numbers run {csd.sections.Min(x => x.axis_from)} to {csd.sections.Max(x => x.axis_from)}."));

        // Usable area at the drawn scale; 400 mm at 1:150 gives 60000 model units.
        double uwN = uw * nominalN, uhN = uh * nominalN;               // usable area at the drawn scale
        // The offset is the scaled margin plus half the width left over beyond the bounding box.
        // With uwN 60000 and bboxW 50000, g_L is the margin plus 5000. The clamp keeps it from
        // going negative.
        double g_L = mg_L * nominalN + Math.Max(0, (uwN - bboxW) * 0.5); // margin plus centering, model units
        double h_L = mg_L * nominalN + Math.Max(0, (uhN - bboxH) * 0.5);
        // Computed once from bbox_max, so every section gets the same shift and sits at the same
        // place in its cell.
        double dx = g_L - bb.Min.X, dy = h_L - bb.Min.Y;

        // ---- emit one sheet per picked section, arrayed in rows of cols sheets ------------------
        var sheetRects = new List<Curve>();
        var tread = new List<Curve>();
        var treadHidden = new List<Curve>();
        var sight = new List<Curve>();
        var sightHidden = new List<Curve>();
        var field = new List<Curve>();
        var part = new List<Curve>();
        var partHidden = new List<Curve>();

        // C-values are drawn as editable linear dimensions. Rows whose dimension cannot be placed or
        // built are counted and reported as warnings.
        var dimLabels = new List<GeometryBase>();
        var labelText = new List<string>();
        int nRows = 0, nHiddenRows = 0, nParts = 0;
        int dimDegradedBuild = 0, dimSkippedNoValue = 0, dimSkippedNoEye = 0;
        int nOtherParts = 0;
        int dimOnRailTop = 0;
        for (int p = 0; p < pick.Count; p++)
        {
            var sec = pick[p];
            // Sheets fill rows left to right; with cols 3, index 5 lands in column 2 of row 1.
            int col = p % cols, rowCell = p / cols;
            // Each step moves by a full sheet plus the gap, both scaled by nominalN. Rows run
            // downward, toward negative Y.
            var o = new Point3d(origin.X + col * (pw + gp_L) * nominalN, origin.Y - rowCell * (ph + gp_L) * nominalN, origin.Z);
            sheetRects.Add(SheetRect(o, pw * nominalN, ph * nominalN));
            // One label per drawn sheet, at the same index as its rectangle in sheetRects.
            labelText.Add(sec.label);

            // This per-section translation is shared by Emit and every Xf call in this iteration.
            var xf = Transform.Translation(new Vector3d(o.X + dx, o.Y + dy, o.Z));

            // Transforms a duplicate so the source curves in csd stay where they are. Null curves
            // are skipped and not counted, and only the copy and transform are timed.
            void Emit(Curve? c, string kind, bool hid)
            {
                if (c == null) return;
                var tk = Stopwatch.GetTimestamp();
                var d = c.DuplicateCurve();
                d.Transform(xf);
                tkEmit += Stopwatch.GetTimestamp() - tk;
                nEmit++;
                switch (kind)
                {
                    case "PROFILE": (hid ? treadHidden : tread).Add(d); break;
                    case "SIGHTLINE": (hid ? sightHidden : sight).Add(d); break;
                    // Field and focal curves share one output and ignore the hidden flag.
                    case "FIELD":
                    case "FOCAL":
                        field.Add(d);
                        break;
                    // Any unlisted kind is treated as a part curve and counted in nOtherParts.
                    default: (hid ? partHidden : part).Add(d); nOtherParts++; break;
                }
            }

            foreach (var c in sec.profile_tier) Emit(c, "PROFILE", false);
            foreach (var c in sec.profile_hidden) Emit(c, "PROFILE", true);
            Emit(sec.field_line, "FIELD", false);

            // Mark the focal point the C-values were measured against - a circle with a cross. The cross
            // arms run well past the rim so the symbol stays distinct from the diagonal cross at the
            // field point. On a straight run the two marks sit on the same place; at a corner they
            // drift apart.
            double cy = tx * 2.5;                     // circle radius
            // The arms are 1.8 times the radius, so they reach 0.8 radius past the rim. With tx 50
            // the radius is 125 and the arm 225.
            double arm = cy * 1.8;                    // half-length of the cross arms
            if (sec.focal_pt.IsValid)
            {
                var f = sec.focal_pt;
                // Marks are built in section coordinates; Emit moves them onto the sheet like
                // every other curve.
                Emit(new ArcCurve(new Circle(new Plane(f, Vector3d.ZAxis), cy)), "FOCAL", false);
                Emit(new LineCurve(new Point3d(f.X - arm, f.Y, f.Z), new Point3d(f.X + arm, f.Y, f.Z)), "FOCAL", false);
                Emit(new LineCurve(new Point3d(f.X, f.Y - arm, f.Z), new Point3d(f.X, f.Y + arm, f.Z)), "FOCAL", false);
            }

            // The field point gets a diagonal cross.
            if (sec.field_pt.IsValid)
            {
                var a = sec.field_pt;
                // Scaling by about 1/√2 gives each diagonal the same half-length as the focal
                // cross arms: with arm 225, k is about 159.1.
                double k = arm * 0.7071;
                Emit(new LineCurve(new Point3d(a.X - k, a.Y - k, a.Z), new Point3d(a.X + k, a.Y + k, a.Z)), "FIELD", false);
                Emit(new LineCurve(new Point3d(a.X - k, a.Y + k, a.Z), new Point3d(a.X + k, a.Y - k, a.Z)), "FIELD", false);
            }

            // Rows by (tier, row), so a dimension without a rail point can stand on the eye of the row
            // in front; treadY holds each tier's lowest nosing on the sheet, the base for tread dimensions.
            var byKey = new Dictionary<(int, int), CmapSectionRow>();
            // If a (tier, row) pair repeats, the later row overwrites the earlier one.
            foreach (var r in sec.rows) byKey[(r.tier, r.row)] = r;
            var treadY = new Dictionary<int, double>();
            foreach (var r in sec.rows)
                if (r.nosing.IsValid)
                {
                    var n = Xf(r.nosing, xf);
                    // Keeps the smallest transformed Y per tier. A tier with no valid nosing gets
                    // no entry and, later, no tread dimension.
                    if (!treadY.TryGetValue(r.tier, out var cy0) || n.Y < cy0) treadY[r.tier] = n.Y;
                }

            foreach (var r in sec.rows)
            {
                // Sight lines and row counts are recorded before the NONE check, so they appear in
                // every label mode.
                bool hid = r.vis == CmapVis.Hidden;
                Emit(r.sightline, "SIGHTLINE", hid);
                nRows++; if (hid) nHiddenRows++;
                if (mode == "NONE") continue;
                // A row with no C value or no sight line gets no dimension and counts as skipped.
                // It can still receive riser and tread dimensions below.
                if (double.IsNaN(r.c) || r.sightline == null)
                {
                    dimSkippedNoValue++;
                }
                else if (r.rail_pt.IsValid)
                {
                    var tk = Stopwatch.GetTimestamp();
                    // The rail point is moved onto the sheet first; a null result from the builder
                    // counts as a failed label.
                    var dim = BuildCvalueDim(Plane.WorldXY, Xf(r.rail_pt, xf), r.c, ox, dimStyle, tx);
                    tkDim += Stopwatch.GetTimestamp() - tk; nDim++;
                    if (dim != null) { dimLabels.Add(dim); dimOnRailTop++; }
                    else dimDegradedBuild++;
                }
                else
                {
                    // No rail point: the dimension stands on the eye of the nearest non-empty row in front.
                    CmapSectionRow? prev = null;
                    // Walks toward row 0, skipping rows whose status is "EMPTY" but stopping at
                    // the first row number that is missing. For example, row 4 with row 3 EMPTY
                    // uses row 2, but with row 3 absent it finds nothing. Row 0 never has a row in
                    // front.
                    for (int ib = r.row - 1; ib >= 0; ib--)
                    {
                        if (!byKey.TryGetValue((r.tier, ib), out var cand) || cand == null) break;
                        if (cand.status != "EMPTY") { prev = cand; break; }
                    }
                    // A row found in front whose eye is invalid also counts as having no place to
                    // measure from.
                    if (prev == null || !prev.eye.IsValid)
                    {
                        dimSkippedNoEye++;
                    }
                    else
                    {
                        var eye = Xf(prev.eye, xf);
                        var tk = Stopwatch.GetTimestamp();
                        var dim = BuildCvalueDim(Plane.WorldXY, eye, r.c, ox, dimStyle, tx);
                        tkDim += Stopwatch.GetTimestamp() - tk; nDim++;
                        // Dimensions placed on an eye point are not counted in dimOnRailTop.
                        if (dim != null) dimLabels.Add(dim);
                        else dimDegradedBuild++;
                    }
                }

                // Riser and tread dimensions run only in C_AND_TR mode and need a valid nosing,
                // whether or not the C-value dimension was drawn.
                if (mode == "C_AND_TR" && r.nosing.IsValid)
                {
                    var noseArch = Xf(r.nosing, xf);
                    // The nosing is shifted back by the tread depth in -X, and the riser dimension
                    // is anchored one riser height below that point.
                    var nose = new Point3d(noseArch.X - r.tread_depth, noseArch.Y, noseArch.Z);
                    if (r.riser > 0)
                    {
                        var a = new Point3d(nose.X, nose.Y - r.riser, nose.Z);
                        var tk = Stopwatch.GetTimestamp();
                        var rd = BuildRiserDim(Plane.WorldXY, a, r.riser, ox, dimStyle, tx);
                        tkDim += Stopwatch.GetTimestamp() - tk; nDim++;
                        if (rd != null) dimLabels.Add(rd); else dimDegradedBuild++;
                    }
                    if (r.tread_depth > 0 && treadY.TryGetValue(r.tier, out var yTop))
                    {
                        // Tread dimensions sit at mid-tread and Units.L(1000) below the tier's
                        // lowest nosing, so all of a tier's tread dimensions share one baseline.
                        var tAt = new Point3d(nose.X + r.tread_depth * 0.5, yTop - Units.L(1000), nose.Z);
                        var tk = Stopwatch.GetTimestamp();
                        var td = BuildTreadDim(Plane.WorldXY, nose, r.tread_depth, tAt, dimStyle, tx);
                        tkDim += Stopwatch.GetTimestamp() - tk; nDim++;
                        if (td != null) dimLabels.Add(td); else dimDegradedBuild++;
                    }
                }
            }

            foreach (var pt in sec.parts)
            {
                bool hid = pt.vis == CmapVis.Hidden;
                // Part curves go through Emit under their own kind, so a part tagged PROFILE or
                // SIGHTLINE lands in those lists instead.
                foreach (var c in pt.curves) Emit(c, pt.kind, hid);
                nParts++;
            }
            var tkt = Stopwatch.GetTimestamp();
            // The minimum is taken over rows with a value; if there are none, the title shows "min
            // C n/a".
            var vals = sec.rows.Where(q => !double.IsNaN(q.c)).Select(q => q.c).ToList();
            double globalMinC = double.NaN;
            if (vals.Count > 0) globalMinC = vals.Min();
            // Counts distinct tiers across all rows, including rows without a C value.
            int lineGroups = sec.rows.Select(q => q.tier).Distinct().Count();
            var title1 = $"{sec.label}    1:{nominalN:0}";
            var title2 = (double.IsNaN(globalMinC) ? "min C n/a" : $"min C {globalMinC:0.0}") +
                         $"    tiers {lineGroups}";
            // Two title lines, upper-left inside the margin: the axis and the scale on one, the
            // minimum C-value and the tier count on the other.
            var p1 = new Point3d(o.X + mg_L * nominalN, o.Y + (ph - mg_L) * nominalN - titleH, o.Z);
            var p2 = new Point3d(p1.X, p1.Y - titleH * LineSpacing, o.Z);
            var t1 = MakeText(title1, p1, titleH, dimStyle);
            var t2 = MakeText(title2, p2, titleH, dimStyle);
            // Title failures are added to the same counter as dimension failures, so they surface
            // in the same M410 warning.
            if (t1 != null)
                dimLabels.Add(t1);
            else
                dimDegradedBuild++;
            if (t2 != null)
                dimLabels.Add(t2);
            else
                dimDegradedBuild++;
            // Despite its name, this counter times the title work; the perf string reports it as
            // title.
            tkDigest += Stopwatch.GetTimestamp() - tkt;
        }

        // ---- warnings about scale and load ---------------------------------------------
        double minTextMm = Units.ToMm(tx) / nominalN;
        if (minTextMm < 1.5)
            warnings.Add(Warn("HINT", "M413",
                $"Text is {Units.Fmt(tx)} in the model, which comes out {minTextMm:F2} mm on paper at " +
                $"1:{nominalN:0} - too small to read. Drawing text is normally 2.5-3.5mm, so set Text " +
                $"Height to about {Units.Fmt(Units.L(2.5 * nominalN))}-{Units.Fmt(Units.L(3.5 * nominalN))}."));
        if (dimDegradedBuild > 0)
            warnings.Add(Warn("WARNING", "M410",
                $"{dimDegradedBuild:N0} labels could not be built - the Rhino text API refused them. " +
                "Wire a Dimension Style into the Sheet Data you feed here, or set Label Mode to NONE and " +
                "annotate downstream."));
        if (dimSkippedNoEye > 0)
            warnings.Add(Warn("WARNING", "M414",
                $"{dimSkippedNoEye:N0} C-value dimension(s) were not drawn - the row in front is missing from that " +
                "section, so there is no place to measure the clearance from."));
        // The count checked is sheets drawn after filtering, not sections in the CSD.
        if (pick.Count > 24)
            warnings.Add(Warn("INFO", "M411",
                $"{pick.Count:N0} sheets are drawn at once. Everything on them is redrawn every time you move " +
                $"the view, so put a few axis numbers into Axis Filter while you work and clear it to bake the set."));
        // Added on every run that reaches this point, so a full run always returns at least one
        // warning.
        warnings.Add(Warn("INFO", "M412",
            $"Geometry is placed at full size and the sheet rectangle is scaled instead, so anything you bake " +
            $"keeps its real dimensions. Print the sheet at 1:{nominalN:0} to get the drawn scale."));

        // Human-readable lines for the user; the preview load count adds sheet, tread, sight and
        // field curves but not part curves.
        var digest = new List<string>
        {
            $"Sheet {sz} at 1:{nominalN:0} - {pick.Count:N0} of {csd.sections.Count:N0} sheets drawn, {cols} per row.",
            $"Largest section {Units.Big(bboxW)} x {Units.Big(bboxH)} against a usable area of " +
            $"{Units.Big(uw * nominalN)} x {Units.Big(uh * nominalN)}.",
            $"Rows {nRows:N0} ({nHiddenRows:N0} hidden), parts {nParts:N0}, labels {dimLabels.Count:N0}.",
            $"Part Curves {part.Count:N0} solid / {partHidden.Count:N0} hidden - railings and vomitories cut for " +
            "real, on their own ports so you can give them their own layer and linetype. Field Curves stays " +
            "what it says: the drawing datums only.",
            "Every section sits at the same place on its sheet, centered as a set - a shorter one leaves " +
            "more room beside it, and that gap is the difference between axes.",
            $"Tread {tread.Count:N0} solid / {treadHidden.Count:N0} hidden, sightlines {sight.Count:N0} solid / " +
            $"{sightHidden.Count:N0} hidden. Hidden means the cut does not actually pass through it - a tread " +
            "the vomitory took out, or the row behind it. Draw those with a dashed linetype.",
            $"Preview load: {sheetRects.Count + tread.Count + treadHidden.Count + sight.Count + sightHidden.Count + field.Count:N0} " +
            $"curves and {dimLabels.Count:N0} text objects from this component alone. Text is the most " +
            "expensive kind to draw, so put a few numbers into Axis Filter while you work. Bake when you " +
            "want to keep the drawing.",
            $"Text and dimensions are drawn at {Units.Fmt(tx)} in model units, exactly as typed - the sheet scale is not " +
            $"applied to them. At 1:{nominalN:0} that comes out {minTextMm:F2} mm on paper; drawing text is normally " +
            $"2.5-3.5mm, so {Units.Fmt(Units.L(2.5 * nominalN))}-{Units.Fmt(Units.L(3.5 * nominalN))} is the readable range here. " +
            $"They use the same builders as {"Section analysis"}, so both components annotate alike.",
            "Each C-value dimension stands where the clearance is actually measured - on the eye point of the " +
            "row in front, or on the railing top when the railing is the obstacle (first rows, and rows the " +
            "railing governs) - not on the row the value belongs to.",
            "Two datum marks sit on the field line: the circle-and-cross is the effective focal point the " +
            "C-values were measured against, and the diagonal cross is where the sight line crosses the pitch " +
            "edge. They coincide on straight runs and split apart at the corners - that gap is real.",
        };

        var tkDigestAll = Stopwatch.GetTimestamp();
        // The digest line covers only the picked sections and is timed on its own.
        string digestLine = CmapCommon.CsdDigestLine(pick);
        var tkDigest2 = Stopwatch.GetTimestamp() - tkDigestAll;
        double msT = Ms(Stopwatch.GetTimestamp() - tkTotal);
        double msEmit = Ms(tkEmit), msDim = Ms(tkDim), msTitle = Ms(tkDigest), msDig = Ms(tkDigest2);
        // Whatever time the four timed buckets do not cover; clamped so rounding cannot make it
        // negative.
        double msOther = Math.Max(0, msT - (msEmit + msDim + msTitle + msDig));
        perf = $"perf_ms: emit={msEmit:F0} dim={msDim:F0} title={msTitle:F0} digest={msDig:F0} " +
               $"other={msOther:F0} total={msT:F0} [sheets={sheetRects.Count} emit={nEmit}/{msEmit:F1} dim={nDim}/{msDim:F1}]";

        var summary =
            $"ANALYSIS-006: sheets={sheetRects.Count:N0} scale_n={nominalN:0} size={sz} cols={cols} | " +
            $"tread={tread.Count:N0}/{treadHidden.Count:N0}(solid/hidden)" +
            $" sight={sight.Count:N0}/{sightHidden.Count:N0} field={field.Count:N0} part={part.Count:N0}/{partHidden.Count:N0}(solid/hidden)" +
            $" rows={nRows:N0} hidden={nHiddenRows:N0} parts={nParts:N0}(curves={nOtherParts:N0})" +
            $" labels={dimLabels.Count:N0} label_skip={dimSkippedNoValue:N0}(no value or no sightline)" +
            $" label_rail={dimOnRailTop:N0}(on rail top)" +
            $" label_noprev={dimSkippedNoEye:N0}(no row in front) label_fail={dimDegradedBuild:N0}" +
            $" | need={bboxW:F0}x{bboxH:F0}{Units.Label} usable={uw * nominalN:F0}x{uh * nominalN:F0}{Units.Label}" +
            $" | text={tx:F0}{Units.Label} offset={ox:F0}{Units.Label} (model units, unscaled) = {minTextMm:F2} mm on paper" +
            $" title_text={titleH:F0}{Units.Label}(fixed, top-left)" +
            $" | margin={mg:F0} mm gap={gp:F0} mm (paper mm)" +
            $" | axis_filter={(want == null ? "all" : pick.Count + "/" + csd.sections.Count)} | origin=({origin.X:F0},{origin.Y:F0},{origin.Z:F0})" +
            $" | dim_style={(dimStyle != null ? dimStyle.Name : "default")} label_mode={mode}" +
            $" | {digestLine}";

        return (sheetRects, tread, treadHidden, sight, sightHidden, field, part, partHidden, dimLabels, labelText, digest, warnings, summary);
    }

    /// <summary>
    /// Point3d is a struct, so p is a copy; transforming it leaves the caller's point untouched.
    /// </summary>
    private static Point3d Xf(Point3d p, Transform xf) { p.Transform(xf); return p; }

    private static (List<Curve>, List<Curve>, List<Curve>, List<Curve>, List<Curve>, List<Curve>, List<Curve>, List<Curve>, List<GeometryBase>, List<string>, List<string>, List<Warning>, string)
        Empty(List<Warning> w, string code, string message, string summary)
    {
        // Every early exit adds exactly one ERROR warning, returns empty lists for all other
        // outputs and prefixes the summary.
        w.Add(Warn("ERROR", code, message));
        return (new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), new(), w, "ANALYSIS-006: " + summary);
    }
}
