/*
 * Removes cut-away vom openings, stair cells and aisle axes from a seating run, and rebuilds the
 * area beside each removed vom. FilterRects fills the kept lists and counters that the cut output
 * reads. Removed non-custom voms that straddle the cut go into vomGone. MarkVomFlankCells tags the
 * stair cells near each of them, and PlanVomRefill slides one side's flank cells into the vom gap
 * and places seats on the next row's curve. FilterRects then drops the replaced flank cells and
 * appends the moved ones, so the calls must run in that order on shared fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class Cut001Logic
    {
        private sealed partial class CutRun
        {
            // ── rects (vom/step/axis) ──
            private void FilterRects()
            {
                // The stopwatch times the whole filter; the elapsed value is stored in msRects as
                // the last step.
                sw.Restart();
                // Tolerance for aisle-axis points, half an aisle width plus the shared tolerance;
                // for example aisleW = 1200 gives 600 + Tol.
                bndEps = aisleW * 0.5 + SeatLogic.Tol;
                // The vom*Kept lists are parallel: every append site adds one entry to all eight,
                // so index k in each list describes the same kept vom.
                vomKept = new List<Curve>();
                vomTierKept = new List<int>();
                vomShiftKept = new List<double>();
                // cut 출력에 구간그룹/계단 메타 보존
                vomGroupKept = new List<int>();
                vomStKept = new List<int>();
                vomEndKept = new List<int>();
                // 변 종류·하강 메타 보존
                vomKindKept = new List<List<int>>();
                vomDescKept = new List<Dictionary<string, object>>();
                // Counters are reset on each call, so the statistics describe only this run.
                nVomRemoved = 0;
                nVomStraddle = 0;
                nVomKeptStraddle = 0;
                // 주형 — 사용자가 그린 다각 셀
                nVomCustomStraddle = 0;
                nVomCustomClipped = 0;
                nVomClipPieces = 0;
                nVomClipApprox = 0;
                vomClipApproxMax = 0;
                vomClipDiag = new List<string>();
                nVomGoneWhole = 0;
                nVomGoneEmpty = 0;
                nVomGoneFail = 0;
                // This diagnostic block only writes dbg lines and does not change what is kept or
                // removed.
                if (sr.vom_rects.Count > 0)
                {
                    // 디버그: vom_tier·front 키·축 모드 요약
                    var sample = new List<string>();
                    int nDbgOff = 0, nDbgNoF = 0;
                    for (int pi = 0; pi < sr.vom_rects.Count; pi++)
                    {
                        // ElementAtOrDefault yields tier 0 when vom_tier is shorter than
                        // vom_rects.
                        var pt0 = sr.vom_tier.ElementAtOrDefault(pi);
                        var c0 = RectCenter(sr.vom_rects[pi]);
                        string why;
                        // The checks run in order and the first match gives the label, so a tier
                        // that is off hides every later reason.
                        if (!TierOn(pt0))
                        {
                            nDbgOff++;
                            why = "tier-off";
                        }
                        else if (chain != null && !axisMode)
                        {
                            why = "curve-only";
                        }
                        else if (!axisMode)
                        {
                            why = "no-axis";
                        }
                        else if (!frontOf.ContainsKey(pt0))
                        {
                            nDbgNoF++;
                            why = "NO-FRONT(=keep)";
                        }
                        else
                        {
                            why = "arc";
                        }

                        // Only the first 14 voms are described, which keeps the debug line short.
                        if (sample.Count < 14)
                        {
                            sample.Add($"#{pi} t={pt0} c=({c0.x:F0},{c0.y:F0}) {why}");
                        }
                    }

                    dbg.Add($"VOMDIAG n={sr.vom_rects.Count} tierOff={nDbgOff} noFront={nDbgNoF} axisMode={axisMode} bndEps={bndEps:F0} frontKeys=[{string.Join(",", frontOf.Keys.OrderBy(k => k))}]" +
                        $" vomTiers=[{string.Join(",", sr.vom_tier)}] | {string.Join(" ; ", sample)}");
                    // 디버그: vom별 제거 여부
                    var vrb = new List<string>();
                    for (int pi = 0; pi < sr.vom_rects.Count; pi++)
                    {
                        var pt0 = sr.vom_tier.ElementAtOrDefault(pi);
                        var c0 = RectCenter(sr.vom_rects[pi]);
                        // The same removal test as the main loop below, so the REM/keep labels
                        // match the real outcome.
                        bool rep = mode != "none" && RemovedRect2(pt0, sr.vom_rects[pi]);
                        if (vrb.Count < 14)
                        {
                            vrb.Add($"t{pt0} x={c0.x:F0} {(rep ? "REM" : "keep")}");
                        }
                    }

                    var vax = new List<string>();
                    int keptAxKeptVom = 0; // 제거된 vom 근처에 남은 축
                    foreach (var a in sr.aisle_axes)
                    {
                        // Uses the same arguments as the final axis filter, so "REM" here means
                        // the axis will be dropped.
                        bool rem = mode != "none" && RemovedPoint2(a.tier_index, a.ax, a.ay, bndEps, 0, true);
                        bool nearRemVom = false;
                        // Scans the removed voms of the axis's own tier and stops at the first one
                        // close enough.
                        for (int pi = 0; pi < sr.vom_rects.Count && !nearRemVom; pi++)
                        {
                            if (sr.vom_tier.ElementAtOrDefault(pi) != a.tier_index)
                            {
                                continue;
                            }

                            if (mode == "none" || !RemovedRect2(sr.vom_tier.ElementAtOrDefault(pi), sr.vom_rects[pi]))
                            {
                                continue;
                            }

                            var c0 = RectCenter(sr.vom_rects[pi]);
                            double ddx = a.ax - c0.x, ddy = a.ay - c0.y;
                            // Near means the centres are within four aisle widths; with aisleW =
                            // 1200 an axis 4000 from a removed vom centre counts, one 5000 away
                            // does not.
                            if (Math.Sqrt(ddx * ddx + ddy * ddy) < aisleW * 4)
                            {
                                nearRemVom = true;
                            }
                        }

                        // Counts axes that survive while a removed vom lies close to them.
                        if (!rem && nearRemVom)
                        {
                            keptAxKeptVom++;
                        }

                        if (vax.Count < 30)
                        {
                            vax.Add($"t{a.tier_index} x={a.ax:F0} {(a.continuous ? "vom" : "split")} {(rem ? "REM" : "keep")}{(nearRemVom ? "@remvom" : "")}");
                        }
                    }

                    dbg.Add("VOMRES | " + string.Join(" ; ", vrb));
                    dbg.Add($"AXDIAG n={sr.aisle_axes.Count} keep_near_removed_vom={keptAxKeptVom} | {string.Join(" ; ", vax)}");
                }

                // vom 제거 — 옆칸 채움을 위해 rect를 함께 넘긴다
                vomGone = new List<(int ti, double cx, double cy, Curve rect)>();
                // Each vom rect is either kept as is, replaced by clipped pieces (custom shapes),
                // queued in vomGone for refilling, or dropped.
                for (int pi = 0; pi < sr.vom_rects.Count; pi++)
                {
                    var pt = sr.vom_tier.ElementAtOrDefault(pi);
                    // Nothing is removed when mode is "none"; otherwise the rect-level cut test
                    // decides.
                    if (mode != "none" && RemovedRect2(pt, sr.vom_rects[pi]))
                    {
                        nVomRemoved++;
                        // 주형 rect — 절제선에 걸치면 다각형을 잘라 남는 조각만 vom으로 되돌리고,
                        // 남는 조각이 없으면 통째로 뺀다
                        if (SeatLogic.VomIsCustom(sr, pi))
                        {
                            // Custom cells that do not straddle the cut line are dropped whole,
                            // with no pieces and no refill.
                            if (RectStraddles(pt, sr.vom_rects[pi]))
                            {
                                nVomCustomStraddle++;
                                // Without a chain there is nothing to clip against, so cpts stays
                                // null and the vom counts as gone whole.
                                var cpts = chain != null ? SeatLogic.PolylinePts(sr.vom_rects[pi]) : null;
                                if (chain == null)
                                {
                                    nVomGoneWhole++;
                                }
                                else if (cpts == null || cpts.Count < 4)
                                {
                                    nVomGoneFail++;
                                }

                                // Only the first four polyline points go to ClipCustomRect,
                                // together with the per-edge kinds; pieces is null when those
                                // points are missing.
                                var pieces = cpts != null && cpts.Count >= 4
                                    ? ClipCustomRect(
                                        cpts.Take(4).ToList(),
                                        SeatLogic.VomEdgeKinds(sr, pi),
                                        pi)
                                    : null;
                                // An empty result is sorted by clipWhy, which ClipCustomRect sets:
                                // 1 counts as gone whole, 3 as a failure, and any other value as
                                // empty.
                                if (pieces != null && pieces.Count == 0)
                                {
                                    if (clipWhy == 1)
                                    {
                                        nVomGoneWhole++;
                                    }
                                    else if (clipWhy == 3)
                                    {
                                        nVomGoneFail++;
                                    }
                                    else
                                    {
                                        nVomGoneEmpty++;
                                    }
                                }

                                // Surviving pieces undo the removal count, because the vom is
                                // partly kept; each piece inherits the source vom's tier, shift,
                                // group, rows and descent, but carries its own edge kinds.
                                if (pieces != null && pieces.Count > 0)
                                {
                                    nVomCustomClipped++;
                                    nVomClipPieces += pieces.Count;
                                    nVomRemoved--;
                                    foreach (var pc in pieces)
                                    {
                                        var pts = pc.pts;
                                        // Appending the first point closes the polyline; this
                                        // changes the piece's own point list.
                                        pts.Add(pts[0]);
                                        vomKept.Add(new PolylineCurve(pts));
                                        vomTierKept.Add(pt);
                                        vomShiftKept.Add(sr.vom_shift_mm.ElementAtOrDefault(pi));
                                        vomGroupKept.Add(SeatLogic.VomGroup(sr, pi));
                                        // -1 marks a vom with no stair row entry, when the row
                                        // arrays are shorter than vom_rects.
                                        vomStKept.Add(pi < sr.vom_st_row.Count ? sr.vom_st_row[pi] : -1);
                                        vomEndKept.Add(pi < sr.vom_end_row.Count ? sr.vom_end_row[pi] : -1);
                                        vomKindKept.Add(pc.kinds);
                                        vomDescKept.Add(SeatLogic.VomDescentOf(sr, pi));
                                    }
                                }
                            }
                        }
                        else if (RectStraddles(pt, sr.vom_rects[pi]))
                        {
                            // Only removed voms that straddle the cut are queued for refilling; a
                            // removed vom lying wholly inside the cut is just dropped.
                            nVomStraddle++;
                            var cc = RectCenter(sr.vom_rects[pi]);
                            vomGone.Add((pt, cc.x, cc.y, sr.vom_rects[pi]));
                        }
                    }
                    else
                    {
                        // 유지되는 vom — 절제선에 걸친 것만 센다
                        if (mode != "none" && RectStraddles(pt, sr.vom_rects[pi]))
                        {
                            // Counts kept voms that still touch the cut line; they are kept
                            // unchanged.
                            nVomKeptStraddle++;
                        }

                        // The curve is duplicated, so the output does not share geometry with the
                        // input sr.
                        vomKept.Add(sr.vom_rects[pi].DuplicateCurve());
                        vomTierKept.Add(pt);
                        vomShiftKept.Add(sr.vom_shift_mm.ElementAtOrDefault(pi));
                        vomGroupKept.Add(SeatLogic.VomGroup(sr, pi));
                        vomStKept.Add(pi < sr.vom_st_row.Count ? sr.vom_st_row[pi] : -1);
                        vomEndKept.Add(pi < sr.vom_end_row.Count ? sr.vom_end_row[pi] : -1);
                        // The edge-kind list is copied, so later edits to the output cannot reach
                        // the source data.
                        vomKindKept.Add(new List<int>(SeatLogic.VomEdgeKinds(sr, pi)));
                        vomDescKept.Add(SeatLogic.VomDescentOf(sr, pi));
                    }
                }

                // 계단 칸 — 제거된 vom 옆 칸은 vom 자리로 옮겨 채운다
                stepKept = new List<Curve>();
                stepTierKept = new List<int>();
                // 계단 메타 보존
                nStepRemoved = 0;
                nStepVomOrphan = 0;
                nStepTopN = 0;
                stepRowKept = new List<int>();
                stepSubKept = new List<int>();
                stepNKept = new List<int>();
                // Step metadata is usable only when there is one row per step; this must be set
                // before MarkVomFlankCells and PlanVomRefill, which both check it.
                hasStepMeta = sr.aisle_step_row.Count == sr.aisle_steps.Count;
                // Order matters: PlanVomRefill resets to -1 the marks of cells that prove not to
                // be flanks, and the loop below reads the updated marks.
                var flankMark = MarkVomFlankCells();
                var emptiedStepRow = PlanVomRefill(flankMark);
                // Each step goes through the cases in priority order: cut, orphaned by a refill,
                // top step on a removed tread, or kept.
                for (int i = 0; i < sr.aisle_steps.Count; i++)
                {
                    var pt = sr.aisle_step_tier.ElementAtOrDefault(i);
                    // 절제선에 걸린 칸은 제거한다
                    if (mode != "none" && RemovedRect2(pt, sr.aisle_steps[i]))
                    {
                        // A cell hit by the cut is removed, whatever else applies.
                        nStepRemoved++;
                    }
                    else if (flankMark[i] >= 0 && emptiedStepRow.Contains((flankMark[i], sr.aisle_step_row.ElementAtOrDefault(i))))
                    {
                        // 이 칸의 행은 vom 자리로 채워졌다 — 원래 옆칸은 뺀다
                        nStepRemoved++;
                        // Any flank cell of a (vom, row) that was refilled is dropped, whether it
                        // was moved or lay on the unused side; moved copies come back through
                        // newCells below.
                        nStepVomOrphan++;
                    }
                    else if (hasStepMeta && sr.aisle_step_n.ElementAtOrDefault(i) > 0
                        && LandsOnRemovedTread(pt, sr.aisle_step_row[i], sr.aisle_steps[i]))
                    {
                        // 제거된 디딤판 위에 놓이는 윗단 칸
                        nStepRemoved++;
                        // Only steps with n > 0 are checked against removed treads below them.
                        nStepTopN++;
                    }
                    else
                    {
                        // Kept cells are duplicated so the output owns its geometry.
                        stepKept.Add(sr.aisle_steps[i].DuplicateCurve());
                        stepTierKept.Add(sr.aisle_step_tier.ElementAtOrDefault(i));
                        // 메타는 남는 칸에만 싣는다
                        if (hasStepMeta)
                        {
                            // Metadata is appended only when hasStepMeta, so stepRowKept stays
                            // parallel to stepKept in that case and is empty otherwise.
                            stepRowKept.Add(sr.aisle_step_row[i]);
                            stepSubKept.Add(sr.aisle_step_sub.ElementAtOrDefault(i));
                            stepNKept.Add(sr.aisle_step_n.ElementAtOrDefault(i));
                        }
                    }
                }

                // 채움으로 옮긴 칸도 계단 메타와 함께 잇는다
                for (int i = 0; i < newCells.Count; i++)
                {
                    // Moved flank cells are appended after the original steps; PlanVomRefill
                    // leaves newCells empty when there is no step metadata, so the parallel lists
                    // stay aligned.
                    stepKept.Add(newCells[i]);
                    stepTierKept.Add(newCellTier[i]);
                    stepRowKept.Add(newCellRow[i]);
                    stepSubKept.Add(newCellSub[i]);
                    stepNKept.Add(newCellN[i]);
                }

                // The axis list is rebuilt from scratch on each call.
                axesKept = new List<SeatAisleAxis>();
                nAxisRemoved = 0;
                foreach (var a in sr.aisle_axes)
                {
                    // The same point test, with bndEps, as the AXDIAG diagnostic above.
                    if (mode != "none" && RemovedPoint2(a.tier_index, a.ax, a.ay, bndEps, 0, true))
                    {
                        nAxisRemoved++;
                    }
                    else
                    {
                        // A new SeatAisleAxis is built, so the kept list holds no objects shared
                        // with sr.aisle_axes.
                        axesKept.Add(new SeatAisleAxis
                        {
                            tier_index = a.tier_index,
                            ax = a.ax,
                            ay = a.ay,
                            seg_index = a.seg_index,
                            j_from = a.j_from,
                            j_to = a.j_to,
                            continuous = a.continuous,
                        });
                    }
                }

                // Stores the time taken by the rect filtering and refill.
                msRects = sw.ElapsedMilliseconds;
            }
            // 제거된 vom 옆 계단 칸 — 칸마다 가장 가까운 vom 인덱스, 없으면 -1
            private int[] MarkVomFlankCells()
            {
                // Entries are indices into vomGone, not into sr.vom_rects, and are -1 when a cell
                // has no nearby removed vom.
                var result = new int[sr.aisle_steps.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = -1;
                }

                // 절제가 없거나 제거된 vom이 없으면 그대로 둔다
                if (mode == "none" || vomGone.Count == 0 || aisleW <= 0 || !hasStepMeta)
                {
                    // With no cut, no queued vom, no aisle width or no step rows, every cell stays
                    // unmarked.
                    return result;
                }

                // Each removed vom gets a search radius: half its bounding-box diagonal, plus two
                // aisle widths, plus two default depths.
                var gates = new double[vomGone.Count];
                for (int q = 0; q < vomGone.Count; q++)
                {
                    var vb = vomGone[q].rect.GetBoundingBox(false);
                    double vhw = (vb.Max.X - vb.Min.X) * 0.5, vhd = (vb.Max.Y - vb.Min.Y) * 0.5;
                    // For example, a 2000 × 1000 box has a half diagonal of about 1118; with
                    // aisleW = 1200 the gate becomes 3518 + 2 * DepthDefault.
                    gates[q] = Math.Sqrt(vhw * vhw + vhd * vhd) + aisleW * 2 + SeatLogic.DepthDefault * 2;
                }

                for (int i = 0; i < sr.aisle_steps.Count; i++)
                {
                    int ti = sr.aisle_step_tier.ElementAtOrDefault(i);
                    // Cells with no frame cannot be measured and keep -1.
                    var cf = CellFrame(sr.aisle_steps[i]);
                    if (cf == null)
                    {
                        continue;
                    }

                    int bestK = -1;
                    double bestD = double.MaxValue;
                    for (int q = 0; q < vomGone.Count; q++)
                    {
                        // A cell may only attach to a removed vom on its own tier.
                        if (vomGone[q].ti != ti)
                        {
                            continue;
                        }

                        double ddx = cf.Value.cx - vomGone[q].cx, ddy = cf.Value.cy - vomGone[q].cy;
                        double d2 = ddx * ddx + ddy * ddy;
                        // Distances are compared squared, and the strict < means that on a tie the
                        // earlier vomGone index wins.
                        if (d2 < bestD && d2 <= gates[q] * gates[q])
                        {
                            bestD = d2;
                            bestK = q;
                        }
                    }

                    // Marks the nearest eligible removed vom, or -1 if none lies within its gate.
                    result[i] = bestK;
                }

                return result;
            }

            // vom 제거 채움 — 제거된 vom의 옆칸을 vom 자리로 옮기고 남는 호를 좌석으로 채운다
            // 옆칸이 아닌 것으로 판정된 칸은 flankMark에서 -1로 되돌린다
            // 반환: 채움이 일어난 (vom, 행) 집합
            private HashSet<(int ti, int row)> PlanVomRefill(int[] flankMark)
            {
                // Output lists and counters are reset before the early returns, so callers always
                // get empty, not stale, fill data.
                fillPlanes = new List<Plane>();
                fillTier = new List<int>();
                fillRow = new List<int>();
                newCells = new List<Curve>();
                newCellTier = new List<int>();
                // 채움 칸 메타
                newCellRow = new List<int>();
                newCellSub = new List<int>();
                newCellN = new List<int>();
                var emptiedRow = new HashSet<(int, int)>();
                nFillSeats = 0;
                nFillCells = 0;
                nFillVoms = 0;
                nFillCut = 0;
                nFillNoRing = 0;
                // Refilling needs a cut, at least one queued vom, the 2D stand and positive aisle
                // and seat widths.
                if (mode == "none" || vomGone.Count == 0 || sr.stand2d == null || aisleW <= 0 || seatW <= 0)
                {
                    return emptiedRow;
                }

                // 계단 메타가 없으면 채우지 않는다
                if (!hasStepMeta)
                {
                    return emptiedRow;
                }

                // 제거된 vom 옆칸을 (vom, 행)으로 묶는다
                var groups = new Dictionary<(int q, int row), List<int>>();
                // Groups the marked cells by (vomGone index, stair row); with hasStepMeta true,
                // row lookups are in range.
                for (int i = 0; i < flankMark.Length; i++)
                {
                    if (flankMark[i] < 0)
                    {
                        continue;
                    }

                    // The key uses the vom index and the step's row, which is what FilterRects
                    // later looks up in the returned set.
                    var gk = (flankMark[i], sr.aisle_step_row.ElementAtOrDefault(i));
                    if (!groups.TryGetValue(gk, out var lg))
                    {
                        groups[gk] = lg = new List<int>();
                    }

                    lg.Add(i);
                }

                // Holds the distinct vomGone indices that got any cell or seat; its size becomes
                // nFillVoms.
                var refilled = new HashSet<int>();
                var dbgRows = new List<string>();
                // The seat plane origin sits at one side edge of the seat along X, so adding
                // halfSeat along XAxis gives the seat centre.
                double halfSeat = seatW * 0.5;
                var vomRowKeys = new HashSet<(int ti, int row)>();
                // Converts the groups to (tier, row) keys so seats can be matched by their own
                // tier and row.
                foreach (var kv in groups)
                {
                    vomRowKeys.Add((vomGone[kv.Key.q].ti, kv.Key.row));
                }

                // 채울 행마다 남은 좌석을 모은다
                var seatsInRow = new Dictionary<(int ti, int row), List<int>>();
                // Gathers kept seats only for rows that have flank groups; the loop does not run
                // when there are none.
                for (int s = 0; s < nSeat && vomRowKeys.Count > 0; s++)
                {
                    if (removed[s])
                    {
                        continue;
                    }

                    // A seat with no row entry gets row -1 and never matches a key.
                    var rk = (sr.seat_tier.ElementAtOrDefault(s), s < sr.seat_row.Count ? sr.seat_row[s] : -1);
                    if (!vomRowKeys.Contains(rk))
                    {
                        continue;
                    }

                    if (!seatsInRow.TryGetValue(rk, out var gs))
                    {
                        seatsInRow[rk] = gs = new List<int>();
                    }

                    gs.Add(s);
                }

                // Sorting by vom and then row makes the order of newCells and fill planes
                // deterministic.
                foreach (var kv in groups.OrderBy(k => k.Key.q).ThenBy(k => k.Key.row))
                {
                    int q = kv.Key.q;
                    int row = kv.Key.row;
                    int ti = vomGone[q].ti;
                    var tier = TierOf(ti);
                    // The row's seat curve is the ring; a missing tier or an out-of-range row
                    // skips the group as "no ring".
                    var ring = tier != null && row >= 0 && row < tier.seat_curves.Count ? SeatLogic.PolylinePts(tier.seat_curves[row]) : null;
                    if (ring == null || ring.Count < 2)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // arcs holds cumulative arc lengths along the ring, so its last entry is the
                    // total length.
                    var arcs = RingArcs(ring);
                    bool closed = SeatLogic.IsClosedPts(ring);
                    var cen = SeatLogic.Centroid(ring);
                    double cx = cen.Item1;
                    double cy = cen.Item2;
                    double ringLen = arcs[ring.Count - 1];
                    // A degenerate ring of zero length cannot carry positions, so the group is
                    // skipped.
                    if (ringLen <= 1e-9)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // 제거된 vom 중심의 링 호 위치
                    var prj = RingProject(ring, arcs, vomGone[q].cx, vomGone[q].cy);
                    // The removed vom's centre is projected onto the ring; its arc position is the
                    // reference for every offset below.
                    if (prj == null)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // aVom is the vom centre's position along the ring, measured from its start.
                    double aVom = prj.Value.arc;
                    // RingAt gives the ring point and tangent at aVom; the tangent is used to
                    // measure the vom's width.
                    var at = RingAt(ring, arcs, closed, cx, cy, aVom);
                    if (at == null)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // 링 방향으로 잰 vom 폭
                    double wVom = ExtentAlong(vomGone[q].rect, at.Value.ux, at.Value.uy);
                    // The vom's width is taken along the ring tangent, not along its own box axes.
                    if (wVom <= 1e-9)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // 옆칸은 링 호 축으로 vom 중심에서 (폭+통로폭)/2 떨어진 칸만 받는다
                    var flanksLo = new List<int>();
                    var flanksHi = new List<int>();
                    // A flank cell sits half the vom width plus half an aisle width from the vom
                    // centre; for wVom = 2000 and aisleW = 1200, want = 1600.
                    double want = (wVom + aisleW) * 0.5;
                    // With the gate, cells are accepted when |dArc| lies within 1600 ± (600 +
                    // Tol), roughly 1000 to 2200 in that example.
                    double flankGate = aisleW * 0.5 + SeatLogic.Tol;
                    foreach (var i in kv.Value)
                    {
                        var cf = CellFrame(sr.aisle_steps[i]);
                        if (cf == null)
                        {
                            flankMark[i] = -1;
                            continue;
                        }

                        var prjC = RingProject(ring, arcs, cf.Value.cx, cf.Value.cy);
                        if (prjC == null)
                        {
                            flankMark[i] = -1;
                            continue;
                        }

                        double dArc = prjC.Value.arc - aVom;
                        if (closed)
                        {
                            // On a closed ring the offset is wrapped into half a length either
                            // side; for length 10000, a cell at 9500 and aVom = 300 give 9200 −
                            // 10000 = −800.
                            dArc -= Math.Round(dArc / ringLen) * ringLen;
                        }

                        // Rejected cells are unmarked here, so FilterRects treats them as ordinary
                        // steps.
                        if (Math.Abs(Math.Abs(dArc) - want) > flankGate)
                        {
                            flankMark[i] = -1;
                            continue;
                        }

                        (dArc < 0 ? flanksLo : flanksHi).Add(i);
                    }

                    // When every cell was rejected, the group is dropped, and its cells already
                    // read -1.
                    if (flanksLo.Count == 0 && flanksHi.Count == 0)
                    {
                        continue;
                    }

                    // Only one side is moved into the gap, preferring the low-arc side; cells on
                    // the other side stay marked and are later dropped as orphans if the row is
                    // refilled.
                    var flanks = flanksLo.Count > 0 ? flanksLo : flanksHi;
                    // Half-width of the gap kept clear for the moved cell; it defaults to half an
                    // aisle until a cell is actually moved.
                    double half = aisleW * 0.5;
                    // 한쪽 옆칸을 vom 중심으로 옮긴다
                    foreach (var i in flanks)
                    {
                        var cf = CellFrame(sr.aisle_steps[i]);
                        if (cf == null)
                        {
                            continue;
                        }

                        var prjC = RingProject(ring, arcs, cf.Value.cx, cf.Value.cy);
                        if (prjC == null)
                        {
                            continue;
                        }

                        // The cell slides along the ring by the arc difference to aVom, ending
                        // centred on the removed vom.
                        var moved = MoveAlongRing(sr.aisle_steps[i], ring, arcs, closed, prjC.Value.arc, aVom);
                        if (moved != null)
                        {
                            // A moved cell that would land in the cut is discarded and counted in
                            // nFillCut.
                            if (RemovedRect2(ti, moved))
                            {
                                nFillCut++;
                                continue;
                            }

                            newCells.Add(moved);
                            newCellTier.Add(ti);
                            newCellRow.Add(row);
                            // 옆칸 메타(sub·N 유지)
                            newCellSub.Add(sr.aisle_step_sub.ElementAtOrDefault(i));
                            newCellN.Add(sr.aisle_step_n.ElementAtOrDefault(i));
                            // The last moved cell's half-width sets the gap left clear for it when
                            // seats are placed.
                            half = cf.Value.hw;
                            nFillCells++;
                            refilled.Add(q);
                            // Recording (vom, row) here makes FilterRects drop the original flank
                            // cells of this row.
                            emptiedRow.Add((q, row));
                        }
                    }

                    // 좌석은 다음 행 링 위에 놓는다
                    var aheadHd = row + 1 < tier.seat_curves.Count ? SeatLogic.PolylinePts(tier.seat_curves[row + 1]) : null;
                    // Seats go on the curve of the row after this one; its arcs are computed only
                    // when it has at least two points.
                    var aheadArcsHd = aheadHd != null && aheadHd.Count >= 2 ? RingArcs(aheadHd) : null;
                    var aheadPrj = aheadHd != null && aheadArcsHd != null
                        ? RingProject(aheadHd, aheadArcsHd, vomGone[q].cx, vomGone[q].cy) : null;
                    // Without a usable next-row curve no seats are placed, but cells already moved
                    // for this row stay in newCells.
                    if (aheadHd == null || aheadArcsHd == null || aheadPrj == null || aheadArcsHd[aheadHd.Count - 1] <= 1e-9)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    bool aheadClosed = SeatLogic.IsClosedPts(aheadHd);
                    double aheadLen = aheadArcsHd[aheadHd.Count - 1];
                    double aVomAh = aheadPrj.Value.arc;
                    // The fill span covers the vom width plus one aisle on each side that had
                    // flanks; with aVomAh = 5000, wVom = 2000, aisleW = 1200 and low flanks only,
                    // it is [2800, 6000].
                    double spanLo = aVomAh - wVom * 0.5 - (flanksLo.Count > 0 ? aisleW : 0);
                    double spanHi = aVomAh + wVom * 0.5 + (flanksHi.Count > 0 ? aisleW : 0);

                    // 채움 구간은 남은 좌석과 겹치지 않게 좁힌다
                    double hLo = spanLo, hHi = spanHi;
                    // The span is then narrowed so it does not overlap the nearest remaining seats
                    // on either side.
                    if (seatsInRow.TryGetValue((ti, row), out var rowSeats))
                    {
                        double rLo = double.NegativeInfinity, rHi = double.PositiveInfinity;
                        // Box radius used to skip far seats before projecting them; it is the vom
                        // width plus two aisles and two seats.
                        double rowSearch = wVom + aisleW * 2 + seatW * 2;
                        foreach (var s in rowSeats)
                        {
                            var sp = sr.seat_planes[s];
                            // Seat centre, from the plane origin plus half a seat along its X
                            // axis.
                            double sx = sp.Origin.X + sp.XAxis.X * halfSeat;
                            double sy = sp.Origin.Y + sp.XAxis.Y * halfSeat;
                            // A cheap per-axis test that avoids projecting seats far from the vom.
                            if (Math.Abs(sx - vomGone[q].cx) > rowSearch || Math.Abs(sy - vomGone[q].cy) > rowSearch)
                            {
                                continue;
                            }

                            var p2 = RingProject(aheadHd, aheadArcsHd, sx, sy);
                            if (p2 == null)
                            {
                                continue;
                            }

                            // Wraps the offset across the seam of a closed ring, as for the cells
                            // above.
                            double dArc2 = p2.Value.arc - aVomAh;
                            if (aheadClosed)
                            {
                                dArc2 -= Math.Round(dArc2 / aheadLen) * aheadLen;
                            }

                            // rLo keeps the nearest seat below the vom centre and rHi the nearest
                            // above, both as arc positions.
                            if (dArc2 < 0)
                            {
                                if (aVomAh + dArc2 > rLo)
                                {
                                    rLo = aVomAh + dArc2;
                                }
                            }
                            else if (aVomAh + dArc2 < rHi)
                            {
                                rHi = aVomAh + dArc2;
                            }
                        }

                        if (!double.IsNegativeInfinity(rLo))
                        {
                            // A half seat of clearance is left past the neighbouring seat centre;
                            // with seatW = 500 and a neighbour at 2600, hLo = max(2800, 2850) =
                            // 2850.
                            hLo = Math.Max(spanLo, rLo + halfSeat);
                        }

                        if (!double.IsPositiveInfinity(rHi))
                        {
                            hHi = Math.Min(spanHi, rHi - halfSeat);
                        }
                    }

                    // 열린 체인은 행 끝에서 자른다
                    if (!aheadClosed)
                    {
                        // An open curve has no positions outside [0, length], so the span is
                        // clipped to its ends.
                        hLo = Math.Max(0.0, hLo);
                        hHi = Math.Min(aheadLen, hHi);
                    }

                    // The low part runs from hLo up to the moved cell's gap and the high part from
                    // the gap up to hHi; the low side packs seats from hLo upward and the high
                    // side packs them from hHi downward.
                    int chLo = PlaceFillSeats(aheadHd, aheadArcsHd, aheadClosed, ring, arcs, closed, ti, row, hLo, aVomAh - half, true, halfSeat);
                    int chHi = PlaceFillSeats(aheadHd, aheadArcsHd, aheadClosed, ring, arcs, closed, ti, row, aVomAh + half, hHi, false, halfSeat);
                    // Seats alone also mark the row as refilled, so its original flank cells are
                    // dropped even if no cell was moved.
                    if (chLo + chHi > 0)
                    {
                        refilled.Add(q);
                        emptiedRow.Add((q, row));
                    }

                    // At most 12 rows are described in the VOMFILL debug line.
                    if (dbgRows.Count < 12)
                    {
                        dbgRows.Add($"v{q} t{ti} r{row} aVom={aVom:F0} w={wVom:F0} flank={flanksLo.Count}/{flanksHi.Count} span=" +
                            $"[{hLo - aVomAh:F0},{hHi - aVomAh:F0}] seats={chLo}+{chHi}");
                    }
                }

                // Counts distinct removed voms that got at least one moved cell or seat.
                nFillVoms = refilled.Count;
                dbg.Add($"VOMFILL voms={nFillVoms}/{vomGone.Count} custom_skipped={nVomCustomStraddle} rows={groups.Count} refilled={emptiedRow.Count} cells={nFillCells} seats={nFillSeats} cutaway={nFillCut} noring={nFillNoRing}"
                    + (dbgRows.Count > 0 ? " | " + string.Join(" ; ", dbgRows) : ""));
                return emptiedRow;
            }
            // 채움 좌석 배치 — 링 호를 따라 seatW 간격으로 좌석 평면을 놓는다
            // halfSeat — 좌석 폭의 절반
            private int PlaceFillSeats(
                List<Point3d> ring,
                double[] arcs,
                bool closed,
                List<Point3d> ahead,
                double[] aheadArcs,
                bool aheadClosed,
                int ti,
                int row,
                double from,
                double to,
                bool flushFrom,
                double halfSeat)
            {
                // n comes from SeatLogic.SeatsIn for the span length; a span of zero or negative
                // length yields whatever SeatsIn returns for it.
                int n = SeatLogic.SeatsIn(to - from, seatW);
                int placed = 0;
                // All fill seats use the height of the first point of the curve they are placed
                // along.
                double z = ring[0].Z;
                var cen = SeatLogic.Centroid(ring);
                double cx = cen.Item1;
                double cy = cen.Item2;
                for (int j = 0; j < n; j++)
                {
                    // Seat centres step one seat width apart from the flush end; with from = 2850
                    // and seatW = 500, they fall at 3100, 3600, 4100 and so on.
                    double ar = flushFrom ? from + (j + 0.5) * seatW : to - (j + 0.5) * seatW;
                    var at = RingAt(ring, arcs, closed, cx, cy, ar);
                    if (at == null)
                    {
                        nFillNoRing++;
                        continue;
                    }

                    // 법선은 앞줄 쪽을 본다
                    var nf = FieldNormal(at.Value.x, at.Value.y, at.Value.ux, at.Value.uy, ahead, aheadArcs, aheadClosed, at.Value.Item5, at.Value.Item6);
                    // The normal comes from FieldNormal and the second ring passed in; the seat
                    // plane's Y axis uses it.
                    double nx = nf.nx, ny = nf.ny;
                    var corner = SeatLogic.SeatCurve(at.Value.x, at.Value.y, z, at.Value.ux, at.Value.uy, nx, ny, halfSeat, seatD);
                    // 절제선에 걸리는 좌석은 놓지 않는다; near a span end its corners are judged too, as FilterSeats judges kept seats
                    if (RemovedRect2(ti, corner) || RemovedRectCorners(ti, corner))
                    {
                        // A skipped seat leaves its slot empty; the remaining seats are not
                        // shifted to close the gap.
                        nFillCut++;
                        continue;
                    }

                    // The plane origin is moved back by half a seat along the tangent, which is
                    // the same convention used above to recover seat centres.
                    fillPlanes.Add(new Plane(
                        new Point3d(at.Value.x - at.Value.ux * halfSeat, at.Value.y - at.Value.uy * halfSeat, z),
                        new Vector3d(at.Value.ux, at.Value.uy, 0),
                        new Vector3d(nx, ny, 0)));
                    fillTier.Add(ti);
                    fillRow.Add(row);
                    nFillSeats++;
                    placed++;
                }

                // Returns the seats actually placed, not counting skipped or cut ones.
                return placed;
            }

            private Stand2DTier TierOf(int ti)
            {
                // Returns the first tier with the given index, or null when the stand, its tier
                // list or a match is missing.
                if (sr.stand2d?.tiers == null)
                {
                    return null;
                }

                foreach (var t in sr.stand2d.tiers)
                {
                    if (t != null && t.tier_index == ti)
                    {
                        return t;
                    }
                }

                return null;
            }
        }
    }
}
