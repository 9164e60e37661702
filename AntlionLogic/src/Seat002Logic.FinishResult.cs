/*
 * Assembles the final outputs of a custom-tree seat run once all tiers have been processed. It
 * turns the run's counters into user warnings and debug lines. It merges pending seats with judged
 * seats into parallel per-seat lists. It drops aisle step cells that fall inside vomitory
 * corridors, entry-level treads or vomitory rects, then derives descent metadata for each applied
 * vomitory. Finally it packs everything into a SeatResult with extra metadata keys and a per-phase
 * timing string. Finish reads and reassigns fields of the enclosing Seat2Run, so it relies on
 * every counter and list being filled before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    // STD-SEAT-002 [ADD] — Section2 custom-tree overlay.

    public partial class Seat002Logic
    {
        private sealed partial class Seat2Run
        {
            /// <summary>
            /// Returns the geometry lists, the warnings and debug text, the SeatResult and a timing
            /// string. The seat lists cover pending seats first and judged seats after them. The
            /// aisle step lists are those that survive the vomitory filter.
            /// </summary>
            private (List<Plane> planes, List<Curve> rects, List<int> tiers, List<string> warnings, string debugSummary, List<string> seatDebug,
                     List<Curve> goodRects, List<Curve> poorRects, List<Curve> vomRects, List<int> vomTier,
                     List<Curve> aisleRects, List<int> aisleTier, List<Curve> wcPlatforms, List<int> wcPlatformTiers,
                     List<Curve> wcUnits, List<int> wcUnitTiers, SeatResult metaResult, string perfMs) Finish()
            {
                // Start timestamp for the output phase; it is subtracted near the end to give the
                // "out" figure in perfMs.
                var sw = System.Diagnostics.Stopwatch.GetTimestamp();
                // Zero or negative aisle width is reported as a plain warning, not an [INFO] line,
                // because no aisle geometry exists at all.
                if (aisleW <= 0)
                    warnings.Add("Aisle Width is 0 — no aisle steps and no aisle regions are generated.");
                // The counters are read at index 0 of small arrays; index 1 is used as well where
                // a second figure is reported, as in jogClearCnt.
                if (aisleBlockCnt[0] > 0)
                    warnings.Add($"[INFO] {aisleBlockCnt[0]} seat(s) removed where they overlapped custom step cells next to vomitories - the drawn aisle width is kept.");
                // If no tier ran and some had no input, nothing was placed from the tree, so this
                // becomes a warning about branch numbering. If some tiers did run, the same count
                // is only [INFO].
                if (nNoInput > 0 && nTierRun == 0)
                    warnings.Add($"no custom input matched any tier ({nNoInput} tier(s) skipped) — check the tree branch numbers (branch index must equal the tier index).");
                else if (nNoInput > 0)
                    warnings.Add($"[INFO] {nNoInput} tier(s) had no custom input and were left untouched.");
                // Empty tiers from Stand 2D are counted separately from tiers that simply had no
                // custom input.
                if (nTierNull > 0)
                    warnings.Add($"{nTierNull} tier(s) from Stand 2D are empty — skipped, no seats there. Recompute Stand 2D upstream.");

                // Half the seat width is passed to SeatPlane through SeatSide and to SeatCurve, so
                // planes and outlines share one offset.
                double halfWo = seatW * 0.5;
                // One plane per pending rect, in pending order; judged planes are appended later
                // at the same positions as their curves.
                var planes = pendingRects.Select(new SeatLogic.SeatSide { seatW = seatW, halfWo0 = halfWo }.SeatPlane).ToList();
                var rects = new List<Curve>();
                var goodRects = new List<Curve>();
                var poorRects = new List<Curve>();
                // Each pending rect is drawn by two separate SeatCurve calls with the same
                // arguments: one result goes to rects, the other to either goodRects or poorRects.
                for (int i = 0; i < pendingRects.Count; i++)
                {
                    var r = pendingRects[i];
                    rects.Add(SeatLogic.SeatCurve(r.originX, r.originY, r.length, r.zCenter,
                                                 r.lx, r.ly, r.riser, halfWo, seatD));
                    var curve = SeatLogic.SeatCurve(r.originX, r.originY, r.length, r.zCenter,
                                                   r.lx, r.ly, r.riser, halfWo, seatD);
                    // seatPoor may be shorter than pendingRects; a missing flag counts as good.
                    if (i < seatPoor.Count && seatPoor[i])
                        poorRects.Add(curve);
                    else
                        goodRects.Add(curve);
                }
                // From here on, each judged list is appended after the pending entries, so index i
                // refers to the same seat in planes, rects, seatRow, seatPoorAll, seatWs and
                // seatDs.
                planes.AddRange(judgedPlanes);
                seatTier.AddRange(judgedTier);
                while (seatRow.Count < pendingRects.Count) seatRow.Add(-1);
                seatRow.AddRange(judgedRow);
                rects.AddRange(judgedRects);
                goodRects.AddRange(judgedGood);
                poorRects.AddRange(judgedPoor);
                // Example: with 3 pending seats and seatPoor = [true], this becomes [true, false,
                // false], and the judged flags follow.
                var seatPoorAll = new List<bool>(seatPoor);
                while (seatPoorAll.Count < pendingRects.Count) seatPoorAll.Add(false);
                seatPoorAll.AddRange(judgedPoorFlags);
                // Pending seats all use the run-wide seat size; judged seats bring their own
                // widths and depths.
                var seatWs = Enumerable.Repeat(seatW, pendingRects.Count).ToList();
                seatWs.AddRange(judgedW);
                var seatDs = Enumerable.Repeat(seatD, pendingRects.Count).ToList();
                seatDs.AddRange(judgedD);
                // These [INFO] lines come after the merge but only report counters; the seats they
                // mention were removed earlier in the run.
                if (aisleClearCnt[0] > 0)
                    warnings.Add($"[INFO] {aisleClearCnt[0]} seat(s) removed where they overlapped an aisle step - the aisle stays clear.");
                if (overlapDropCnt[0] > 0)
                    warnings.Add($"[INFO] {overlapDropCnt[0]} seat(s) removed where two seats of the same tier overlapped - the one reaching further across the axis line was dropped.");
                if (jogClearCnt[0] > 0)
                    warnings.Add($"[INFO] {jogClearCnt[0]} seat(s) removed at {jogClearCnt[1]} place(s) where an aisle shifts sideways between two treads - the connecting tread is left clear so the two aisles join.");

                // --- aisle step cells inside vomitory corridors, on entry-level treads or inside
                //     vomitory rects are removed.
                int nBarCells = 0, nEntryCell = 0, nVomCell = 0;
                // Keys are tier indices, which can be -1 when a step cell has no tier entry;
                // messages print key + 1.
                var barColsByTier = new Dictionary<int, List<string>>();   // tier -> cells removed inside a vomitory corridor
                var stepColsByTier = new Dictionary<int, List<string>>();  // tier -> cells removed on the entry-level tread
                // When all three quad collections are empty, the step cells and their metadata
                // lists are left exactly as they are.
                if (barQuadsAll.Count > 0 || entryCoreAll.Count > 0 || vomQuadsAll.Count > 0)
                {
                    void AddWhere(Dictionary<int, List<string>> by, int ch, string ci)
                    { if (!by.TryGetValue(ch, out var cl)) { cl = new List<string>(); by[ch] = cl; } cl.Add(ci); }
                    // A point counts as inside only if its tier has quads and at least one convex
                    // quad contains it; other tiers' quads are never tested.
                    bool InAny(Dictionary<int, List<List<(double, double)>>> all, int ch, double x, double y) =>
                        all.TryGetValue(ch, out var l) && l.Any(q => PointInConvexQuad(q, x, y));
                    bool OnBarCorridor(int ch, double x, double y) => InAny(barQuadsAll, ch, x, y);
                    bool OnEntryCore(int ch, double x, double y) => InAny(entryCoreAll, ch, x, y);
                    bool OnVomCell(int ch, double x, double y) => InAny(vomQuadsAll, ch, x, y);
                    string ColInfo(int i, double x, double y) => $"#{i} ({F(x, "0")}, {F(y, "0")})";
                    // Example: 8 locations give the first six joined by commas, then ", … (8
                    // total)".
                    string WhereText(List<string> cl) =>
                        string.Join(", ", cl.Take(6)) + (cl.Count > 6 ? $", … ({cl.Count} total)" : "");
                    var kc = new List<Curve>();
                    var kt = new List<int>();
                    var kr = new List<int>();
                    var ks = new List<int>();
                    var kn = new List<int>();
                    // The row, sub and N lists are filtered with the cells only when all three
                    // match the cell count. Otherwise they are left unchanged and may no longer
                    // line up with the kept cells.
                    bool hasMeta = aisleStepRow.Count == aisleStepRects.Count &&
                                   aisleStepSub.Count == aisleStepRects.Count &&
                                   aisleStepN.Count == aisleStepRects.Count;
                    for (int i = 0; i < aisleStepRects.Count; i++)
                    {
                        // A cell without a tier entry gets tier -1, which matches only quads
                        // stored under key -1.
                        int t = i < aisleStepTier.Count ? aisleStepTier[i] : -1;
                        // RectQuad can return null. Such a cell skips all three tests and is
                        // always kept.
                        var q = RectQuad(aisleStepRects[i], CollinearDeg);
                        if (q != null && OnBarCorridor(t, q.Value.cx, q.Value.cy))
                        {
                            // [WHY] Vomitory corridor wins over any other pick.
                            nBarCells++; AddWhere(barColsByTier, t, ColInfo(i, q.Value.cx, q.Value.cy)); continue;
                        }
                        // [CONTRACT] Step cells on the entry-level tread in front of a vomitory are removed;
                        //   the tread itself stays flat for the people who step out of it.
                        if (q != null && OnEntryCore(t, q.Value.cx, q.Value.cy))
                        {
                            // Checked after the corridor test, so a cell inside both a corridor
                            // and an entry core is counted only as a corridor cell.
                            nEntryCell++; AddWhere(stepColsByTier, t, ColInfo(i, q.Value.cx, q.Value.cy)); continue;
                        }
                        if (q != null && OnVomCell(t, q.Value.cx, q.Value.cy))
                        {
                            // [WHY] A custom step piece that reaches past its own aisle segment
                            //       into a vomitory rect is a doorway, never an aisle step.
                            nVomCell++; continue;
                        }
                        // Kept cells go into fresh lists, which then replace the fields, so the
                        // cell order stays as in the input.
                        kc.Add(aisleStepRects[i]);
                        kt.Add(t);
                        if (hasMeta)
                        {
                            kr.Add(aisleStepRow[i]);
                            ks.Add(aisleStepSub[i]);
                            kn.Add(aisleStepN[i]);
                        }
                    }
                    aisleStepRects = kc;
                    aisleStepTier = kt;
                    if (hasMeta)
                    {
                        aisleStepRow = kr;
                        aisleStepSub = ks;
                        aisleStepN = kn;
                    }
                    // Tiers whose location strings contain no entry ending in "(entry)" get their
                    // own per-tier warning below. Their counts are subtracted in the [INFO] totals
                    // so the same cells are not reported twice.
                    int nBarPieces = barColsByTier.Where(kv => !kv.Value.Any(ic => ic.EndsWith("(entry)"))).Sum(kv => kv.Value.Count);
                    int nEntryKept = stepColsByTier.Where(kv => !kv.Value.Any(ic => ic.EndsWith("(entry)"))).Sum(kv => kv.Value.Count);
                    foreach (var rec in barColsByTier.Where(kv => !kv.Value.Any(ic => ic.EndsWith("(entry)"))).OrderBy(kv => kv.Key))
                        warnings.Add($"tier {rec.Key + 1}: {rec.Value.Count} of your custom step cell(s) removed inside the vomitory corridor - no aisle can stand in the cleared space: {WhereText(rec.Value)}");
                    foreach (var rec in stepColsByTier.Where(kv => !kv.Value.Any(ic => ic.EndsWith("(entry)"))).OrderBy(kv => kv.Key))
                        warnings.Add($"tier {rec.Key + 1}: {rec.Value.Count} of your custom step cell(s) removed on the entry-level tread in front of the vomitory - that tread stays flat for people stepping out: {WhereText(rec.Value)}");
                    // The seat count of corridor removals always shows in this line; the cell
                    // figure covers only cells not already reported per tier.
                    if (barBlockCnt[0] + nBarCells - nBarPieces > 0)
                        warnings.Add($"[INFO] {barBlockCnt[0]} seat(s) and {nBarCells - nBarPieces} aisle cell(s) removed under the corridor rects of grouped vomitories.");
                    if (entryBlockCnt[0] + nEntryCell - nEntryKept > 0)
                        warnings.Add($"[INFO] {entryBlockCnt[0]} seat(s) and {nEntryCell - nEntryKept} aisle step(s) removed on the entry-level tread in front of the custom vomitories - the tread itself stays, so people can step out and walk along it.");
                    // A vomitory rect with no edge on its entry-level tread ring clears no seats
                    // for the side aisle, so the user gets a drawing hint.
                    if (nEntryNoEdge > 0)
                        warnings.Add($"[HINT] {nEntryNoEdge} custom vomitory rect(s) have no edge on their entry-level tread ring, so no seats were cleared for the side aisle there. Draw the field-side edge along a nosing ring.");
                    if (vomBlockCnt[0] + nVomCell > 0)
                        warnings.Add($"[INFO] {vomBlockCnt[0]} seat(s) and {nVomCell} aisle cell(s) removed inside custom vomitory rects where a rect reaches past its own aisle segment.");
                    // Debug line with the raw seat and cell counts for corridor, entry and
                    // vomitory removals, before any per-tier subtraction.
                    seatDebug.Add($"BARAPPLY bar_seats={barBlockCnt[0]} bar_cells={nBarCells} entry_seats={entryBlockCnt[0]} entry_cells={nEntryCell} vom_seats={vomBlockCnt[0]} vom_cells={nVomCell}");
                }

                // Counts poor flags over every seat, pending and judged.
                int nPoor = seatPoorAll.Count(p => p);
                int nWcUnitCnt = wcUnitCount[0];
                if (wcBlockCnt[0] > 0)
                    warnings.Add($"[INFO] {wcBlockCnt[0]} seat(s) removed under custom wheelchair units.");
                // Wheelchair share diagnostic — WC units / (seats + WC units).
                double wcRatioPct = (planes.Count + nWcUnitCnt) > 0
                    ? 100.0 * nWcUnitCnt / (planes.Count + nWcUnitCnt) : 0;
                // The 1e-9 margin keeps a share equal to the target, up to rounding, from raising
                // the hint; a target of 0 or less turns the check off.
                if (wcRatioTarget > 0 && wcRatioPct + 1e-9 < wcRatioTarget)
                    warnings.Add($"[HINT] Wheelchair share {F(wcRatioPct, "0.00")}% < target {F(wcRatioTarget, "0.##")}% — adjust the target tiers with the Wheelchair Tiers toggle on Section Plus.");
                seatDebug.Add($"WCRATIO units={nWcUnitCnt} seats={planes.Count} ratio={wcRatioPct:F2}% target={F(wcRatioTarget, "0.##")}% wc={F(wcW, "0")}x{F(wcD, "0")}");

                // The failure breakdown is appended only when at least one of these counters is
                // non-zero; otherwise the summary has no fail section.
                string failInfo = nNoInput + nTierNull + wpMissCnt[0] + nBandSkip +
                                  failCnt[0] + failCnt[1] + failCnt[2] > 0
                    ? $" | fail: no_input={nNoInput} tier_null={nTierNull} vom_pts={wpMissCnt[0]} band={nBandSkip} " +
                      $"wc_band={failCnt[0]} wc_unit={failCnt[1]} wc_piece={failCnt[2]}"
                    : "";
                string dbg = $"SEAT2 CUSTOM done: tiers={nTierRun} placed/{s2t.Count} in (judged {nJudgeTiers}, skipped {nNoInput}){failInfo} | " +
                             $"vomitories={nVomTotal} (grouped {nGroupTotal}, corridor rects {nBarTotal}, U outlines {nUTotal}, bands {nStripTotal}) | aisle axes={nAisleTotal} (from rects {nRectAisleTotal}) | treads={nTreadTotal} | " +
                             $"seats={planes.Count} (judged {nSeatJudged}) | poor={nPoor} (judge groups over {nJudgeOver} / under {nJudgeUnder}) | WC units={nWcUnitCnt} share={F(wcRatioPct, "0.00")}% | aisle cells={aisleStepRects.Count} " +
                             $"(Seat Width={F(seatW, "0")} Seat Depth={F(seatD, "0")} Max Seats Per Run={maxBoth} Min Seats Per Run={sMin} Max Riser Step={F(maxRiserStep, "0")})";

                // --- vomitory descent metadata ---------------------------
                //   The metadata of each custom vomitory comes from VomitoryLogic, which derives it
                //   from the row span the rect covers and the tier's descent input.
                var vomMeta = new List<Dictionary<string, object>>(vomApplied.Count);
                {
                    // Per tier: the number of short vomitories, their location labels, the kind
                    // taken from the first one found, and the largest end row they would need.
                    var shortByTier = new Dictionary<int, (int c, List<string> w, string kind, int need)>();   // descent too short for the headroom
                    var vomFailByTier = new Dictionary<int, (int c, string why)>();   // descent could not be derived — built as Type 1
                    int typedVomCnt = 0;
                    for (int i = 0; i < vomApplied.Count; i++)
                    {
                        // Tier -1 when missing. The incoming metadata is the first vdIn tier with
                        // that tier_index, and it is null when vdIn, its tiers or a match is
                        // absent.
                        int t = i < vomAppliedTier.Count ? vomAppliedTier[i] : -1;
                        var incoming = vdIn?.tiers?.FirstOrDefault(v => v != null && v.tier_index == t)?.metadata;
                        int stR = i < vomStRowOut.Count ? vomStRowOut[i] : -1;
                        int enR = i < vomEndRowOut.Count ? vomEndRowOut[i] : -1;
                        // A missing kind list becomes empty, which the rule below treats as
                        // capped.
                        var kind = i < vomKindOut.Count ? vomKindOut[i] : new List<int>();
                        // An end cap is assumed unless the kind list has exactly four entries and
                        // none of them is VomEdge.Opening. So an empty kind list counts as capped.
                        bool hasEndCap = kind.Count != 4 || kind.Contains(VomEdge.Opening);
                        var md = VomitoryLogic.CustomDescentMeta(sections, t, stR, enR, hasEndCap, incoming,
                                                                 out var ddDbg, out int need);
                        vomMeta.Add(md);
                        // Counts metadata that has a vom_type other than 1; a missing key is not
                        // counted.
                        if (md.TryGetValue("vom_type", out var vtO) && Convert.ToInt32(vtO) != 1) typedVomCnt++;
                        // The first failure in a tier stores its reason with count 0, and the next
                        // block raises it to 1. Later failures only add to the count, so the first
                        // reason is kept.
                        if (ddDbg != null && (ddDbg.gateFailed || ddDbg.zUnresolved) && !vomFailByTier.ContainsKey(t))
                            vomFailByTier[t] = (0, ddDbg.gateFailed ? ddDbg.gateWhy : "the tread heights could not be resolved");
                        if (ddDbg != null && (ddDbg.gateFailed || ddDbg.zUnresolved))
                        {
                            var fe = vomFailByTier[t];
                            vomFailByTier[t] = (fe.c + 1, fe.why);
                        }
                        // A positive need marks the vomitory as too short; its row span is
                        // labelled 1-based, with the centre when a quad can be built.
                        if (need > 0 && ddDbg != null)
                        {
                            if (!shortByTier.TryGetValue(t, out var agg))
                                agg = (0, new List<string>(), ddDbg.kind, 0);
                            var q = RectQuad(vomApplied[i], CollinearDeg);
                            agg.w.Add($"rows {stR + 1}-{enR + 1}" + (q != null ? $" @ ({F(q.Value.cx, "0")}, {F(q.Value.cy, "0")})" : ""));
                            // The tier's needed row is the largest endNeed among its short
                            // vomitories, and the message prints it 1-based.
                            shortByTier[t] = (agg.c + 1, agg.w, agg.kind, Math.Max(agg.need, ddDbg.endNeed));
                        }
                    }
                    foreach (var rec in vomFailByTier.OrderBy(kv => kv.Key))
                        warnings.Add($"tier {rec.Key + 1}: {rec.Value.c} custom vomitory(ies) built as Type 1 (BASIC) - the Vomitory type for this tier cannot be met from where they start ({rec.Value.why}).");
                    foreach (var rec in shortByTier.OrderBy(kv => kv.Key))
                        warnings.Add($"tier {rec.Key + 1}: {rec.Value.c} custom {rec.Value.kind} vomitory(ies) are too short for the headroom over the descent - " +
                                     $"they would need to clear through row {rec.Value.need + 1}. Your outlines are kept as drawn; extend them toward the concourse " +
                                     $"or lower the drop on Vomitory: {string.Join(", ", rec.Value.w.Take(6))}{(rec.Value.w.Count > 6 ? $", … ({rec.Value.w.Count} total)" : "")}");
                    // Without vdIn, only a debug line is written; no descent warning is added.
                    if (vdIn == null && vomApplied.Count > 0)
                        seatDebug.Add($"VOMDESC vd=none rects={vomApplied.Count} → 전부 평지형(BASIC — Vomitory VD 미배선)");
                    else if (vomApplied.Count > 0)
                    {
                        // The short and fail totals are summed over all tiers from the two
                        // aggregates.
                        seatDebug.Add($"VOMDESC vd=on rects={vomApplied.Count} typed={typedVomCnt} short={shortByTier.Values.Sum(v => v.c)} fail={vomFailByTier.Values.Sum(v => v.c)}");
                        // The [INFO] line appears only when at least one vomitory received a type
                        // other than 1.
                        if (typedVomCnt > 0)
                            warnings.Add($"[INFO] {typedVomCnt} of {vomApplied.Count} custom vomitory(ies) take their descent from Vomitory (stepped, stair or ramp) - outlines kept as drawn.");
                    }
                }

                // The result takes duplicated curves for the vomitory, aisle step and wheelchair
                // lists. The vomitory value list is all 0.0, one per rect, and vomMeta lines up
                // with vomApplied by index.
                var resultMeta = SeatLogic.NewSeatResult(
                    "STD-SEAT-002", stand2d, null,
                    sections, axis,
                    planes, seatTier, seatRow, seatPoorAll, seatWs, seatDs,
                    vomApplied.Select(c => c.DuplicateCurve()).ToList(),
                    new List<int>(vomAppliedTier),
                    vomApplied.Select(_ => 0.0).ToList(), new List<int>(vomGroupOut), new List<int>(vomStRowOut), new List<int>(vomEndRowOut),
                    vomKindOut.Select(k => new List<int>(k)).ToList(),
                    vomMeta,   // per-rect descent metadata
                    aisleStepRects.Select(c => c.DuplicateCurve()).ToList(), aisleStepTier,
                    aisleStepRow, aisleStepSub, aisleStepN,
                    allAxes,
                    wcPlatformRects.Select(c => c.DuplicateCurve()).ToList(), new List<int>(wcPlatformTier),
                    wcUnitRects.Select(c => c.DuplicateCurve()).ToList(), new List<int>(wcUnitTier),
                    seatW, seatD, aisleW, aisleSideList, maxBoth, sMin,
                    maxRiserStep, 0, false);
                ((Dictionary<string, object>)resultMeta.metadata)["aisle_split"] = aisleSplit;
                // Band ends and custom seat tiers are stored only when present; the tiers are
                // sorted ascending.
                if (bandEnds.Count > 0)
                    ((Dictionary<string, object>)resultMeta.metadata)["band_ends"] = bandEnds;
                if (seatTiers.Count > 0)
                    ((Dictionary<string, object>)resultMeta.metadata)["custom_seat_tiers"] = seatTiers.OrderBy(x => x).ToList();

                // Ticks spent in the output phase. The other figures are sums gathered across the
                // run, and total runs from tkStart up to now.
                long swOut = System.Diagnostics.Stopwatch.GetTimestamp() - sw;
                string perfMs = $"perf_ms: ext={Ms(tkExtSum):F0}(vom={Ms(tkVomSum):F0} step={Ms(tkStepSum):F0} cell={Ms(tkCellSum):F0} chain={Ms(tkChainSum):F0} wc={Ms(tkWcSum):F0}) judge={Ms(tkJudgeSum):F0} region={Ms(tkRegionSum):F0} place={Ms(tkPlaceSum):F0} aisle={Ms(tkAisleSum):F0} out={Ms(swOut):F0} total={Ms(System.Diagnostics.Stopwatch.GetTimestamp() - tkStart):F0}";
                // seatTier is returned as the merged pending-plus-judged list. The vomitory, aisle
                // and wheelchair curve lists are the fields themselves, while resultMeta holds its
                // own duplicates.
                return (planes, rects, seatTier, warnings, dbg, seatDebug,
                        goodRects, poorRects,
                        vomApplied, vomAppliedTier,
                        aisleStepRects, aisleStepTier,
                        wcPlatformRects, wcPlatformTier,
                        wcUnitRects, wcUnitTier,
                        resultMeta, perfMs);
            }
        }
    }
}
