using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
using SL = Antlion.Logic.SeatLogic;

namespace Antlion.Logic {
  public partial class Seat002Logic {
    sealed partial class Seat2Run {

            void AddBandSideAisles()
            {
                if (bandSideT.Count == 0) return;
                // User-given steps already define the aisles for this tier, so no
                // side aisles are synthesised on top of them.
                if (tAisles.Count > 0 || tZeros.Count > 0)
                {
                    warnings.Add($"[INFO] tier {ti + 1}: custom steps are given, so no automatic side aisles were added at the {bandSideT.Count} vomitory band end(s).");
                    return;
                }
                int added = 0;
                foreach (var sd in bandSideT)
                {
                    var pad = sd.Item1;
                    int jfr = sd.Item2, jto = sd.Item3;
                    // Find this tier's racing-line segment nearest to the band end's
                    // centre on the tier line.
                    double acx = pad.Average(p => p.Item1), acy = pad.Average(p => p.Item2);
                    (double cx, double cy, int si, double dist)? seg1 = geo1.Closest(acx, acy);
                    if (seg1 == null) continue;
                    int seg = seg1.Value.si;
                    var aAxis = new SL.AisleAxis { ax = seg1.Value.cx, ay = seg1.Value.cy,
                                                   segI = seg, jFrom = Math.Max(0, jfr), jTo = Math.Min(jto, nTreadsAll - 1), cont = false,
                                                   at = new Dictionary<int, (double, double, double, double)>(),
                                                   segAt = new Dictionary<int, int>() };
                    // Sweep every tread of the band's row range: each tread measures
                    // the pad's extent along its own nearest segment direction.
                    for (int k = aAxis.jFrom; k <= aAxis.jTo; k++)
                    {
                        var gk = (k >= 0 && k < geoAll.Length) ? geoAll[k] : null;
                        // Treads whose ring point count differs from nRef cannot be matched
                        // segment by segment, so the first ring's geometry stands in.
                        if (gk == null || gk.pts.Count != nRef) gk = geo1;   // shared-ring fallback
                        (double cx, double cy, int si, double dist)? cSeg = gk.Closest(acx, acy);
                        if (cSeg == null) continue;
                        (double ax, double ay, double ux, double uy, double L)? cSd = gk.Seg(cSeg.Value.si);
                        if (cSd == null) continue;
                        double lo = double.MaxValue, hi = double.MinValue;
                        (double, double) ptLo = default, ptHi = default;
                        foreach (var p in pad)
                        {
                            // tt is each pad point's position along the segment direction. The two
                            // extreme points become the span for this tread.
                            double tt = (p.Item1 - cSd.Value.ax) * cSd.Value.ux + (p.Item2 - cSd.Value.ay) * cSd.Value.uy;
                            if (tt < lo) { lo = tt; ptLo = (p.Item1, p.Item2); }
                            if (tt > hi) { hi = tt; ptHi = (p.Item1, p.Item2); }
                        }
                        // A pad with no extent along this tread's segment gives no span, and that
                        // tread is left out of the axis.
                        if (hi - lo <= 1e-9) continue;
                        aAxis.at[k] = (ptLo.Item1, ptLo.Item2, ptHi.Item1, ptHi.Item2);
                        aAxis.segAt[k] = cSeg.Value.si;   // snapped segment, own geo
                    }
                    // An axis with no usable tread is dropped, and it is not counted as added.
                    if (aAxis.at.Count == 0) continue;
                    userAxes.Add(aAxis);
                    added++;
                    if (dbgOn) seatDebug.Add($"VSIDE tier={ti} seg={aAxis.segI} j={aAxis.jFrom}..{aAxis.jTo} at=({F(acx,"0")}, {F(acy,"0")})");
                }
                if (added > 0) warnings.Add($"[INFO] tier {ti + 1}: {added} side aisle(s) added beside the ends of the vomitory band(s), from the entry-level tread up to the band's top ring.");
            }
            // Row RECTANGLES per ring seg: the vomitory's own slot(s) + every
            // exterior STACK flank rect.
            Dictionary<int, List<(int st, int end)>> BuildVomRowsBySeg()
            {
                var raw = new Dictionary<int, List<(int st, int end)>>();
                void Put(int seg, int st, int end)
                {
                    if (!raw.TryGetValue(seg, out var l)) raw[seg] = l = new List<(int, int)>();
                    l.Add((st, end));
                }
                for (int q = 0; q < segIndices.Count; q++) Put(segIndices[q], stRowsT[q], endRowsT[q]);
                foreach (var fx in stackRowsT)
                { int t = fx.Item1, pi = fx.Item2, ri = fx.Item3; Put(t, pi, ri); }
                // Sort each ring seg's rects by start row -> ORDERED flank pieces.
                var res = new Dictionary<int, List<(int st, int end)>>();
                foreach (var kv in raw)
                {
                    int seg = kv.Key; var rr = kv.Value;
                    rr.Sort((a, b) => a.st.CompareTo(b.st));
                    var merged = new List<(int st, int end)>();
                    foreach (var x in rr)
                    {
                        // Rects are merged when the next one starts at most two rows past the
                        // current end, so rows 3..7 and 9..12 become one flank piece 3..12, while
                        // 3..7 and 10..12 stay separate. The input must already be sorted by start
                        // row for this single pass to work.
                        if (merged.Count > 0 && x.st <= merged[merged.Count - 1].end + 2)
                            merged[merged.Count - 1] = (merged[merged.Count - 1].st, Math.Max(merged[merged.Count - 1].end, x.end));
                        else merged.Add(x);
                    }
                    res[seg] = merged;
                    if (dbgOn && rr.Count > 1)
                        seatDebug.Add($"VROWS tier={ti} seg={seg} rects={string.Join(",", rr.Select(v => $"{v.st}..{v.end}"))} flank={string.Join(",", merged.Select(v => $"{v.st}..{v.end}"))}");
                }
                return res;
            }

            void AddEntryBand(List<(double X, double Y)> q, int[] rings, int ent)
            {
                int idx = Array.IndexOf(rings, ent);
                if (idx < 0) { nEntryNoEdge++; return; }
                (double X, double Y) A = q[idx], B = q[(idx + 1) % 4];
                double ex = B.X - A.X, ey = B.Y - A.Y, len = Math.Sqrt(ex * ex + ey * ey);
                if (len < 1e-9) { nEntryNoEdge++; return; }
                double ux = ex / len, uy = ey / len;
                // outward = the quad's depth direction: n ⟂ u, oriented along the
                // line from the opposite edge's centre to the entry edge's centre.
                (double X, double Y) P = q[(idx + 2) % 4], D = q[(idx + 3) % 4];
                (double X, double Y) cQ = ((A.X + B.X) * 0.5, (A.Y + B.Y) * 0.5);
                // q is taken as a four-corner loop. The edge opposite the entry edge is (idx+2,
                // idx+3), and its midpoint is used as the inner reference.
                double dx = cQ.X - (P.X + D.X) * 0.5, dy = cQ.Y - (P.Y + D.Y) * 0.5;
                double nx = uy, ny = -ux, pr = nx * dx + ny * dy;
                // If the entry edge is parallel to the line between the two edge centres, the
                // outward side cannot be chosen, and the band is dropped.
                if (Math.Abs(pr) < 1e-9) { nEntryNoEdge++; return; }
                if (pr < 0) { nx = -nx; ny = -ny; }
                // band depth = the seat depth, or the distance to the ring
                // below the entry ring where that ring is available.
                double depth = seatD;
                // The ring below the entry ring is geoAll[ent-1]. When ent is 0, or that ring does
                // not match the reference point count, the depth falls back to seatD.
                var gEnt = ent - 1 >= 0 ? geoAll[ent - 1] : null;
                if (gEnt != null && gEnt.pts.Count == nRef)
                {
                    (double cx, double cy, int si, double dist)? cEnt = gEnt.Closest(cQ.X, cQ.Y);
                    if (cEnt != null && cEnt.Value.dist > 1e-9) depth = cEnt.Value.dist;
                }
                // LO-END SIDE from the entry edge's direction against the entry
                // ring's own nearest segment.
                int side = -1;
                var gq = ent >= 0 && ent < geoAll.Length ? geoAll[ent] : null;
                if (gq != null && gq.pts.Count == nRef)
                {
                    (double cx, double cy, int si, double dist)? cq = gq.Closest(cQ.X, cQ.Y);
                    if (cq != null)
                    {
                        (double ax, double ay, double ux, double uy, double L)? sq = gq.Seg(cq.Value.si);
                        if (sq != null)
                        {
                            double cu = ux * sq.Value.ux + uy * sq.Value.uy;
                            // The side is set only when the entry edge lies within 60° of the ring
                            // segment, that is |cos| > 0.5. The sign of cu picks end a (0) or end
                            // b (1). Otherwise side stays -1 and both extensions are kept later.
                            if (Math.Abs(cu) > 0.5) side = cu > 0 ? 0 : 1;
                        }
                    }
                }
                entryBandsT.Add((A, B, ux, uy, nx, ny, depth, side));
                entryCoreT.Add(EntryBandQuad(A, B, ux, uy, nx, ny, depth, 0, 0));
                if (dbgOn) seatDebug.Add($"VBAND tier={ti} entry_row={ent} edge={idx} len={F(len, "0")} aisle={F(aisleW, "0")} depth={F(depth, "0")} dir=outward lo_end={(side < 0 ? "?" : side == 0 ? "a" : "b")}");
            }

            // Quad over the edge a..b, stretched by extA before a and extB past b
            // along u, reaching depth along v.
            static List<(double X, double Y)> EntryBandQuad((double X, double Y) a, (double X, double Y) b, double ux, double uy, double vx, double vy, double depth, double extA, double extB)
            {
                double ax = a.X - ux * extA, ay = a.Y - uy * extA;
                double bx = b.X + ux * extB, by = b.Y + uy * extB;
                return new List<(double X, double Y)> { (ax, ay), (bx, by), (bx + vx * depth, by + vy * depth), (ax + vx * depth, ay + vy * depth) };
            }

            // Entry band quads, each end extended by one aisle width unless that
            // side is gated off.
            List<List<(double X, double Y)>> EntryQuads()
            {
                var quads = new List<List<(double, double)>>();
                if (entryBandsT.Count == 0) return quads;
                // Quads of the user's zero curves, checked against each extension.
                var userQ = new List<List<(double X, double Y)>>();
                foreach (var tz in tZeros)
                    if (tz != null) { var rq = RectQuad(tz, StepBendMergeDeg); if (rq.HasValue) userQ.Add(rq.Value.Item1); }
                // aisleS: 0 extends both ends, 1 extends only the high end, and 2 extends only the
                // low end.
                bool extLo = aisleS == 0 || aisleS == 2, extHi = aisleS == 0 || aisleS == 1;
                double extA = aisleW;
                int nExtOff = 0;
                foreach (var b in entryBandsT)
                {
                    var A = b.Item1; var B = b.Item2; double bux = b.Item3, buy = b.Item4, bvx = b.Item5, bvy = b.Item6, depth = b.Item7; int side = b.Item8;
                    double eA = extA, eB = extA;
                    if (side >= 0 && extA > 0)
                    {
                        bool loEnd = side == 0;
                        // Degenerate quads (a == b) give just the aisleW-wide strip beyond each
                        // band end, for the overlap test.
                        var extQa = EntryBandQuad(A, A, bux, buy, bvx, bvy, depth, extA, 0);
                        var extQb = EntryBandQuad(B, B, bux, buy, bvx, bvy, depth, 0, extA);
                        // An extension that is switched off by aisleS is still kept when it
                        // overlaps one of the user's zero-curve quads. Its width is set to zero
                        // only when it does not.
                        if (!(loEnd ? extLo : extHi) && !CutsUserCell(extQa, userQ)) { eA = 0; nExtOff++; }
                        if (!(loEnd ? extHi : extLo) && !CutsUserCell(extQb, userQ)) { eB = 0; nExtOff++; }
                    }
                    quads.Add(EntryBandQuad(A, B, bux, buy, bvx, bvy, depth, eA, eB));
                }
                if (dbgOn && nExtOff > 0) seatDebug.Add($"VBANDEXT tier={ti} bands={entryBandsT.Count} side={aisleS} ext_off={nExtOff} (no side aisle on that side)");
                return quads;
            }

            // Returns kinds[vom][4] as VomEdge codes (Inner=body edge, Open=cap, Wall=flank,
            // Opening=deep, Raker=edge on no ring) — and rings[vom][4] (ring per edge, -2 = NOT_VOM_BODY).
            (List<int[]> kinds, List<int[]> rings, Dictionary<int, int> outGid, Dictionary<int, int> deepRing, int nDrop, double dropMax) LabelVomEdges(
                List<(Curve rect, List<(double X, double Y)> q, int seg, double dist, List<int> ent, bool[] body)> parsed, int[] gid,
                List<int> bandOf, List<(int root, int mode)> bandSides)
            {
                var rings = new List<int[]>();
                int nDrop = 0; double dropMax = 0;
                for (int k = 0; k < parsed.Count; k++)
                {
                    var re = new int[4];
                    for (int e = 0; e < 4; e++)
                    {
                        if (parsed[k].body[e]) { re[e] = -2; continue; }   // NOT_VOM_BODY
                        var (j, th) = EdgeRingOf(parsed[k].q, e);
                        re[e] = j;
                        // An edge that maps to a ring but lies further than TouchTol from it is
                        // still accepted. It is counted as a drop, and the largest such distance
                        // is kept for reporting.
                        if (j >= 0 && th > SL.TouchTol) { nDrop++; if (th > dropMax) dropMax = th; }
                    }
                    rings.Add(re);
                }
                // per-run min ring + the deepest ring
                var rj = new Dictionary<int, int>();     // gid -> outer-boundary cap ring
                var dj = new Dictionary<int, int>();     // gid -> deepest ring
                for (int k = 0; k < parsed.Count; k++)
                {
                    int g = gid[k];
                    // Min() throws on an empty entry list, so every parsed vomitory must name at
                    // least one entry ring.
                    int enMin = parsed[k].ent.Min();
                    for (int e = 0; e < 4; e++) if (rings[k][e] >= 0 && rings[k][e] < enMin) enMin = rings[k][e];
                    // The cap ring of a run is the lowest ring reached by any member, counting
                    // both its entry rings and its non-body edge rings.
                    rj[g] = rj.TryGetValue(g, out int o) ? Math.Min(o, enMin) : enMin;
                    if (!dj.ContainsKey(g)) dj[g] = -1;
                    for (int e = 0; e < 4; e++) if (rings[k][e] >= 0 && rings[k][e] > dj[g]) dj[g] = rings[k][e];
                }
                var kinds = new List<int[]>();
                for (int k = 0; k < parsed.Count; k++)
                {
                    int g = gid[k], re = rj[g], dEnt = dj[g];
                    var kk = new int[4];
                    for (int e = 0; e < 4; e++)
                    {
                        int r = rings[k][e];
                        // The order of the tests sets precedence. A body edge wins, then an edge on
                        // no ring, then deep, then cap, so an edge whose ring is both the deepest and
                        // the cap ring is labelled deep (Opening), not cap.
                        kk[e] = r == -2 ? VomEdge.Inner : r < 0 ? VomEdge.Raker : r == dEnt ? VomEdge.Opening : r == re ? VomEdge.Open : VomEdge.Wall;
                    }
                    kinds.Add(kk);
                }
                // Group the members of each run.
                var runs = new Dictionary<int, List<int>>();
                for (int k = 0; k < parsed.Count; k++)
                {
                    if (!runs.TryGetValue(gid[k], out var l)) runs[gid[k]] = l = new List<int>();
                    l.Add(k);
                }
                foreach (var kv in runs)
                {
                    int g = kv.Key; var members = kv.Value;
                    if (members.Count < 2) continue;
                    int ent = rj[g];   // outer-boundary cap
                    int deep = dj[g];  // inner side = depth line
                    // This only applies to runs of two or more members where every member's entry
                    // list contains the deepest ring and that ring differs from the cap ring.
                    // Otherwise the deep labels stay as they are.
                    if (deep < 0 || deep == ent || !members.All(k2 => parsed[k2].ent.Contains(deep))) continue;
                    // A run whose members all enter the deepest ring: members with no
                    // Raker edge turn their deep edges into flank edges.
                    foreach (int k2 in members)
                        if (Array.IndexOf(kinds[k2], VomEdge.Raker) < 0)
                            for (int e = 0; e < 4; e++) if (kinds[k2][e] == VomEdge.Opening) kinds[k2][e] = VomEdge.Wall;
                    // record the BAND-side pairing for the run's band.
                    int bndI = -1;
                    foreach (int m2 in members) if (bandOf[m2] >= 0) { bndI = bandOf[m2]; break; }
                    if (bndI >= 0)
                    {
                        var isect = members.Where(w => Array.IndexOf(kinds[w], VomEdge.Wall) >= 0).ToList();
                        // The band is recorded with mode 0 whether or not its ends can be sided
                        // below.
                        bandSides.Add((bndI, 0));   // always open: no push
                        var (blo, bhi) = BandEnds(members.Select(w => (w, parsed[w].q.Average(p => p.X), parsed[w].q.Average(p => p.Y))).ToList(), deep);
                        // Sided only when exactly two members carry flank edges and these are the
                        // two distinct arc ends of the band. In every other case the flank members
                        // are passed on unordered.
                        bool sidedb = isect.Count == 2 && blo >= 0 && blo != bhi && isect.Contains(blo) && isect.Contains(bhi);
                        if (!sidedb) seatDebug.Add($"VBANDSIDE tier={ti} band={bndI} unsided ends={isect.Count} lo_k={blo} hi_k={bhi}");
                        // The band's flank members (its two ends when sided) give the pads for the
                        // side aisles, from the cap ring up to the deep ring.
                        foreach (int m in sidedb ? new List<int> { blo, bhi } : isect)
                            bandSideT.Add((parsed[m].q.Select(p => (p.X, p.Y)).ToList(), ent, deep));
                    }
                }
                return (kinds, rings, rj, dj, nDrop, dropMax);
            }

            // Orders the points along ring j and returns the keys of its two
            // ends (low, high).
            (int lo, int hi) BandEnds(List<(int k, double x, double y)> pts, int j)
            {
                var ag = j >= 0 && j < geoAll.Length ? geoAll[j] : null;
                if (ag == null || ag.pts.Count != nRef || pts.Count < 2) return (-1, -1);
                // cumulative L per seg for arc ordering
                double[] cum = new double[ag.nSeg + 1];
                for (int s = 0; s < ag.nSeg; s++) cum[s + 1] = cum[s] + (ag.Seg(s)?.len ?? 0);
                double Lr = cum[ag.nSeg];
                var arc = new List<(int k, double a)>();
                foreach (var t in pts)
                {
                    (double cx, double cy, int si, double dist)? cl = ag.Closest(t.x, t.y);
                    (double ax, double ay, double ux, double uy, double L)? sg = cl == null ? null : ag.Seg(cl.Value.si);
                    if (cl == null || sg == null) return (-1, -1);   // NOT in this band's ring
                    double tAlong = (cl.Value.cx - sg.Value.ax) * sg.Value.ux + (cl.Value.cy - sg.Value.ay) * sg.Value.uy;
                    arc.Add((t.k, cum[cl.Value.si] + Math.Max(0, Math.Min(sg.Value.L, tAlong))));
                }
                arc.Sort((x, y) => x.a.CompareTo(y.a));
                int n = arc.Count, hi = n - 1;   // low=(hi+1)%n, high=hi
                // On a closed ring the largest arc gap separates the high end
                // from the low end.
                if (isClosed && Lr > SL.Tol)
                {
                    // The wrap-around gap from the last point back to the first is the starting
                    // candidate. If no inner gap beats it, hi stays n-1 and low is arc[0], which
                    // is the plain sorted order.
                    double bigA = arc[0].a + Lr - arc[n - 1].a;
                    for (int w = 0; w < n - 1; w++) { double gp = arc[w + 1].a - arc[w].a; if (gp > bigA) { bigA = gp; hi = w; } }
                }
                // With n points, (hi+1)%n is the point just after the largest gap, so on a closed
                // ring the low end can sit anywhere in the sorted list. Example: arc = 5, 10, 90
                // on a ring of 100 gives gaps 5, 80 and a wrap gap of 15, so hi = 1 and the ends
                // are (90, 10).
                return (arc[(hi + 1) % n].k, arc[hi].k);
            }

            void BuildVomAxes()
            {
                // 1) Type map per VOM segment (parallel arrays)
                tmap = new Dictionary<int, string>();
                // Segments listed in vomIdx that have no entry in axisTypes get no type.
                foreach (int si in vomIdx) if (si >= 0 && si < axisTypes.Count) tmap[si] = axisTypes[si];
                // 2) One continuous aisle axis through the middle of each vomitory.
                tierAisleAxes = new List<SL.AisleAxis>();
                // With a zero aisle width no central vomitory axes are made, and the warning below
                // is then never issued.
                if (aisleW > 0)
                {
                    foreach (int s in vomIdx)
                        if (vomPts.TryGetValue(s, out var pp))
                            tierAisleAxes.Add(new SL.AisleAxis { ax = (pp.Item1 + pp.Item3) * 0.5, ay = (pp.Item2 + pp.Item4) * 0.5,
                                                                 segI = s, jFrom = 0, jTo = nTreadsAll - 1, cont = true });
                }

                // Every tread being a vomitory segment here means hasNonVom is false.
                if (!hasNonVom && segIndices.Count > 0 && tierAisleAxes.Count > 0)
                    warnings.Add($"[INFO] tier {ti + 1}: the vomitory spans every tread — only flank (side) aisles are generated ({tierAisleAxes.Count} axes).");
            }

            void ExtractSteps()
            {
                userAxes = new List<SL.AisleAxis>();
                int nFail = 0, nSkipDup = 0, nSkipOob = 0;
                nAcVomT = 0; nDiag = 0;
                diagSegs = new List<int>();
                // cum1[s] is the arc length of ring 1 up to the start of segment s, and cum1[nSeg]
                // is its full length. ArcOn1 results are measured on this scale.
                cum1 = new double[nSeg + 1];
                for (int s = 0; s < nSeg; s++)
                {
                    (double ax, double ay, double ux, double uy, double L)? sg = geo1.Seg(s);
                    cum1[s + 1] = cum1[s] + (sg != null ? sg.Value.L : 0);
                }
                foreach (Curve crv in tAisles)
                {
                    if (crv == null) continue;
                    var sfit = SampleCurve(crv, CurveSamples);
                    // nearest segment over the curve's sample points
                    (double bx, double by, int bi, double bd)? bestSeg = null;
                    foreach (var pp in sfit)
                    {
                        (double cx, double cy, int si, double dist)? cl = geo1.Closest(pp.X, pp.Y);
                        if (cl == null) continue;
                        if (bestSeg == null || cl.Value.dist < bestSeg.Value.bd)
                            bestSeg = (cl.Value.cx, cl.Value.cy, cl.Value.si, cl.Value.dist);
                    }
                    if (bestSeg == null) { nFail++; continue; }
                    // The vomitory check comes before the duplicate check. A curve on a vomitory
                    // segment is therefore always counted under nAcVomT, never under nSkipDup.
                    if (vomIdx.Contains(bestSeg.Value.bi))
                    {
                        // The axis runs along a segment that already has a VOMITORY:
                        // the vomitory's own aisle stands there already.
                        nAcVomT++;
                        continue;
                    }
                    if (SegTaken(bestSeg.Value.bi)) { nSkipDup++; continue; }
                    // Tread range between the curve ends: map each end to its
                    // nearest node.
                    int anA = AnchorNear(crv.PointAtStart), anB = AnchorNear(crv.PointAtEnd);
                    if (anA < 0 || anB < 0) { nSkipOob++; continue; }
                    // The anchors are node indices, and tread j lies between nodes j and j+1.
                    // Example: anchors 7 and 3 give treads 3..6.
                    int a0 = Math.Min(anA, anB), b1 = Math.Max(anA, anB);   // node range [a0,b1)
                    int jf = Math.Max(0, Math.Min(a0, nTreadsAll - 1));
                    // jt is never below jf, so equal anchors still yield a single-tread axis.
                    int jt = Math.Max(jf, Math.Min(b1 - 1, nTreadsAll - 1));
                    userAxes.Add(new SL.AisleAxis { ax = bestSeg.Value.bx, ay = bestSeg.Value.by, segI = bestSeg.Value.bi,
                                                    jFrom = jf, jTo = jt, cont = false });
                    if (dbgOn) seatDebug.Add($"AEXT tier={ti} seg={bestSeg.Value.bi} j={jf}..{jt} d={F(bestSeg.Value.bd, "0.0")}");
                    // DIAGNOSTIC (read-only): a run whose two ends lie further apart
                    // along the ring than one aisle width (or seat width) is counted
                    // as diagonal.
                    double sa0 = ArcOn1(crv.PointAtStart.X, crv.PointAtStart.Y);
                    double sa1 = ArcOn1(crv.PointAtEnd.X, crv.PointAtEnd.Y);
                    if (sa0 >= 0 && sa1 >= 0)
                    {
                        double span = Math.Abs(sa1 - sa0);
                        // On a closed ring the shorter way round is used. Example: ring length
                        // 100, ends at 5 and 95 gives a span of 10, not 90.
                        if (isClosed && cum1[nSeg] > span) span = Math.Min(span, cum1[nSeg] - span);
                        double diagBound = aisleW > 0 ? aisleW : seatW;
                        // This count is only reported and does not affect the axes. Only the first
                        // four diagonal segments are kept for the message.
                        if (span > diagBound)
                        {
                            nDiag++;
                            if (diagSegs.Count < 4) diagSegs.Add(bestSeg.Value.bi);
                        }
                    }
                }
                if (nFail > 0) warnings.Add($"tier {ti + 1}: {nFail} custom step curve(s) skipped — the axis point could not be located on the ring.");
                if (nAcVomT > 0) warnings.Add($"tier {ti + 1}: {nAcVomT} custom step curve(s) skipped — they run along a segment that already has a vomitory, so that vomitory's own aisle stands there instead.");
                if (nSkipDup > 0) warnings.Add($"tier {ti + 1}: {nSkipDup} custom step curve(s) skipped — their segment is already taken by another custom aisle.");
                if (nSkipOob > 0) warnings.Add($"tier {ti + 1}: {nSkipOob} custom step curve(s) skipped — the tread range could not be resolved from the curve ends.");
            }
    }
  }
}
