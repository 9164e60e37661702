/*
 * Turns the Vomitory tiers, the Stand 2D tread rings and the Section Plus tier metadata into seat
 * base planes, seat outlines, aisle cells, wheelchair platforms and units, a SeatResult and
 * summary text. Inputs are first given defaults, then aisle axes are planned: Mode B shifts the
 * vomitory axes per tier, and Mode A passes the vomitory rects through. Each tier then gets its
 * vomitory points and its seat regions between vomitories, and long regions are split by extra
 * aisle axes. A SeatTierCtx is handed to PlaceTierCore, which appends into lists and one-element
 * counter arrays shared across all tiers. After the loop, the collected seat records become planes
 * and curves, the wheelchair share is checked and the SeatResult and timing line are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// STD-SEAT-001 seat placement — pure logic on the Vomitory, Stand 2D and Section Plus
    /// results (no Rhino document access). Seats are laid along the tread rings between the
    /// vomitories, long runs are split by aisles and wheelchair units are added.
    /// </summary>
    public partial class SeatLogic
    {
        /// <summary>
        /// The result is a nested tuple: seven lists or strings, then a tuple of seven more plus an
        /// inner tuple of five, and both return statements must build exactly this shape. The
        /// "debug" slot carries the warnings list and the "seatCount" slot carries the summary
        /// text.
        /// </summary>
        public static (List<Plane> seatBasePlanes, List<Curve> curves, List<int> seatTier, List<string> debug, string seatCount, List<string> seatDebug,
            List<Curve> unplacedSeatCurves, (List<Curve> poorSeatCurves, List<Curve> unitRects,
                List<int> unitTier, List<double> unitYaw, List<Curve> aisleStepRects, List<int> aisleStepTier, List<Curve> wcPlatformRects,
                (List<int> wcPlatformTier, List<Curve> wcUnitRects, List<int> wcUnitTier, SeatResult result, string debugText) output) wc)
            RunSeat001(
            VomitoryResult vomitory,
            Stand2DResult stand2d,
            List<StandSection> standSectionsIn,
            double seatWidth,
            double seatDepth,
            int seatMaxBoth,
            int seatMin,
            double aisleWidth,
            List<int> aisleSide,
            bool aisleSplit,
            bool aisleFullHeight,
            int mode,
            double maxRiserStep,
            bool endAisle,
            // Wheelchair block extra input (0 = the default wheelchair size).
            double wcRatioTarget = 0, double wcWidth = 0, double wcDepth = 0)
        {
            // Stopwatch ticks, converted with Ms into the perf_ms line at the end; this one times
            // the planning stage.
            long tPlanStart = Stopwatch.GetTimestamp();
            var aisleStepRects = new List<Curve>();
            var aisleStepTier = new List<int>();
            var wcPlatformRects = new List<Curve>();
            var wcPlatformTier = new List<int>();
            var wcUnitRects = new List<Curve>();
            var wcUnitTier = new List<int>();
            // A one-element array lets code that receives it through the tier context increment
            // the count; the value is read back here after all tiers.
            int[] wcUnitCount = { 0 };
            int[] aisleClearCnt = { 0 };  // seats removed because they overlapped an aisle step
            int[] overlapDropCnt = { 0 }; // same-tier seats removed as true positional duplicates
            // A zero or negative wheelchair width or depth falls back to the Units.Norm default
            // for that dimension.
            double wcW = wcWidth > 0 ? wcWidth : Units.Norm(900.0, 36.0);
            double wcD = wcDepth > 0 ? wcDepth : Units.Norm(1400.0, 48.0);
            var aisleStepRow = new List<int>();
            var aisleStepSub = new List<int>();
            var aisleStepN = new List<int>();
            var warnings = new List<string>();
            var seatTier = new List<int>();
            var seatRow = new List<int>();
            var seatPoor = new List<bool>();
            // Any mode value other than 1 runs Mode A.
            int mode1 = (mode == 1) ? 1 : 0; // 0 = A, 1 = B (Vom Shift)
            var seatDebug = new List<string> { mode1 == 1 ? "STAGE=modeB-v1" : "STAGE=modeA-v1" };
            // When set, extra diagnostic lines (VWALL, ASPLFAIL, AXIS, AXTD) are written to
            // seatDebug and failed regions are watched during placement.
            bool dbg = DbgDumpOn();
            // One record per placed seat, appended by PlaceTierCore through the context; after all
            // tiers, each record's seven values give that seat's plane and outline.
            var pendingRects = new List<(double ox, double oy, double oz, double dx, double dy, double dz, double side)>();

            // Zero or negative sizes take the class defaults. seatMin only falls back when
            // negative, so 0 is a valid minimum run.
            var seatW = seatWidth > 0 ? seatWidth : SeatWidthDefault;
            var seatDepthArg = seatDepth > 0 ? seatDepth : SeatDepthDefault;
            var maxBoth = seatMaxBoth > 0 ? seatMaxBoth : MaxBothDefault;
            var seatMinV = seatMin >= 0 ? seatMin : MinDefault;
            // A non-positive aisle width becomes 0, which turns off aisle axes and aisle splitting
            // and adds a warning after the loop.
            var aisleW = aisleWidth > 0 ? aisleWidth : 0.0;
            var aisleSideList = (aisleSide == null || aisleSide.Count == 0)
                ? new List<int> { AisleBoth } : aisleSide;
            // Clamps the tier index into the aisle-side list: with two entries, tier 5 uses the
            // second and tier -1 the first, and a single entry applies to every tier.
            Func<int, int> aisleSideOf = ti => aisleSideList[Math.Min(Math.Max(ti, 0), aisleSideList.Count - 1)];

            var tierList = vomitory?.tiers;
            var ringTiers = stand2d?.tiers;
            var sectionTiers = standSectionsIn ?? new List<StandSection>();

            // Without vomitory tiers or tread-ring tiers nothing can be placed, so every output
            // comes back empty with a default SeatResult.
            if (tierList == null || tierList.Count == 0 ||
                ringTiers == null || ringTiers.Count == 0)
            {
                warnings.Add("the vomitory or tread-ring tiers are missing — no seats generated. Recompute Stand 2D upstream.");
                seatDebug.Add("WARN stage=a-1 reason=no_input");
                return (new List<Plane>(), new List<Curve>(), seatTier, warnings, "SEAT: input missing -> 0 seats", seatDebug, new List<Curve>(),
                    (new List<Curve>(), new List<Curve>(), new List<int>(), new List<double>(), new List<Curve>(), new List<int>(), new List<Curve>(),
                        (new List<int>(), new List<Curve>(), new List<int>(), new SeatResult(), "perf_ms: n/a")));
            }

            // Keyed by tier_index rather than by list position. Null entries are skipped, and a
            // repeated index keeps the later tier.
            var ringByTier = new Dictionary<int, Stand2DTier>();
            for (int i = 0; i < ringTiers.Count; i++)
            {
                var rt = ringTiers[i];
                if (rt != null) ringByTier[rt.tier_index] = rt;
            }

            // ---- Mode B (Vom Shift 1): shifted vomitory axes per tier; seat layout only
            // (the vomitory rects stay unchanged). ----
            Dictionary<int, (List<int> outSegs, Dictionary<int, (double, double, double, double)> outPts, int shiftCount)>
                modeBPlan = null;
            var aisleAxisList = new List<(int tier, Curve rect, double yaw)>();
            // Mode B reads align_tiers from the vomitory metadata. If the key is missing, or its
            // value cannot be converted, axes stay aligned across tiers; only the conversion
            // failure adds a hint.
            if (mode1 == 1)
            {
                bool alignTiers = true;
                if (vomitory?.metadata != null && vomitory.metadata.TryGetValue("align_tiers", out object atV))
                {
                    try { alignTiers = Convert.ToBoolean(atV); }
                    catch { warnings.Add("[HINT] the Align Tiers value carried from Vomitory is unreadable — Vom Shift 1 used the default (axes aligned across tiers)."); }
                }
                (modeBPlan, aisleAxisList) = ModeBPlan(tierList, ringByTier, alignTiers, seatW, maxBoth, seatMinV, aisleW,
                    aisleSideOf, seatDebug, warnings);
            }
            else
            {
                // Mode A: the Vomitory rects themselves are passed through.
                foreach (var t in tierList)
                {
                    // Each non-null vomitory rect is copied with yaw 0 and becomes one unit entry
                    // in the output.
                    if (t?.vomitory_rects != null)
                        foreach (var r in t.vomitory_rects)
                            if (r != null)
                                aisleAxisList.Add((t.tier_index, r.DuplicateCurve(), 0.0));
                }
            }

            // Stage 1 (planning) time.
            long tStage1Plan = Stopwatch.GetTimestamp() - tPlanStart;

            int placedSeats = 0, nSplitRegions = 0, totalShifted = 0;
            int placedTiers = 0, skippedTiers = 0;
            int[] vomPtsFail = { 0 };
            int[] wcFailCnt = { 0, 0, 0 }; // wc_band, wc_unit, wc_piece (fail-count names)
            var outAisleAxes = new List<SeatAisleAxis>();
            long tPlaceStart = Stopwatch.GetTimestamp();
            long tAisle = 0;  // Stage 3 ticks (steps + PEL stairs), accumulated in PlaceTierCore
            // Each tier that cannot be placed increments skippedTiers and continues. Every skip
            // except a null tier also leaves a warning.
            foreach (var tier in tierList)
            {
                if (tier == null) { skippedTiers++; continue; }
                int ti = tier.tier_index;
                int aisleS = aisleSideOf(ti);

                var seg = tier.seg_indices ?? new List<int>();
                var vomRects = tier.vomitory_rects ?? new List<Curve>();
                var meta = tier.metadata ?? new Dictionary<string, object>();
                // An absent start_tread or end_tread stays null, which leaves that bound of the
                // vomitory tread range open.
                int? endTread = meta.TryGetValue("end_tread", out var etV) ? (int?)Convert.ToInt32(etV) : null;
                int? startTread = meta.TryGetValue("start_tread", out var stV) ? (int?)Convert.ToInt32(stV) : null;
                bool aisleOnly = meta.TryGetValue("aisle_only", out var aoV) && Convert.ToBoolean(aoV);

                // Tread j is a vomitory tread when it lies inside the inclusive range: with start
                // 2 and end 5, treads 2 to 5 are true and 1 and 6 are false.
                bool IsVomJ(int j) => (startTread == null || j >= startTread.Value) && (endTread == null || j <= endTread.Value);

                if (!ringByTier.TryGetValue(ti, out var ringTier))
                {
                    warnings.Add($"tier {ti + 1}: no matching tread-ring tier — skip.");
                    skippedTiers++;
                    continue;
                }

                var ringsAll = ringTier.seat_curves ?? new List<Curve>();
                // Ring 0 is the front edge and rings 1 and up are the treads, so at least two
                // rings are needed; nTreadsAll is the ring count minus one.
                if (ringsAll.Count < 2)
                {
                    warnings.Add($"tier {ti + 1}: {"Stand 2D"} gave fewer than 2 tread rings (no back-edge ring) — skip.");
                    skippedTiers++;
                    continue;
                }

                var pts0 = PolylinePts(ringsAll[0]);           // strictly the FRONT edge
                if (pts0 == null)
                {
                    warnings.Add($"tier {ti + 1}: tread ring 0 (the front edge) could not be read — skip.");
                    skippedTiers++;
                    continue;
                }
                int nRef = pts0.Count;
                bool isClosed = IsClosedPts(pts0);
                // Segment indices on every ring run from 0 to nSeg - 1, which is one fewer than
                // the vertex count.
                int nSeg = nRef - 1;

                double vomW = VomWidth(vomRects);
                var (treadsForThis, splitPairs) = VomSegPairs(seg, nSeg, isClosed);
                // Out-of-range indices are only counted for the warning here.
                int nOutOfRange = seg.Count(s => s < 0 || s >= nSeg);
                if (nOutOfRange > 0)
                    warnings.Add($"tier {ti + 1}: {nOutOfRange} vomitory segment index/indices fall outside the tread ring (0..{nSeg - 1}) — those vomitories are ignored. Recompute {"Vomitory"} on the same tread rings.");

                // A seat region needs a vomitory segment at each end, so fewer than two usable
                // segments leaves nothing to lay out.
                if (treadsForThis.Count < 2)
                {
                    warnings.Add($"tier {ti + 1}: vomitories<2 — cannot derive seat spans, skip.");
                    skippedTiers++;
                    continue;
                }

                // Centroid of the tier's front ring.
                var (cx, cy) = Centroid(pts0);

                // Aisle-only tiers read their axis points from the aisle_pts metadata, which is
                // null when the key is missing or is not a List<Point3d>, and get no directions.
                // Other tiers derive points from the vomitory rects, the front ring and its
                // centroid, and count failures in vomPtsFail.
                var vomPts = aisleOnly
                    ? BuildAxisPts(seg,
                        meta.TryGetValue("aisle_pts", out object apV)
                            ? apV as List<Point3d> : null, ti, warnings)
                    : BuildVomPts(seg, vomRects, pts0, cx, cy, seatDebug, ti, warnings, vomPtsFail);
                var vomDirs = aisleOnly ? new Dictionary<int, (double, double)>()
                    : BuildVomDirs(seg, vomRects, pts0);

                // Ring 1 must match ring 0 vertex for vertex, because the same segment indices are
                // used on every ring.
                List<Point3d> r1 = PolylinePts(ringsAll[1]);
                if (r1 == null || r1.Count != nRef)
                {
                    warnings.Add($"tier {ti + 1}: tread ring 1 (the reference ring) could not be read or has a different vertex count from ring 0 — skip.");
                    skippedTiers++;
                    continue;
                }

                var tmap = TypeMap(tier);
                int nTreadsAll = ringsAll.Count - 1;

                // True when at least one tread lies outside the vomitory tread range.
                bool anyPlain = Enumerable.Range(0, nTreadsAll).Any(j => !IsVomJ(j));

                // The last ring is used to count seats per region. If it cannot be read or its
                // vertex count differs, ring 1 and tread 0 stand in for it.
                List<Point3d> ringDec = PolylinePts(ringsAll[ringsAll.Count - 1]);
                int jDec = nTreadsAll - 1;
                if (ringDec == null || ringDec.Count != nRef) { ringDec = r1; jDec = 0; }
                bool decVom = IsVomJ(jDec);
                // mismatch=1 flags a top tread whose vomitory status differs from "every tread is
                // a vomitory tread".
                seatDebug.Add($"TOPVOM tier={ti} j_dec={jDec} dec_vom={(decVom ? 1 : 0)} all_vom={(!anyPlain ? 1 : 0)} mismatch={((decVom != !anyPlain) ? 1 : 0)}");

                var ringsAllPts = new List<List<Point3d>>();
                // Entry j holds tread j, which is ring j + 1; an unreadable ring leaves a null
                // entry.
                for (int j = 0; j < nTreadsAll; j++) ringsAllPts.Add(PolylinePts(ringsAll[j + 1]));

                // Wall-vs-projection diagnostic (DBG_DUMP only), one summary line per segment.
                if (dbg)
                {
                    // For each segment with a direction, compares the wall point on every ring
                    // with the vomitory point along the segment's direction components. The larger
                    // shift of the two endpoints is taken per ring, and the segment index is
                    // clamped to the ring's last segment.
                    foreach (var kv in vomDirs)
                    {
                        if (!vomPts.TryGetValue(kv.Key, out var vp)) continue;
                        double worst = 0; int worstJ = -1, triedT = 0, falledT = 0;
                        for (int j = 0; j < nTreadsAll; j++)
                        {
                            var rj = ringsAllPts[j];
                            var gr = rj == null ? null : SegGeom(rj, Math.Min(kv.Key, rj.Count - 2));
                            if (rj == null || gr == null) continue;
                            triedT++;
                            var wp = WpOnRing(vp, vomDirs, kv.Key, rj, out bool fell);
                            if (fell) falledT++;
                            double shf = Math.Max(Math.Abs((wp.Item1 - vp.Item1) * gr.Value.Item3 + (wp.Item2 - vp.Item2) * gr.Value.Item4),
                                                   Math.Abs((wp.Item3 - vp.Item3) * gr.Value.Item3 + (wp.Item4 - vp.Item4) * gr.Value.Item4));
                            if (shf > worst) { worst = shf; worstJ = j; }
                        }
                        // A line is written only when the worst shift exceeds Units.L(5.0) or when
                        // any ring used the fallback.
                        if (worst > Units.L(5.0) || falledT > 0)
                            seatDebug.Add($"VWALL tier={ti} seg={kv.Key} wall-vs-projection max shift={F(worst, "0")} at j={worstJ} fallback={falledT}/{triedT}");
                    }
                }

                // Directions are re-keyed by position from the original segments to the shifted
                // ones, with original segment k mapped to shifted segment k. Points are replaced
                // by the plan's points and the region pairs are recomputed, but only when the plan
                // moved at least one axis.
                if (mode1 == 1 && modeBPlan != null && modeBPlan.TryGetValue(ti, out var bPlan) && bPlan.shiftCount > 0)
                {
                    var newPtsMap = new Dictionary<int, (double, double)>();
                    for (int k = 0; k < treadsForThis.Count && k < bPlan.outSegs.Count; k++)
                        if (vomDirs.TryGetValue(treadsForThis[k], out var d)) newPtsMap[bPlan.outSegs[k]] = d;
                    vomDirs = newPtsMap;
                    vomPts = bPlan.outPts;
                    (treadsForThis, splitPairs) = VomSegPairs(bPlan.outSegs, nSeg, isClosed);
                    totalShifted += bPlan.shiftCount;
                    warnings.Add($"[INFO] tier {ti + 1}: Vom Shift moved {bPlan.shiftCount} vomitory axis/axes (seat layout only — rects unchanged).");
                }

                // One continuous aisle axis per vomitory segment, at the midpoint of its two
                // vomitory points (list-built: the same segment may carry two axes).
                var aisleAxes = new List<AisleAxis>();
                // The axis sits at the midpoint of the two vomitory points: points (0,0) and
                // (10,4) give an axis at (5,2), running over all treads.
                if (aisleW > 0.0)
                {
                    foreach (int segI in treadsForThis)
                        if (vomPts.TryGetValue(segI, out var vp))
                            aisleAxes.Add(new AisleAxis
                            {
                                ax = 0.5 * (vp.Item1 + vp.Item3),
                                ay = 0.5 * (vp.Item2 + vp.Item4),
                                segI = segI, jFrom = 0, jTo = nTreadsAll - 1,
                                cont = true
                            });
                }

                if (!anyPlain && !aisleOnly && aisleAxes.Count > 0)
                    warnings.Add($"[INFO] tier {ti + 1}: the vomitory spans every tread — only flank (side) aisles are generated ({aisleAxes.Count} axes).");

                // Seat regions between the vomitories; OPEN rings also get the end regions
                // before the first and after the last vomitory.
                var pairsList = splitPairs.Select(p => (p.Item1, p.Item2, true, true)).ToList();
                if (!isClosed && treadsForThis.Count >= 1)
                {
                    pairsList.Insert(0, (0, treadsForThis[0], false, true));
                    pairsList.Add((treadsForThis[treadsForThis.Count - 1], nSeg - 1, true, false));
                }
                // A region whose top ring seats more than Max Seats Per Run is split at the
                // stride picks (Aisle Split); each pick adds a non-continuous aisle axis.
                var finalRegions = new List<(int iA, int iB, (double, double, double, double)? ax0,
                    (double, double, double, double)? ax1, bool cA, bool cB, int jFrom, (int jTo, AisleAxis axA, AisleAxis axB) span)>();
                // Both sets hold indices into finalRegions and are only used for over-run
                // reporting after placement.
                var failedRegs = new HashSet<int>();
                var recoveredRegs = new HashSet<int>();
                foreach (var (iA, iB, cA, cB) in pairsList)
                {
                    (double, double, double, double)? ax0 = aisleOnly && vomPts.TryGetValue(iA, out var q0) ? q0 : null;
                    (double, double, double, double)? ax1 = aisleOnly && vomPts.TryGetValue(iB, out var q1) ? q1 : null;
                    // Counts the seats the region holds on the top ring. End aisles are requested
                    // only at ends that are not vomitory ends.
                    var (segsDec, totDec) = RegionSegs(ringDec, iA, iB, nSeg, vomW,
                        VomPtsOnRing(vomPts, vomDirs, ringDec), aisleW, aisleS, decVom,
                        cA, cB, null, null, endAisle && !cA, endAisle && !cB, false, false, null);
                    var piecesDec = StraightPieces(segsDec, r1, tmap, nSeg);
                    int decCount = SeatsBetween(piecesDec, 0.0, totDec, seatW);
                    bool splitFailed = false, relaxed = false;
                    int splitStart = -1;
                    var picks = new List<(int segI, (double, double, double, double) pt)>();
                    // A split is only tried when splitting is on, aisles are enabled and the top
                    // ring overflows: with Max Seats Per Run 20, a region of 34 seats is split and
                    // one of 20 is not.
                    if (aisleSplit && aisleW > 0 && decCount > maxBoth)
                    {
                        var segsRef = RegionSegs(r1, iA, iB, nSeg, vomW,
                            VomPtsOnRing(vomPts, vomDirs, r1), aisleW, aisleS, !anyPlain,
                            cA, cB, null, null, endAisle && !cA, endAisle && !cB, false, false, null).Item1;
                        // The last argument tests whether a segment lies inside the region,
                        // including wrap-around: region (3,7) accepts 4, 5 and 6, and region (8,2)
                        // on a closed ring accepts 9, 0 and 1.
                        var (stridePicks, landed, stride, cleanVom) = StrideSplitPicks(segsDec, totDec, segsRef, seatW, aisleW, maxBoth,
                            (pa, pb) => SeatsBetween(piecesDec, pa, pb, seatW),
                            s => iA < iB ? s > iA && s < iB : s > iA || s < iB);
                        // No pick landed, so the region stays whole and its index is recorded as
                        // failed.
                        if (landed == 0)
                        {
                            splitFailed = true;
                            if (dbg)
                                seatDebug.Add($"ASPLFAIL tier={ti} reg={finalRegions.Count} region=({iA},{iB}) nDec={decCount} tot={F(totDec, "0")} pieces={piecesDec.Count}");
                        }
                        else
                        {
                            picks = stridePicks;
                            if (dbg)
                                foreach (var (segI, pt) in stridePicks)
                                    seatDebug.Add($"AXIS tier={ti} region=({iA},{iB}) segM={segI} M=({F(pt.Item1, "0.0")},{F(pt.Item2, "0.0")}) nDec={decCount} stride={stride}/{landed}");
                            nSplitRegions += picks.Count;
                            // A split that was not clean marks all of its sub-regions as
                            // recovered, for the over-run report.
                            if (!cleanVom) relaxed = true;
                        }
                    }
                    if (picks.Count > 0)
                    {
                        // Full height starts split aisles at tread 0. Part height searches for the
                        // first tread that overflows and leaves jStart = nTreadsAll when none
                        // does.
                        int jStart = 0;
                        if (!aisleFullHeight)
                        {
                            // PartHeight: the split aisles start at the first tread whose
                            // region seats more than Max Seats Per Run.
                            jStart = nTreadsAll;
                            for (int j2 = 0; j2 < nTreadsAll; j2++)
                            {
                                var rj = ringsAllPts[j2];
                                if (rj == null || rj.Count != nRef) continue;
                                var (segsJ, totJ) = RegionSegs(rj, iA, iB, nSeg, vomW,
                                    VomPtsOnRing(vomPts, vomDirs, rj), aisleW, aisleS, IsVomJ(j2),
                                    cA, cB, null, null, endAisle && !cA, endAisle && !cB, false, false, null);
                                if (SeatsBetween(StraightPieces(segsJ, r1, tmap, nSeg), 0.0, totJ, seatW) > maxBoth)
                                { jStart = j2; break; }
                            }
                            if (dbg)
                                seatDebug.Add($"AXTD tier={ti} region=({iA},{iB}) jStart={jStart}");
                        }
                        // No tread overflows, so the region is kept whole from tread 0 to the top.
                        if (jStart >= nTreadsAll)
                        {
                            finalRegions.Add((iA, iB, ax0, ax1, cA, cB, 0, (nTreadsAll - 1, null, null)));
                        }
                        else
                        {
                            // Treads below jStart keep the unsplit region. From jStart up,
                            // sub-regions chain through the picks: picks at 5 and 9 between 2 and
                            // 12 give (2,5), (5,9) and (9,12), with each pick adding a
                            // non-continuous axis.
                            if (jStart > 0)
                                finalRegions.Add((iA, iB, ax0, ax1, cA, cB, 0, (jStart - 1, null, null)));
                            splitStart = finalRegions.Count;
                            int cur = iA;
                            (double, double, double, double)? prev = ax0;
                            bool prevCont = cA;
                            foreach (var (segI, pt) in picks)
                            {
                                finalRegions.Add((cur, segI, prev, pt, prevCont, true, jStart, (nTreadsAll - 1, null, null)));
                                aisleAxes.Add(new AisleAxis { ax = pt.Item1, ay = pt.Item2, segI = segI, jFrom = jStart, jTo = nTreadsAll - 1, cont = false });
                                cur = segI; prev = pt; prevCont = true;
                            }
                            finalRegions.Add((cur, iB, prev, ax1, prevCont, cB, jStart, (nTreadsAll - 1, null, null)));
                        }
                    }
                    else
                    {
                        // The recorded index is the position the region is about to take in
                        // finalRegions.
                        if (splitFailed) failedRegs.Add(finalRegions.Count);
                        finalRegions.Add((iA, iB, ax0, ax1, cA, cB, 0, (nTreadsAll - 1, null, null)));
                    }
                    // Marks every sub-region added since splitStart, including the last one.
                    if (relaxed && splitStart >= 0)
                        for (int td = splitStart; td < finalRegions.Count; td++)
                            recoveredRegs.Add(td);
                }

                // Section metadata is looked up by using tier_index as a list position, not by
                // matching an index field; a tier outside the list gets no rows and no wheelchair
                // row.
                var oMetaT = ti >= 0 && ti < sectionTiers.Count ? sectionTiers[ti] : null;
                var wcMeta = oMetaT?.metadata;
                int? wcRow = null;
                bool wcPlatform = false;
                // A wheelchair row is only used when wc_row parses to a non-negative integer, and
                // a platform only when wc_platform is exactly "true".
                if (wcMeta != null && wcMeta.TryGetValue("wc_row", out string wrVal)
                    && int.TryParse(wrVal, out int wrI) && wrI >= 0)
                {
                    wcRow = wrI;
                    wcPlatform = wcMeta.TryGetValue("wc_platform", out string wpVal) && wpVal == "true";
                }
                seatDebug.Add($"WCMETA tier={ti} wc_row={(wcRow.HasValue ? wcRow.ToString() : "none")} " +
                    $"platform={wcPlatform} rows={oMetaT?.rows?.Count ?? -1} metaKeys={(wcMeta != null ? string.Join("/", wcMeta.Keys) : "null")}");
                // Bundles the tier's geometry and regions with the shared output lists and
                // counters. End aisles apply only to open rings, and failed regions are watched
                // only in debug mode.
                var ctx = new SeatTierCtx
                {
                    ti = ti, front = pts0, ring1 = r1, ringDec = ringDec, ringsAll = ringsAllPts,
                    nRef = nRef, nSeg = nSeg, nTreadsAll = nTreadsAll, isClosed = isClosed,
                    endAisle = endAisle && !isClosed, tmap = tmap, vomW = vomW, vomPts = vomPts, vomDirs = vomDirs,
                    isVomJ = IsVomJ, decVom = decVom, startTread = startTread, endTread = endTread,
                    finalRegions = finalRegions, aisleAxes = aisleAxes,
                    rows = oMetaT?.rows ?? new List<Row>(), wcRow = wcRow, wcPlatform = wcPlatform,
                    wcPlatformRects = wcPlatformRects, wcPlatformTier = wcPlatformTier,
                    wcUnitRects = wcUnitRects, wcUnitTier = wcUnitTier, wcUnitCount = wcUnitCount,
                    wcW = wcW, wcD = wcD,
                    failCnt = wcFailCnt, seatW = seatW, seatD = seatDepthArg, aisleW = aisleW,
                    maxRiserStep = maxRiserStep, maxBoth = maxBoth, sMin = seatMinV, aisleS = aisleS,
                    pendingRects = pendingRects, seatTier = seatTier, seatRow = seatRow, seatPoor = seatPoor,
                    warnings = warnings, seatDebug = seatDebug, dbg = dbg,
                    aisleStepRects = aisleStepRects, aisleStepTier = aisleStepTier,
                    aisleStepRow = aisleStepRow, aisleStepSub = aisleStepSub, aisleStepN = aisleStepN,
                    watchRegs = dbg && failedRegs.Count > 0 ? failedRegs : null,
                    overRuns = new List<(int, int, int, double, double)>(),
                    clearSeatsOnAisle = true, aisleClearCnt = aisleClearCnt,
                    dropOverlapSeats = true, overlapDropCnt = overlapDropCnt
                };

                // PlaceTierCore appends seats, aisle cells and wheelchair items into the shared
                // lists, fills overRuns and tkAisle, and returns a count that is summed here.
                placedSeats += PlaceTierCore(ctx);
                // Aisle ticks are summed so they can be subtracted from the placement time in the
                // perf line.
                tAisle += ctx.tkAisle;

                placedTiers++;
                // Runs over Max Seats per Run that no aisle split could cut are reported.
                ReportSplitOverRuns(warnings, ti, maxBoth, ctx.overRuns, failedRegs, recoveredRegs,
                    "Space the vomitories wider (Vom Strides in Vomitory) or raise Max Seats Per Run.");

                // The tier's axes, including the split axes added above, are exported with their
                // tread range and continuity.
                foreach (var ax in aisleAxes)
                    outAisleAxes.Add(new SeatAisleAxis
                    {
                        tier_index = ti, ax = ax.ax, ay = ax.ay, seg_index = ax.segI,
                        j_from = ax.jFrom, j_to = ax.jTo, continuous = ax.cont
                    });
            }

            long tStage3Aisle = tAisle;
            long tPlace = Stopwatch.GetTimestamp() - tPlaceStart;
            long tOutStart = Stopwatch.GetTimestamp();

            if (aisleW <= 0)
                warnings.Add("Aisle Width is 0 — no aisle cells are generated.");
            if (aisleClearCnt[0] > 0)
                warnings.Add($"[INFO] {aisleClearCnt[0]} seat(s) removed where they overlapped an aisle step - the aisle stays clear.");
            if (overlapDropCnt[0] > 0)
                warnings.Add($"[INFO] {overlapDropCnt[0]} seat(s) removed where two seats of the same tier overlapped - the one reaching further across the axis line was dropped.");

            // Planes are derived from the same records, in the same order, as the outlines below,
            // so index i refers to one seat across planes, curves, seatTier and seatPoor.
            double halfWo0 = seatW * 0.5;
            var seatBasePlanes = pendingRects.Select(new SeatSide { aisleSideList = aisleSideList, seatW = seatW, halfWo0 = halfWo0 }.SeatPlane).ToList();
            var curves = new List<Curve>(); var unplaced = new List<Curve>(); var poorSeat = new List<Curve>();
            for (int i = 0; i < pendingRects.Count; i++)
            {
                var po = pendingRects[i];
                curves.Add(SeatCurve(po.ox, po.oy, po.oz, po.dx, po.dy, po.dz, po.side, halfWo0, seatDepthArg));
                var ring = SeatCurve(po.ox, po.oy, po.oz, po.dx, po.dy, po.dz, po.side, halfWo0, seatDepthArg);
                // Every outline goes to curves, and a second outline built from the same values
                // goes to the poor list if the seat is flagged poor and otherwise to the list
                // returned as unplaced; a seat past the end of seatPoor counts as not poor.
                if (i < seatPoor.Count && seatPoor[i]) { poorSeat.Add(ring); }
                else unplaced.Add(ring);
            }
            int poorCount = seatPoor.Count(p => p);

            // Wheelchair share of all places (seats + wheelchair units).
            int wcUnits = wcUnitCount[0];
            // Wheelchair share as a percent of all places: 6 units and 194 seats give 6 / 200 =
            // 3.00%. Degen is added as a tolerance before comparing with the target.
            int wTotal = seatBasePlanes.Count + wcUnits;
            double wcShare = wTotal > 0 ? 100.0 * wcUnits / wTotal : 0;
            if (wcRatioTarget > 0 && wcShare + Degen < wcRatioTarget)
                warnings.Add($"[HINT] Wheelchair share {F(wcShare, "0.00")}% < target {F(wcRatioTarget, "0.##")}% — adjust the target tiers with the Wheelchair Tiers toggle on {"Section Plus"}.");

            seatDebug.Add($"WCRATIO units={wcUnits} seats={seatBasePlanes.Count} ratio={wcShare:F2}% target={F(wcRatioTarget, "0.##")}% wc={F(wcW, "0")}x{F(wcD, "0")}");
            // The fail tail is added only when any failure counter is non-zero.
            string failTail = vomPtsFail[0] + wcFailCnt[0] + wcFailCnt[1] + wcFailCnt[2] > 0
                ? $" fail: vom_pts={vomPtsFail[0]} wc_band={wcFailCnt[0]} wc_unit={wcFailCnt[1]} wc_piece={wcFailCnt[2]}" : "";
            string text = $"SEAT stages 1-3 done: mode={(mode1 == 1 ? "B moved axes=" + totalShifted : "A")} tiers={placedTiers} placed/{tierList.Count} in (skipped {skippedTiers}) treads={placedSeats} seats={seatBasePlanes.Count} poor={poorCount} WC units={wcUnits} share={F(wcShare, "0.00")}% (target {F(wcRatioTarget, "0.##")}%) aisle splits={nSplitRegions} (split={(aisleSplit ? "on" : "off")}) aisle cells={aisleStepRects.Count} curves={curves.Count}{failTail} (Seat Width={F(seatW, "0")} Seat Depth={F(seatDepthArg, "0")} Max Seats Per Run={maxBoth} Min Seats Per Run={seatMinV} Max Riser Step={F(maxRiserStep, "0")})";

            // Unit outputs come from the planned axis list: the vomitory rects in Mode A, or the
            // list returned by ModeBPlan in Mode B.
            List<Curve> unitCurves = aisleAxisList.Select(m => m.rect).ToList();
            List<int> unitTher = aisleAxisList.Select(m => m.tier).ToList();
            List<double> unitYawA = aisleAxisList.Select(m => m.yaw).ToList();

            var unitStairCount = new List<int>(unitCurves.Count);
            var unitHead = new List<int>(unitCurves.Count);
            for (int i = 0; i < unitCurves.Count; i++)
            {
                // unitStairs is start_tread - 1 floored at 0 (start 4 gives 3) and unitHead is
                // end_tread. Both stay -1 when the tier is not found, either key is missing or
                // null, or a value cannot be converted.
                int tiR = i < unitTher.Count ? unitTher[i] : -1;
                VomitoryTier vt = vomitory?.tiers?.FirstOrDefault(t => t != null && t.tier_index == tiR);
                int unitStairs = -1, unitHead0 = -1;
                if (vt?.metadata != null && vt.metadata.TryGetValue("start_tread", out var soV)
                    && soV != null && vt.metadata.TryGetValue("end_tread", out var uoV) && uoV != null)
                {
                    try
                    {
                        unitStairs = Math.Max(0, Convert.ToInt32(soV) - 1);
                        unitHead0 = Convert.ToInt32(uoV);
                    }
                    catch { unitStairs = -1; unitHead0 = -1; }
                }
                unitStairCount.Add(unitStairs);
                unitHead.Add(unitHead0);
            }

            // Curves are passed as DuplicateCurve copies, so the SeatResult does not share Curve
            // instances with the lists returned alongside it; every unit gets -1 in its first
            // integer list.
            SeatResult outSeatResult = NewSeatResult(
                "STD-SEAT-001", stand2d, vomitory, sectionTiers, null,
                seatBasePlanes, seatTier, seatRow, seatPoor,
                Enumerable.Repeat(seatW, seatBasePlanes.Count).ToList(),
                Enumerable.Repeat(seatDepthArg, seatBasePlanes.Count).ToList(),
                unitCurves.Select(c => c.DuplicateCurve()).ToList(),
                unitTher, unitYawA,
                Enumerable.Repeat(-1, unitCurves.Count).ToList(), unitStairCount, unitHead,
                new List<List<int>>(), new List<Dictionary<string, object>>(),
                aisleStepRects.Select(c => c.DuplicateCurve()).ToList(), aisleStepTier, aisleStepRow, aisleStepSub, aisleStepN, outAisleAxes,
                wcPlatformRects.Select(c => c.DuplicateCurve()).ToList(), new List<int>(wcPlatformTier), wcUnitRects.Select(c => c.DuplicateCurve()).ToList(), new List<int>(wcUnitTier),
                seatW, seatDepthArg, aisleW, aisleSideList, maxBoth, seatMinV, maxRiserStep, mode1, endAisle);

            // Output-stage ticks, from the planning end of the loop to the finished SeatResult.
            long tOut = Stopwatch.GetTimestamp() - tOutStart;

            // The place figure excludes the aisle ticks, which are reported separately as aisle.
            string outPerf = $"perf_ms: plan={Ms(tStage1Plan):F0} place={Ms(tPlace - tStage3Aisle):F0} aisle={Ms(tStage3Aisle):F0} out={Ms(tOut):F0}";
            // The order must match the declared tuple: warnings in the debug slot, summary text in
            // the seatCount slot, and the perf line last.
            return (seatBasePlanes, curves, seatTier, warnings, text, seatDebug, unplaced,
                (poorSeat, unitCurves, unitTher, unitYawA, aisleStepRects, aisleStepTier, wcPlatformRects,
                 (wcPlatformTier, wcUnitRects, wcUnitTier, outSeatResult, outPerf)));
        }
    }
}
