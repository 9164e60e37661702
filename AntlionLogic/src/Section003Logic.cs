/*
 * Turns two sheet tables into stand sections. It reads the rows and splits them into tiers
 * wherever the tier label changes between neighbouring rows. Each tier gets a start record, and
 * its treads and risers are laid out from a base point along the frame axis. The tiers run
 * bottom-up: a PREV_TIER start continues from where the tier below ended, which is held in
 * lastAfter. Each tier's curves go through Section002Logic, and the sections it returns are
 * stamped with sheet metadata. If any tier start carries barrier or wheelchair values, the
 * collected sections go through HandrailLogic, and the display geometry is then flattened to XY.
 */
using Antlion.Contract;
using Rhino.Geometry;
using System.Globalization;
using static Antlion.Contract.Units;

namespace Antlion.Logic;

// Logic for STD-SECTION-003: sheet inputs -> stand sections. Reuses the SECTION-002 core
// (seat rows -> sections) per tier and the handrail stage for barrier/C placement; adds the sheet
// layer: 10_INPUT_SECTION and 12_INPUT_TIER.
public static class Section003Logic
{
    /// <summary>
    /// The result holds the sections, rail curves, two curve lists, display points, solids and
    /// extra curves, plus the log and warnings. An early exit gives empty geometry but still
    /// returns the log and warnings.
    /// </summary>
    public static (List<StandSection>, List<Curve>, List<Curve>, List<Curve>, List<Point3d>,
        List<GeometryBase>, List<Curve>, (List<string>, List<Warning>)) RunSection003(
        SheetBook book, FieldInfo fieldInfo, Point3d? focalPointIn, Curve outlinePolyline,
        double slabTIn)
    {
        var log = new List<string>();
        var warnings = new List<Warning>();

        // The empty result shares the log and warnings lists, so warnings added by SheetReader or
        // SheetGeo still reach the caller on an early return.
        var empty = (
            new List<StandSection>(), new List<Curve>(), new List<Curve>(), new List<Curve>(),
            new List<Point3d>(), new List<GeometryBase>(), new List<Curve>(),
            (log, warnings)
        );

        var inputs = SheetReader.Read(book, warnings);
        if (inputs.rows.Count == 0) return empty;

        var geo = SheetGeo.Frame(fieldInfo, focalPointIn, outlinePolyline, warnings);
        if (geo == null) return empty;
        Point3d focal = geo.focal;
        Vector3d axis = geo.x_axis;
        Vector3d vert = Vector3d.ZAxis;

        // One transform flattens display geometry to XY; the sections keep it in their metadata.
        var flat = SheetGeo.FlattenToXy(geo, false);
        // Each curve is duplicated before it is transformed, so the input list keeps its
        // untransformed curves.
        List<Curve> FlatC(List<Curve> src)
        {
            var o = new List<Curve>(src.Count);
            foreach (var ci in src)
            {
                var c = ci.DuplicateCurve();
                c.Transform(flat);
                o.Add(c);
            }
            return o;
        }
        // The sections stay in world space; display flattening is a separate, recorded transform.
        string dispXform = SheetGeo.PackXform(flat);

        var grouped = GroupTiers(inputs.rows);
        // Only a labelled tier followed by an unlabelled one is flagged; a change from one label
        // to another is taken as intended.
        for (int t = 1; t < grouped.Count; t++)
        {
            string prevLab = grouped[t - 1][0].tier_label, nextLab = grouped[t][0].tier_label;
            if (prevLab.Length > 0 && nextLab.Length == 0)
                warnings.Add(W("WARNING", "S310",
                    $"tier_label \"{prevLab}\" stops after {grouped[t - 1].Count} row(s) and the next " +
                    $"{grouped[t].Count} row(s) have no label, so they became a separate, unnamed tier. " +
                    "If they belong to the same tier, fill the label on every row (or clear it everywhere)."));
        }
        // starts holds exactly one entry per group, in group order, so starts[ti] always exists in
        // the loop below.
        var starts = MatchStarts(inputs.tiers, grouped, warnings);
        var allSections = new List<StandSection>();
        var allPoints = new List<Point3d>();
        var allB = new List<Curve>();
        var allC = new List<Curve>();
        var allStarts = new List<TierStart>();
        // End of the last tread of the previous tier. It stays null while the first tier is built,
        // so PREV_TIER there falls through to the anchor.
        Point3d? lastAfter = null;

        for (int ti = 0; ti < grouped.Count; ti++)
        {
            var trows = grouped[ti];
            var ts = starts[ti];

            // Any start_mode other than FOCAL, or PREV_TIER with a tier below, uses the anchor,
            // and that includes unknown strings. Only the PREV_TIER case gets the S303 warning.
            Point3d basePt;
            if (ts.start_mode == "PREV_TIER" && lastAfter != null) basePt = lastAfter.Value;
            else if (ts.start_mode == "FOCAL") basePt = focal;
            else
            {
                basePt = geo.anchor; // START_LINE
                if (ts.start_mode == "PREV_TIER")
                    warnings.Add(W("WARNING", "S303",
                        $"Tier {ti + 1} asked for PREV_TIER but has no tier below it - measured from the start line instead."));
            }
            // Example: start_h 2 and start_v 0.5 give a first tread that starts 2 along the axis
            // and 0.5 above the base point.
            Point3d p0 = basePt + axis * ts.start_h + vert * ts.start_v;

            // Treads: one LineCurve per row (tread_depth); the riser lifts the next tread.
            var curves = new List<Curve>();
            Point3d p = p0;
            var missing = new List<int>();
            // Example: two rows with depth 0.8 and riser 0.4, from p0 at the origin along X, give
            // a tread from 0 to 0.8 at height 0, then one from 0.8 to 1.6 at height 0.4; p ends at
            // (1.6, 0, 0.4).
            for (int ri = 0; ri < trows.Count; ri++)
            {
                var r = trows[ri];
                p = p0 + axis * r.tread_depth;
                curves.Add(new LineCurve(p0, p));
                // The last row's riser is never used because no tread follows it, so a blank riser
                // there raises no warning.
                if (ri < trows.Count - 1)
                {
                    double rh = r.riser_height ?? 0;
                    if (r.riser_height == null) missing.Add(r.index);
                    p0 = p + vert * rh;
                }
            }
            if (missing.Count > 0)
            {
                // At most five row indexes are listed. With seven missing, the text reads "a, b,
                // c, d, e, +2 more".
                string shown = string.Join(", ", missing.Take(5).Select(ri => ri.ToString(CultureInfo.InvariantCulture))) +
                               (missing.Count > 5 ? $", +{missing.Count - 5} more" : "");
                warnings.Add(W("WARNING", "S304",
                    $"Tier {ti + 1}: {missing.Count} row(s) have no riser_height (row {shown}), so the step after each sits at the same level."));
            }

            // The next tier starts at the end of this tier's last tread, with no riser added on
            // top.
            lastAfter = p;
            // A positive slabTIn overrides the sheet's slab_t. Item7 of the result carries
            // warnings, and Items 3 to 5 are appended to the display lists.
            var sectOut = new Section002Logic().RunSection002(
                curves, fieldInfo, focal, outlinePolyline,
                inputs.eye_horizontal_offset, inputs.eye_vertical_offset,
                null, slabTIn > 0 ? slabTIn : inputs.slab_t, true);
            warnings.AddRange(sectOut.Item7);
            allPoints.AddRange(sectOut.Item3);
            allB.AddRange(sectOut.Item4);
            allC.AddRange(sectOut.Item5);
            // The label comes from the section rows first, then from the tier start row, then as
            // "tier_" plus the zero-based tier index.
            string label = trows[0].tier_label.Length > 0 ? trows[0].tier_label
                          : (ts.tier_label.Length > 0 ? ts.tier_label : "tier_" + ti.ToString());
            for (int si = 0; si < sectOut.Item1.Count; si++)
            {
                var s = sectOut.Item1[si];
                s.metadata["tier_id"] = label;
                s.metadata["producer_component"] = "STD-SECTION-003";
                s.metadata["display_flatten_xform"] = dispXform;
                s.metadata["sheet_tier_index"] = ti.ToString(CultureInfo.InvariantCulture);
                s.metadata["sheet_tier_start_mode"] = ts.start_mode;
                s.metadata["sheet_tier_start_h"] = F(ts.start_h);
                s.metadata["sheet_tier_start_v"] = F(ts.start_v);
                if (ts.solid_height != null) s.metadata["sheet_tier_solid_height"] = F(ts.solid_height.Value);
                if (ts.solid_thickness != null) s.metadata["sheet_tier_solid_thickness"] = F(ts.solid_thickness.Value);
                if (ts.solid_depth_minus != null) s.metadata["sheet_tier_solid_depth_minus"] = F(ts.solid_depth_minus.Value);
                if (ts.wc_row != null) s.metadata["sheet_tier_wc_row"] = ts.wc_row.Value ? "TRUE" : "FALSE";
                foreach (var r in s.rows) r.tier_label = label;
            }
            // Carry the per-row seat count over. Sections keep the row order.
            for (int si = 0; si < sectOut.Item1.Count; si++)
            {
                var s = sectOut.Item1[si];
                // Seat counts are copied by position only when the row counts match; otherwise
                // every row keeps the count the section came with.
                if (s.rows.Count == trows.Count)
                {
                    for (int k = 0; k < trows.Count; k++)
                        s.rows[k].seat_count = trows[k].seat_count;
                }
                else
                    warnings.Add(W("WARNING", "S307",
                        $"Tier {ti + 1} '{label}': the table has {trows.Count} rows but the section came out with {s.rows.Count}, " +
                        "so the seat counts from the table were not carried over. Check the tier split " +
                        "(a large riser can start a new tier)."));
                // One start is added per built section, not per tier, so allStarts stays
                // index-aligned with allSections. Example: two sections from tier 0 and one from
                // tier 1 give [ts0, ts0, ts1]. BarrierLists depends on this.
                allStarts.Add(ts);
            }
            if (sectOut.Item1.Count != 1)
                warnings.Add(W("WARNING", "S308",
                    $"Tier {ti + 1} '{label}' produced {sectOut.Item1.Count} section(s) instead of 1 - barrier and " +
                    "wheelchair values follow the sections that were built."));
            allSections.AddRange(sectOut.Item1);
            log.Add($"tier {ti} '{label}': {trows.Count} rows -> {sectOut.Item1.Count} section(s), " +
                    $"start {ts.start_mode} h={F(ts.start_h)} v={F(ts.start_v)}");
        }

        // The error drops any display points and curves that were already collected.
        if (allSections.Count == 0)
        {
            warnings.Add(W("ERROR", "S305", "No section could be built from the table."));
            return empty;
        }

        // Barrier and wheelchair lists from the tier rows (per-tier; absent columns = no list).
        var (betweenList, tailList, leftList, wcRowList) = BarrierLists(allStarts, allSections.Count);
        // The handrail stage runs if any tier start has a solid column or a wc_row value.
        bool noBarrier = betweenList.Count == 0 && tailList.Count == 0 && leftList.Count == 0 && wcRowList == null;
        var railCurves = new List<Curve>();
        var solids = new List<GeometryBase>();
        var extraCurves = new List<Curve>();
        if (!noBarrier)
        {
            // When no start gives solid_height, a zero per section is supplied, so the handrail
            // stage always gets a full between list.
            if (betweenList.Count == 0)
                betweenList = Enumerable.Repeat(0.0, allSections.Count).ToList();
            var hcpOut = HandrailLogic.RunHandrail001(
                allSections, betweenList, tailList, leftList, inputs.min_c_value,
                wcRowList, inputs.wc_merge,
                inputs.wc_eye_vertical_offset, inputs.wc_eye_horizontal_offset);
            warnings.AddRange(hcpOut.Rest.Item1);
            log.AddRange(hcpOut.Item7);
            // The handrail output replaces the sections and both section curve lists, so the
            // metadata pass below also covers sections the handrail stage returns.
            allSections = hcpOut.Item1; railCurves = hcpOut.Item4; allB = hcpOut.Item2; allC = hcpOut.Item3;
            solids = hcpOut.Item5; extraCurves = hcpOut.Item6;
        }
        else
            log.Add("plus stage: skipped - no barrier or wheelchair values in 12_INPUT_TIER");

        log.Add($"rows={inputs.rows.Count} tiers={grouped.Count} " +
                $"eye_h={F(inputs.eye_horizontal_offset)} eye_v={F(inputs.eye_vertical_offset)} " +
                $"min_c={F(inputs.min_c_value)} wc_merge={(inputs.wc_merge ? "on" : "off")} " +
                $"wc_eye_v={F(inputs.wc_eye_vertical_offset)} wc_eye_h={F(inputs.wc_eye_horizontal_offset)} " +
                $"anchor_d={F(geo.anchor_d)} anchor_v={F(geo.anchor_v)} plus={(noBarrier ? "skip" : "on")}");

        // This runs after the handrail stage so the geo anchor values and min_c_value land on the
        // final sections.
        foreach (var s in allSections)
        {
            s.metadata["geo_anchor_d"] = F(geo.anchor_d);
            s.metadata["geo_anchor_v"] = F(geo.anchor_v);
            s.metadata["geo_focal_z"] = F(focal.Z);
            s.min_c_value = inputs.min_c_value;
        }
        // Without the handrail stage the section curves are flattened here for display.
        if (noBarrier)
        {
            allB = FlatC(allB); allC = FlatC(allC);
        }
        // Display points are flattened to XY as well.
        for (int pi = 0; pi < allPoints.Count; pi++)
        {
            // Point3d is a struct, so the transformed copy has to be written back into the list.
            var pp = allPoints[pi];
            pp.Transform(flat);
            allPoints[pi] = pp;
        }
        log.Add("display=folded_on_axis (Stand Sections stay 3D)");

        return (allSections, railCurves, allB, allC, allPoints, solids, extraCurves,
                (log, warnings));
    }

    // Group consecutive rows that share a tier_label (blank label = one unnamed tier).
    private static List<List<SectionRow>> GroupTiers(List<SectionRow> rows)
    {
        // Only neighbouring rows merge: labels A, A, B, A give three groups. The Count check
        // starts the first group even though cur starts null, and empty input gives no groups.
        var groups = new List<List<SectionRow>>();
        string cur = null;
        foreach (var r in rows)
        {
            if (groups.Count == 0 || !string.Equals(r.tier_label, cur, StringComparison.Ordinal))
            {
                groups.Add(new List<SectionRow>());
                cur = r.tier_label;
            }
            groups[groups.Count - 1].Add(r);
        }
        return groups;
    }

    // Match start rows to tier groups: by tier_index when present, else by position; missing start
    // rows fall back to the default (start line for the first tier, continue for the rest).
    private static List<TierStart> MatchStarts(List<TierStart> given, List<List<SectionRow>> tiers, List<Warning> warnings)
    {
        // A start row is looked up by tier_index first, then by its position in the sheet, then a
        // default is made, with a warning at each fallback step.
        var result = new List<TierStart>();
        for (int t = 0; t < tiers.Count; t++)
        {
            var m = given.FirstOrDefault(x => x.tier_index == t);
            // If the start row and the section rows disagree about a tier's label, ask for one label.
            if (m != null && t < tiers.Count && tiers[t].Count > 0)
            {
                string sectionLabel = tiers[t][0].tier_label ?? "";
                string startLabel = m.tier_label ?? "";
                if (sectionLabel.Length > 0 && startLabel.Length > 0 &&
                    !string.Equals(sectionLabel, startLabel, StringComparison.Ordinal))
                    warnings.Add(W("HINT", "S311",
                        $"12_INPUT_TIER calls tier_index {t} \"{startLabel}\" but 10_INPUT_SECTION labels that tier \"{sectionLabel}\" - the result uses the tier_index row," +
                        $" but the c_preview column in 10_INPUT_SECTION looks tiers up by label, so its preview falls back to start 0. Use the same label in both."));
            }
            // Example: if the sheet has only tier_index 5 and 6, tier 0 takes given[0] and tier 1
            // takes given[1], each with an S309 warning.
            if (m == null && t < given.Count)
            {
                m = given[t];
                warnings.Add(W("WARNING", "S309",
                    $"No row with tier_index {t} in 12_INPUT_TIER - row {t + 1} (tier_index {m.tier_index}) was used by position."));
            }
            if (m == null)
            {
                // Made-up starts leave every solid and wc_row value null, so they add nothing to
                // the barrier lists.
                m = new TierStart { tier_index = t, start_mode = t == 0 ? "START_LINE" : "PREV_TIER" };
                warnings.Add(W("WARNING", "S306",
                    t == 0 ? $"Tier {t + 1} has no row in 12_INPUT_TIER - its first step was placed on the start line."
                           : $"Tier {t + 1} has no row in 12_INPUT_TIER - its first step continues from the tier below."));
            }
            result.Add(m);
        }
        return result;
    }

    /// <summary>
    /// Each returned list is either empty, when no start has that column, or holds one value per
    /// section taken from starts[i], with 0 where a value is blank. The wheelchair list is null
    /// when no start sets wc_row, and otherwise true only where wc_row is true.
    /// </summary>
    private static (List<double>, List<double>, List<double>, List<bool>) BarrierLists(List<TierStart> starts, int sectionCount)
    {
        int n = sectionCount;
        bool any1 = starts.Any(s => s.solid_height != null);
        bool any2 = starts.Any(s => s.solid_thickness != null);
        bool any3 = starts.Any(s => s.solid_depth_minus != null);
        bool any4 = starts.Any(s => s.wc_row != null);
        List<double> Fill(Func<TierStart, double?> pick, bool any)
        {
            var l = new List<double>();
            if (!any) return l;
            for (int i = 0; i < n; i++) l.Add(i < starts.Count ? pick(starts[i]) ?? 0 : 0);
            return l;
        }
        List<bool> wcl = null;
        if (any4)
        {
            wcl = new List<bool>();
            for (int i = 0; i < n; i++) wcl.Add(i < starts.Count ? starts[i].wc_row == true : false);
        }
        return (Fill(s => s.solid_height, any1), Fill(s => s.solid_thickness, any2),
                Fill(s => s.solid_depth_minus, any3), wcl);
    }

    /// <summary>
    /// Gives every length written to metadata and the log the same text format.
    /// </summary>
    private static string F(double d) => LenText(d);

    /// <summary>
    /// Short builder for the warning records added throughout the run.
    /// </summary>
    private static Warning W(string level, string code, string message)
        => new() { level = level, code = code, message = message };
}
