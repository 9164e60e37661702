using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Rail001Logic
{
    private sealed partial class RailRun
    {
        /// <summary>
        /// Builds this tier's opening rails: first one rail per OPENING_EDGE line that hits a
        /// stepped footprint, then for footprints no line reached, a boundary run or a curve chain.
        /// Every skip bumps one counter and logs a line.
        /// </summary>
        private void MakeOpeningRails()
        {
            double hOpen0 = Bv(oH, pti, -1);
            // A negative opening height means the opening continues the front, so the barrier
            // height above it applies instead; with no such barrier the height falls back to 0.
            bool openSameFront = hOpen0 < 0;    // 前面に連なった場合 — deck surface top
            double hOpen = openSameFront ? hrH ?? 0 : hOpen0;
            bool hOpenInferred = openSameFront && hrH is null;  // OPENING_EDGE seen, no barrier above
            // Ring of a point, capped to K, and the rail top over level z of ring r (a ring-0 end
            // keeps the handrail height, as OpeningZProfile ramps from it).
            int cym(Point3d p) => RowBandAt(rings, zs.Count, p, out _, false);
            int cyn(Point3d p, int k) => Math.Min(cym(p), k);
            int cys(Point3d p) => cym(p);
            double cyo(int r, double z) => z + (r == 0 && !openSameFront && hrH.HasValue ? hrH.Value : hOpen);
        // fused is false when the tier has no footprint list or an empty one. Every line then
        // fails below, and the footprint fallback is skipped too.
        bool fused = fpOf.TryGetValue(ti, out var fp0) && fp0.Count > 0;
            // Footprints already railed from a line. The fallback loops below pass over these so
            // no opening gets a second rail.
            var drawn = new HashSet<int>();     // fp indexes whose OPENING_EDGE rail was built
            for (int i = 0; i < sr.railing_lines.Count; i++)
            {
                // The kind and tier lists may be shorter than the line list. A missing entry never
                // matches, so that line is skipped.
                if ((i < sr.railing_kind.Count ? sr.railing_kind[i] : "") != "OPENING_EDGE") continue;
                if ((i < sr.railing_tier.Count ? sr.railing_tier[i] : -1) != ti) continue;
                List<Point3d>? ep = CurvePts(sr.railing_lines[i]);
                if (ep is null || ep.Count < 2) { skPath++; dbg.Add($"OPEN rail[{i}]: path conversion fail"); continue; }
                if (!fused) { skNoFp++; dbg.Add($"OPEN rail[{i}] t{ti}: no OPENING footprint — skipped"); continue; }
                int best = ProbeLineFp(ep, fp0);
                // A probe result of -2 marks a degenerate line. Any other negative value means the
                // probe missed every footprint and is handled below.
                if (best == -2) { skDegen++; dbg.Add($"OPEN rail[{i}]: degenerate — skipped"); continue; }
                (List<Point3d> fp, int row)? hit = best < 0 ? null : fp0[best];
                if (hit is null) { skProbe++; dbg.Add($"OPEN rail[{i}] t{ti}: probe missed footprints — skipped"); continue; }
                // A negative footprint row marks a through opening. Its sides come from the
                // stepped side rails, so no rear line is built here.
                if (hit.Value.row < 0)
                {
                    skThrough++; dbg.Add($"OPEN rail[{i}] t{ti}: through opening — sides built as stepped rail (Q13), rear line skipped");
                    continue;   // chain + ring boundary run rails are the openings
                }
                // A height of 0 switches the rail off. This check sits after the probe so that
                // only lines that really hit a footprint count in openOff.
                if (hOpen < Tol)
                {
                    openOff++;   // growing height 0 — rail off with the opening; nothing forward reaches it
                    if (hOpenInferred) openNoBarrier.Add(ti);
                    continue;
                }
                // Footprint rows count from before the front rows were cut. Subtracting nFrontCut
                // maps them onto zs; for example, row 3 with 2 rows cut gives K = 1.
                int K = hit.Value.row - nFrontCut;
                if (K < 0) { skRowCut++; dbg.Add($"OPEN rail[{i}] t{ti}: row_to {hit.Value.row} is inside the {nFrontCut} removed front row(s) — skipped"); continue; }
                // Capped so that K always indexes zs and rings.
                K = Math.Min(K, zs.Count - 1);       // start coil; covers rows up to and including ring K
                drawn.Add(best);
                // ring window: row where the trace crosses into the opening (excl.) .. K
                int i0 = Math.Min(cym(ep[0]), zs.Count - 1);
                int i1 = Math.Min(cym(ep[ep.Count - 1]), zs.Count - 1);
                double yEnd = zs[Math.Min(i0, zs.Count - 1)], yFar = zs[Math.Min(i1, zs.Count - 1)];
                double topE = cyo(i0, yEnd), topF = cyo(i1, yFar);
                // Both ends start at the same base, the first row minus dmSide, so only the tops
                // differ.
                double botE = zs[0] - dmSide, botF = zs[0] - dmSide;
                // The check uses the smaller of the two end heights, so one flat end is enough to
                // drop the rail.
                if (Math.Min(topE - botE, topF - botF) < Tol) { skZeroH++; dbg.Add($"OPEN rail[{i}]: zero height — skipped"); continue; }
                var (lcx, lcy) = SeatLogic.Centroid(hit.Value.fp);
                var openingCtr = new Point3d(lcx, lcy, 0);
                // The polyline is made to run from the lower ring to the higher one. The ring
                // indexes and the tops are swapped with it so they stay paired with their ends.
                if (i0 > i1)
                {
                    // opening behind the track origin — swap the section heights along with the polyline
                    ep.Reverse();
                    (i0, i1) = (i1, i0);
                    (yEnd, yFar) = (yFar, yEnd);
                    (topE, topF) = (topF, topE);
                }
                RailPath? built;
                // The 0.02..0.98 window keeps the hit point away from the segment ends, where it
                // would make a near-zero leg.
                if (i0 != i1 && i1 == K && ep.Count == 2
                    && SegRingHit(ep[0], ep[1], rings[Math.Min(K, rings.Count - 1)], out Point3d hP, out double hT)
                    && hT > 0.02 && hT < 0.98)
                {
                    // rake: ends on the opening's ring, flat from the hit to the rear ring
                    var rp = new List<Point3d> { ep[0], hP, ep[1] };
                    built = MakeOpeningRailZ(rp, thAll, openingCtr,
                        new[] { botE, botE, botF }, new[] { topE, topF, topF }, ti, ref nConcave);
                    nRakeEnd++;
                    dbg.Add($"OPEN t{ti}/rail[{i}]: rake ends at ring{K} hit t={hT:F2}, flat to rear");
                }
                else
                    built = MakeOpeningRail(ep, thAll, openingCtr, botE, botF, topE, topF, ti, ref nConcave);
                if (built is not null) { tierPaths.Add(built); dbg.Add($"OPEN t{ti}/rail[{i}]: {ep.Count}p K={K} ring[{i0}→{i1}] top[{topE:F0}→{topF:F0}] bot[{botE:F0}→{botF:F0}] h={(openSameFront ? "front" : hOpen.ToString("F0"))}"); }
                else { nWallNoPath++; dbg.Add($"OPEN rail[{i}] t{ti}: band build failed"); }
            }
            // Covers the case where no line reached the code above because of the loop's own
            // continues.
            if (fused && hOpen < Tol && hOpenInferred) openNoBarrier.Add(ti);
            if (fused && hOpen >= Tol)
            {
                // fallback: footprints with no OPENING_EDGE run. Barrier above the opening is not
                // fenced — its own fence still runs its boundary, so the fence goes too.
                var skipFp = new HashSet<int>(); var severed = new HashSet<int>();
                for (int f = 0; f < fp0.Count; f++)
                {
                    if (drawn.Contains(f)) continue;
                    var fc = fp0[f];
                    // A footprint whose row lies inside the removed front rows is also marked
                    // severed, so the chain pass below leaves it alone too.
                    if (fc.row >= 0 && fc.row - nFrontCut < 0) { skRowCut++; severed.Add(f); continue; }
                    // A through footprint (negative row) reaches the last ring.
                    int K = fc.row < 0 ? zs.Count - 1 : Math.Min(fc.row - nFrontCut, zs.Count - 1);
                    var oz = OpeningBoundaryPath(fc.fp, K);
                    if (oz is null) continue;
                    // Marked only after a boundary path exists. A footprint with no path stays
                    // open for the curve chain fallback.
                    severed.Add(f);
                    var (ot, ort, sg) = OpeningZProfile(oz.Value.path, oz.Value.nRing, openSameFront, hOpen);
                    ZSymCheck(oz.Value.path, oz.Value.nRing, ort, openSameFront, hOpen, $"t{ti}/fp{f}");
                    var P = oz.Value.path; int n = P.Count;
                    int a = 0, runs = 0;
                    while (a < n - 1)
                    {
                        // Groups the longest run of edges with the same sg value. Edges a..b take
                        // points a..b+1, so e = b+2-a; for example, a=0, b=2 gives 4 points.
                        int b = a; while (b + 1 < n - 1 && sg[b + 1] == sg[a]) b++;
                        int e = b + 2 - a;
                        var rp = MakeBandZ(P.GetRange(a, e), thAll, oz.Value.sg,
                            ot.Skip(a).Take(e).ToArray(), ort.Skip(a).Take(e).ToArray(),
                            "OPENING_WALL", ti, ref nConcave);
                        if (rp is not null) { tierPaths.Add(rp); runs++; }
                        else { nWallNoPath++; dbg.Add($"OPEN t{ti}/fp{f}: footprint boundary run {a}..{b + 1} band failed"); }
                        // The next run starts on this run's last point, so neighbouring bands
                        // share a vertex.
                        a = b + 1;
                    }
                    nCurveOpen++;
                    dbg.Add($"OPEN t{ti}/fp{f}: footprint boundary {n}p K={K} runs={runs} sg={oz.Value.sg:+0;-0} rings[{string.Join(",", oz.Value.nRing.Take(24))}{(oz.Value.nRing.Length > 24 ? ",…" : "")}]"
                          + $" top[{string.Join(",", ort.Take(12).Select(z => z.ToString("F0")))}{(n > 12 ? ",…" : "")}]");
                }
                foreach (var d in openChains)
                {
                    // fpRow must index fp0, and footprints already handled by a line or a boundary
                    // path are skipped.
                    if (d.fpRow < 0 || d.fpRow >= fp0.Count || drawn.Contains(d.fpRow) || severed.Contains(d.fpRow)) continue;
                    var fc = fp0[d.fpRow];
                    if (fc.row >= 0 && fc.row - nFrontCut < 0) { skRowCut++; continue; }
                    int K = fc.row < 0 ? zs.Count - 1 : Math.Min(fc.row - nFrontCut, zs.Count - 1);

                    // Curve openings: footprint 701-style. Opening slab's own rings are coaxial → each
                    // splits into two islands, one per coil end. The end ring holds a wide DIP
                    // (90° walk around the missing strip) and the piece WITHOUT the chain end spans
                    // that dip in a straight chord; the chain end is on the other piece. Two side
                    // rails, no forward piece. Same construction as FILL_TO_FRONT_BALUSTRADE_STEPS.
                    int n2 = K + 1;
                    var (_cx, _cy) = SeatLogic.Centroid(fc.fp);
                    var rearCtr = new Point3d(_cx, _cy, 0);
                    var rPcs = new List<List<Point3d>>();
                    // Only the part of the ring one step past K that lies inside the footprint is
                    // used as the rear piece(s).
                    if (n2 < rings.Count) rPcs = Cut002Logic.SplitByFootprint(rings[n2], (x, y) => InPoly(fc.fp, x, y), true);

                    // rear arc rail(s) — one per island piece that holds no chain end
                    if (skipFp.Add(d.fpRow)) foreach (var ap in rPcs)
                    {
                        if (ap.Count < 2) continue;
                        double rY = zs[Math.Min(n2, zs.Count - 1)];
                        var rr = MakeOpeningRail(ap, thAll, rearCtr, zs[0] - dmSide, zs[0] - dmSide,
                            cyo(n2, rY), cyo(n2, rY), ti, ref nConcave);
                        if (rr is not null) { tierPaths.Add(rr); nCurveOpen++; dbg.Add($"OPEN t{ti}/fp{d.fpRow}: curve rear arc {ap.Count}p ring{n2}"); }
                        else nWallNoPath++;
                    }

                    var inner = new List<Point3d>(d.inLine);
                    if (inner.Count < 2) continue;
                    int itop = cyn(inner[0], K), iph0 = cyn(inner[inner.Count - 1], K);
                    // Orders the chain so it runs from the lower ring to the higher one.
                    if (iph0 < itop) { inner.Reverse(); (itop, iph0) = (iph0, itop); }
                    // rear resume (Cut_707 line 822): reversed coil end can meet ring n2 before the
                    // rear ring — 701 stays on the rear ring to go around. Both piece endpoints are
                    // eligible (side-link exception can leave the chain end on the island side).
                    if (rPcs.Count > 0)
                    {
                        var e = inner[^1];
                        int rStart = nChainResume;
                        // Plan distance to ring K, which the walk must shrink.
                        double cyr(Point3d p) => Math.Sqrt(Dist2(p, NearestOnRing(rings[Math.Min(K, rings.Count - 1)], p)));
                        // Walks one ring at a time toward K, taking the nearest open-ring endpoint
                        // each step.
                        for (int rr = cyn(e, K) + 1; rr <= K && rr < rings.Count; rr++)
                        {
                            Point3d? best = null; double bd = double.MaxValue;
                            foreach (var rg in rings[rr])
                            {
                                if (rg.Count < 2 || SeatLogic.IsClosedPts(rg)) continue;
                                foreach (var ep in new[] { rg[0], rg[rg.Count - 1] }) { double dd = Dist2(ep, e); if (dd < bd) { bd = dd; best = ep; } }
                            }
                            // Stops when the next point would not be nearer the rear, so the walk
                            // cannot loop back.
                            if (best is null || cyr(best.Value) >= cyr(e)) break;   // only progress toward the rear ring
                            e = new Point3d(best.Value.X, best.Value.Y, 0); inner.Add(e); nChainResume++;
                        }
                        if (nChainResume > rStart)
                        { iph0 = cyn(e, K); dbg.Add($"OPEN t{ti}/fp{d.fpRow}: chain resumed +{nChainResume - rStart} pts to ring{iph0}"); }
                    }

                    // end at the rear ring: link to the nearest rear-piece endpoint. Back regions not
                    // cut open (no rear-wall edge, wrap-all non-convex back) leave no rear piece — the
                    // coil stops at the ring. Deck-rooted vanishing opening (single coil) stops too.
                    var e2 = inner[^1];
                    Point3d? rk = null; double bk = double.MaxValue; double cd;
                    foreach (var ap in rPcs) if (ap.Count >= 2) foreach (var p in new[] { ap[0], ap[ap.Count - 1] }) { cd = Dist2(p, e2); if (cd < bk) { bk = cd; rk = p; } }
                    // Endpoints that already meet, within Degen, need no link.
                    if (rk is not null && bk > Degen * Degen)
                    {
                        // only bridge when the link is short vs the chain's own ring spacing — a rear
                        // segment that vanishes or detours behind the rear wall must not drag the rail
                        // past its own coil. The rail stops at the ring instead.
                        var ringPt = n2 < rings.Count ? NearestOnRing(rings[n2], e2) : Point3d.Unset;
                        // The link is allowed up to 2.5 times the distance to ring n2, but never
                        // less than thAll. With no ring n2 the limit is thAll alone.
                        double cap = Math.Max((n2 < rings.Count ? Math.Sqrt(Dist2(e2, ringPt)) : 0) * 2.5, thAll);
                        if (Math.Sqrt(bk) <= cap) { inner.Add(rk.Value); iph0 = K; }
                        else dbg.Add($"OPEN t{ti}/fp{d.fpRow}: rear link {Math.Sqrt(bk):F0} > cap {cap:F0} — not bridged, chain ends at ring{iph0}");
                    }
                    {
                        var fpCurve = new List<Curve>(cvEdges) { new PolylineCurve(fc.fp) };
                        var inner0 = new List<Point3d>(inner);
                        var src0 = inner0.Select(cys).ToList();
                        int cvStart = nCvIns;
                        inner = DensifyByCurve(inner, fpCurve, graceStrips, ti, ref nCvIns, ref cvSagMax, $"OPEN/t{ti}");
                        int n3 = inner.Count;
                        var src = new int[n3];
                        { int i = 0; for (int k = 0; k < n3; k++) { while (i + 1 < inner0.Count && Dist2(inner[k], inner0[i + 1]) <= Degen * Degen) i++;
                                bool same = Dist2(inner[k], inner0[i]) <= Degen * Degen; src[k] = same ? src0[i] : Math.Min(src0[i], src0[Math.Min(i + 1, src0.Count - 1)]); } }
                        var (topD, botD, ig) = OpeningZProfile(inner, src, openSameFront, hOpen);
                        ZSymCheck(inner, src, botD, openSameFront, hOpen, $"t{ti}/fp{d.fpRow}/chain");
                        dbg.Add($"OPEN t{ti}/fp{d.fpRow}: curve chain densified +{nCvIns - cvStart} pts (fallback — footprint boundary path unavailable)");
                        var rail = MakeOpeningRailZ(inner, thAll, rearCtr, topD, botD, ti, ref nConcave);
                        if (rail is not null) { tierPaths.Add(rail); nCurveOpen++; dbg.Add($"OPEN t{ti}/fp{d.fpRow}: curve side chain {inner.Count}p ring[{itop}→{iph0}] ext={(rk is not null ? Math.Sqrt(bk).ToString("F0") : "-")}"); }
                        else nWallNoPath++;
                    }
                }
            }
            else if (openChains.Count > 0 && hOpen < Tol)
            {
                openOff += openChains.Count;
                if (hOpenInferred) openNoBarrier.Add(ti);
            }
        }

        /// <summary>
        /// Builds one rail per side chain, unless the side height is 0.
        /// </summary>
        private void MakeSideRails()
        {
            if (hSide < Tol)
            {
                // Side barrier off → side railings off. Via sideChains, so through-pairs go too.
                sideOff += sideChains.Count;
                if (sideChains.Count > 0) dbg.Add($"SIDE t{ti}: height 0 — {sideChains.Count} side rail(s) off");
            }
            else
            {
                var wcs = new List<List<Point3d>>();
                for (int i = 0; i < (sr.wc_platform_rects?.Count ?? 0); i++)
                {
                    // Takes only rects for this tier with at least four points; short tier lists
                    // are skipped as in the opening pass.
                    if ((i < sr.wc_platform_tier.Count ? sr.wc_platform_tier[i] : -1) != ti || sr.wc_platform_rects[i] is null) continue;
                    var wp = SeatLogic.PolylinePts(sr.wc_platform_rects[i]);
                    if (wp is not null && wp.Count >= 4) wcs.Add(wp);
                }
                int corrIx = 0;
                foreach (var x in sideChains)
                {
                    if (graceStrips.Count > 0)
                    {
                        double gB = double.NaN;
                        foreach (var st in graceStrips)
                        {
                            if (st.tier_index != ti) continue;
                            // Normal of the strip, flipped to face the side (sx, sy). The
                            // deviation is the largest distance of a chain point from the strip
                            // offset line.
                            double nx = -st.dy, ny = st.dx;
                            if (nx * st.sx + ny * st.sy < 0) { nx = -nx; ny = -ny; }
                            double w = 0; foreach (var p in x.chain)
                                w = Math.Max(w, Math.Abs((p.X - st.ax) * nx + (p.Y - st.ay) * ny - st.offset));
                            // Keeps the best strip, the one with the smallest worst-case
                            // deviation.
                            if (double.IsNaN(gB) || w < gB) gB = w;
                        }
                        if (!double.IsNaN(gB))
                        {
                            nGraceChk++;
                            if (gB > graceDevMax) graceDevMax = gB;
                            if (gB < graceDevMin) graceDevMin = gB;
                            if (gB <= Units.L(5.0)) nGraceNear++;
                            dbg.Add($"GRACECHK t{ti}/c{corrIx}: dev={gB:F1} (chain {x.chain.Count}p)");
                        }
                    }
                    // Clamped to the range 1..chain length, so the heights loop never reads past
                    // the chain.
                    int hill = Math.Min(Math.Max(x.nRing, 1), x.chain.Count);
                    var (fill, plat) = WcPlatformBase(x.chain, rings, zs, wcs);
                    double[] heights = RakeZ(x.chain, x.nRing, plat ?? NoseEnd(x.chain, x.nRing, x.rearCtrl, zs), fill, null);
                    SideNoseLine(x.chain, rings, fill, heights, false);   // ring.top rows → a side nose need no balustrade
                    { double lo = double.MaxValue, hi = double.MinValue;
                      // Nose height above the row surface: the rake height plus the side height,
                      // minus that row's level.
                      for (int i = 0; i < hill; i++) { double v = heights[i] + hSide - zs[Math.Min(i, zs.Count - 1)];
                          if (v < lo) lo = v; if (v > hi) hi = v; }
                      if (lo < noseMinAll) noseMinAll = lo; if (hi > noseMaxAll) noseMaxAll = hi;
                      dbg.Add($"SIDE t{ti}/c{corrIx}: nose h min={lo:F0} max={hi:F0} (h={hSide:F0})"); }
                    double? rz = null;
                    bool reachRear = x.nRing >= zs.Count;
                    if (reachRear && Bb(rOn, pti, true) && nRings >= 2) nRampElig++;
                    // The rear ramp height is used only when the chain reaches past the last row,
                    // rear is on, and there are at least two rings. The line above counts the same
                    // case without rampSide.
                    if (rampSide && reachRear && Bb(rOn, pti, true) && nRings >= 2) rz = hRear;

                    dbg.Add($"SIDE t{ti}/c{corrIx}: nRing={x.nRing} rows={zs.Count} reachRear={reachRear} top={topMode}");
                    var cvE = cvEdges;
                    // For a through chain, that footprint outline is added to the curve edges used
                    // for densifying.
                    if (throughFp.TryGetValue(x.chain, out int tFp) && fpOf.TryGetValue(ti, out var fpList) && tFp >= 0 && tFp < fpList.Count)
                        cvE = new List<Curve>(cvEdges) { new PolylineCurve(fpList[tFp].fp) };
                    Trace($"t{ti} SIDE MakeSideRail n={x.chain.Count}");
                    var got = MakeSideRail(x.chain, x.finished, zs, hSide, dmSide, thAll, ti,
                        cvE, graceStrips, ref nCvIns, ref cvSagMax, x.nRing, x.rearCtrl, ref nConcave, baseRun, rz, ref runMaxAll, ref nRampAll, rings, wcs);
                    tierPaths.AddRange(got);
                    if (got.Count == 0) nSideNoPath++;
                    corrIx++;
                }
            }
        }
    }
}
