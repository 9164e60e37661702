/*
 * Builds the aisle-related geometry for one seating tier from a SeatTierCtx. It emits step cells
 * along each aisle axis, strip polylines for the wheelchair platform band,
 * wheelchair-space-plus-companion-seat units, and end-aisle cells, in that order. Context values
 * are unpacked into locals. Helper state lives in a RowBuildState and a RiserState that are passed
 * by ref to every ring, riser and interval helper, so the counters and caches those helpers fill
 * outlast each call. Outputs go into parallel lists that must stay the same length. Warnings and a
 * debug line are added at the end from counts gathered along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class SeatLogic
    {
        // Custom aisle steps, wheelchair platform band and units, and end-aisle cells.
        internal static void EmitAisleGeometry(SeatTierCtx c)
        {
            int ti = c.ti;
            var front = c.front; var ringsAll = c.ringsAll;
            int nRef = c.nRef, nSeg = c.nSeg, nTreadsAll = c.nTreadsAll; bool isClosed = c.isClosed;
            double aisleW = c.aisleW, maxRiserStep = c.maxRiserStep;
            var vomPts = c.vomPts; var vomDirs = c.vomDirs;
            int? startTread = c.startTread; int? endTread = c.endTread;
            var tierAisleAxes = c.aisleAxes; var rows = c.rows; var aisleS = c.aisleS;
            var warnings = c.warnings; var seatDebug = c.seatDebug;
            var aisleStepRects = c.aisleStepRects; var aisleStepTier = c.aisleStepTier;
            var aisleStepRow = c.aisleStepRow; var aisleStepSub = c.aisleStepSub; var aisleStepN = c.aisleStepN;
            // Both the axis pass and the end-aisle pass need a positive aisle width; with aisleW
            // at zero or below, only the wheelchair blocks can produce output.
            bool hasAisleAxes = aisleW > 0 && (tierAisleAxes.Count > 0 || c.endAisle);
            // The entry size of aisleStepRects is recorded so the closing debug line counts only
            // the cells this call added.
            int prevStepCount = aisleStepRects.Count, capped = 0;
            // J columns whose custom aisle cell has no usable riser height.
            var riserMissJ = new HashSet<int>();
            var tierAutoWarn = new List<string>(); // per-cell auto-width warnings for THIS tier only
            var ringGeo = new Dictionary<int, (double[] arcs, double cx, double cy)>(); // deferred arcs per row
            var userIv = new Dictionary<int, List<(double, double)>>(); // user cell intervals per row

            // rs holds the same set and dictionary objects as the locals riserMissJ, ringGeo and
            // userIv. Whatever the helpers add through rs is visible here, for example in the
            // riserMissJ.Count warning at the end.
            var rb = new RowBuildState { nTreadsAll = nTreadsAll, rows = rows, maxRiserStep = maxRiserStep, front = front, ringsAll = ringsAll, nRef = nRef, nSeg = nSeg, tierAisleAxes = tierAisleAxes, isClosed = isClosed };
            var rs = new RiserState { riserMissJ = riserMissJ, ringGeo = ringGeo, userIv = userIv };
            int autosYielded = 0, autoCellsOff = 0;

            if (hasAisleAxes)
            {
                foreach (var ax in tierAisleAxes)
                {
                    int axF = ax.jFrom, axT = ax.jTo; bool axCon = ax.cont;
                    // Step counts are worked out for the whole axis range before any geometry, one
                    // slot per tread, with indices beyond nTreadsAll left at zero.
                    var rowSeg = new int[nTreadsAll];
                    for (int jj = axF; jj <= axT && jj < nTreadsAll; jj++)
                        rowSeg[jj] = StepNeedAt(jj, ref rb, ref rs);
                    for (int jj = axF; jj <= axT && jj < nTreadsAll; jj++)
                    {
                        // The segment index comes from the axis at this tread, so one axis can
                        // cross different ring segments on different rows.
                        int si = ax.SegAtJ(jj);
                        var ring = TierRingAt(jj, ref rb);
                        var ag = TierRingGeoAt(jj, ref rb, ref rs);
                        // A tread with no ring or no arc geometry yields no cells on this axis.
                        if (ring == null || ag == null) continue;
                        var arcsC = ag.Value.arcs; double cxC = ag.Value.cx, cyC = ag.Value.cy;
                        (double ux, double uy, double nx, double ny, double L)? sg = SegGeom(ring, si); if (sg == null) continue;
                        double topZ = ring[si].Z;
                        int depthRow = Math.Min(jj, nTreadsAll - 1);
                        // Falls back to DepthDefault when the row is missing, has no depth, or has
                        // a non-positive depth.
                        double segDepth = depthRow < rows.Count && rows[depthRow].tread_depth is double td && td > 0 ? td : DepthDefault;
                        int subC = rowSeg[jj]; // steps for THIS tread's line only
                        // fallW is a half-width. It starts at half the aisle width and takes half
                        // of a non-degenerate custom bound's extent instead. Example: aisleW 1200
                        // gives 600, while a bound from -500 to 900 gives 700.
                        double fallW = aisleW * 0.5;
                        var vb = ax.BoundsAt(jj);
                        if (vb != null)
                        {
                            (double loS, double hiS) ab = VomArcBounds(vb.Value, sg.Value.ux, sg.Value.uy, sg.Value.nx, sg.Value.ny);
                            if (ab.hiS - ab.loS > Degen) fallW = (ab.hiS - ab.loS) * 0.5;
                            // Defensive guard: a width far wider than the aisle width means
                            // several overlapping custom cells were merged into one bound.
                            // Surface it instead of silently drawing a cell-size aisle.
                            if (aisleW > 0 && fallW > aisleW) tierAutoWarn.Add($"j{jj} seg{si} w={F(fallW * 2, "0")}");
                        }
                        var entries = new List<double>();
                        // This is true only when a start or end tread is set and jj lies between
                        // startTread-1 and endTread, with a missing limit left open.
                        bool rowInView = (startTread.HasValue || endTread.HasValue) && (!startTread.HasValue || jj >= startTread.Value - 1) && (!endTread.HasValue || jj <= endTread.Value);
                        if (axCon && VomSpanAt(c, si, jj, rowInView))
                        {
                            // aisleS picks the sides. 0 adds both edges, 2 only the low edge, 1
                            // only the high edge, and 3 none. Example: arcsC[si] 10000, bounds
                            // -800..800 and aisleW 1200 give entries 8600 and 11400, in arc length
                            // along the ring.
                            if (aisleS != 3 && vomPts.TryGetValue(si, out var wp))
                            {
                                (double loS, double hiS) arc = VomArcBounds(WpOnRing(wp, vomDirs, si, ring), sg.Value.ux, sg.Value.uy, sg.Value.nx, sg.Value.ny);
                                if (aisleS == 0 || aisleS == 2) entries.Add(arcsC[si] + arc.loS - aisleW * 0.5); // inner-left edge
                                if (aisleS == 0 || aisleS == 1) entries.Add(arcsC[si] + arc.hiS + aisleW * 0.5);  // inner-right edge
                            }
                        }
                        else
                        {
                            // Off a vomitory span, there is one entry: the axis position at this
                            // tread mapped to an arc length on segment si.
                            var pp = ax.PosAt(jj); double pcx = pp.cx, pcy = pp.cy;
                            // Continuous runs re-centre onto this ring along the vomitory direction.
                            if (axCon && ax.at == null && vomDirs.TryGetValue(si, out (double nx, double ny) rc))
                            {
                                var hp = LineRingHit(pcx, pcy, rc.nx, rc.ny, ring);
                                if (hp != null) { pcx = hp.Value.x; pcy = hp.Value.y; }
                            }
                            // The result's coCur is added to the segment's starting arc length to
                            // give the entry's position along the ring.
                            var thit = ProjectOntoSeg(pcx, pcy, -sg.Value.ny, sg.Value.nx, ring, si);
                            if (thit != null) entries.Add(arcsC[si] + thit.Value.coCur);
                        }
                        foreach (var entryS in entries)
                        {
                            if (axCon)
                            {
                                // This applies only on continuous axes, and only when the tier has
                                // switched auto cells off and the tread has no custom bound.
                                if (c.autoVomCellsOff && vb == null)
                                {
                                    // Custom cells on this tier own the vomitories: an aisle
                                    // with no custom cell emits no AUTO cell. Counted, and the
                                    // first spots are listed in the warning.
                                    autoCellsOff++;
                                    // At most 12 spots are kept; the final warning prints only the
                                    // first six.
                                    if (c.autoOffWhere != null && c.autoOffWhere.Count < 12)
                                    {
                                        // TierRingAt(jj + 1) may return null; SameVerts decides
                                        // whether the next ring can be used when the point is
                                        // resolved.
                                        var cp = RingPointAt(ring, arcsC, nSeg, isClosed, cxC, cyC, entryS, SameVerts(TierRingAt(jj + 1, ref rb), nRef));
                                        if (cp != null) c.autoOffWhere.Add($"row {jj + 1} @ ({F(cp.Value.px, "0")}, {F(cp.Value.py, "0")})");
                                    }
                                    continue;
                                }
                                // Custom-cell yield: an auto entry stands down where the axis marks
                                // this tread as yielded, or where the tread's drawn custom cells
                                // overlap it along the aisle.
                                if (ax.yieldAt != null && ax.yieldAt.Contains(jj)) { autosYielded++; continue; }
                                // The candidate cell spans entryS ± fallW. Any user interval on
                                // this tread that overlaps it by more than Units.L(1) makes the
                                // auto cell yield.
                                double lo0 = entryS - fallW, hi0 = entryS + fallW;
                                bool occupied = UserIntervals(jj, ref rb, ref rs).Any(iv => Math.Min(hi0, iv.hi) - Math.Max(lo0, iv.lo) > Units.L(1));
                                if (occupied) { autosYielded++; continue; }
                            }
                            // Converts the arc-length entry into a ring point with its tangent
                            // (ux, uy) and normal (nx, ny).
                            var p = RingPointAt(ring, arcsC, nSeg, isClosed, cxC, cyC, entryS, SameVerts(TierRingAt(jj + 1, ref rb), nRef));
                            if (p == null) continue;
                            // Depth: reach out along the normal to the next ring, unless that
                            // distance is degenerate or more than three tread depths.
                            double dep = segDepth;
                            var ringNext = TierRingAt(jj + 1, ref rb);
                            // The next ring is used only when its vertex count matches nRef;
                            // otherwise the tread depth stands.
                            if (ringNext != null && ringNext.Count == nRef)
                            {
                                var oh = ProjectOntoSeg(p.Value.px, p.Value.py, p.Value.nx, p.Value.ny, ringNext, si);
                                if (oh != null)
                                {
                                    double ddx = oh.Value.ox - p.Value.px, ddy = oh.Value.oy - p.Value.py;
                                    double dd = Math.Sqrt(ddx * ddx + ddy * ddy);
                                    // The measured distance is accepted only inside (Degen, 3 ×
                                    // segDepth). Example: with segDepth 800, a distance of 2600 is
                                    // rejected and the depth stays 800.
                                    if (dd > Degen && dd < segDepth * 3) dep = dd;
                                }
                            }
                            // With no sub-steps there is one full-depth cell, with sub index 0 and
                            // count 0.
                            if (subC == 0)
                            {
                                aisleStepRects.Add(SeatCurve(p.Value.px, p.Value.py, topZ, p.Value.ux, p.Value.uy, p.Value.nx, p.Value.ny, fallW, dep));
                                aisleStepTier.Add(ti); aisleStepRow.Add(jj); aisleStepSub.Add(0); aisleStepN.Add(0);
                            }
                            else
                            {
                                for (int ss = 0; ss < subC; ss++)
                                {
                                    // Sub-steps are AisleStepDepth deep and stack back from the
                                    // far edge toward p. Example: dep = 3 × AisleStepDepth and
                                    // subC 2 give offsets of 2 and 1 step depths. Offsets that
                                    // would go negative clamp to 0 and sit at p.
                                    double d = Math.Max(0, dep - AisleStepDepth * (ss + 1));
                                    aisleStepRects.Add(SeatCurve(p.Value.px + p.Value.nx * d, p.Value.py + p.Value.ny * d, topZ,
                                        p.Value.ux, p.Value.uy, p.Value.nx, p.Value.ny, fallW, AisleStepDepth));
                                    aisleStepTier.Add(ti); aisleStepRow.Add(jj); aisleStepSub.Add(ss); aisleStepN.Add(subC);
                                }
                            }
                        }
                    }
                }
            }

            // ---- Wheelchair platform band: the strip between the band tread and the rear ring. ----
            if (c.wcPlatform && c.wcRow.HasValue && c.wcPlatformRects != null && c.wcPlatformTier != null && c.wcRow.Value >= 1)
            {
                // The band lies on the tread before wcRow, and wcRow's ring is its rear edge. That
                // is why wcRow must be at least 1.
                int jBand = c.wcRow.Value - 1;
                var ringBand = TierRingAt(jBand, ref rb);
                var rr2 = TierRingAt(c.wcRow.Value, ref rb);
                var agBand = TierRingGeoAt(jBand, ref rb, ref rs);
                var agRear = TierRingGeoAt(c.wcRow.Value, ref rb, ref rs);
                if (ringBand != null && rr2 != null && agBand != null && agRear != null)
                {
                    var arcsR2 = agRear.Value.arcs;
                    var rp = new RingScratch { rr2 = rr2 }; var ra = new ArcScratch { arcsR2 = arcsR2 };
                    // The last cumulative arc value serves as the rear ring's perimeter for
                    // wrapping.
                    double perimR2 = arcsR2[nSeg];
                    int pieces = 0, dropped = 0;
                    bool vomJ = c.isVomJ != null && c.isVomJ(jBand);
                    // finalRegions entries whose tread range does not include the band tread are
                    // skipped.
                    foreach (var (segFrom, segTo, wpLo, wpHi, flagLo, flagHi, jLo, (jHi, axLo, axHi)) in c.finalRegions)
                    {
                        if (jLo > jBand || jHi < jBand) continue;
                        // AxWpAt can replace a region's bounding point for this tread. Item1 is
                        // the point, and Item2 is a flag passed on to RegionSegs.
                        var wL = wpLo.HasValue ? AxWpAt(axLo, jBand) : null;
                        var wR = wpHi.HasValue ? AxWpAt(axHi, jBand) : null;
                        var (segs, span) = RegionSegs(ringBand, segFrom, segTo, nSeg, c.vomW, VomPtsOnRing(vomPts, vomDirs, ringBand), aisleW, c.aisleS, vomJ, flagLo, flagHi,
                            wL.HasValue ? wL.Value.Item1 : wpLo, wR.HasValue ? wR.Value.Item1 : wpHi,
                            c.endAisle && !flagLo, c.endAisle && !flagHi,
                            wL.HasValue && wL.Value.Item2, wR.HasValue && wR.Value.Item2);
                        // A region with no segments or narrower than one seat width gets no band
                        // piece.
                        if (segs.Count == 0 || span < c.seatW) continue;
                        double zBand = ringBand[0].Z;
                        // The front edge is the start point of each segment (Item6, Item7). It is
                        // closed by the last segment's end, reached along its direction (Item3,
                        // Item4) by its length Item2.
                        var outline = new List<Point3d>();
                        foreach (var sgm in segs)
                            outline.Add(new Point3d(sgm.Item6, sgm.Item7, zBand));
                        var last = segs[segs.Count - 1];
                        outline.Add(new Point3d(last.Item6 + last.Item3 * last.Item2, last.Item7 + last.Item4 * last.Item2, zBand));
                        var first = segs[0];
                        // Both ends of the front edge are projected across to the rear ring; Item3
                        // of each hit is its arc position. If either projection fails, the piece
                        // is dropped and counted.
                        var hitA = ProjectAcross(first.Item6, first.Item7, first.Item3, first.Item4, first.Item5, ref rb, ref rp, ref ra);
                        var endPt = outline[outline.Count - 1];
                        var hitB = ProjectAcross(endPt.X, endPt.Y, last.Item3, last.Item4, last.Item5, ref rb, ref rp, ref ra);
                        if (hitA == null || hitB == null) { dropped++; continue; }
                        double sA = hitA.Value.Item3, sB = hitB.Value.Item3;
                        // On a closed ring the slice may cross the seam. Example: perimeter
                        // 100000, sA 98000 and sB 1500 make sB 101500.
                        if (isClosed && sB < sA) sB += perimR2;
                        var rear = ArcSlice(rr2, arcsR2, perimR2, sA, sB, ref rb);
                        if (rear.Count >= 2)
                        {
                            // The slice's end vertices are replaced by the exact projected hits,
                            // placed at the rear ring's height.
                            rear[0] = new Point3d(hitA.Value.Item1, hitA.Value.Item2, rr2[0].Z);
                            rear[rear.Count - 1] = new Point3d(hitB.Value.Item1, hitB.Value.Item2, rr2[0].Z);
                        }
                        // The rear edge is reversed so the polygon runs along the front, back
                        // along the rear, and closes at the first front point.
                        rear.Reverse();
                        var poly = new List<Point3d>(outline);
                        poly.AddRange(rear);
                        poly.Add(outline[0]);
                        c.wcPlatformRects.Add(new PolylineCurve(poly));
                        c.wcPlatformTier.Add(ti);
                        pieces++;
                    }
                    if (dropped > 0)
                    {
                        warnings.Add($"tier {ti + 1}: {dropped} wheelchair platform band piece(s) dropped — the rear ring could not be projected, so the band has gaps.");
                        // failCnt slots are 0 for a band not generated, 1 for units not placed,
                        // and 2 for dropped band pieces. Each write checks the array length first.
                        if (c.failCnt != null && c.failCnt.Length > 2) c.failCnt[2] += dropped;
                    }
                    seatDebug.Add($"WCBAND tier={ti} pieces={pieces} dropped={dropped} regions={c.finalRegions.Count} jBand={jBand} vomJ={vomJ}");
                }
                else
                {
                    warnings.Add($"tier {ti + 1}: wheelchair platform band not generated — the rings around row {c.wcRow.Value} are missing or have a different vertex count.");
                    if (c.failCnt != null && c.failCnt.Length > 0) c.failCnt[0]++;
                }
            }

            // ---- Wheelchair units: a wheelchair space plus a companion seat per placement. ----
            if (c.wcRow.HasValue && c.wcUnitRects != null && c.wcUnitTier != null && c.wcAutoUnits)
            {
                // With a platform, units sit on the band tread before wcRow; without one, they sit
                // on wcRow itself.
                int jAnchor = c.wcPlatform ? c.wcRow.Value - 1 : c.wcRow.Value;
                var ringA = jAnchor >= 0 ? TierRingAt(jAnchor, ref rb) : null;
                if (ringA != null && ringA.Count == nRef)
                {
                    double seatW = c.seatW;
                    // Each placement reserves room for one wheelchair space and one seat side by
                    // side.
                    double unitW = c.wcW + seatW;
                    double zA = ringA[0].Z;
                    int unitCount = 0;
                    bool vomJ = c.isVomJ != null && c.isVomJ(jAnchor);
                    var ringOut = TierRingAt(jAnchor + 1, ref rb);
                    if (ringOut != null && ringOut.Count != nRef) ringOut = null;
                    double rowDepth = jAnchor < rows.Count && rows[jAnchor].tread_depth is double tdA && tdA > 0 ? tdA : c.seatD;
                    // The reference ring is the previous tread's ring, or the next one on the
                    // first tread. It is dropped if its vertex count differs from nRef.
                    var ringRef = jAnchor >= 1 ? TierRingAt(jAnchor - 1, ref rb) : TierRingAt(jAnchor + 1, ref rb);
                    if (ringRef != null && ringRef.Count != nRef) ringRef = null;
                    foreach (var (segFrom, segTo, wpLo, wpHi, flagLo, flagHi, jLo, (jHi, axLo, axHi)) in c.finalRegions)
                    {
                        if (jLo > jAnchor || jHi < jAnchor) continue;
                        var wL = wpLo.HasValue ? AxWpAt(axLo, jAnchor) : null;
                        var wR = wpHi.HasValue ? AxWpAt(axHi, jAnchor) : null;
                        var (placed, hits, _) = PlaceRegionDirect(ringA, isClosed, segFrom, segTo, nSeg, c.vomW, VomPtsOnRing(vomPts, vomDirs, ringA), unitW, c.wcD, aisleW, aisleS, vomJ, flagLo, flagHi,
                            wL.HasValue ? wL.Value.Item1 : wpLo, wR.HasValue ? wR.Value.Item1 : wpHi, null, null,
                            c.endAisle && !flagLo, c.endAisle && !flagHi,
                            wpLo.HasValue && axLo != null && axLo.IsPoly, wpHi.HasValue && axHi != null && axHi.IsPoly,
                            wL.HasValue && wL.Value.Item2, wR.HasValue && wR.Value.Item2, ringRef, jAnchor >= 1);
                        for (int k = 0; k < placed.Count; k++)
                        {
                            var (px, py, _, ux, uy, nx, ny) = placed[k];
                            double inX = -nx, inY = -ny;
                            // The unit is centred on px. Example: wcW 900 and seatW 500 put the
                            // wheelchair over -700..200 along the tangent and the seat over
                            // 200..700, which is 1400 = unitW in total.
                            c.wcUnitRects.Add(SeatCurve(px - ux * seatW * 0.5, py - uy * seatW * 0.5, zA, ux, uy, inX, inY, c.wcW * 0.5, c.wcD));
                            double reach = rowDepth;
                            if (ringOut != null && k < hits.Count)
                            {
                                int seg0 = hits[k].Item3;
                                // Tries the hit segment first, then its neighbours, wrapping
                                // modulo nSeg (for nSeg 40, -1 becomes 39). The first hit that
                                // lies within its segment and falls in (Degen, 3 × wcD +
                                // Units.L(1000)) is used.
                                foreach (int off in new[] { 0, 1, -1, 2, -2 })
                                {
                                    int sgi = ((seg0 + off) % nSeg + nSeg) % nSeg;
                                    var hit = ProjectOntoSeg(px, py, inX, inY, ringOut, sgi);
                                    if (hit == null || hit.Value.coCur < -Units.L(1) || hit.Value.coCur > hit.Value.Item6 + Units.L(1)) continue;
                                    double hx = hit.Value.ox - px, hy = hit.Value.oy - py;
                                    double dist = Math.Sqrt(hx * hx + hy * hy);
                                    if (dist > Degen && dist < c.wcD * 3 + Units.L(1000)) { reach = dist; break; }
                                }
                            }
                            // The companion seat moves inward by how far the reach exceeds seat
                            // depth. Example: reach 1200 and seatD 800 give a push of 400; a
                            // shorter reach gives 0.
                            double push = Math.Max(0, reach - c.seatD);
                            c.wcUnitRects.Add(SeatCurve(px + ux * c.wcW * 0.5 + inX * push, py + uy * c.wcW * 0.5 + inY * push, zA, ux, uy, inX, inY, seatW * 0.5, c.seatD));
                            // Two tier entries are added because each unit adds two rectangles,
                            // which keeps wcUnitTier parallel to wcUnitRects.
                            c.wcUnitTier.Add(ti);
                            c.wcUnitTier.Add(ti);
                            unitCount++;
                        }
                    }
                    if (c.wcUnitCount != null) c.wcUnitCount[0] += unitCount;
                    // Available depth sums the tread depths from the anchor through wcRow.
                    // Example: with a platform and depths of 900 and 800, avail is 1700. If any
                    // depth is missing, the hint is skipped.
                    double avail = 0;
                    bool depthKnown = true;
                    for (int jd = jAnchor; jd <= c.wcRow.Value; jd++)
                    {
                        if (jd < rows.Count && rows[jd].tread_depth is double tdJ && tdJ > 0) avail += tdJ;
                        else { depthKnown = false; break; }
                    }
                    if (depthKnown && unitCount > 0 && c.wcD > avail + Tol)
                        warnings.Add($"[HINT] tier {ti + 1}: wheelchair units intrude {Units.Fmt(c.wcD - avail)} into the concourse ({unitCount} unit(s), depth {Units.FmtPair(c.wcD, avail).Item1} > available {Units.FmtPair(c.wcD, avail).Item2}) — size kept.");
                    seatDebug.Add($"WCUNIT tier={ti} j={jAnchor} platform={c.wcPlatform} units={unitCount} unit_w={F(unitW, "0")} wc={F(c.wcW, "0")}x{F(c.wcD, "0")} avail={(depthKnown ? F(avail, "0") : "n/a")}");
                }
                else
                {
                    warnings.Add($"tier {ti + 1}: wheelchair units not placed — the anchor tread ring (row {jAnchor}) is missing or has a different vertex count.");
                    if (c.failCnt != null && c.failCnt.Length > 1) c.failCnt[1]++;
                }
            }

            if (hasAisleAxes && c.endAisle)
            {
                // End aisle: prebuilt cells, or built here when none were given.
                var cellMap = c.endAisleCells ?? BuildEndAisleCells(front, ringsAll, nRef, nSeg, nTreadsAll, isClosed, aisleW, rows, maxRiserStep);
                // Keys are sorted so the cells come out in ascending tread order.
                foreach (var jj in cellMap.Keys.OrderBy(k => k))
                {
                    // The step count is discarded; the call is kept only for its effect through
                    // ref rs (missing risers and capped steps).
                    StepNeedAt(jj, ref rb, ref rs);
                    foreach (var (crv, pos, cnt) in cellMap[jj])
                    {
                        // Each prebuilt cell brings its own sub position and count, and all five
                        // step lists grow together.
                        aisleStepRects.Add(crv);
                        aisleStepTier.Add(ti); aisleStepRow.Add(jj); aisleStepSub.Add(pos); aisleStepN.Add(cnt);
                    }
                }
            }

            // This is read after both the axis pass and the end-aisle pass, so the count covers
            // caps from both.
            capped = rs.capped;
            if (capped > 0) warnings.Add($"[HINT] tier {ti + 1}: aisle steps capped at 2 on {capped} tread-aisle(s) — rise per step exceeds the Max Riser Step ({Units.Fmt(maxRiserStep)}) advisory value.");
            if (tierAutoWarn.Count > 0)
                warnings.Add($"[HINT] tier {ti + 1}: {tierAutoWarn.Count} aisle cell(s) much wider than the aisle width — overlapping custom cells were merged on one tread ({string.Join(", ", tierAutoWarn.Take(6))}{(tierAutoWarn.Count > 6 ? ", …" : "")}). Check the drawn cells there.");
            if (riserMissJ.Count > 0)
                warnings.Add($"tier {ti + 1}: the section gives no riser height on {riserMissJ.Count} tread(s) — no aisle steps there.");
            if (autosYielded > 0)
                warnings.Add($"[INFO] tier {ti + 1}: {autosYielded} automatic vomitory aisle cell(s) not emitted - custom step cells already cover those spots.");
            // At most six recorded spots are listed; when more than six cells were switched off,
            // the total count is appended.
            if (autoCellsOff > 0) warnings.Add($"[INFO] tier {ti + 1}: {autoCellsOff} automatic vomitory aisle cell(s) not generated - this tier has your custom steps, so only the cells you drew are used" + (c.autoOffWhere != null && c.autoOffWhere.Count > 0 ? ": " + string.Join(", ", c.autoOffWhere.Take(6)) + (autoCellsOff > 6 ? $", … ({autoCellsOff} total)." : ".") : "."));
            // Cells are counted as the growth of aisleStepRects since entry, which includes
            // end-aisle cells.
            seatDebug.Add($"AISL tier={ti} axes={tierAisleAxes.Count} cells={aisleStepRects.Count - prevStepCount} capped={capped} auto_yield={autosYielded} auto_off={autoCellsOff}");
        }
    }
}
