/*
 * Turns one tier's custom step rectangles into aisle axes, reports what was rejected, keeps custom
 * wheelchair rectangles, then judges seats and emits aisle geometry. ExtractCells fills the cells
 * list and the miss counters; AssignChains groups those cells into axes and appends the new ones
 * to userAxes; ReportSteps turns the counters into warnings; JudgeTier hands userAxes to seat
 * judging and the aisle emitter. SupplementMode1 adds one automatic axis only when userAxes is
 * still empty. Timestamps chain across methods: ExtractCells sets tkE3, AssignChains measures from
 * it and sets tkE5, and ExtractWcs measures from tkE5.
 */
using System.Diagnostics;
using Rhino.DocObjects;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic;

public partial class Seat002Logic
{
    private sealed partial class Seat2Run
    {
        /// <summary>
        /// Each step curve becomes a quad whose corners are tested against every anchor ring. A
        /// ring counts as crossed when its closest point to the quad center lies inside the quad.
        /// The crossed rings give the cell's tread range, a center-band lookup is the fallback, and
        /// the cell's arc position is read on the pass-1 ring geo1.
        /// </summary>
        private void ExtractCells()
        {
            // -------- pass 1: step cells ---------------------------------
            tkE3 = Stopwatch.GetTimestamp();
            // The time since tkE2 is booked as step time, and tkE3 becomes the start of the cell
            // pass.
            tkStepSum += tkE3 - tkE2;

            // Counters are reset on every call, so ReportSteps reports this tier only.
            nRectParse = nRectMiss = nRectPick = nRectVomClash = 0;
            aisleQuadsT = new List<List<(double x, double y)>>();
            // With lo at MaxValue, ReportSteps prints "n/a" when no miss distance was recorded.
            rectMissLo = double.MaxValue; rectMissHi = 0;
            // Slot 7 (seatLen) holds the x of the closest point on geo1, and slot 8 (top) holds
            // that point's y and its segment. AssignChains reads them as a new axis's ax, ay and
            // segI.
            cells = new List<(List<(double x, double y)> pts, double ax, double ay, int jFrom, int jTo, double arcA, double seatLen, (double e, int j) top)>();
            foreach (var z in tZeros)
            {
                (List<(double x, double y)> pts, double cx, double cy)? q = RectQuad(z, StepBendMergeDeg);
                // A curve that RectQuad cannot turn into a quad is counted as a parse failure.
                if (q == null) { nRectParse++; continue; }
                var treads = new List<int>();
                int cj = -1;
                double bestD = double.MaxValue, bestSx = 0, bestSy = 0;
                // The loop runs from 0 to nTreadsAll inclusive. If the quad crosses rings 3, 4 and
                // 5, treads becomes {3,4,5}, and the code below gives jA=3 and jB=4, the treads
                // lying between the crossed rings.
                for (int jj = 0; jj <= nTreadsAll; jj++)
                {
                    var gj = AnchorGeo(jj);
                    // Rings whose point count differs from nRef are skipped, so segment indices
                    // stay comparable across rings.
                    if (gj == null || gj.pts.Count != nRef) continue;
                    (double x, double y, int seg, double D)? dfq = gj.Closest(q.Value.cx, q.Value.cy);
                    if (dfq == null) continue;
                    // The nearest ring overall is tracked for the center-band fallback and for the
                    // miss distance.
                    if (dfq.Value.D < bestD) { cj = jj; bestD = dfq.Value.D; bestSx = dfq.Value.x; bestSy = dfq.Value.y; }
                    if (PointInQuad(q.Value.pts, dfq.Value.x, dfq.Value.y)) treads.Add(jj);
                }
                // This fallback is used when no ring point lands inside the quad; a negative
                // result means no band was found.
                int cc = CenterBandNear(cj, bestD, bestSx, bestSy, geoFront, geoAll, nRef, q.Value.cx, q.Value.cy);
                // No crossed ring and no band means the cell is counted as a miss, with its
                // nearest-ring distance.
                if (treads.Count == 0 && cc < 0) { RectMiss(bestD); continue; }
                (double x, double y, int seg, double D)? fq = geo1.Closest(q.Value.cx, q.Value.cy);
                if (fq == null) { nRectPick++; continue; }
                int segj = fq.Value.seg;
                // a step cell on a vomitory segment is kept as drawn
                if (vomIdx.Contains(segj)) { nRectVomClash++; aisleQuadsT.Add(q.Value.pts); }
                int jA = -1, jB = -1;
                if (treads.Count >= 2)
                {
                    // jA is clamped to 0..nTreadsAll-1, and jB is kept at or above jA.
                    jA = Math.Max(0, Math.Min(treads.Min(), nTreadsAll - 1));
                    jB = Math.Max(jA, Math.Min(treads.Max() - 1, nTreadsAll - 1));
                }
                else if (cc >= 0) { jA = jB = cc; if (dbgOn) seatDebug.Add($"AEXT tier={ti} center-band j={cc}"); }
                else { RectMiss(bestD); continue; }
                double arcA = ArcOn1(q.Value.cx, q.Value.cy);
                // A negative arc means the center could not be placed on the pass-1 ring.
                if (arcA < 0) { nRectPick++; continue; }
                cells.Add((q.Value.pts, q.Value.cx, q.Value.cy, jA, jB, arcA, fq.Value.x, (fq.Value.y, segj)));
                // span past 1.5 x aisle sideways = a diagonal/mitered aisle that
                // must be drawn one lateral cell per tread; diagnostic only
                double arLo = double.MaxValue, arHi = double.MinValue;
                foreach (var (cqx, cqy) in q.Value.pts)
                {
                    double ar = ArcOn1(cqx, cqy);
                    // If any corner cannot be placed on the ring, the sideways-width check for
                    // this cell is abandoned.
                    if (ar < 0) { arLo = double.MaxValue; break; }
                    if (ar < arLo) arLo = ar;
                    if (ar > arHi) arHi = ar;
                }
                if (arLo != double.MaxValue)
                {
                    double wAr = arHi - arLo;
                    // On a closed ring the shorter way round is used: with a ring of length 100
                    // and corner arcs 2 and 97, the raw width 95 becomes 5.
                    if (isClosed && cum1[nSeg] > wAr) wAr = Math.Min(wAr, cum1[nSeg] - wAr);
                    double aisleWk = aisleW > 0 ? aisleW : seatW;
                    // Only the first four segments are listed in the hint, while nDiag keeps
                    // counting.
                    if (wAr > aisleWk * 1.5) { nDiag++; if (diagSegs.Count < 4) diagSegs.Add(segj); }
                }
            }
        }


        /// <summary>
        /// Cells are merged into aisle axes. Every cell either joins the nearest existing chain
        /// whose recorded arc lies close enough on a covered or adjacent tread, or it starts a new
        /// axis. For each tread the cell covers, its corners are projected onto the ring segment
        /// there, and the two extreme corners become that tread's extent.
        /// </summary>
        private void AssignChains()
        {
            // -------- pass 1b: chains along the rings -------------------
            // chain = cells matched across adjacent treads; each tread keeps
            // the cell's projected extent, so the aisle follows the drawing
            tkE4 = Stopwatch.GetTimestamp();
            // The time since tkE3 is booked as cell time.
            tkCellSum += tkE4 - tkE3;
            double ringLen = cum1[nSeg];
            // arc distance along the ring (wraps on a closed ring)
            double ADist(double a, double by)
            {
                double dd = Math.Abs(a - by);
                // The wrap is applied only when the ring is longer than the raw distance, which
                // keeps the result non-negative.
                if (isClosed && ringLen > dd) dd = Math.Min(dd, ringLen - dd);
                return dd;
            }
            // pair tolerance: 0.75 x aisle width on a shared tread, 1.5 x on
            // a neighbor tread
            double pairTol = (aisleW > 0 ? aisleW : seatW) * 0.75;
            double neighTol = (aisleW > 0 ? aisleW : seatW) * 1.5;
            // existing axes seed the chains with their center arc on each
            // covered tread
            var tierAisles = new List<(SeatLogic.AisleAxis ax, Dictionary<int, double> loc, bool added)>();
            foreach (var h in userAxes)
            {
                var mp = new Dictionary<int, double>();
                double arcH = ArcOn1(h.ax, h.ay);   // center arc at the pass-1 ring
                // Every tread in the axis's range is seeded with the same center arc. An axis
                // whose center falls off the ring gets an empty map and can never attract cells.
                if (arcH >= 0) for (int jj = h.jFrom; jj <= h.jTo; jj++) mp[jj] = arcH;
                // added=false marks axes already in userAxes, so they are not appended again at
                // the end.
                tierAisles.Add((h, mp, false));
            }

            // Ordering by lowest tread and then by arc makes chains grow upward, so that pairing
            // does not depend on input order.
            foreach (var c in cells.OrderBy(c => c.jFrom).ThenBy(c => c.arcA))
            {
                int best = -1;
                double bestD = double.MaxValue;
                for (int k = 0; k < tierAisles.Count; k++)
                    foreach (var kv in tierAisles[k].loc)
                    {
                        double tol = kv.Key >= c.jFrom && kv.Key <= c.jTo ? pairTol
                            : (kv.Key == c.jFrom - 1 || kv.Key == c.jTo + 1 ? neighTol : -1);
                        if (tol < 0) continue;
                        double d = ADist(c.arcA, kv.Value);
                        // On equal distances the chain found first keeps the cell.
                        if (d <= tol && d < bestD) { bestD = d; best = k; }
                    }
                SeatLogic.AisleAxis ka;
                if (best >= 0) ka = tierAisles[best].ax;
                else { ka = new SeatLogic.AisleAxis { ax = c.Item7, ay = c.Item8.Item1, segI = c.Item8.Item2, jFrom = c.jFrom, jTo = c.jTo, cont = false }; tierAisles.Add((ka, new Dictionary<int, double>(), true)); best = tierAisles.Count - 1; }
                for (int j = c.jFrom; j <= c.jTo; j++)
                {
                    // densified ring at this tread when available (cell
                    // PROJECTION), else the pass-1 ring
                    var ga = (j >= 0 && j < geoAll.Length && geoAll[j] != null && geoAll[j].pts.Count == nRef) ? geoAll[j] : geo1;
                    (double x, double y, int seg, double D)? fa = ga.Closest(c.ax, c.ay);
                    if (fa == null) continue;
                    int svi = fa.Value.seg;
                    (double x, double y, double ux, double uy, double hl)? gsg = ga.Seg(svi);
                    if (gsg == null) continue;
                    // P0 gives a point's signed distance along the segment direction, measured
                    // from the segment start.
                    double P0(double x, double y) => (x - gsg.Value.x) * gsg.Value.ux + (y - gsg.Value.y) * gsg.Value.uy;
                    double lo = double.MaxValue, hi = double.MinValue;
                    (double x, double y) loPt = default, hiPt = default;
                    foreach (var (cx, cy) in c.pts)
                    {
                        double u = (cx - gsg.Value.x) * gsg.Value.ux + (cy - gsg.Value.y) * gsg.Value.uy;
                        if (u < lo) { lo = u; loPt = (cx, cy); }
                        if (u > hi) { hi = u; hiPt = (cx, cy); }
                    }
                    // A cell that collapses to a point on this segment's direction gets no extent
                    // on this tread.
                    if (hi - lo <= 1e-9) continue;       // degenerate projection
                    ka.at ??= new Dictionary<int, (double, double, double, double)>();
                    ka.segAt ??= new Dictionary<int, int>();
                    if (ka.at.TryGetValue(j, out (double lox, double loy, double hix, double hiy) ext))
                    {
                        // merge: keep the larger projected extent so both
                        // overlapping cells are covered on this tread
                        (double x, double y) mlo = P0(loPt.x, loPt.y) < P0(ext.lox, ext.loy) ? loPt : (ext.lox, ext.loy);
                        (double x, double y) mhi = P0(hiPt.x, hiPt.y) > P0(ext.hix, ext.hiy) ? hiPt : (ext.hix, ext.hiy);
                        ka.at[j] = (mlo.x, mlo.y, mhi.x, mhi.y);
                    }
                    else { ka.at[j] = (loPt.x, loPt.y, hiPt.x, hiPt.y); ka.segAt[j] = svi; }
                    // The arc of the first cell on a tread stays; later cells do not move it.
                    if (!tierAisles[best].loc.ContainsKey(j)) tierAisles[best].loc[j] = c.arcA;
                }
                // Seeded axes can only widen here. The lower end is clamped at 0, and the upper
                // end at nTreadsAll-1.
                ka.jFrom = Math.Min(ka.jFrom, Math.Max(0, c.jFrom));
                ka.jTo = Math.Max(ka.jTo, Math.Min(c.jTo, nTreadsAll - 1));
            }

            // a chain whose arcs spread more than 50 mm along the ring is a
            // polyline chain
            foreach (var (ka, mp2, _) in tierAisles)
                if (mp2.Count > 0)
                {
                    // The spread is taken over all recorded arcs, including seeded ones, with the
                    // same wrap rule as ADist.
                    double aLo = mp2.Values.Min(), aHi = mp2.Values.Max();
                    double wA = aHi - aLo;
                    if (isClosed && ringLen > wA) wA = Math.Min(wA, ringLen - wA);
                    // Units.L converts the 50 mm threshold into model units.
                    if (wA > Antlion.Contract.Units.L(50)) ka.poly = true;
                }

            // carry an aisle that stops one tread below the top across the
            // top tread as a flat PASSAGE (no steps there)
            int isTopEdge = nTreadsAll - 1, nCar = 0;
            // This is skipped when there are fewer than two treads or when UserComplete is set.
            if (isTopEdge >= 1 && !UserComplete)
                foreach (var (ka, _, __) in tierAisles)
                {
                    // Only chains ending exactly on the second-to-top tread are carried.
                    if (ka.jTo != isTopEdge - 1) continue;
                    // copy the chain's own per-tread extent and segment from
                    // the tread below the top
                    if (ka.at != null && ka.at.TryGetValue(isTopEdge - 1, out var carryat))
                        ka.at[isTopEdge] = carryat;
                    // jTo is still extended on the next line even when there is no extent or
                    // segment to copy.
                    if (ka.segAt != null && ka.segAt.TryGetValue(isTopEdge - 1, out var carrysg)) ka.segAt[isTopEdge] = carrysg;
                    ka.jTo = isTopEdge; nCar++;
                }
            // One info line covers all carried chains of this tier.
            if (nCar > 0) warnings.Add($"[INFO] tier {ti + 1}: {nCar} aisle(s) carried across the top tread as a flat passage (no steps) - the last tread needs no custom step.");

            // Only axes created in this pass are appended; seeded axes are not added twice.
            foreach (var (ka, _, add) in tierAisles)
                if (add)
                {
                    userAxes.Add(ka);
                    nRectAisleTotal++;
                    if (dbgOn) seatDebug.Add($"AEXT tier={ti} chain seg={ka.segI} j={ka.jFrom}..{ka.jTo} treads={ka.at?.Count ?? 0}");
                }

            tkE5 = Stopwatch.GetTimestamp();
            // The time since tkE4 is booked as chain time.
            tkChainSum += tkE5 - tkE4;
        }


        // pass-1 diagnostics
        private void ReportSteps()
        {
            if (nRectParse > 0) warnings.Add($"tier {ti + 1}: {nRectParse} custom step rect(s) skipped — not a closed 4-point polyline.");
            // A miss warning also logs the smallest and largest nearest-ring distances seen in
            // this tier.
            if (nRectMiss > 0) { warnings.Add($"tier {ti + 1}: {nRectMiss} custom step rect(s) skipped — they do not sit on the current rings (SD; nearest ring {Rng(rectMissLo, rectMissHi)} from the cell center). The curves are stale, or the tree branch (tier number) is wrong."); seatDebug.Add($"RREJ tier={ti} miss={nRectMiss} dmin={(rectMissLo == double.MaxValue ? "n/a" : F(rectMissLo, "0"))} dmax={F(rectMissHi, "0")}"); }
            if (nRectPick > 0) warnings.Add($"tier {ti + 1}: {nRectPick} custom step rect(s) skipped — could not be located on the ring.");
            if (nRectVomClash > 0) warnings.Add($"[INFO] tier {ti + 1}: {nRectVomClash} custom step cell(s) sit next to vomitories - kept as drawn (automatic aisle cells they cover are not emitted).");
            if (nDiag > 0) warnings.Add($"[HINT] tier {ti + 1}: {nDiag} custom step input(s) span sideways wider than the aisle — each input is taken at one lateral position ({string.Join(", ", diagSegs)}{(nDiag > diagSegs.Count ? ", …" : "")}). For a diagonal aisle, place one cell per tread and shift them — the layout follows the cells.");
            // Raw step inputs not counted as vomitory ones are warned about only when no axis
            // exists at all.
            int nAcMiss = tAisleRaw.Count - nAcVomT;
            if (nAcMiss > 0 && userAxes.Count == 0) warnings.Add($"[MISMATCH] tier {ti + 1}: all {nAcMiss}{(nAcVomT > 0 ? " other" : "")} custom step inputs miss the current layout (SD) — automatic aisles were used instead. Update the curves, or check the tree branch (tier number).");
            // The vomitory warning fires only when no vomitory segment and no bar rect survived.
            if (tVoms.Count > 0 && segIndices.Count == 0 && barRectsT.Count == 0)
                warnings.Add($"[MISMATCH] tier {ti + 1}: all {tVoms.Count} custom vomitory inputs were rejected — update the curves, or check the tree branch (tier number).");
        }


        // -------- pass 2: wheelchair spaces — pair neighbors ------------------
        private void ExtractWcs()
        {
            // Custom wheelchair curves are parsed, and any whose center is farther than four seat
            // depths from every valid ring is dropped. The rest are split by area and paired
            // greedily, and all survivors are stored in the paired order.
            int nWcBad = 0, nWcFar = 0;
            nWcAccepted = 0;
            wcBlockQuadsT = new List<List<(double x, double y)>>();
            // geometry first (rect + area), then the pairing over the
            // accepted ones
            var prepWc = new List<(Curve cur, List<(double x, double y)> q, double cx, double cy, double area)>();
            foreach (var z in tWcs)
            {
                (List<(double x, double y)> pts, double cx, double cy)? q = RectQuad(z, CollinearDeg);
                if (q == null) { nWcBad++; continue; }
                double dmin = double.MaxValue;
                for (int j = 0; j < geoAll.Length; j++)
                {
                    var rj = geoAll[j];
                    if (rj == null || rj.pts.Count != nRef) continue;
                    (double x, double y, int seg, double D)? dfq = rj.Closest(q.Value.cx, q.Value.cy);
                    if (dfq != null && dfq.Value.D < dmin) dmin = dfq.Value.D;
                }
                // With seatD = 0.8, the cutoff is 3.2 from the nearest ring.
                if (dmin > seatD * 4) { nWcFar++; continue; }        // past the back, off the ring
                prepWc.Add((z, q.Value.pts, q.Value.cx, q.Value.cy, QuadArea(q.Value.pts)));
            }
            // area split: at or above 1.5 seat areas a rect is a wheelchair
            // space, below it a companion seat; each wheelchair space pairs
            // with the nearest free companion within wheelchair width + depth
            double wcAreaMin = seatW * seatD * 1.5;
            // With seatW = 0.5 and seatD = 0.8, the threshold is 0.6. A 0.9 x 0.9 rect (0.81) is a
            // wheelchair space, and a 0.5 x 0.8 rect (0.4) is a companion.
            bool[] goodWc = prepWc.Select(a => a.area >= wcAreaMin).ToArray();
            int nGoodW = goodWc.Count(b => b);
            int nBadPair = prepWc.Count - nGoodW;
            var picked = new List<int>();                      // new accepted order
            int nLone = 0, nNoiseRej = 0;
            // Pairing runs only when both kinds are present; otherwise every rect is kept in input
            // order.
            if (nGoodW > 0 && nBadPair > 0)
            {
                var taken = new bool[prepWc.Count];
                double pairD = wcW + wcD;
                var loneIdx = new List<int>();
                for (int i = 0; i < prepWc.Count; i++)
                {
                    if (!goodWc[i]) continue;
                    // Wheelchairs are taken in input order, and each claims the nearest companion
                    // still untaken. If even that one is farther than pairD, the wheelchair stays
                    // lone.
                    int best = -1; double bd = double.MaxValue;
                    for (int j = 0; j < prepWc.Count; j++)
                    {
                        if (goodWc[j] || taken[j]) continue;
                        double ddx = prepWc[j].cx - prepWc[i].cx, ddy = prepWc[j].cy - prepWc[i].cy;
                        double d = Math.Sqrt(ddx * ddx + ddy * ddy);
                        if (d < bd) { bd = d; best = j; }
                    }
                    // Each pair is stored as wheelchair then companion, and every pair comes
                    // before the lone entries.
                    if (best >= 0 && bd <= pairD) { taken[i] = true; taken[best] = true; picked.Add(i); picked.Add(best); }
                    else loneIdx.Add(i);
                }
                foreach (var i in loneIdx) picked.Add(i);     // wheelchair without a companion stays for the map
                nLone = loneIdx.Count;
                for (int i = 0; i < prepWc.Count; i++)
                    if (!goodWc[i] && !taken[i]) { picked.Add(i); nNoiseRej++; }  // companion without a wheelchair space: stays for the map
            }
            else for (int i = 0; i < prepWc.Count; i++) picked.Add(i);
            foreach (var i in picked)
            {
                // Each kept rect is stored as a duplicate curve, tagged with this tier.
                wcUnitRects.Add(prepWc[i].cur.DuplicateCurve()); wcUnitTier.Add(ti);
                wcUnitCount[0]++; nWcAccepted++; wcBlockQuadsT.Add(prepWc[i].q);
            }
            if (nWcBad > 0) warnings.Add($"tier {ti + 1}: {nWcBad} custom wheelchair rect(s) skipped — not a closed 4-point polyline.");
            if (nWcFar > 0) warnings.Add($"tier {ti + 1}: {nWcFar} custom wheelchair rect(s) skipped — too far from the tread rings. The curves are stale, or the tree branch (tier number) is wrong.");
            hasCustomWc = nWcAccepted > 0;
            if (hasCustomWc) warnings.Add($"[INFO] tier {ti + 1}: {nWcAccepted} custom wheelchair space(s) kept as drawn — automatic wheelchair units are off for this tier (the accessible row is still cleared and merged as set upstream).");
            if (nLone + nNoiseRej > 0) warnings.Add($"[HINT] tier {ti + 1}: {nLone} wheelchair space(s) have no companion seat within {Antlion.Contract.Units.Fmt(wcW + wcD)} and {nNoiseRej} companion seat(s) have no wheelchair space - they are kept, but the map pairs them by drawing order.");
            // The paired count is the picked total minus the lone entries, halved, because each
            // pair adds two entries.
            seatDebug.Add($"WCPAIR tier={ti} in={prepWc.Count} wheelchair={nGoodW} companion={nBadPair} paired={(picked.Count - nLone - nNoiseRej) / 2} lone_wc={nLone} lone_comp={nNoiseRej} area_min={F(wcAreaMin, "0")}");
            var tE6 = Stopwatch.GetTimestamp();
            // tkE5 comes from AssignChains, and tkT0 marks the start of the whole extraction.
            tkWcSum += tE6 - tkE5;
            tkExtSum += tE6 - tkT0;
        }


        // -------- per whole-tier judgment -------------
        private void JudgeTier()
        {
            // The tier's axes, including those found or added in this run, are exported, and its
            // seats are judged against userAxes. The judging counts are added to the run totals,
            // and then the aisle emitter runs on a fresh tier context.
            tierAisleAxes.AddRange(userAxes);
            // Each entry of tierAisleAxes is exported as a SeatAisleAxis tagged with this tier.
            foreach (var a in tierAisleAxes) allAxes.Add(new SeatAisleAxis { tier_index = ti, ax = a.ax, ay = a.ay, seg_index = a.segI, j_from = a.jFrom, j_to = a.jTo, continuous = a.cont });
            var tJ0 = Stopwatch.GetTimestamp();
            (int over, int under, int nJudged, int nPoor) = JudgeTierSeats(ti,
                tSeats, geoFront, geoAll, nRef, isClosed, vomIdx, vomPts,
                userAxes, maxBoth, sMin, seatW, judgedPlanes, judgedRects,
                judgedGood, judgedPoor, judgedTier, judgedRow, judgedPoorFlags,
                judgedW, judgedD, warnings, seatDebug);
            tkJudgeSum += Stopwatch.GetTimestamp() - tJ0;
            nJudgeOver += over; nJudgeUnder += under;
            nSeatJudged += nJudged; judgedPoorTotal += nPoor;

            // hint: the judged tier's runs come from the custom Seats
            // subtree, so the Section Plus wheelchair row is not generated
            var sec = 0 <= ti && ti < sections.Count ? sections[ti] : null;
            // The hint fires only when the section metadata has a "wc_row" that parses to a
            // non-negative integer.
            if (sec?.metadata != null
                && sec.metadata.TryGetValue("wc_row", out var wcRowStr)
                && int.TryParse(wcRowStr, out int wcRow)
                && wcRow >= 0)
                warnings.Add($"[HINT] tier {ti + 1}: judged tier (Custom Seats wired) — the wheelchair platform and units are not generated from the Section Plus wheelchair settings here. Draw them with Custom Wheelchair Spaces.");

            // ---------- aisle emit: one path for all tiers ------------
            var t = TierCtx(sec);
            // The output lists start empty, so the emitter fills them for this tier only.
            t.finalRegions = new List<(int e, int idx, (double x, double y, double tx, double ty)? ss, (double x, double y, double tx, double ty)? st, bool tight, bool poly, int half, (int tier, SeatLogic.AisleAxis lo, SeatLogic.AisleAxis hi) cap)>();
            t.pendingRects = new List<(double, double, double, double, double, double, double)>();
            t.seatTier = new List<int>(); t.seatRow = new List<int>(); t.seatPoor = new List<bool>();
            var tEm = Stopwatch.GetTimestamp();
            SeatLogic.EmitAisleGeometry(t);
            tkAisleSum += Stopwatch.GetTimestamp() - tEm;
            seatDebug.Add($"JUDG tier={ti} seats={nJudged} over={over} under={under}");
            nTierRun++;
            nJudgeTiers++;
            // The vomitory and aisle totals add this tier's surviving segment indices and axes.
            nVomTotal += segIndices.Count;
            nAisleTotal += userAxes.Count;
        }


        /// <summary>
        /// A closed ring with no aisle axis and exactly one vomitory gets an
        /// automatic aisle on the segment opposite that vomitory by arc
        /// length, so seat runs can form. Segments marked RADIAL and
        /// segments shorter than one seat width are never the target.
        /// </summary>
        private void SupplementMode1()
        {
            // The target arc lies half a ring from the vomitory midpoint. The first pass accepts
            // the first eligible segment containing that arc. The second pass runs only if none
            // did, and takes the eligible segment whose arc range lies nearest the target.
            tkR0 = Stopwatch.GetTimestamp();
            if (isClosed && userAxes.Count == 0 && vomIdx.Count == 1 && nSeg > 1)
            {
                double ringLen = cum1[nSeg];
                double vmid = -1;
                // The midpoint of the vomitory's stored end points is placed on the ring. If that
                // fails, the start arc of its segment is used.
                if (vomPts.TryGetValue(vomIdx[0], out var vg))
                    vmid = ArcOn1((vg.Item1 + vg.Item3) * 0.5, (vg.Item2 + vg.Item4) * 0.5);
                if (vmid < 0) vmid = cum1[Math.Max(0, Math.Min(vomIdx[0], nSeg - 1))];
                // On a ring of length 120, a vmid of 30 gives aOpp = 90, and a vmid of 100 gives
                // (100+60) % 120 = 40.
                double aOpp = ringLen > 0 ? (vmid + ringLen * 0.5) % ringLen : 0;
                (double x, double y)? opt = null;
                int optSt = -1;
                for (int pass = 0; pass < 2 && opt == null; pass++)
                {
                    double bestGap = double.MaxValue;
                    for (int i = 0; i < nSeg; i++)
                    {
                        if (i == vomIdx[0]) continue;
                        if (tmap.TryGetValue(i, out var ssm) && ssm == "RADIAL") continue;
                        (double x, double y, double ux, double uy, double hl)? gg = geo1.Seg(i);
                        if (gg == null || gg.Value.hl < seatW) continue;
                        double arcLo = cum1[i], arcHi = cum1[i + 1];
                        if (pass == 0 && (aOpp < arcLo || aOpp > arcHi)) continue;
                        // The gap is zero when aOpp lies inside the segment's arc range; otherwise
                        // it is the distance to the nearer end, wrapped round the ring.
                        double g = Math.Abs(Math.Max(arcLo, Math.Min(arcHi, aOpp)) - aOpp);
                        if (ringLen > 0) g = Math.Min(g, ringLen - g);
                        if (g < bestGap)
                        {
                            bestGap = g;
                            optSt = i;
                            double am = gg.Value.hl * 0.5;
                            // The axis point lies along the segment direction, at half of hl from
                            // the segment start.
                            opt = (gg.Value.x + gg.Value.ux * am, gg.Value.y + gg.Value.uy * am);
                        }
                        if (pass == 0 && opt != null) break;
                    }
                }
                if (opt != null)
                {
                    // The added axis spans every tread, from 0 to nTreadsAll-1.
                    userAxes.Add(new SeatLogic.AisleAxis { ax = opt.Value.x, ay = opt.Value.y, segI = optSt, jFrom = 0, jTo = nTreadsAll - 1, cont = false });
                    warnings.Add($"[INFO] tier {ti + 1}: only one boundary (the vomitory) — an automatic aisle was added on the opposite side of the loop so seat runs can form.");
                    seatDebug.Add($"ASPL-M1 tier={ti} seg={optSt} arc={aOpp:F0}");
                }
            }
        }
    }
}
