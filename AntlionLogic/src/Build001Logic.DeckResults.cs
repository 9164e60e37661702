/*
 * Integrates each tier's wheelchair deck into its stand body and then sets seat heights from row
 * levels. ComputeDeck works on one DeckPend. It joins the deck pieces, subtracts the cutter shells
 * from the tier bodies, checks that every opening was really cut, unions the deck pieces back in
 * while probing for lost pieces, and cleans the result. It records the outcome, timings and log
 * lines on the DeckPend. ApplyDeckResults then reads the pending decks in tier order and does one
 * of two things: it swaps the tier's bodies in outBreps for the merged solids, or it emits the
 * deck pieces as overlay solids and restores the rail plates through RestoreRailPlates. Across
 * outBreps, br.stand_tier and br.stand_solid, each index describes the same body, so every edit
 * touches all three lists. PlaceSeatZ lifts each seat plane to its row height in parallel, then
 * collects the kept seats in their original order.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using Antlion.Contract;
using static Antlion.Contract.Util;
using SL = Antlion.Logic.SeatLogic;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            /// <summary>
            /// Leaves pd.merged unset on every early return, which makes ApplyDeckResults take the
            /// overlay path. The shared bodyNotes list is written only under lock(sync).
            /// </summary>
            void ComputeDeck(DeckPend pd, List<Brep> bodies)
            {
                var sw = Stopwatch.StartNew();
                var grouped = new Brep[pd.groups.Count];
                // Each iteration writes only its own slot of grouped, so the parallel join needs
                // no lock.
                Parallel.For(0, pd.groups.Count, gi => { grouped[gi] = StandCleanLogic.TryJointGroup(pd.groups[gi]); });
                var joined = new List<Brep>();
                // Keeps group order: a group that failed to join contributes its original pieces
                // and bumps nGrpFail. For example, three groups where group 1 fails with 4 pieces
                // give 1+4+1 = 6 entries.
                for (int gi = 0; gi < pd.groups.Count; gi++)
                {
                    if (grouped[gi] != null) joined.Add(grouped[gi]);
                    else { joined.AddRange(pd.groups[gi]); pd.nGrpFail++; }
                }
                pd.msPre = sw.ElapsedMilliseconds;
                int fco;
                // A tier with no front-cut entry uses 0 cut rows. The cut result becomes pd.adds,
                // which is also the piece set that the overlay fallback emits.
                joined = Build001Logic.ApplyWcDeckCuts(sr, pd.dti, joined, zOf, ringsOf, pd.wLoc, pd.dLoc,
                    frontCutOf.TryGetValue(pd.dti, out fco) ? fco : 0, slab, false);
                pd.adds = joined;
                // An empty adds list is logged later as all pieces cut away. Non-solid bodies skip
                // the booleans, and the warning then reports the opening policy.
                if (joined.Count == 0) return;
                if (!pd.bodiesSolid) return;
                sw.Restart();
                var diffInputs = pd.cutters;
                // The merged-cutter path needs exactly one probe per cutter, so that each opening
                // can be checked for leftover material afterwards.
                bool multiCut = pd.probeOk && pd.cutters.Count > 1 && pd.probes.Count == pd.cutters.Count;
                if (multiCut)
                {
                    var merged = new Brep();
                    bool allOk = true;
                    // Appends every cutter into one multi-shell Brep. If any append throws, the
                    // merge is abandoned and the separate cutters are used instead.
                    foreach (var ck in pd.cutters) { try { merged.Append(ck); } catch { allOk = false; break; } }
                    if (allOk && merged.IsValid) diffInputs = new List<Brep> { merged };
                    else
                    {
                        multiCut = false;
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 다중 셸 커터 합치기 실패 — 개별 커터로 폴백");
                    }
                }
                Brep[] diff = null;
                try { diff = Brep.CreateBooleanDifference(bodies, diffInputs, Build001Logic.JoinTol); } catch { }
                // ReferenceEquals tells the merged single-item list apart from pd.cutters, so this
                // retry only happens after the merged difference failed.
                if ((diff == null || diff.Length == 0) && !ReferenceEquals(diffInputs, pd.cutters))
                {
                    // Multi-shell cutter merge succeeded but the combined difference failed:
                    // retry the original single-cutter batch boolean.
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 다중 셸 차집합 실패 — 개별 커터 배치 재시도");
                    try { diff = Brep.CreateBooleanDifference(bodies, pd.cutters, Build001Logic.JoinTol); } catch { }
                }
                // Runs whenever the merged cutter was used, including when the batch retry above
                // produced diff, because multiCut stays true in that case.
                if (multiCut && diff != null && diff.Length != 0)
                {
                    bool partial = false;
                    foreach (var P in pd.probes)
                    {
                        // Casts a vertical line through each probe, 100 units beyond the deck band
                        // on both sides. Any hit inside [zLo, zHi] means solid material still
                        // fills that opening.
                        double px = P.Item1, py = P.Item2;
                        var vl = new LineCurve(new Point3d(px, py, pd.zLo - Units.L(100)),
                                               new Point3d(px, py, pd.zHi + Units.L(100)));
                        foreach (var b in diff)
                        {
                            try
                            {
                                Point3d[] ip;
                                Curve[] overlap;
                                if (Intersection.CurveBrep(vl, b, SeatLogic.Tol, out overlap, out ip) && ip != null
                                    && ip.Any(q => q.Z >= pd.zLo && q.Z <= pd.zHi))
                                { partial = true; break; }
                            }
                            catch { }
                        }
                        if (partial) break;
                    }
                    if (partial)
                    {
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 부분 절단 감지 — 커터별 순차 재절단 복구");
                        pd.wLoc.Add("[INFO] tier " + (pd.dti + 1) + " wheelchair deck partial boolean cut detected — sequential per-cutter recovery applied.");
                        var cur = diff.ToList();
                        // Reapplies the cutters one at a time to the current pieces. A cutter
                        // whose difference fails or comes back empty leaves the set unchanged.
                        foreach (var ck in pd.cutters)
                        {
                            Brep[] r = null;
                            try { r = Brep.CreateBooleanDifference(cur, new[] { ck }, Build001Logic.JoinTol); } catch { }
                            if (r != null && r.Length != 0) cur = r.ToList();
                        }
                        diff = cur.ToArray();
                    }
                }
                // Still empty: repeats the plain batch difference against the original bodies once
                // more.
                if (diff == null || diff.Length == 0)
                {
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 차집합 실패 — 1회 재시도");
                    try { diff = Brep.CreateBooleanDifference(bodies, pd.cutters, Build001Logic.JoinTol); } catch { }
                }
                if (diff == null || diff.Length == 0)
                {
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 일괄 차집합 실패 — 커터별 순차 폴백");
                    // Per-cutter fallback starting from the bodies. If every cutter fails, cur
                    // stays the same reference as bodies, diff is not replaced, and the method
                    // returns below.
                    var cur = bodies; int fail = 0;
                    foreach (var ck in pd.cutters)
                    {
                        Brep[] r = null;
                        try { r = Brep.CreateBooleanDifference(cur, new[] { ck }, Build001Logic.JoinTol); } catch { }
                        if (r != null && r.Length != 0) cur = r.ToList(); else fail++;
                    }
                    if (!ReferenceEquals(cur, bodies)) diff = cur.ToArray();
                    if (fail > 0) pd.dLoc.Add("WCDECK[" + pd.dti + "] 순차 실패 커터=" + fail + "/" + pd.cutters.Count
                        + " (개구 공백 위 조각 실패는 무해)");
                }
                pd.msDiff = sw.ElapsedMilliseconds;
                if (diff == null || diff.Length == 0) return;
                pd.nDiffPieces = diff.Length;
                sw.Restart();
                Brep[] u = null;
                int nu = 0;
                var multi = new Brep();
                // A multi-shell union input is built only when there is more than one deck piece;
                // a single piece goes through the per-piece list.
                bool multiOk = joined.Count > 1;
                if (multiOk) foreach (var ak in joined) { try { multi.Append(ak); } catch { multiOk = false; break; } }
                var addProbes = new List<Point3d>();
                foreach (var ak in joined)
                {
                    // Pieces with no inside point get no probe, so their loss cannot be detected;
                    // the log line below counts them.
                    var pi = Build001Logic.DeckInsidePoint(ak);
                    if (pi != null) addProbes.Add(pi.Value);
                }
                if (addProbes.Count < joined.Count)
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 합집합 검증 프로브 없음 " + (joined.Count - addProbes.Count) + "/" + joined.Count
                        + " — 그 조각의 소실은 못 잡는다");
                // Counts probes that lie in none of the result Breps. For example, 3 probes with
                // one outside every piece gives 1.
                Func<Brep[], int> lost = r => addProbes.Count(P => r.All(b => !SL.SealContainsPoint(b, P)));
                if (multiOk && multi.IsValid)
                {
                    var feed = diff.ToList(); feed.Add(multi); nu = feed.Count;
                    try { u = Brep.CreateBooleanUnion(feed, Build001Logic.Tol); } catch { }
                    // A union counts only if it returns fewer pieces than it was fed, which proves
                    // at least one merge happened. For example, 3 diff pieces plus the multi shell
                    // feed 4; a 4-piece result is discarded.
                    if (u != null && (u.Length == 0 || u.Length >= nu)) u = null;
                    if (u != null)
                    {
                        int lm = lost(u);
                        if (lm > 0)
                        {
                            pd.dLoc.Add("WCDECK[" + pd.dti + "] 다중 셸 합집합이 데크 " + lm + "/" + addProbes.Count
                                + " 를 잃음 — 개별 리스트 폴백");
                            pd.nLostMulti = lm;
                            u = null;
                        }
                    }
                    if (u == null)
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 다중 셸 합집합 실패 — 개별 리스트 폴백");
                }
                if (u == null)
                {
                    // Falls back to feeding diff plus every deck piece as a separate Brep; nu
                    // tracks this feed's size for the success test.
                    var feed = diff.ToList(); feed.AddRange(joined); nu = feed.Count;
                    try { u = Brep.CreateBooleanUnion(feed, Build001Logic.Tol); } catch { }
                    // The retry repeats the identical union call once.
                    if (u == null || u.Length == 0 || u.Length >= nu)
                    {
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 합집합 실패 — 1회 재시도");
                        try { u = Brep.CreateBooleanUnion(feed, Build001Logic.Tol); } catch { }
                    }
                }
                // A union that looks successful can still have dropped a deck piece, so the probes
                // are checked again before the result is accepted.
                if (u != null && u.Length != 0 && u.Length < nu && lost(u) > 0)
                {
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 개별 리스트 합집합이 데크 " + lost(u) + "/" + addProbes.Count + " 를 잃음 — 조각별 순차 합집합");
                    var cur = diff.ToList();
                    foreach (var ak in joined)
                    {
                        // Unions one deck piece at a time into the running set. A piece whose
                        // union fails or merges nothing is left out of cur, and the loss check
                        // after the loop catches that.
                        var one = new List<Brep>(cur) { ak };
                        Brep[] r = null;
                        try { r = Brep.CreateBooleanUnion(one, Build001Logic.Tol); } catch { }
                        if (r != null && r.Length != 0 && r.Length < one.Count) cur = r.ToList();
                    }
                    u = cur.ToArray(); nu = int.MaxValue;
                    int lm = lost(u);
                    if (lm > 0)
                    {
                        pd.nLostDeck = lm;
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 순차 합집합 뒤에도 데크 " + lm + "/" + addProbes.Count + " 없음 — 채택 안 함(오버레이 폴백)");
                        u = null;
                    }
                }
                pd.msUnion = sw.ElapsedMilliseconds;
                // Only a non-empty union with fewer pieces than its feed is stored; otherwise
                // pd.merged is not assigned here.
                if (u != null && u.Length != 0 && u.Length < nu)
                    pd.merged = u.ToList();
                if (pd.merged != null)
                {
                    var swc = Stopwatch.StartNew();
                    string cbNote, cbOut;
                    int cbOrig, cbSpan;
                    // CleanBreps returns replacements aligned by index with pd.merged. A null
                    // entry keeps the original Brep.
                    var cbRes = StandCleanLogic.CleanBreps(pd.merged, out cbOrig, out cbSpan, out cbOut);
                    var cbRepl = cbRes.Item1;
                    cbNote = cbRes.Item2;
                    if (cbOrig > 0 || cbSpan > 0)
                        lock (sync) { bodyNotes.Add("t" + pd.dti + " deck-clean used_orig=" + cbOrig + " span_fallback=" + cbSpan); }
                    for (int cbi = 0; cbi < pd.merged.Count; cbi++) if (cbRepl[cbi] != null) pd.merged[cbi] = cbRepl[cbi];
                    pd.msCleanCb = swc.ElapsedMilliseconds;
                    int mNet = 0, mRev = 0;
                    for (int i = 0; i < pd.merged.Count; i++)
                    {
                        int d; bool rv;
                        // Per Brep, d adds to the merged-face total and rv counts the Breps where
                        // the coplanar merge was reverted.
                        pd.merged[i] = Build001Logic.MergeCoplanarGuarded(pd.merged[i], Build001Logic.JoinTol, out d, out rv);
                        mNet += d; if (rv) mRev++;
                    }
                    pd.msClean = swc.ElapsedMilliseconds;
                    // Newlines are flattened and the note is cut to 70 characters so the debug
                    // entry stays one short line.
                    var cbSafe = cbNote.Replace("\n", " ");
                    pd.dLoc.Add("WCDECK[" + pd.dti + "] 면정리 merge=-" + mNet + (mRev > 0 ? "(reverted " + mRev + ")" : "")
                        + " " + swc.ElapsedMilliseconds + "ms " + "clean="
                        + (cbSafe.Length > 70 ? cbSafe.Substring(0, 70) : cbSafe));
                    // One non-solid piece rejects the whole replacement, because a swapped-in open
                    // Brep would leave the tier body unclosed.
                    int openM = pd.merged.Count(b => !b.IsSolid);
                    if (openM > 0)
                    {
                        pd.nOpenMerged = openM;
                        pd.dLoc.Add("WCDECK[" + pd.dti + "] 치환 결과 비솔리드 " + openM + "/" + pd.merged.Count + " — 채택 안 함(오버레이 폴백)");
                        pd.merged = null;
                    }
                }
            }

            /// <summary>
            /// Consumes the pending decks sorted by tier, so warnings, debug lines and output order
            /// are the same from run to run. It also adds each deck's timings and counters to the
            /// run totals.
            /// </summary>
            void ApplyDeckResults(List<DeckPend> deckPend)
            {
                // Setting the variable to exactly "1" forces the overlay path even when a merged
                // replacement exists.
                bool fallback = Environment.GetEnvironmentVariable("ANTLION_WC_DECK_FALLBACK") == "1";
                foreach (var pd in deckPend.OrderBy(p => p.dti))
                {
                    warnings.AddRange(pd.wLoc);
                    dbg.AddRange(pd.dLoc);
                    nDeckLostMulti += pd.nLostMulti;
                    msDeckBuild += pd.msBuild; msDeckPre += pd.msPre; msDeckDiff += pd.msDiff;
                    msDeckUnion += pd.msUnion; msDeckClean += pd.msClean; msDeckCleanCb += pd.msCleanCb;
                    if (pd.nRiserFail > 0)
                        warnings.Add("tier " + (pd.dti + 1) + " " + pd.nRiserFail
                            + " wheelchair deck panel(s) failed to extrude - the deck is left open on those edges.");
                    var tSfx = " DECK-TIME build=" + pd.msBuild + " pre=" + pd.msPre + "(grp_fail=" + pd.nGrpFail + ")" + " diff=" + pd.msDiff + " union=" + pd.msUnion + "ms";
                    if (pd.adds == null || pd.adds.Count == 0)
                        dbg.Add("WCDECK[" + pd.dti + "] all pieces cut away — skipped");
                    else if (pd.merged != null && !fallback)
                    {
                        var rm = new List<int>();
                        // Collects every index of this tier, then removes them in descending order
                        // so that earlier removals do not shift the indices still to be removed.
                        for (int i = 0; i < outBreps.Count; i++) if (br.stand_tier[i] == pd.dti) rm.Add(i);
                        foreach (var x in rm.OrderByDescending(v => v)) { outBreps.RemoveAt(x); br.stand_tier.RemoveAt(x); br.stand_solid.RemoveAt(x); }
                        // The merged solids are appended at the end, and the tier and solidity
                        // lists are extended in step with them.
                        foreach (var b in pd.merged)
                        {
                            outBreps.Add(b);
                            br.stand_tier.Add(pd.dti);
                            br.stand_solid.Add(b.IsSolid);
                        }
                        nDeckUnionOk++;
                        dbg.Add("WCDECK[" + pd.dti + "] mode=INTEGRAL(치환) pieces=" + pd.pieceCnt + " adds=" + pd.adds.Count
                            + " diff=" + pd.nDiffPieces + " union=OK" + " breps=" + pd.merged.Count
                            + " riser_fail=" + pd.nRiserFail + tSfx);
                    }
                    else
                    {
                        nDeckUnionFail++;
                        // Overlay path: each deck piece is stored with its tier in the
                        // wcDecks/wcDeckTier pair.
                        foreach (var b in pd.adds) { wcDecks.Add(b); wcDeckTier.Add(pd.dti); }
                        string rp = RestoreRailPlates(pd.dti);
                        // RestoreRailPlates returns "" when the tier has no plate entry, "unknown"
                        // for a null list, "none" for an empty list, otherwise "merged n" or
                        // "apart n". Only the first two choose the floating-top-row wording.
                        var rp2 = rp == "none" || rp == "unknown" ? " (overlay fallback; the riser slab between the top two rows under the deck could not be put back — the top row may float there, see debug)." : " (overlay fallback, body kept stepped).";
                        // Picks the reason in priority order: the debug switch, then lost deck
                        // pieces, then open merged pieces, then a failed or skipped boolean.
                        warnings.Add("tier " + (pd.dti + 1) + " wheelchair integral deck"
                            + (fallback && pd.merged != null ? " replace skipped by the debug switch"
                               : pd.nLostDeck > 0 ? (": " + pd.nLostDeck + " deck piece(s) would not join the body")
                               : pd.nOpenMerged > 0 ? (": joining the deck into the body would leave " + pd.nOpenMerged + " piece(s) not closed")
                               : (" replace " + (pd.bodiesSolid ? "boolean failed" : "skipped (body not solid — opening policy)")))
                            + " — plate/riser emitted as separate solids" + rp2);
                        // No rail-plate note is written when the tier had no plate entry.
                        if (rp.Length > 0) lock (sync) { bodyNotes.Add("t" + pd.dti + " wc-fallback rail-plate=" + rp + (fallback ? " (forced)" : "")); }
                        dbg.Add("WCDECK[" + pd.dti + "] mode=INTEGRAL(치환) pieces=" + pd.pieceCnt + " adds=" + pd.adds.Count
                            + " diff=" + pd.nDiffPieces + " union=FAIL" + " bodiesSolid=" + pd.bodiesSolid
                            + " open=" + pd.nOpenMerged + " rail_plate=" + (rp.Length > 0 ? rp : "n/a") + (fallback ? " forced" : "") + tSfx);
                    }
                }
            }

            /// <summary>
            /// Tries to union the tier's stand bodies with its rail plates and replace them in
            /// outBreps. If it cannot, the plates are appended as separate solids. The returned
            /// string reports which happened.
            /// </summary>
            string RestoreRailPlates(int dti)
            {
                List<Brep> plates;
                if (!railPlatesOf.TryGetValue(dti, out plates)) return "";
                if (plates == null) return "unknown";
                if (plates.Count == 0) return "none";
                var idx = new List<int>();
                // Bounded by both lists so that a shorter stand_tier list cannot raise an index
                // error.
                for (int i = 0; i < outBreps.Count && i < br.stand_tier.Count; i++)
                    if (br.stand_tier[i] == dti) idx.Add(i);
                var feed = idx.Select(bi => outBreps[bi]).ToList();
                int nBody = feed.Count;
                feed.AddRange(plates);
                Brep[] u = null;
                // With no tier bodies, no union is attempted and the plates go out separately.
                if (nBody > 0) { try { u = Brep.CreateBooleanUnion(feed, Build001Logic.Tol); } catch { } }
                // Example: 2 bodies plus 3 plates make a feed of 5; a 2-piece result counts as
                // merged, while a 5-piece result does not.
                bool merged = u != null && u.Length != 0 && u.Length < feed.Count;
                if (merged)
                {
                    // Liveness gate: "u.Length < feed.Count" alone is not proof the plates
                    // survived — every plate must still sit inside the merged solid,
                    // otherwise emit separately.
                    foreach (var pb in plates)
                    {
                        Point3d pIn; bool have = false, inside = false;
                        var pInN = Build001Logic.DeckInsidePoint(pb);
                        if (pInN != null) { pIn = pInN.Value; have = true; }
                        else pIn = Point3d.Unset;
                        // A plate without an inside point cannot be tested, so it does not block
                        // the merge.
                        if (!have) continue;
                        foreach (var ub in u)
                        {
                            // Only a closed output can answer an inside test, so open Breps are
                            // never accepted as containing the plate.
                            try { if (ub.IsSolid && ub.IsPointInside(pIn, SeatLogic.Tol, false)) { inside = true; break; } }
                            catch { }
                        }
                        if (!inside) { merged = false; break; }
                    }
                }
                if (merged)
                {
                    // Descending removal keeps the remaining indices valid. The union results are
                    // appended after a guarded coplanar merge, and its counts are discarded.
                    foreach (var i in idx.OrderByDescending(v => v)) { outBreps.RemoveAt(i); br.stand_tier.RemoveAt(i); br.stand_solid.RemoveAt(i); }
                    foreach (var b in u)
                    {
                        var mm = Build001Logic.MergeCoplanarGuarded(b, Build001Logic.JoinTol, out int dd, out bool rr);
                        outBreps.Add(mm);
                        br.stand_tier.Add(dti);
                        br.stand_solid.Add(mm.IsSolid);
                    }
                    return "merged " + plates.Count;
                }
                // Not merged: the tier bodies stay in place and each plate is appended with its
                // own tier and solidity entries.
                foreach (var b in plates) { outBreps.Add(b); br.stand_tier.Add(dti); br.stand_solid.Add(b.IsSolid); }
                return "apart " + plates.Count;
            }

            /// <summary>
            /// Sets each seat plane's height from its tier's row levels and writes the kept seats
            /// with their row, width and depth into br. Seats are placed in parallel and collected
            /// in order afterwards.
            /// </summary>
            void PlaceSeatZ()
            {
                sw.Restart();
                // Null metadata becomes an empty dictionary, so MetaD falls back to the seat-size
                // defaults.
                meta = (Dictionary<string, object>)sr.metadata ?? new Dictionary<string, object>();
                double seatW = Cut001Logic.MetaD(meta, "seat_width", SeatLogic.SeatWidthDefault);
                double seatD = Cut001Logic.MetaD(meta, "seat_depth", SeatLogic.SeatDepthDefault);
                nSeat = sr.seat_planes.Count;
                var seatArr = new Plane[nSeat];
                var seatTierArr = new int[nSeat];
                var seatKeep = new bool[nSeat];
                var seatRowArr = new int[nSeat];      // per original seat index
                var seatWArr = new double[nSeat];     // per placed seat
                var seatDArr = new double[nSeat];
                // Each iteration writes only slot i of the arrays. Shared counters use
                // Interlocked, and jsrdByTier is updated under its own lock.
                Parallel.For(0, nSeat, i =>
                {
                    var pl = sr.seat_planes[i];
                    int tIdx = i < sr.seat_tier.Count ? sr.seat_tier[i] : -1;
                    // Seats with no tier, a tier that is switched off, or a tier without rings
                    // keep seatKeep false and are dropped from the output.
                    if (tIdx < 0 || !TierOn(tIdx) || !ringsOf.ContainsKey(tIdx)) return;
                    var rings = ringsOf[tIdx];
                    var Z = zOf[tIdx];
                    // Valid row indices are 0..n-1, capped by both the level count and the ring
                    // intervals. For example, 10 rings and 12 levels give n = 9.
                    int n = Math.Min(Z.Count, rings.Count - 1);
                    double w = SeatLogic.SeatW(sr, i, seatW), d = SeatLogic.SeatD(sr, i, seatD);
                    // Seat centre is the origin plus half the width along the X axis and half the
                    // depth along the Y axis. For example, origin (0,0), axes (1,0) and (0,1),
                    // w=500, d=800 give (250,400).
                    double cx = pl.Origin.X + pl.XAxis.X * w * 0.5 + pl.YAxis.X * d * 0.5;
                    double cy = pl.Origin.Y + pl.XAxis.Y * w * 0.5 + pl.YAxis.Y * d * 0.5;
                    seatWArr[i] = w; seatDArr[i] = d;
                    // JSRD-anchored seat row (absolute floor-datum row from the seat data,
                    // never derived from the front-capped stand body). Index = absolute row
                    // minus the front-cut rows this tier's body discarded. Out-of-range /
                    // missing SRD falls back to the nearest-ring inversion.
                    int jr = i < sr.seat_row.Count ? sr.seat_row[i] : -1;
                    int jFco; int jFront = frontCutOf.TryGetValue(tIdx, out jFco) ? jFco : 0;
                    int jIdx = jr >= 0 ? jr - jFront : -1;
                    // Example: jr=7 with 2 front-cut rows gives jIdx=5. If n=4, index 5 is out of
                    // range, so the row falls back to the nearest ring minus one, clamped into [0,
                    // n-1].
                    int ri = jIdx >= 0 && jIdx < n ? jIdx
                        : Math.Max(0, Math.Min(Build001Logic.NearestRing(rings, cx, cy) - 1, n - 1));
                    // Exactly one of the three counters goes up for each placed seat, so together
                    // they add up to nSeatZ.
                    if (jr < 0) System.Threading.Interlocked.Increment(ref nSeatRowFallback);
                    else if (jIdx >= 0 && jIdx < n) System.Threading.Interlocked.Increment(ref nJsrdPass);
                    else System.Threading.Interlocked.Increment(ref nJsrdOutOfRange);
                    if (jr >= 0)
                    {
                        int cur;
                        // Lock-free minimum and maximum: each loop retries the compare-exchange
                        // only while jr still improves the value it last read.
                        do { cur = jsrdMin; } while (jr < cur && System.Threading.Interlocked.CompareExchange(ref jsrdMin, jr, cur) != cur);
                        do { cur = jsrdMax; } while (jr > cur && System.Threading.Interlocked.CompareExchange(ref jsrdMax, jr, cur) != cur);
                        // Records the highest absolute seat row seen for each tier.
                        lock (jsrdByTier) jsrdByTier[tIdx] = Math.Max(jsrdByTier.TryGetValue(tIdx, out var jm) ? jm : 0, jr);
                    }
                    var np = pl;
                    // Only the origin's Z changes; X, Y and the axes of the seat plane are kept.
                    np.Origin = new Point3d(pl.Origin.X, pl.Origin.Y, Z[ri]);
                    seatArr[i] = np;
                    seatTierArr[i] = tIdx;
                    seatRowArr[i] = ri;
                    seatKeep[i] = true;
                    System.Threading.Interlocked.Increment(ref nSeatZ);
                });
                var keepRow = new List<int>(); var keepW = new List<double>(); var keepD = new List<double>();
                // A sequential pass in index order keeps the seats in their original order and
                // keeps all five output lists aligned by index.
                for (int i = 0; i < nSeat; i++) if (seatKeep[i]) { outSeatPlanes.Add(seatArr[i]); outSeatTier.Add(seatTierArr[i]); keepRow.Add(seatRowArr[i]); keepW.Add(seatWArr[i]); keepD.Add(seatDArr[i]); }
                br.seat_planes3d = outSeatPlanes;
                br.seat_tier = outSeatTier;
                br.seat_row = keepRow;
                br.seat_w = keepW;
                br.seat_d = keepD;
                if (nSeatRowFallback > 0)
                    dbg.Add("SEATROW fallback=" + nSeatRowFallback + "/" + nSeat + " (SRD seat_row 미운반 — 최근접 링 역산)");
                dbg.Add("SEATROW pass=" + nJsrdPass + " nearest=" + nJsrdOutOfRange + " nosrd=" + nSeatRowFallback
                    + " jsrd=[" + (jsrdMin == int.MaxValue ? -1 : jsrdMin) + ".." + (jsrdMax == int.MinValue ? -1 : jsrdMax) + "]");
                msSeats = sw.ElapsedMilliseconds;
            }
        }
    }
}
