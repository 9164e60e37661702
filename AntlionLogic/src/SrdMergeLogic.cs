/*
 * Merges several seat layout results (SeatResult) and their paired stand body results
 * (StandResult) into one result, numbering tiers consecutively in input order. RunSrdMerge drives
 * everything. It drops null layouts while keeping each paired SBD slot, returns a lone input
 * unchanged, and otherwise loops over the inputs with running offsets for tier, vom group, band
 * and tier_part numbers. Inside that loop it calls AppendLists, MergeMeta and MergeSbd for each
 * input. After the loop it runs cross-input checks: BandDoorHints, a plan-overlap test per tier
 * (PlanOccupancy, then PlanOverlap with a grid and SatPen), and CheckParallel on list lengths. It
 * then writes the merged metadata and builds previews through BuildPreviews, and all warnings,
 * debug lines and timing text are collected into lists that the caller receives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

// STD-UTIL-004 SRD Merge v3 — N 개 SRD 를 한 임시 SRD 로 합친다.
// 입력 순서대로 계단번호를 0 부터 다시 매긴다 (입력1 계단 + 입력2 계단 = 전체가 0..N-1).
public static class SrdMergeLogic
{
    // SRDMerge 출력의 tier→branch 꼬리표.
    // SeatResult.metadata 에 계단별 원천 branch 번호 리스트로 실린다 (값은 List<int>).
    public const string MetaTierPart = "tier_part";

    // 축이 다른 입력을 알리는 경고 본문 문구.
    internal const string AxisMixedMarker = "different axis system";

    // BandEndInfo.mode 값 — 한쪽 끝만 닫는 밴드.
    const int BandLeft = 1, BandRight = 2;

    /// <summary>
    /// Converts a Stopwatch tick difference to milliseconds using the timer's tick frequency; every
    /// timing figure in the perf string goes through this.
    /// </summary>
    static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Maps a metadata key to the label shown in conflict warnings. Any key not listed is shown as
    /// the raw key itself.
    /// </summary>
    static string MetaLabel(string key) => key switch
    {
        "seat_width" => "Seat Width",
        "seat_depth" => "Seat Depth",
        "aisle_width" => "Aisle Width",
        "seat_min" => "Min Seats Per Run",
        "max_riser_step" => "Max Riser Step",
        "end_aisle" => "End Aisle Mode",
        _ => key,
    };

    static string MetaValue(string key, object v)
    {
        if (v is bool b) return b ? "on" : "off";
        // Only these keys carry lengths; every other numeric key, such as seat_min, is printed as
        // a plain number.
        bool len = key == "seat_width" || key == "seat_depth" || key == "aisle_width"
            || key == "max_riser_step";
        try
        {
            double x = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return len ? Units.Fmt(x) : x.ToString("0.###", CultureInfo.InvariantCulture);
        }
        catch { return Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""; }
    }

    // 합치기의 전체 구현 — 테스트가 이 메서드를 직접 호출한다.
    // 반환: (merged SRD', merged SBD', warnings, info, debug log, ring 미리보기, ring 계단번호, (좌석 미리보기, perf)).
    public static (SeatResult, StandResult, List<string>, string, List<string>,
        List<Curve>, List<int>,
        (List<Curve> preview, string perf))
        RunSrdMerge(List<SeatResult> srdsIn, List<StandResult> sbdsIn,
            bool buildSeatRects = true)
    {
        // 성능 실측 — 단계별 소요시간 합산 (항목 이름은 debug 출력에 그대로 실린다)
        long sw0 = Stopwatch.GetTimestamp();
        // Accumulators for raw Stopwatch ticks, each summed across all inputs and turned into
        // milliseconds only when the perf string is built at the end.
        long tTier = 0, tLists = 0, tMeta = 0, tSbd = 0, tOcc = 0;

        var warnings = new List<string>();
        var dbg = new List<string> { "STAGE=srdmerge-v3-combine" };

        // null 이 섞이면 입력 번호가 틀어져 meta 충돌 경고가 다른 입력을 가리킨다 — 먼저 걸러 두고
        // 몇 개를 건너뛰었는지 남긴다. keep: 원본에서 살아남은 슬롯 번호.
        int nSrdIn0 = sbdsIn == null ? 0 : sbdsIn.Count;
        // srds, srdSbds and keep are parallel lists indexed by compacted position. keep[i] gives
        // the original slot number, which is what warnings report to the user.
        var srds = new List<SeatResult>();
        var srdSbds = new List<StandResult>();   // 같은 슬롯의 SBD (null 가능)
        var keep = new List<int>();
        // nSrdIn counts the layout slots, while nSrdIn0 above counts the SBD slots; the two are
        // compared below to detect surplus SBDs.
        int nSrdIn = srdsIn == null ? 0 : srdsIn.Count;
        for (int i = 0; i < nSrdIn; i++)
        {
            // A null layout is skipped together with its SBD at the same index, so later layouts
            // stay paired with their own solids.
            if (srdsIn[i] == null) continue;   // 빈 Seat — SBD 도 슬롯 맞춰 건너뛴다
            srds.Add(srdsIn[i]);
            // When fewer SBDs than layouts are supplied, the layouts without a match get a null
            // SBD rather than an index error.
            srdSbds.Add(i < nSrdIn0 ? sbdsIn[i] : null);
            keep.Add(i);
        }
        if (srds.Count < nSrdIn)
            dbg.Add($"INPUT-COMPACT: SeatResult {nSrdIn}개 중 {nSrdIn - srds.Count}개가 비어 있어 " +
                $"짝 SBD 와 함께 걸렀다 (남은 자리 {string.Join(",", keep)})");
        // With no non-null layout, every output is null or empty and the perf text is a fixed
        // placeholder.
        if (srds.Count == 0)
        {
            warnings.Add("[MISMATCH] nothing is wired into Seat Results - there is nothing to merge, so no output was produced.");
            return (null, null, warnings, "no input", dbg, new List<Curve>(), new List<int>(), (new List<Curve>(), "perf_ms: n/a"));
        }

        // SBD 가 입력보다 많으면 뒤쪽 SBD 는 짝이 없어 버려진다 — 입력 수준에서 알린다.
        if (nSrdIn0 > nSrdIn)
            warnings.Add($"[HINT] Stand Bodies has {nSrdIn0} item(s) but Seat Results has {nSrdIn} - the last {nSrdIn0 - nSrdIn} " +
                $"stand bod{(nSrdIn0 - nSrdIn == 1 ? "y has" : "ies have")} " +
                "no layout to pair with and were left out. Supply them in the same order and count as the layouts.");
        // A single surviving input is returned as the same object with its own SBD. It receives no
        // tier map, no tier_part tag and no producer stamp, and no cross-input checks run.
        if (srds.Count == 1)   // 입력 1개 — 재번호 없이 원본 통과
        {
            dbg.Add("PASS-THROUGH: 입력 1개 — 재번호 없이 원본 통과");
            var srdSbd0 = srdSbds[0];
            // Previews are still built for a single input so its ring and rectangle outputs look
            // the same as in the merged case.
            var (ring0, tier0, rect0, rw0) = BuildPreviews(srds[0], buildSeatRects);
            double total0 = Ms(Stopwatch.GetTimestamp() - sw0);
            return (srds[0], srdSbd0, warnings,
                $"single input passed through (tiers={srds[0].sections.Count})", dbg, ring0, tier0,
                (rect0, $"perf_ms: preview={rw0.rings + rw0.rects:F0}(rings={rw0.rings:F0} rects={rw0.rects:F0})" +
                 $" total={total0:F0}"));
        }

        // The merged result starts with an empty Stand2DResult and a vomitory whose method is
        // MERGED. The vomitory is set back to null at the end if no vomitory tiers were collected.
        var m = new SeatResult
        {
            stand2d = new Stand2DResult(),
            vomitory = new VomitoryResult { method = "MERGED" },
        };
        var mSbd = new StandResult();
        var mergedRecords = new List<CutRecord>();                // cut_records
        var mergedEnds = new List<CutEndInfo>();                  // cut_ends
        var mergedStrips = new List<GraceStrip>();                // grace_strips
        var mergedBandEnds = new List<BandEndInfo>();             // band_ends
        // tierMap[k] is the compacted input position (not the original slot) that merged tier k
        // came from.
        var tierMap = new List<int>();                            // 새 번호 → 원본 입력 번호
        bool anyFpIncomplete = false, anySbd = false;
        // 입력별 점유 평면도 — [계단] footprint 다발
        var plans = new List<Dictionary<int, List<(Point2d[] q, bool step)>>>();
        var axisMixed = new List<int>();                          // 첫 입력과 축이 다른 입력의 원본 번호
        var tierPart = new List<int>();                           // 계단별 원천 branch 번호 (tier_part, 0-based)

        // offset is the first merged tier number of the current input. groupOffset keeps vom group
        // numbers distinct across inputs, and partOffset does the same for tier_part branch
        // numbers. tierOffset sums stand2d.tier_count rather than section counts.
        int offset = 0, groupOffset = 0, tierOffset = 0, partOffset = 0;
        var axisOf = new List<Axis>();
        // Order matters inside each pass: offset is read by every merge step and only advances at
        // the bottom. Inputs with no sections leave the offsets unchanged but still contribute an
        // occupancy plan and axis.
        for (int si = 0; si < srds.Count; si++)
        {
            var s = srds[si];
            int uid = keep[si];
            long tp = Stopwatch.GetTimestamp();
            // Occupancy is taken before the section check, so plans and axisOf always have one
            // entry per compacted input. Their indices match keep and srds in the overlap pass.
            plans.Add(PlanOccupancy(s));
            axisOf.Add(s.axis);
            tOcc += Stopwatch.GetTimestamp() - tp;
            int n = s.sections?.Count ?? 0;
            // Skipping here happens before offset grows, so the next input's tiers start exactly
            // where the previous non-empty input ended.
            if (n == 0) { warnings.Add($"input {uid} has no sections — skipped (tier numbering unaffected)."); continue; }

            // 축이 다른 입력 — 데이터는 건드리지 않고 경고만 올린다. 합친 뒤에는 첫 입력의 축 번호만 남는다.
            if (m.axis == null) m.axis = s.axis;
            else if (s.axis != null && s.axis != m.axis)
            {
                // The input's data is kept as it is; only the first input's axis is stored on the
                // merged result, and the source slot is recorded for the merge_axis_mixed
                // metadata.
                axisMixed.Add(uid);
                warnings.Add($"[HINT] input {uid} was laid out on a {AxisMixedMarker} ({s.axis.points.Count} axes) than input {keep[0]} " +
                    $"({m.axis.points.Count} axes). Stands already built are not affected; after this component only input {keep[0]}'s " +
                    "axis numbers remain, so a Cut or Opening Cut placed after it will warn if its axis spans rely on them.");
            }

            tp = Stopwatch.GetTimestamp();
            // Sections are appended in input order, so merged section k matches tierMap[k] and
            // tier number k.
            m.sections.AddRange(s.sections);
            for (int k = 0; k < n; k++) tierMap.Add(si);
            // Stand2D and vomitory tiers are copied into new tier objects with tier_index shifted
            // by offset. The curve and metadata references are shared, not copied. Example: with
            // offset 4, source tier 1 becomes merged tier 5.
            tierOffset += s.stand2d?.tier_count ?? 0;
            if (s.stand2d?.tiers != null)
                foreach (var t2 in s.stand2d.tiers)
                {
                    if (t2 == null) continue;
                    // A null source tier is skipped rather than copied, so merged tier lists can
                    // be shorter than tier_count.
                    m.stand2d.tiers.Add(new Stand2DTier { tier_index = t2.tier_index + offset,
                        seat_curves = t2.seat_curves, seat_curve_pieces = t2.seat_curve_pieces,
                        metadata = t2.metadata });
                }
            if (s.vomitory?.tiers != null)
                foreach (var t2 in s.vomitory.tiers)
                {
                    if (t2 == null) continue;
                    m.vomitory.tiers.Add(new VomitoryTier { tier_index = t2.tier_index + offset,
                        vomitory_rects = t2.vomitory_rects, seg_indices = t2.seg_indices,
                        seg_axis_types = t2.seg_axis_types, metadata = t2.metadata });
                }
            tTier += Stopwatch.GetTimestamp() - tp;

            tp = Stopwatch.GetTimestamp();
            // AppendLists returns the advanced group offset; the next input needs it to avoid
            // reusing vom group numbers.
            groupOffset = AppendLists(m, s, offset, groupOffset);
            tLists += Stopwatch.GetTimestamp() - tp;

            tp = Stopwatch.GetTimestamp();
            // MergeMeta fills the four shared record lists and may set anyFpIncomplete; these are
            // written to the merged metadata only after the loop.
            MergeMeta(m, s, offset, n, uid, keep, warnings, mergedRecords, mergedEnds, mergedStrips, mergedBandEnds, ref anyFpIncomplete);
            tMeta += Stopwatch.GetTimestamp() - tp;

            tp = Stopwatch.GetTimestamp();
            var sb = srdSbds[si];
            // MergeSbd sets anySbd once any input supplies solids. It warns when a later input
            // lacks an SBD after an earlier one had one.
            MergeSbd(mSbd, sb, n, uid, ref anySbd, warnings);
            tSbd += Stopwatch.GetTimestamp() - tp;

            dbg.Add($"IN[{si}] tiers={n} → merged {offset}..{offset + n - 1} seats={s.seat_planes.Count} rails={s.railing_lines.Count} fps={s.cut_footprints.Count} sbd={(sb != null ? sb.stand_breps.Count.ToString() : "none")}");
            // 계단별 원천 꼬리표 — 꼬리표가 없거나 음수인 계단은 0 으로 본다.
            var srcParts = s.metadata != null && s.metadata.TryGetValue(MetaTierPart, out var tp2)
                ? tp2 as List<int> : null;
            // srcFloor ends as the largest branch number this input uses. Tags missing from the
            // list, or negative, count as branch 0.
            int srcFloor = 0;
            for (int k = 0; k < n; k++)
            {
                // Example: with partOffset 2 and a source tag list of [0,1] over three tiers, the
                // merged tags are 2, 3 and 2. The third tier has no tag and is read as 0.
                int fi = srcParts != null && k < srcParts.Count && srcParts[k] >= 0 ? srcParts[k] : 0;
                tierPart.Add(partOffset + fi);
                srcFloor = Math.Max(srcFloor, fi);
            }
            // Continuing the example, srcFloor is 1, so partOffset becomes 4 and the next input's
            // branches start at 4.
            partOffset += srcFloor + 1;   // 다음 입력의 branch 번호는 이 입력의 구간 뒤에 쌓인다
            offset += n;
        }

        // Band door checks need all inputs together, so they run after the loop and compare inputs
        // pairwise.
        BandDoorHints(srds, keep, warnings, dbg);

        // 합쳐진 Seat 끼리 점유가 겹치는지 — 입력 사이의 겹침만 본다.
        long tOv = Stopwatch.GetTimestamp();
        // Each unordered pair of compacted inputs is compared once. Tier keys in the plans are
        // each input's own tier numbers, so tier t of one input is compared with tier t of the
        // other.
        for (int a = 0; a < plans.Count; a++)
            for (int b = a + 1; b < plans.Count; b++)
            {
                // Both axes must be set and unequal for the pair to be skipped; if either input
                // lacks an axis, the pair is still compared.
                if (axisOf[a] != null && axisOf[b] != null && axisOf[a] != axisOf[b])
                {
                    // 위 축 경고가 같은 잘못을 이미 말했다 — 도면이 달라 "겹침"은 비교 없이 건너뛴다.
                    dbg.Add($"OVERLAP in[{a}]×in[{b}]: different axis — not compared");
                    continue;
                }
                // ss, st and sp count seat-on-seat, step-on-step and mixed hits. ovTiers lists the
                // tiers with any hit, ovAt is the first hit location and ovPen is the deepest
                // penetration.
                var (ss, st, sp, ovTiers, ovAt, ovPen) = PlanOverlap(plans[a], plans[b]);
                dbg.Add($"OVERLAP in[{a}]×in[{b}]: seat×seat={ss} step×step={st} seat×step={sp}" +
                    $" tiers=[{string.Join(",", ovTiers.Select(t => t + 1))}] pen_max={ovPen:F0}");
                if (ss + st + sp != 0)
                {
                    var kinds = new List<string>();
                    if (ss > 0) kinds.Add($"{ss} seat{(ss == 1 ? " sits" : "s sit")} on another seat");
                    if (st > 0) kinds.Add($"{st} aisle step{(st == 1 ? " sits" : "s sit")} on another step");
                    if (sp > 0) kinds.Add($"{sp} seat{(sp == 1 ? " sits" : "s sit")} on an aisle step");
                    // Tier numbers are shown one-based to the user, so internal tier 0 reads as
                    // tier 1.
                    string where = ovTiers.Count == 1
                        ? $"tier {ovTiers[0] + 1}" : "tiers " + string.Join(", ", ovTiers.Select(t => t + 1));
                    warnings.Add($"inputs {keep[a]} and {keep[b]} overlap in plan on {where}: {string.Join(", ", kinds)} " +
                        $"(first at {ovAt.X:F0}, {ovAt.Y:F0}) - that part is counted and built twice. " +
                        $"Give each branch its own span; they may share the one axis where they meet.");
                }
            }
        double msOverlap = Ms(Stopwatch.GetTimestamp() - tOv);

        // 서로 다른 축이 하나로 묶였음을 정보로만 남긴다.
        if (axisMixed.Count > 0) m.metadata["merge_axis_mixed"] = axisMixed;
        // The parallel-length check runs after every input has been appended, so it sees the final
        // merged list lengths.
        CheckParallel(m, warnings, dbg);

        if (mergedRecords.Count > 0) m.metadata["cut_records"] = mergedRecords;
        if (mergedEnds.Count > 0) m.metadata["cut_ends"] = mergedEnds;
        if (mergedStrips.Count > 0) m.metadata["grace_strips"] = mergedStrips;
        if (mergedBandEnds.Count > 0) m.metadata["band_ends"] = mergedBandEnds;
        if (anyFpIncomplete) m.metadata["cut001_fp_complete"] = false;
        m.metadata["spec_version"] = "v0.1.0";
        m.metadata["producer_component"] = "STD-UTIL-004";
        // These merged-only keys are written after MergeMeta, so they overwrite any same-named
        // value copied from an input.
        m.metadata["merge_tier_map"] = tierMap;
        m.metadata["merge_source_count"] = srds.Count;
        // The merged branch tags replace any tier_part from the inputs, which MergeMeta skips for
        // this reason.
        m.metadata[SrdMergeLogic.MetaTierPart] = tierPart;

        // The Stand2D tier count is the sum of the inputs' own tier_count values, while the
        // vomitory count is the number of vomitory tiers actually collected.
        m.stand2d.tier_count = tierOffset;
        m.vomitory.tier_count = m.vomitory.tiers.Count;
        if (m.vomitory.tiers.Count == 0) m.vomitory = null;

        mSbd.metadata["producer_component"] = "STD-UTIL-004";

        // The merged SBD is returned only when at least one input supplied one; otherwise the
        // output is null.
        var mSbdOut = anySbd ? mSbd : null;

        // 벽보강 띠는 있는데 SBD 가 하나도 없으면 하류가 링에서 거친 몸체를 다시 만든다
        if (mergedStrips.Count > 0 && !anySbd && sbdsIn != null)
            warnings.Add("cut ends were pulled upstream but no stand body is wired - " +
                "Stand 3D Plus will fall back to rebuilding rough open bodies from the rings. Wire the " +
                "Stand 3D solids into the first input.");
        // Summary line for the info output, covering the merged totals and the final warning count
        // at this point.
        string info = $"inputs={srds.Count} tiers={offset} seats={m.seat_planes.Count} rails={m.railing_lines.Count} cut_fps={m.cut_footprints.Count} records={mergedRecords.Count} sbd={(mSbdOut != null ? mSbdOut.stand_breps.Count.ToString() : "none")} strips={mergedStrips.Count} warnings={warnings.Count}";
        // 새 계단 번호가 어느 입력에서 왔는지 한 줄로 남긴다.
        dbg.Add("TIER-MAP " + string.Join(",", tierMap.Select((v, i) => $"t{i}←in{v}")));

        // Previews are built from the merged result, so seat size defaults come from the merged
        // metadata, which holds the first value seen for each key.
        var (ring, tierIdx, rect, rw) = BuildPreviews(m, buildSeatRects);
        double total = Ms(Stopwatch.GetTimestamp() - sw0);
        double totalMerge = Ms(tTier + tLists + tMeta + tSbd + tOcc);
        double totalPrev = rw.rings + rw.rects;
        // other is the time not covered by the merge steps, overlap or previews: filtering,
        // checks, metadata writes and string building.
        double other = total - (totalMerge + msOverlap + totalPrev);
        string perf = $"perf_ms: merge={totalMerge:F0}(tiers={Ms(tTier):F0} lists={Ms(tLists):F0}" +
            $" meta={Ms(tMeta):F0} sbd={Ms(tSbd):F0} occ={Ms(tOcc):F0})" +
            $" overlap={msOverlap:F0} preview={totalPrev:F0}(rings={rw.rings:F0} rects={rw.rects:F0})" +
            $" other={other:F0} total={total:F0}";
        // The tuple order here must match the declared return shape that callers deconstruct.
        return (m, mSbdOut, warnings, info, dbg, ring, tierIdx, (rect, perf));
    }

    // 입력 하나의 부속 리스트를 offset 만큼 밀어 m 에 붙인다.
    // vom 그룹 번호는 입력마다 그 입력의 최대 그룹 번호 + 1 만큼 밀어 겹치지 않게 한다.
    // 반환: 다음 입력에 넘길 groupOffset.
    static int AppendLists(SeatResult m, SeatResult s, int offset, int groupOffset)
    {
        // Seat lists are appended in input order. Only tier-number lists are shifted by offset;
        // row, width and other per-item values are kept as they are.
        m.seat_planes.AddRange(s.seat_planes);
        m.seat_tier.AddRange(s.seat_tier.Select(v => v + offset));
        // seat_row is padded with -1 up to the seat count, so a short source list does not shift
        // the rows of later inputs.
        m.seat_row.AddRange(s.seat_row);
        while (m.seat_row.Count < m.seat_planes.Count) m.seat_row.Add(-1);
        m.seat_poor.AddRange(s.seat_poor);
        m.seat_w.AddRange(s.seat_w);
        m.seat_d.AddRange(s.seat_d);
        // Missing widths and depths are padded with this input's own defaults, read through MetaD
        // from its seat_width and seat_depth metadata. Example: 10 seats with no seat_w entries
        // get 10 copies of defW.
        double defW = Cut001Logic.MetaD(s.metadata, "seat_width", SeatLogic.SeatWidthDefault);
        double defD = Cut001Logic.MetaD(s.metadata, "seat_depth", SeatLogic.SeatDepthDefault);
        while (m.seat_w.Count < m.seat_planes.Count) m.seat_w.Add(defW);
        while (m.seat_d.Count < m.seat_planes.Count) m.seat_d.Add(defD);
        m.vom_rects.AddRange(s.vom_rects);
        m.vom_tier.AddRange(s.vom_tier.Select(v => v + offset));
        m.vom_shift_mm.AddRange(s.vom_shift_mm);
        // Vom groups come from SeatLogic.VomGroups, and negative groups stay -1. Example: groups
        // [0,1,-1] at offset 0 give gmax 1, so the next input's group 0 becomes 2.
        var gs = SeatLogic.VomGroups(s);
        int gmax = gs.Count > 0 ? gs.Max() : -1;
        m.vom_group.AddRange(gs.Select(g => g < 0 ? -1 : g + groupOffset));
        if (gmax >= 0) groupOffset += gmax + 1;
        // Row ranges, edge kinds and descents are taken through SeatLogic helpers, not the raw
        // lists. This lets an input with incomplete lists still contribute entries.
        var (st, en) = SeatLogic.VomRows(s);
        m.vom_st_row.AddRange(st);
        m.vom_end_row.AddRange(en);
        m.vom_edge_kind.AddRange(SeatLogic.VomEdgeKindsAll(s));
        m.vom_descent.AddRange(SeatLogic.VomDescentsAll(s));
        m.aisle_steps.AddRange(s.aisle_steps);
        // Aisle step tiers are shifted; row, sub and count lists are appended unchanged.
        m.aisle_step_tier.AddRange(s.aisle_step_tier.Select(v => v + offset));
        m.aisle_step_row.AddRange(s.aisle_step_row);
        m.aisle_step_sub.AddRange(s.aisle_step_sub);
        m.aisle_step_n.AddRange(s.aisle_step_n);
        // 축 간격 재료 — tier 번호만 민다
        foreach (var ax in s.aisle_axes)
        {
            if (ax == null) continue;
            // Aisle axes are copied into new objects so the input's own axis objects keep their
            // original tier numbers.
            m.aisle_axes.Add(new SeatAisleAxis { tier_index = ax.tier_index + offset,
                ax = ax.ax, ay = ax.ay, seg_index = ax.seg_index,
                j_from = ax.j_from, j_to = ax.j_to, continuous = ax.continuous });
        }
        m.railing_lines.AddRange(s.railing_lines);
        m.railing_tier.AddRange(s.railing_tier.Select(v => v + offset));
        m.railing_kind.AddRange(s.railing_kind);
        m.cut_footprints.AddRange(s.cut_footprints);
        m.cut_fp_tier.AddRange(s.cut_fp_tier.Select(v => v + offset));
        m.cut_fp_row_to.AddRange(s.cut_fp_row_to);
        m.cut_fp_kind.AddRange(s.cut_fp_kind);
        m.cut_fp_invert.AddRange(s.cut_fp_invert);
        // Split flags come from FpSplitAligned rather than the raw list, aligned per footprint.
        m.cut_fp_split.AddRange(SeatLogic.FpSplitAligned(s));
        m.wc_platform_rects.AddRange(s.wc_platform_rects);
        m.wc_platform_tier.AddRange(s.wc_platform_tier.Select(v => v + offset));
        m.wc_unit_rects.AddRange(s.wc_unit_rects);
        m.wc_unit_tier.AddRange(s.wc_unit_tier.Select(v => v + offset));
        return groupOffset;
    }

    // 입력마다 다르면 하류 치수가 어긋나는 폭·통로 값 — 먼저 온 값을 남기고 경고한다.
    static readonly string[] ScalarConflictKeys = { "seat_width", "seat_depth", "aisle_width" };

    // 점 리스트의 리스트 — 이어 붙이지 않고 입력 순서대로 모은다.
    static readonly string[] PointListKeys = { "cut_curve_pts" };

    // 합친 전체에 하나만 남는 설정 값 — 다르면 먼저 온 값을 남기고 알린다.
    static readonly string[] ScalarNoticeKeys = { "seat_min", "max_riser_step", "end_aisle" };

    static void MergeMeta(SeatResult m, SeatResult s, int offset, int nTier, int uid,
        List<int> srcIdx, List<string> warnings,
        List<CutRecord> mergedRecords, List<CutEndInfo> mergedEnds,
        List<GraceStrip> mergedStrips, List<BandEndInfo> mergedBandEnds, ref bool anyFpIncomplete)
    {
        // An input without metadata adds nothing here; its shifted records and settings are simply
        // absent from the merge.
        if (s.metadata == null) return;
        // cut_records / cut_ends / cut001_fp_complete / grace_strips / band_ends 는 tier 번호 재배치 대상 — 전역 키에서 분리
        if (s.metadata.TryGetValue("cut_records", out var rec) && rec is List<CutRecord> crm)
            foreach (var r in crm)
                if (r != null)
                    mergedRecords.Add(new CutRecord { tier_index = r.tier_index + offset,
                        seg_from = r.seg_from, seg_to = r.seg_to,
                        row_from = r.row_from, row_to = r.row_to, kind = r.kind });
        // Like cut_records, each cut end is copied with its tier shifted while its other fields
        // are carried over. The end_points and stubs references are shared with the input.
        if (s.metadata.TryGetValue("cut_ends", out var ends) && ends is List<CutEndInfo> cem)
            foreach (var c in cem)
                if (c != null)
                    mergedEnds.Add(new CutEndInfo { tier_index = c.tier_index + offset,
                        axis_index = c.axis_index, kind = c.kind,
                        ax = c.ax, ay = c.ay, dx = c.dx, dy = c.dy, rx = c.rx, ry = c.ry,
                        ring_index = c.ring_index, end_points = c.end_points, stubs = c.stubs });
        if (s.metadata.TryGetValue("grace_strips", out var gss) && gss is List<GraceStrip> gsl)
            foreach (var g in gsl)
                if (g != null)
                    mergedStrips.Add(new GraceStrip { tier_index = g.tier_index + offset,
                        kind = g.kind, mode = g.mode, ax = g.ax, ay = g.ay, dx = g.dx, dy = g.dy,
                        sx = g.sx, sy = g.sy, dist = g.dist, offset = g.offset,
                        stations = g.stations, tx = g.tx, ty = g.ty });
        // A single input that reports false makes the merged flag false. Inputs that omit the key
        // or report true leave it unchanged.
        if (s.metadata.TryGetValue("cut001_fp_complete", out var okv) && okv is bool okb)
            if (!okb) anyFpIncomplete = true;
        // Band numbers continue after the highest band already merged. Example: if merged bands
        // reach #3, an input's band 0 becomes 4 and band 2 becomes 6.
        if (s.metadata.TryGetValue("band_ends", out var bev) && bev is List<BandEndInfo> bel)
        {
            // 밴드 번호도 앞 입력들의 최대 번호 뒤로 밀어 입력 사이에서 겹치지 않게 한다.
            int bandOffset = mergedBandEnds.Count == 0 ? 0
                : mergedBandEnds.Max(x => x.band) + 1;
            foreach (var b2 in bel)
                if (b2 != null)
                    mergedBandEnds.Add(new BandEndInfo { tier_index = b2.tier_index + offset,
                        band = b2.band + bandOffset,
                        given = b2.given, mode = b2.mode, ends = b2.ends, shut = b2.shut,
                        endQuads = b2.endQuads, sided = b2.sided });
        }
        // All other keys are merged one at a time. Specific keys get their own rule, and any
        // remaining key keeps the first input's value.
        foreach (var kv in s.metadata)
        {
            // These keys were handled above or are rebuilt by RunSrdMerge, so they must not also
            // pass through as first-value-wins entries.
            if (kv.Key == "cut_records" || kv.Key == "cut001_fp_complete" || kv.Key == "cut_ends"
                || kv.Key == "grace_strips" || kv.Key == "band_ends" || kv.Key == SrdMergeLogic.MetaTierPart) continue;
            // vom3d(Vom3DResult 객체)는 리스트를 이어 붙여 합친다.
            if (kv.Key == "vom3d" && kv.Value is Vom3DResult v3)
            {
                // vom_tier 는 입력 tier 인덱스라 붙일 때 같이 민다.
                // -1 은 계단에 속하지 않은 항목 — 밀지 않는다.
                var mapped = v3.vom_tier.Select(x => x >= 0 ? x + offset : x).ToList();
                // A Vom3DResult already in the merged metadata is extended in place. The reference
                // check stops an object from being appended to itself when two inputs carry the
                // same instance.
                if (m.metadata.TryGetValue("vom3d", out var em) && em is Vom3DResult em3 && !ReferenceEquals(em3, v3))
                {
                    em3.vom_breps.AddRange(v3.vom_breps);
                    em3.vom_tier.AddRange(mapped);
                    em3.vom_type.AddRange(v3.vom_type);
                    em3.vom_part.AddRange(v3.vom_part);
                    em3.vom_curves.AddRange(v3.vom_curves);
                    continue;
                }
                // A vom3d entry that is the same object, or not a Vom3DResult, is left as it
                // stands.
                if (em != null) continue;
                // The first Vom3DResult is copied into new lists so that later appends do not grow
                // the input's own lists. Its metadata dictionary is a shallow copy.
                m.metadata["vom3d"] = new Vom3DResult
                {
                    vom_breps = new List<Brep>(v3.vom_breps),
                    vom_tier = mapped,
                    vom_type = new List<int>(v3.vom_type),
                    vom_part = new List<string>(v3.vom_part),
                    vom_curves = new List<Curve>(v3.vom_curves),
                    metadata = new Dictionary<string, object>(v3.metadata),
                };
                continue;
            }
            // Point-list lists are collected per input rather than flattened, with the same
            // self-reference guard as vom3d. The first occurrence is copied into a new outer list.
            if (Array.Exists(PointListKeys, k => k == kv.Key)
                && kv.Value is List<List<Point3d>> pts)
            {
                // Only the outer list is new; the inner point lists are shared with the inputs.
                if (m.metadata.TryGetValue(kv.Key, out var ev) && ev is List<List<Point3d>> em) { if (!ReferenceEquals(em, pts)) em.AddRange(pts); }
                else m.metadata[kv.Key] = new List<List<Point3d>>(pts);
                continue;
            }
            // 잘라 낸 곡선 점 — 입력 순서대로 이어 붙인다.
            if (kv.Key == "cut_curve_removed"
                && kv.Value is List<Point3d> ccp)
            {
                if (m.metadata.TryGetValue(kv.Key, out var cv) && cv is List<Point3d> cm) { if (!ReferenceEquals(cm, ccp)) cm.AddRange(ccp); }
                else m.metadata[kv.Key] = new List<Point3d>(ccp);
                continue;
            }
            // 곡선별 계단 번호 목록 — 입력의 몫(offset)만큼 민다. 빈 값은 「이 입력의 계단 전부」
            // 이므로 [offset, offset+nTier) 로 채운다.
            if (kv.Key == "cut_curve_tiers"
                && kv.Value is List<string> ctv)
            {
                // ownRange lists this input's merged tiers. Example: with offset 5 and nTier 3, it
                // is "5,6,7".
                string ownRange = string.Join(",", Enumerable.Range(offset, nTier));
                // Each comma-separated integer is shifted by offset and any non-integer token is
                // kept verbatim. Example: with offset 5, "0,2" becomes "5,7" and an empty entry
                // becomes "5,6,7".
                var shifted = ctv.Select(sv => string.IsNullOrEmpty(sv) ? ownRange
                    : string.Join(",", sv.Split(',')
                        .Select(x => int.TryParse(x, out var v) ? (v + offset).ToString() : x)))
                    .ToList();
                if (m.metadata.TryGetValue(kv.Key, out var tv) && tv is List<string> tc) tc.AddRange(shifted);
                else m.metadata[kv.Key] = shifted;
                continue;
            }
            // 조정 좌석이 있는 계단 목록 — 번호를 밀고 중복 없이 정렬해 합친다.
            if (kv.Key == "custom_seat_tiers"
                && kv.Value is List<int> csv2)
            {
                // Tier numbers are shifted, then added only if not already present, and the list
                // is re-sorted so the result stays ascending.
                var shifted = csv2.Select(v => v + offset).ToList();
                if (m.metadata.TryGetValue(kv.Key, out var cv2) && cv2 is List<int> cm)
                {
                    // Contains makes each insertion a linear scan, so cost grows with the product
                    // of the list sizes.
                    foreach (var t in shifted) if (!cm.Contains(t)) cm.Add(t);
                    cm.Sort();
                }
                else m.metadata[kv.Key] = shifted;
                continue;
            }
            // 끝 여유 — 물리량이라 합칠 때 큰 쪽으로 남긴다
            if (kv.Key == "open_end_offset" && kv.Value is double oeo)
            {
                // The larger offset wins. Example: 200 from one input and 350 from the next leave
                // 350.
                m.metadata[kv.Key] = m.metadata.TryGetValue(kv.Key, out var prev) && prev is double pd
                    ? Math.Max(pd, oeo) : oeo;
                continue;
            }
            // 제거 횟수 — 입력이 여럿이면 더한다
            if ((kv.Key == "cut_vom_removed" || kv.Key == "ocut_vom_removed")
                && kv.Value is int vrv)
            {
                // Counts add up across inputs; a missing or non-int earlier value counts as 0.
                m.metadata[kv.Key] = (m.metadata.TryGetValue(kv.Key, out var prev)
                    && prev is int pint ? pint : 0) + vrv;
                continue;
            }
            // 어느 엔진이 만든 계단인지 — 다른 값이 섞이면 "MIXED" 로 둔다.
            if (kv.Key == "seat_producer" && kv.Value is string sprNew)
            {
                // The value becomes MIXED once two inputs disagree. After that, any input whose
                // value is not MIXED still compares unequal, so MIXED remains.
                m.metadata[kv.Key] = m.metadata.TryGetValue(kv.Key, out var prev)
                    && prev is string sprOld && sprOld != sprNew ? "MIXED" : sprNew;
                continue;
            }
            // Only the first input that carries a key sets it. For later inputs, most keys are
            // ignored silently; only the notice and conflict keys below are compared.
            if (!m.metadata.ContainsKey(kv.Key))
            {
                // 처음 온 입력의 값을 그대로 둔다.
                m.metadata[kv.Key] = kv.Value;
            }
            else if (Array.Exists(ScalarNoticeKeys, k => k == kv.Key))
            {
                // 먼저 온 값을 그대로 두고 다르면 말한다.
                if (!SameNumber(m.metadata[kv.Key], kv.Value))
                    warnings.Add($"[HINT] input {uid} {MetaLabel(kv.Key)} = {MetaValue(kv.Key, kv.Value)} differs from input {srcIdx[0]} " +
                        $"({MetaValue(kv.Key, m.metadata[kv.Key])}). The merged layout keeps one value - input {srcIdx[0]}'s is used for the whole merged bowl downstream.");
            }
            else if (Array.Exists(ScalarConflictKeys, k => k == kv.Key))
            {
                // 폭·통로 값은 하류가 좌표를 구울 때 쓰는 값이라 다르면 경고한다.
                if (!SameNumber(m.metadata[kv.Key], kv.Value))
                    warnings.Add($"input {uid} {MetaLabel(kv.Key)} = {MetaValue(kv.Key, kv.Value)} differs from input {srcIdx[0]} " +
                        $"({MetaValue(kv.Key, m.metadata[kv.Key])}). The merged layout keeps one value - input {srcIdx[0]}'s. " +
                        "Seats already laid keep their own size, but the seats a " +
                        "Cut or Opening Cut after this " +
                        "component adds when it extends a cut end, and the aisle width read by the cuts, " +
                        $"Stand 3D Plus and Seat Map, all use input {srcIdx[0]}'s value. " +
                        "Match the seat and aisle dimensions across branches.");
            }
        }
    }

    // 입력 하나의 SBD 를 합친다 — 솔리드·난간을 이어 붙이고 tier_front_z 를 솔리드와 짝 맞춰 모은다.
    static void MergeSbd(StandResult mSbd, StandResult sb, int nTier, int uid, ref bool anySbd, List<string> warnings)
    {
        // A null SBD is tolerated. It raises a warning only when an earlier input did supply
        // solids.
        if (sb != null)
        {
            anySbd = true;
            // Null solids are dropped before counting, so the count compared with tiers is the
            // number of usable solids.
            var breps = sb.stand_breps.Where(b => b != null).ToList();
            if (breps.Count != nTier)
                warnings.Add($"input {uid} of Stand Bodies has {breps.Count} solid(s) but {nTier} tier(s) " +
                    "- Stand 3D Plus falls back to pairing them by height, which can mis-pair merged tiers. " +
                    "Check the Stand 3D warnings for a tier that failed to build.");
            mSbd.stand_breps.AddRange(breps);
            mSbd.handrail_breps.AddRange(sb.handrail_breps.Where(b => b != null));
            // Assumes sb.metadata is present. srcZ is null when the key is missing or holds
            // another type, and those solids then get NaN.
            sb.metadata.TryGetValue("tier_front_z", out var srcZv);
            var srcZ = srcZv as List<double>;
            List<double> frontZ;
            // tier_front_z in the merged SBD runs parallel to stand_breps. When it is first
            // created, it is padded with NaN for solids already merged, so the next value lines up
            // with this input's first solid.
            if (mSbd.metadata.TryGetValue("tier_front_z", out var mZv) && mZv is List<double> mz) frontZ = mz;
            else
            {
                // 앞 입력들의 솔리드에는 값이 없었으니 NaN 으로 채워 자리를 맞춘다
                frontZ = Enumerable.Repeat(double.NaN, mSbd.stand_breps.Count - breps.Count).ToList();
                mSbd.metadata["tier_front_z"] = frontZ;
            }
            // Iterates the unfiltered solids but adds a value only for non-null ones. srcZ is
            // indexed by original position, so values stay with their own solids.
            for (int i = 0; i < sb.stand_breps.Count; i++)
                if (sb.stand_breps[i] != null)
                    frontZ.Add(srcZ != null && i < srcZ.Count ? srcZ[i] : double.NaN);
            // Other SBD metadata keys keep the first input's value, except tier_front_z, which is
            // merged above.
            foreach (var kv in sb.metadata)
                if (kv.Key != "tier_front_z" && !mSbd.metadata.ContainsKey(kv.Key))
                    mSbd.metadata[kv.Key] = kv.Value;
        }
        else if (anySbd)
            warnings.Add($"input {uid} has no Stand Bodies while an earlier input did " +
                "- the merged solids no longer line up with the tier order. Wire every branch's SBD or none.");
    }

    // 입력별 평면 점유 — 좌석 사각형과 계단 다각형.
    static double OverlapPen => Units.L(10);         // 이 이하 관통은 맞닿음 (모델 오차)
    /// <summary>
    /// Grid cell size for the overlap search. A shape is registered in every cell its bounding box
    /// touches. OverlapPen, declared just above, is the penetration at or below which two shapes
    /// count as merely touching.
    /// </summary>
    static double OverlapCell => Units.L(3000);      // 격자 칸 크기

    /// <summary>
    /// Builds one input's plan footprint keyed by its own, unshifted tier number. Each entry is a
    /// 2D polygon plus a flag that is true for aisle steps. Z is dropped.
    /// </summary>
    static Dictionary<int, List<(Point2d[] q, bool step)>> PlanOccupancy(SeatResult s)
    {
        var d = new Dictionary<int, List<(Point2d[] q, bool step)>>();
        void Add(int t, Point2d[] q, bool step)
        {
            if (!d.TryGetValue(t, out var l)) d[t] = l = new List<(Point2d[], bool)>();
            l.Add((q, step));
        }
        // Seats whose tier is missing or negative are left out of the plan and so are never
        // reported as overlapping.
        for (int i = 0; i < s.seat_planes.Count; i++)
        {
            int t = i < s.seat_tier.Count ? s.seat_tier[i] : -1;
            if (t < 0) continue;
            var plane = s.seat_planes[i];
            // The seat rectangle runs from the plane origin along XAxis by the seat width and
            // along YAxis by the seat depth, giving four corners in order.
            var ux = plane.XAxis * SeatLogic.SeatW(s, i, SeatLogic.SeatWidthDefault);
            var uy = plane.YAxis * SeatLogic.SeatD(s, i, SeatLogic.SeatDepthDefault);
            var o = plane.Origin;
            Add(t, new[]
            {
                new Point2d(o.X, o.Y), new Point2d(o.X + ux.X, o.Y + ux.Y),
                new Point2d(o.X + ux.X + uy.X, o.Y + ux.Y + uy.Y), new Point2d(o.X + uy.X, o.Y + uy.Y),
            }, false);
        }
        // Aisle steps count only if their curve converts to a polyline. Null curves and other
        // curve types are skipped.
        for (int i = 0; i < s.aisle_steps.Count; i++)
        {
            int t = i < s.aisle_step_tier.Count ? s.aisle_step_tier[i] : -1;
            if (t < 0 || s.aisle_steps[i] is not { } c || !c.TryGetPolyline(out var pl)) continue;
            // A closed polyline repeats its first point at the end, so that point is dropped. A
            // closed triangle with 4 points becomes 3 vertices.
            int n = pl.IsClosed ? pl.Count - 1 : pl.Count;
            if (n < 3) continue;
            var q = new Point2d[n];
            for (int j = 0; j < n; j++) q[j] = new Point2d(pl[j].X, pl[j].Y);
            Add(t, q, true);
        }
        return d;
    }

    // 두 입력 평면도의 같은 계단끼리 겹침을 센다 — 격자로 후보를 좁히고 SAT 로 관통 깊이를 잰다.
    static (int seat, int step, int perp, List<int> tiers, Point2d loc, double maxPen) PlanOverlap(
        Dictionary<int, List<(Point2d[] q, bool step)>> A, Dictionary<int, List<(Point2d[] q, bool step)>> B)
    {
        // sLoc stays Unset until the first penetrating pair is found; later hits leave it as it
        // is.
        int sSeat = 0, sPerp = 0, sStep = 0;
        var sTiers = new List<int>();
        var sLoc = Point2d.Unset;
        double maxPen = 0;
        // Shapes that overlap by OverlapPen or less are ignored as touching.
        double cell = OverlapCell;
        // pen <= OverlapPen 은 「맞닿음」으로 무시한다.
        double ignorePen = OverlapPen;

        // Tiers are visited in ascending order, so the reported tier list is sorted and the first
        // location comes from the lowest overlapping tier.
        foreach (var t in A.Keys.OrderBy(x => x))
        {
            if (!B.TryGetValue(t, out var fb)) continue;
            var fa = A[t];
            // B's shapes for this tier are bucketed into grid cells, and each A shape then tests
            // only B shapes that share a cell.
            var cb = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < fb.Count; i++)
            {
                var (bx1, by1, bx2, by2) = Box(fb[i].q);
                // Floor keeps negative coordinates in the correct cell. For example, x = -1 with a
                // cell size of 3000 falls in cell -1, not cell 0.
                for (int cx = (int)Math.Floor(bx1 / cell); cx <= (int)Math.Floor(bx2 / cell); cx++)
                    for (int cy = (int)Math.Floor(by1 / cell); cy <= (int)Math.Floor(by2 / cell); cy++)
                    {
                        if (!cb.TryGetValue((cx, cy), out var l)) cb[(cx, cy)] = l = new List<int>();
                        l.Add(i);
                    }
            }
            bool any = false;
            var cand = new HashSet<int>();
            // The candidate set is cleared for each A shape, so a B shape spanning several cells
            // is tested once per A shape.
            foreach (var (qa, stepA) in fa)
            {
                var (bx1, by1, bx2, by2) = Box(qa);
                // Without this reset, B shapes already tested against the previous A shape would
                // be skipped for this one.
                cand.Clear();
                for (int cx = (int)Math.Floor(bx1 / cell); cx <= (int)Math.Floor(bx2 / cell); cx++)
                    for (int cy = (int)Math.Floor(by1 / cell); cy <= (int)Math.Floor(by2 / cell); cy++)
                        if (cb.TryGetValue((cx, cy), out var l))
                            foreach (int i in l) { if (!cand.Add(i)) continue; double p = SatPen(qa, fb[i].q); if (p <= ignorePen) continue;
                                    if (stepA && fb[i].step) sStep++;
                                    else if (!stepA && !fb[i].step) sSeat++;
                                    else sPerp++;
                                    if (p > maxPen) maxPen = p;
                                    // The reported location is the vertex average of the first
                                    // penetrating B shape.
                                    if (!sLoc.IsValid) sLoc = Centroid(fb[i].q);
                                    any = true; }
            }
            // A tier is listed once even if it has many overlaps.
            if (any) sTiers.Add(t);
        }
        return (sSeat, sStep, sPerp, sTiers, sLoc, maxPen);
    }

    /// <summary>
    /// Axis-aligned bounds of a polygon. The caller always passes at least three points, so the
    /// initial extremes are always replaced.
    /// </summary>
    static (double x1, double y1, double x2, double y2) Box(Point2d[] q)
    {
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        foreach (var p in q) { x1 = Math.Min(x1, p.X); y1 = Math.Min(y1, p.Y); x2 = Math.Max(x2, p.X); y2 = Math.Max(y2, p.Y); }
        return (x1, y1, x2, y2);
    }

    /// <summary>
    /// Plain average of the vertices, used only to report an approximate overlap location.
    /// </summary>
    static Point2d Centroid(Point2d[] q)
    {
        double sx = 0, sy = 0;
        foreach (var p in q) { sx += p.X; sy += p.Y; }
        return new Point2d(sx / q.Length, sy / q.Length);
    }

    // 볼록 다각형 둘의 SAT — 교차하면 밀어내는 최소 분리 길이, 아니면 0.
    // 경계를 딱 맞대 놓은 경우는 0 — 합치는 쪽이 이를 겹침으로 세지 않으려고 쓴다.
    static double SatPen(Point2d[] a, Point2d[] b)
    {
        // For each edge of both polygons, the function projects both onto the edge normal and
        // keeps the smallest overlap. This is exact only for convex shapes. Example: unit squares
        // shifted 0.5 in x overlap 0.5 along x and 1 along y, so the result is 0.5.
        double best = double.MaxValue;
        foreach (var q in new[] { a, b })
            for (int i = 0; i < q.Length; i++)
            {
                var p = q[i]; var r = q[(i + 1) % q.Length];
                // The edge normal is (-dy, dx); it is normalised so the overlap is a true length.
                double axx = -(r.Y - p.Y), axy = r.X - p.X;
                double len = Math.Sqrt(axx * axx + axy * axy);
                if (len < 1e-12) continue;                        // 길이 0 인 변
                axx /= len; axy /= len;
                double amin = double.MaxValue, amax = double.MinValue, bmin = double.MaxValue, bmax = double.MinValue;
                foreach (var v in a) { double t = v.X * axx + v.Y * axy; amin = Math.Min(amin, t); amax = Math.Max(amax, t); }
                foreach (var v in b) { double t = v.X * axx + v.Y * axy; bmin = Math.Min(bmin, t); bmax = Math.Max(bmax, t); }
                // The overlap of the two projection intervals along this axis; zero means the
                // edges only touch.
                double ov = Math.Min(amax, bmax) - Math.Max(amin, bmin);
                // A single separating or touching axis proves there is no penetration, so the loop
                // stops early.
                if (ov <= 0) return 0;                            // 분리축 발견
                if (ov < best) best = ov;
            }
        // If every edge had zero length, no axis was tested and the result is 0.
        return best != double.MaxValue ? best : 0;
    }

    // 합친 병렬 리스트들의 길이가 짝 리스트와 같은지 확인한다.
    static void CheckParallel(SeatResult m, List<string> warnings, List<string> dbg)
    {
        var parBad = new List<string>();
        // Each check compares the length of a dependent list with its master list and records the
        // names and counts that differ.
        void Par(string nm, int a, int b) { if (a != b) parBad.Add($"{nm} {a}!={b}"); }
        Par("seat_tier", m.seat_planes.Count, m.seat_tier.Count);
        Par("seat_poor", m.seat_planes.Count, m.seat_poor.Count);
        Par("seat_w", m.seat_planes.Count, m.seat_w.Count);
        Par("seat_d", m.seat_planes.Count, m.seat_d.Count);
        Par("vom_tier", m.vom_rects.Count, m.vom_tier.Count);
        Par("vom_group", m.vom_rects.Count, m.vom_group.Count);
        Par("vom_st_row", m.vom_rects.Count, m.vom_st_row.Count);
        Par("vom_end_row", m.vom_rects.Count, m.vom_end_row.Count);
        Par("vom_edge_kind", m.vom_rects.Count, m.vom_edge_kind.Count);
        Par("vom_descent", m.vom_rects.Count, m.vom_descent.Count);
        Par("aisle_step_tier", m.aisle_steps.Count, m.aisle_step_tier.Count);
        Par("railing_tier", m.railing_lines.Count, m.railing_tier.Count);
        Par("railing_kind", m.railing_lines.Count, m.railing_kind.Count);
        Par("cut_fp_tier", m.cut_footprints.Count, m.cut_fp_tier.Count);
        Par("cut_fp_kind", m.cut_footprints.Count, m.cut_fp_kind.Count);
        Par("cut_fp_invert", m.cut_footprints.Count, m.cut_fp_invert.Count);
        Par("cut_fp_split", m.cut_footprints.Count, m.cut_fp_split.Count);
        Par("wc_platform_tier", m.wc_platform_rects.Count, m.wc_platform_tier.Count);
        Par("wc_unit_tier", m.wc_unit_rects.Count, m.wc_unit_tier.Count);
        Par("cut_fp_row_to", m.cut_footprints.Count, m.cut_fp_row_to.Count);
        Par("vom_shift", m.vom_rects.Count, m.vom_shift_mm.Count);
        Par("aisle_step_row", m.aisle_steps.Count, m.aisle_step_row.Count);
        Par("aisle_step_sub", m.aisle_steps.Count, m.aisle_step_sub.Count);
        Par("aisle_step_n", m.aisle_steps.Count, m.aisle_step_n.Count);
        // tier_part 는 여기서 보지 않는다 — 계단별 꼬리표라 병렬 리스트가 아니다.
        if (parBad.Count > 0)
        {
            // The warning is added at most once; the detailed mismatches go to the debug log.
            warnings.Add("[MISMATCH] some of the merged lists no longer line up item for item - " +
                "downstream reads them by position, so items past the end fall back to defaults " +
                "(tier 1 among them) and those pieces can land on the wrong tier or row. Copy the " +
                "debug output when reporting this.");
            dbg.Add("PARALLEL " + string.Join(" ", parBad));
        }
    }

    /// <summary>
    /// Builds the ring curves and their tier numbers as parallel lists, plus optional seat outline
    /// curves, and times each part separately.
    /// </summary>
    static (List<Curve> ring, List<int> tier, List<Curve> rect, (double rings, double rects) perf)
        BuildPreviews(SeatResult m, bool buildSeatRects)
    {
        long tp = Stopwatch.GetTimestamp();
        var ring = new List<Curve>();
        var tier = new List<int>();
        // 행마다 조각(seat_curve_pieces)이 있으면 조각을, 없으면 행 곡선 전체를 쓴다.
        if (m.stand2d?.tiers != null)
            foreach (var t in m.stand2d.tiers)
            {
                // Tiers without row curves add nothing. Each curve's tier entry is the tier's own
                // tier_index, which is already merged-numbered when called on a merged result.
                if (t?.seat_curves == null) continue;
                for (int ri = 0; ri < t.seat_curves.Count; ri++)
                {
                    // RowRemoved hides deleted rows; neither their pieces nor their full curve are
                    // added.
                    if (t.RowRemoved(ri)) continue;        // 지워진 행
                    var segs = t.seat_curve_pieces != null && ri < t.seat_curve_pieces.Count
                        ? t.seat_curve_pieces[ri] : null;
                    // Non-empty pieces replace the full row curve, and null pieces are skipped. An
                    // empty piece list falls back to the full curve.
                    if (segs != null && segs.Count > 0)
                    {
                        foreach (var seg in segs)
                            if (seg is { } curve) { ring.Add(curve); tier.Add(t.tier_index); }
                        continue;
                    }
                    if (t.seat_curves[ri] is { } full) { ring.Add(full); tier.Add(t.tier_index); }
                }
            }
        long tr = Stopwatch.GetTimestamp();
        double msRings = Ms(tr - tp);
        var rect = new List<Curve>();
        if (buildSeatRects)
        {
            // Defaults come from the result's metadata and are used only for seats without their
            // own width or depth entry.
            double defW = Cut001Logic.MetaD(m.metadata, "seat_width", SeatLogic.SeatWidthDefault);
            double defD = Cut001Logic.MetaD(m.metadata, "seat_depth", SeatLogic.SeatDepthDefault);
            for (int i = 0; i < m.seat_planes.Count; i++)
            {
                var plane = m.seat_planes[i];
                double hw = SeatLogic.SeatW(m, i, defW) / 2;
                // The centre point is half the seat width along XAxis from the plane origin, which
                // SeatCurve takes together with the half width and depth.
                double cxMid = plane.Origin.X + plane.XAxis.X * hw;
                double cyMid = plane.Origin.Y + plane.XAxis.Y * hw;
                rect.Add(SeatLogic.SeatCurve(cxMid, cyMid, plane.Origin.Z, plane.XAxis.X, plane.XAxis.Y,
                    plane.YAxis.X, plane.YAxis.Y, hw, SeatLogic.SeatD(m, i, defD)));
            }
        }
        // Rectangle time is measured from the end of the ring pass, so it is zero-cost when
        // rectangles are turned off.
        double msRects = Ms(Stopwatch.GetTimestamp() - tr);
        return (ring, tier, rect, (msRings, msRects));
    }

    // 밴드 경계 일치 점검. 두 입력이 한 밴드 경계를 나눠 갖는데 한쪽은 그 끝을 닫고 다른 쪽은
    // 다른 모드라서 출입구가 남으면 알린다. 데이터는 고치지 않는다.
    // 경계는 ends 네 좌표가 허용 오차 안에서 일치할 때 같은 밴드로 본다.
    static void BandDoorHints(List<SeatResult> srds, List<int> srcIdx,
        List<string> warnings, List<string> dbg)
    {
        // An input counts as having bands only if band_ends is a non-empty list; otherwise its
        // entry is null.
        Func<SeatResult, List<BandEndInfo>> GetBands = s =>
            s.metadata is { } mt && mt.TryGetValue("band_ends", out var bv)
            && bv is List<BandEndInfo> bl && bl.Count > 0 ? bl : null;
        var lists = srds.Select(GetBands).ToList();
        int nWith = lists.Count(r => r != null);
        // Comparison needs two inputs with bands. With exactly one, only a debug note is written.
        if (nWith < 2) { if (nWith == 1) dbg.Add("BANDMIX inputs_with_bands=1 - nothing to compare"); return; }
        double tol = SeatLogic.TouchTol;
        bool SameEnd(double ax, double ay, double bx, double by)
            => Math.Abs(ax - bx) <= tol && Math.Abs(ay - by) <= tol;
        // Two bands are the same if both ends match within TouchTol, in either order. This
        // tolerates one input storing the band reversed.
        bool SameBand(BandEndInfo a, BandEndInfo b)
            => a.ends.Length == 4 && b.ends.Length == 4
                && ((SameEnd(a.ends[0], a.ends[1], b.ends[0], b.ends[1])
                     && SameEnd(a.ends[2], a.ends[3], b.ends[2], b.ends[3]))
                    || (SameEnd(a.ends[0], a.ends[1], b.ends[2], b.ends[3])
                        && SameEnd(a.ends[2], a.ends[3], b.ends[0], b.ends[1])));
        // 입력별 vom 사각형 중심과, 닫힌 경계 종류(3)를 가졌는지
        var evs = srds.Select(s =>
        {
            // For each input, the vom rectangle centres whose edge kinds include VomEdge.Opening
            // are marked closed. Rectangles without a centroid are left out.
            var ck = SeatLogic.VomEdgeKindsAll(s);
            var l = new List<(double x, double y, bool closed)>();
            for (int i = 0; i < s.vom_rects.Count; i++)
                if (BandEndInfo.Centroid(s.vom_rects[i], out var cx, out var cy))
                    l.Add((cx, cy, i < ck.Count && ck[i] != null && ck[i].Contains(VomEdge.Opening)));
            return l;
        }).ToList();
        // Names a band's mode for messages; a band whose mode was not given reads "no value".
        string ModeName(BandEndInfo i) => i.given ? i.mode switch
        {
            BandLeft => "LEFT", BandRight => "RIGHT", _ => "BOTH",
        } : "no value";
        // compared counts one-end bands checked, and mismatchBands counts partner bands with a
        // different mode. groups collects the band numbers to warn about, keyed by the input pair
        // and both modes.
        int compared = 0, mismatchBands = 0;
        var groups = new Dictionary<(int, int, string, string), List<int>>();
        for (int a = 0; a < srds.Count; a++)
        {
            if (lists[a] == null) continue;
            foreach (var b in lists[a])
            {
                // Only bands that close one end are checked; bands that are open or closed at both
                // ends are skipped.
                if (b.mode != BandLeft && b.mode != BandRight) continue;
                // shut picks which end is closed; bands without a valid shut index or with fewer
                // than two end points cannot be placed.
                if (b.shut < 0 || b.ends.Length != 4) continue;
                compared++;
                // The closed end's point is the shut-th coordinate pair of ends. Example: with
                // shut 1, it is ends[2] and ends[3].
                double sx = b.ends[2 * b.shut], sy = b.ends[2 * b.shut + 1];
                for (int o = 0; o < srds.Count; o++)
                {
                    if (o == a || lists[o] == null) continue;
                    // Only the first matching band in the other input is checked.
                    var other = lists[o].FirstOrDefault(x => SameBand(x, b));
                    // Bands with the same mode on both sides agree and need no hint.
                    if (other == null || other.mode == b.mode) continue;
                    mismatchBands++;
                    // 상대편의 닫힌 경계 vom 이 실제로 그 끝에 걸리는지
                    bool realExposure = evs[o].Any(h => h.closed
                        && (SameEnd(h.x, h.y, sx, sy)
                            || b.InEnd(b.shut, h.x, h.y, tol)));
                    // A mismatch counts as an open door only if the other input has a closed-kind
                    // vom at that end point or inside the band's shut end.
                    if (!realExposure) continue;   // 걸리지 않으면 경고하지 않는다
                    // Keys use original slot numbers, so a warning names the same inputs the user
                    // wired.
                    var key = (srcIdx[a], srcIdx[o], b.mode == BandLeft ? "LEFT" : "RIGHT", ModeName(other));
                    if (!groups.TryGetValue(key, out var bl)) groups[key] = bl = new List<int>();
                    bl.Add(other.band);
                    dbg.Add($"BANDMIX in[{srcIdx[o]}] band=#{other.band} ({key.Item4}) " +
                        $"keeps a door at the end in[{srcIdx[a]}] closes ({key.Item3}) at=({sx:0},{sy:0})");
                }
            }
        }
        dbg.Add($"BANDMIX inputs_with_bands={nWith} one_end_bands={compared} shared_with_other_value={mismatchBands} " +
            $"doors_left_open={groups.Values.Sum(v => v.Count)}");
        // One hint per input pair and mode combination, listing every band involved.
        foreach (var g in groups)
        {
            var (ia, io, opMode, opVal) = g.Key;
            // The same band can be recorded more than once, for example when several inputs match
            // it, so duplicates are removed and the list sorted.
            var bands = g.Value.Distinct().OrderBy(x => x).ToList();
            warnings.Add($"[HINT] Band Opening Mode differs between input {ia} ({opMode}) and input {io} ({opVal}) " +
                $"for {bands.Count} band(s) split between them - " +
                $"input {io}'s part keeps a door at the end input {ia} closes (input {io} band " +
                $"{string.Join(", ", bands.Select(x => $"#{x}"))}). " +
                $"If one door is meant, give input {io}'s Vom 3D the same Band Opening Mode.");
        }
    }

    // 값이 같은지 — 형식(int 와 double)이 달라도 수로 본다.
    static bool SameNumber(object a, object b)
    {
        // Both values are compared as doubles within 1e-6, so int 500 and double 500.0 count as
        // equal. Values that cannot convert fall back to Equals.
        try { return Math.Abs(Convert.ToDouble(a) - Convert.ToDouble(b)) < 1e-6; }
        catch { return Equals(a, b); }
    }
}
