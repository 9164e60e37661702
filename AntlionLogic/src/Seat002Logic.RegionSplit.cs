/*
 * Turns one tier's treads into seat regions. BuildRegions cuts the tread range into bands wherever
 * user aisle cells start, stop or change segment. In each band it orders the vomitories and the
 * user axes that span the whole band by arc length along the treadline, and pairs neighbours into
 * regions. AutoSplit then walks those regions and, when no custom steps were given, splits any
 * region holding more than maxBoth seats with new automatic aisle axes. Both methods write the
 * shared finalRegions list, and AutoSplit records failed or short splits by index into the list
 * that replaces it, so it must run after BuildRegions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class Seat002Logic
    {
        sealed partial class Seat2Run
        {
            // step 2a  split the tread range into vertical-unit bands: every user cell is a cut at its tread boundaries
            bool BuildRegions()
            {
                // Reset on every call because it counts vomitory/band pairs that yield to user
                // cells, and that count drives the info warning at the end.
                nVomYield = 0;
                // A closed tier needs at least two boundaries to enclose a region and an open tier
                // needs one; with fewer, the method warns and returns false without touching
                // finalRegions.
                if (vomIdx.Count + userAxes.Count < (isClosed ? 2 : 1))
                {
                    warnings.Add("tier " + (ti + 1) + ": boundaries (vomitory+aisle) " + (vomIdx.Count + userAxes.Count) + "<" + (isClosed ? 2 : 1) + " — cannot derive seat runs, skip.");
                    return false;
                }
                int nNeed = isClosed ? 2 : 1;
                // Cuts are band start indices, and the sorted set drops duplicates. Example:
                // nTreadsAll=10 and one cell on a single segment spanning treads 3..6 give cuts
                // {0,3,7,10}, which yield bands 0..2, 3..6 and 7..9.
                var cuts = new SortedSet<int> { 0, nTreadsAll };
                foreach (var axA in userAxes)
                {
                    if (axA.jFrom > 0) cuts.Add(axA.jFrom);
                    if (axA.jTo + 1 < nTreadsAll) cuts.Add(axA.jTo + 1);
                    // A new band starts at jj+1 wherever a cell changes segment between jj and
                    // jj+1, so inside a band each spanning cell stays on one segment.
                    for (int jj = Math.Max(0, axA.jFrom); jj < Math.Min(axA.jTo, nTreadsAll - 1); jj++)
                        if (axA.SegAtJ(jj) != axA.SegAtJ(jj + 1)) cuts.Add(jj + 1);
                }
                // Width of the zone around a user axis that counts as covering a vomitory: two
                // aisle widths, or two seat widths when no aisle width is set.
                double nearW = 2 * (aisleW > 0 ? aisleW : seatW);
                // Cached per (axis, tread) because AxisOverVom runs for every vomitory, band and
                // axis; a null entry means the axis does not reach that tread.
                var extCache = new Dictionary<(SeatLogic.AisleAxis, int), (double, double)?>();
                (double, double)? AxisExtentAt(SeatLogic.AisleAxis ax, int j)
                {
                    if (extCache.TryGetValue((ax, j), out var hit)) return hit;
                    (double, double)? ext = null;
                    if (ax.jFrom <= j && j <= ax.jTo)
                    {
                        var pos = ax.PosAt(j);
                        double at = ArcOn1(pos.Item1, pos.Item2);
                        // A negative arc means the point could not be placed on the treadline, so
                        // the cumulative length at the axis's segment, clamped to a valid index,
                        // is used instead.
                        if (at < 0) at = cum1[Math.Max(0, Math.Min(ax.SegAtJ(j), nSeg - 1))];
                        ext = (at - nearW * 0.5, at + nearW * 0.5);
                    }
                    extCache[(ax, j)] = ext;
                    return ext;
                }
                bool AxisOverVom(SeatLogic.AisleAxis ax, (double, double) lat, int jLo, int jHi)
                {
                    for (int j = Math.Max(jLo, ax.jFrom); j <= Math.Min(jHi, ax.jTo); j++)
                    {
                        var ext = AxisExtentAt(ax, j);
                        // Closed-interval overlap test between the axis zone and the vomitory
                        // span, so touching ends count as overlap.
                        if (ext.HasValue && ext.Value.Item1 <= lat.Item2 && lat.Item1 <= ext.Value.Item2) return true;
                    }
                    return false;
                }
                // approximate position of each vomitory on this tier's treadline (arc length)
                var vomAt = new Dictionary<int, double>();
                foreach (var sXv in vomIdx)
                {
                    double av = -1;
                    // The vomitory's position is the midpoint of its opening's two endpoints.
                    if (vomPts.TryGetValue(sXv, out var pv)) av = ArcOn1((pv.Item1 + pv.Item3) * 0.5, (pv.Item2 + pv.Item4) * 0.5);
                    if (av < 0) av = cum1[Math.Max(0, Math.Min(sXv, nSeg - 1))];
                    vomAt[sXv] = av;
                }
                // span of each vomitory opening along the treadline
                var vomLat = new Dictionary<int, (double, double)>();
                bool anyStairCollide = false;
                foreach (var sXv in vomIdx)
                {
                    if (vomPts.TryGetValue(sXv, out var pv))
                    {
                        double l1 = ArcOn1(pv.Item1, pv.Item2), l2 = ArcOn1(pv.Item3, pv.Item4);
                        // A vomitory whose ends cannot be placed gets no span; it still becomes a
                        // band boundary below but can never yield or keep axes.
                        if (l1 < 0 || l2 < 0) continue;
                        var latV = (Math.Min(l1, l2), Math.Max(l1, l2));
                        vomLat[sXv] = latV;
                        // Checked over all treads to decide whether the extra cuts around
                        // startTread and endTread are added.
                        if (userAxes.Any(Axx => AxisOverVom(Axx, latV, 0, nTreadsAll - 1))) anyStairCollide = true;
                    }
                }
                if (anyStairCollide && startTread.HasValue && endTread.HasValue)
                {
                    // Cuts one tread before startTread and two after endTread; a cut at or beyond
                    // the range ends is dropped, since 0 and nTreadsAll are already present.
                    int cutLo = startTread.Value - 1, cutHi = endTread.Value + 2;
                    if (cutLo > 0 && cutLo < nTreadsAll) cuts.Add(cutLo);
                    if (cutHi > 0 && cutHi < nTreadsAll) cuts.Add(cutHi);
                }
                var cutList = cuts.ToList();
                finalRegions = new List<(int, int, (double, double, double, double)?, (double, double, double, double)?, bool, bool, int, int, SeatLogic.AisleAxis, SeatLogic.AisleAxis)>();
                int nSkip = 0;
                for (int z = 0; z < cutList.Count - 1; z++)
                {
                    int b0 = cutList[z], b1 = cutList[z + 1] - 1;
                    var bounds = new List<(int, (double, double, double, double)?, SeatLogic.AisleAxis, double)>();
                    bool bandVom = false;
                    // The band counts as a vomitory band if any of its treads is a vomitory tread;
                    // the loop stops at the first one.
                    for (int jj = b0; jj <= b1 && !bandVom; jj++) bandVom = IsVomJ(jj);
                    var keptAxes = new HashSet<SeatLogic.AisleAxis>();
                    foreach (int siV in vomIdx)
                    {
                        double posV = vomAt[siV];
                        if (posV >= 0 && vomLat.TryGetValue(siV, out var lat))
                        {
                            // In a band without an opening, a user cell overlapping the vomitory
                            // span takes over. The tier's automatic axis on that segment yields on
                            // every tread of the band, and the vomitory is not added as a
                            // boundary.
                            if (!bandVom)
                            {
                                if (userAxes.Any(Axx => AxisOverVom(Axx, lat, b0, b1)))
                                {
                                    var tAx = tierAisleAxes.FirstOrDefault(tx => tx.segI == siV);
                                    if (tAx != null)
                                    {
                                        if (tAx.yieldAt == null) tAx.yieldAt = new HashSet<int>();
                                        for (int jb = b0; jb <= b1; jb++) tAx.yieldAt.Add(jb);
                                    }
                                    seatDebug.Add("VYIELD tier=" + ti + " seg=" + siV + " band=" + b0 + ".." + b1 + " — custom step cells beside the vomitory set the aisles");
                                    nVomYield++;
                                    continue;
                                }
                            }
                            else
                            {
                                // In an opening band, user axes spanning the whole band whose zone
                                // at b0, widened by Units.L(1.0), covers the vomitory go into
                                // keptAxes and are not added as boundaries. keptAxes.Add also
                                // makes each axis log only once per band.
                                double lTol = Units.L(1.0);
                                foreach (var Axk in userAxes)
                                    if (Axk.jFrom <= b0 && Axk.jTo >= b1)
                                    {
                                        var ext = AxisExtentAt(Axk, b0);
                                        if (ext.HasValue && ext.Value.Item1 - lTol <= posV && posV <= ext.Value.Item2 + lTol && keptAxes.Add(Axk))
                                            seatDebug.Add("VKEEP tier=" + ti + " seg=" + siV + " band=" + b0 + ".." + b1 + " — user cell over the vomitory axis left out of the boundaries (the vomitory clips)");
                                    }
                            }
                        }
                        // Vomitory boundaries carry no point and no axis, so the region ends there
                        // are clipped by the vomitory geometry.
                        bounds.Add((siV, null, null, posV));
                    }
                    foreach (var Axb in userAxes)
                        if (Axb.jFrom <= b0 && Axb.jTo >= b1 && !keptAxes.Contains(Axb))
                        {
                            var pos = Axb.PosAt(b0);
                            double at = ArcOn1(pos.Item1, pos.Item2);
                            if (at < 0) at = cum1[Math.Max(0, Math.Min(Axb.SegAtJ(b0), nSeg - 1))];
                            bounds.Add((Axb.SegAtJ(b0), (pos.Item1, pos.Item2, pos.Item1, pos.Item2), Axb, at));
                        }
                    // A band with too few boundaries gets no regions and is counted for the
                    // warning below.
                    if (bounds.Count < nNeed) { nSkip++; continue; }
                    // Sort by arc position; on ties, vomitory boundaries (null axis) come before
                    // user axes.
                    bounds.Sort((x, y) => { int c0 = x.Item4.CompareTo(y.Item4); return c0 != 0 ? c0 : (x.Item3 != null ? 1 : 0).CompareTo(y.Item3 != null ? 1 : 0); });
                    // Open tier: the first region runs from segment 0 to the first boundary and is
                    // unclipped at its start.
                    if (!isClosed) finalRegions.Add((0, bounds[0].Item1, null, bounds[0].Item2, false, true, b0, b1, null, bounds[0].Item3));
                    // Each pair of neighbouring boundaries gives a region clipped at both ends.
                    for (int k = 0; k < bounds.Count - 1; k++)
                        finalRegions.Add((bounds[k].Item1, bounds[k + 1].Item1, bounds[k].Item2, bounds[k + 1].Item2, true, true, b0, b1, bounds[k].Item3, bounds[k + 1].Item3));
                    var last = bounds[bounds.Count - 1];
                    // Open tier: the last region runs from the last boundary to segment nSeg-1 and
                    // is unclipped at its end.
                    if (!isClosed) finalRegions.Add((last.Item1, nSeg - 1, last.Item2, null, true, false, b0, b1, last.Item3, null));
                    // Closed tier: a wrap-around region closes the ring. Example: boundaries at
                    // segments 2, 5 and 9 give regions (2,5), (5,9) and (9,2).
                    if (isClosed && bounds.Count >= 2) finalRegions.Add((last.Item1, bounds[0].Item1, last.Item2, bounds[0].Item2, true, true, b0, b1, last.Item3, bounds[0].Item3));
                }
                if (nSkip > 0)
                {
                    // Added to the running total nBandSkip, which is kept outside this method.
                    nBandSkip += nSkip;
                    warnings.Add(isClosed
                        ? "tier " + (ti + 1) + ": " + nSkip + " tread band(s) have fewer than 2 boundaries — no seats there (extend the custom steps across those treads)."
                        : "tier " + (ti + 1) + ": " + nSkip + " tread band(s) have no aisle or vomitory across them — no seats there (extend the custom steps across those treads).");
                }
                if (nVomYield > 0)
                    warnings.Add("[INFO] tier " + (ti + 1) + ": on " + nVomYield + " vomitory/tread-band pair(s) with no opening, the custom step cells beside the vomitory set the aisles (its automatic aisle steps aside).");
                seatDebug.Add("BAND tier=" + ti + " cuts=" + (cutList.Count - 1) + " regions=" + finalRegions.Count + " bands_skipped=" + nSkip + " bounds=v" + vomIdx.Count + "+a" + userAxes.Count + " vom_yield=" + nVomYield);
                return true;
            }
            void AutoSplit()
            {
                // Reset on each call; both sets hold indices into the list that replaces
                // finalRegions.
                splitFailRegs = new HashSet<int>();
                splitShortRegs = new HashSet<int>();
                // Custom aisle or zero steps turn off automatic splitting; the debug note is
                // written only when splitting would otherwise have run.
                stepsGivenT = tAisles.Count > 0 || tZeros.Count > 0;
                if (stepsGivenT && aisleSplit && aisleW > 0 && finalRegions.Count > 0) seatDebug.Add("ASPLOFF tier=" + ti + " reason=custom_steps");
                if (!stepsGivenT && aisleSplit && aisleW > 0 && finalRegions.Count > 0)
                {
                    var newRegions = new List<(int, int, (double, double, double, double)?, (double, double, double, double)?, bool, bool, int, int, SeatLogic.AisleAxis, SeatLogic.AisleAxis)>();
                    var autoAxes = new List<SeatLogic.AisleAxis>();
                    foreach (var R in finalRegions)
                    {
                        int rA = R.Item1, rB = R.Item2, jFrom = R.Item7, jTo = R.Item8; var fA = R.Item3; var gB = R.Item4;
                        bool cRA = R.Item5, cRB = R.Item6; var startAxis = R.Item9; var endAxis = R.Item10;
                        // Uses the ring at the region's last tread, falling back to ringDec/jDec
                        // when that ring is missing or its point count differs from nRef.
                        var regRing = jTo >= 0 && jTo < ringsAll.Count ? ringsAll[jTo] : null;
                        int regJb = jTo;
                        if (regRing == null || regRing.Count != nRef) { regRing = ringDec; regJb = jDec; }
                        // Axis waypoints are taken at tread jTo, so they are used only with the
                        // region's own ring; otherwise the raw boundary points fA/gB apply.
                        var wA = (fA == null || regJb != jTo) ? null : SeatLogic.AxWpAt(startAxis, regJb);
                        var wB = (gB == null || regJb != jTo) ? null : SeatLogic.AxWpAt(endAxis, regJb);
                        var regSegs = SeatLogic.RegionSegs(regRing, rA, rB, nSeg, vomW, vomPts, aisleW, aisleS, IsVomJ(regJb), cRA, cRB,
                            wA != null ? wA.Value.Item1 : fA, wB != null ? wB.Value.Item1 : gB, false, false, wA != null && wA.Value.Item2, wB != null && wB.Value.Item2);
                        var regSegList = regSegs.Item1; double totDec = regSegs.Item2;
                        var pieces = SeatLogic.StraightPieces(regSegList, ring1, tmap, nSeg);
                        int nDec = SeatLogic.SeatsBetween(pieces, 0, totDec, seatW);
                        // nDec counts seats over the whole region length; a region at or below
                        // maxBoth passes through unchanged.
                        if (nDec <= maxBoth) { newRegions.Add((rA, rB, fA, gB, cRA, cRB, jFrom, jTo, startAxis, endAxis)); continue; }
                        var ringSegs = SeatLogic.RegionSegs(ring1, rA, rB, nSeg, vomW, vomPts, aisleW, aisleS, !hasNonVom, cRA, cRB, fA, gB, false, false, false, false);
                        // The picker gets a seat counter over the region's pieces and a predicate
                        // that reports whether segment f holds a user axis overlapping this
                        // region's treads, judged at the region's first tread.
                        var res = SeatLogic.StrideSplitPicks(regSegList, totDec, ringSegs.Item1, seatW, aisleW, maxBoth, (sA, sB) => SeatLogic.SeatsBetween(pieces, sA, sB, seatW), f => userAxes.Any(Ax => Ax.jFrom <= jTo && Ax.jTo >= jFrom && Ax.SegAtJ(jFrom) == f));
                        // A zero stride means no split was found. The region is kept whole, and
                        // its index in the new list is recorded in splitFailRegs.
                        if (res.Item2 == 0)
                        {
                            splitFailRegs.Add(newRegions.Count);
                            if (dbgOn)
                            {
                                // In the debug line, segments missing from the ring1 segment set
                                // are marked with '*'.
                                var r1Segs = new HashSet<int>(ringSegs.Item1.Select(q => q.Item5));
                                seatDebug.Add("ASPLFAIL tier=" + ti + " reg=" + newRegions.Count + " region=(" + rA + "," + rB + ") clip=(" + (cRA ? 1 : 0) + "," + (cRB ? 1 : 0) + ") j=" + jFrom + ".." + jTo + " jBand=" + regJb + " nDec=" + nDec + " tot=" + F(totDec, "0") + " segs=[" + string.Join(" ", regSegList.Select(p => p.Item5 + (r1Segs.Contains(p.Item5) ? "" : "*") + ":" + F(p.Item6, "0") + "-" + F(p.Item7, "0"))) + "]");
                            }
                            newRegions.Add((rA, rB, fA, gB, cRA, cRB, jFrom, jTo, startAxis, endAxis));
                            continue;
                        }
                        // The picks are chained: each sub-region starts at the previous split, or
                        // at the region's own start for the first one.
                        int firstNew = newRegions.Count;
                        int rPrev = rA;
                        var fPrev = fA;
                        bool cLPrev = cRA;
                        var aPrev = startAxis;
                        foreach (var pr in res.Item1)
                        {
                            int splitSeg = pr.Item1; var ax = pr.Item2;
                            // Each new axis spans exactly the region's treads.
                            var newAx = new SeatLogic.AisleAxis { ax = ax.Item1, ay = ax.Item2, segI = splitSeg, jFrom = jFrom, jTo = jTo, cont = false };
                            // Each piece runs from the previous boundary to the split segment and
                            // is clipped at the new aisle.
                            newRegions.Add((rPrev, splitSeg, fPrev, ax, cLPrev, true, jFrom, jTo, aPrev, newAx));
                            autoAxes.Add(newAx);
                            seatDebug.Add("ASPL tier=" + ti + " region=(" + rA + "," + rB + ") segM=" + splitSeg + " nDec=" + nDec + " j=" + jFrom + ".." + jTo + " stride=" + res.Item3 + "/" + res.Item2);
                            rPrev = splitSeg;
                            fPrev = ax;
                            cLPrev = true;
                            aPrev = newAx;
                        }
                        // The remainder runs from the last split to the region's original end,
                        // keeping its original end clip and axis.
                        newRegions.Add((rPrev, rB, fPrev, gB, cLPrev, cRB, jFrom, jTo, aPrev, endAxis));
                        // When res.Item4 is false, every sub-region produced from this region is
                        // recorded in splitShortRegs.
                        if (!res.Item4)
                            for (int ri = firstNew; ri < newRegions.Count; ri++) splitShortRegs.Add(ri);
                    }
                    finalRegions = newRegions;
                    // The new axes are appended only after the loop, so the picker predicate sees
                    // only axes that existed before this call; later steps treat them as user
                    // axes.
                    userAxes.AddRange(autoAxes);
                }
            }
        }
    }
}
