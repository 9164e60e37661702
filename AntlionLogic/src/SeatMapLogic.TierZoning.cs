using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic;

public partial class SeatMapLogic
{

    // One pass per render; state (warnings, outputs) lives in the run object.
    private sealed partial class SeatMapRun
    {
        private void ProcessTiers()
        {
            foreach (var t in byTierRow.Keys.OrderBy(x => x))
            {
                var rows = byTierRow[t];
                var st = sr?.stand2d?.tiers?.FirstOrDefault(x => x != null && x.tier_index == t);
                // tier centre (world XY): mean of all seat origins, the base
                // the polar-angle fallback measures u from
                var cn = Point3d.Origin; int cnN = 0;
                foreach (var rr in rows)
                    foreach (int seat in rr.Value)
                    { var o = brd.seat_planes3d[seat].Origin;
                      cn += new Point3d(o.X, o.Y, 0); cnN++; }
                // The guard avoids dividing by zero for a tier with no seats. cn then stays at the
                // origin.
                if (cnN > 0) cn /= cnN;
                // Per-row geometric ring ordering; the debug dump captures one
                // row's seat u order, plane origin vs tread ring.
                long tk = Stopwatch.GetTimestamp();
                var allRuns = new List<Run>();
                var cornersByRow = new Dictionary<int, Polyline>();
                // tier-uniform frame: one ring, one u tie
                // tolerance, one gap threshold per tier - never per row.
                double tierClosedU = 0; bool tierClosed = false;
                _idxNote.Add(
                    $"t{t}: brdRows=[{string.Join(",", rows.Keys.OrderBy(x => x))}]" +
                    $" curves={st?.seat_curves?.Count ?? -1} pcs={(st?.seat_curve_pieces == null ? "null" : st.seat_curve_pieces.Count.ToString())}" +
                    $" rowNull=[{(st?.seat_curve_pieces == null ? "" : string.Join(",", Enumerable.Range(0, st.seat_curve_pieces.Count).Where(rr => st.seat_curve_pieces[rr] == null)))}]");
                foreach (var row in rows.Keys.OrderBy(x => x))
                {
                    var ids = rows[row];
                    var ring = RingOfRow(st, row);
                    cornersByRow[row] = ring;
                    var keyed = new List<(int seat, double u)>();
                    var ties = new List<double>();
                    double rowClosedU; // wrap length for this row
                    bool rowClosed;
                    if (ring != null)
                    {
                        // The period comes from the ring's segment count, not its length. A ring
                        // of 41 points gives P = 40, and the wrap below is only tried when the
                        // ring reports itself closed.
                        rowClosedU = ring.Count - 1;
                        rowClosed = ring.IsClosed;
                        foreach (int seat in ids)
                        {
                            var o = brd.seat_planes3d[seat].Origin;
                            o = new Point3d(o.X, o.Y, 0);
                            double u = ClosestU(ring, o, out int j);
                            // Between-corner points tie at the dedup value;
                            // tie with the nearer ORIGIN endpoint. Ties sort
                            // after u.
                            ties.Add(j >= 0 && j < ring.Count ? CornerOrder(ring, j, o) : 0);
                            keyed.Add((seat, u));
                        }
                    }
                    else
                    {
                        // polar-angle fallback about the tier centre `cn`
                        nAngleFallbackRows++;
                        rowClosedU = 2 * Math.PI; rowClosed = true;
                        foreach (int seat in ids)
                        {
                            var o = brd.seat_planes3d[seat].Origin;
                            double u = Math.Atan2(o.Y - cn.Y, o.X - cn.X);
                            // Atan2 returns values in (-π, π], and this shift maps them into [0,
                            // 2π) to match the 2π period.
                            if (u < 0) u += 2 * Math.PI;
                            ties.Add(0); keyed.Add((seat, u));
                        }
                    }
                    // tier-uniform frame: P and the wrap flag come from the
                    // tier's first row.
                    if (tierClosedU <= 0) { tierClosedU = rowClosedU; tierClosed = rowClosed; }
                    // deterministic tie-break: u primary, tie position (the
                    // canonical corner-relative travel origin - shared by
                    // all seats on one corner chord so they stay contiguous
                    // in origin-nearest-first order within geometry tol;
                    // a pure row-centroid radial reintroduces
                    // the wrong order on wide rows).
                    var tieOf = new Dictionary<int, double>();
                    for (int q = 0; q < keyed.Count && q < ties.Count; q++)
                        tieOf[keyed[q].seat] = ties[q];
                    double uTie = 1e-9; // tier-uniform tolerance
                    keyed.Sort((a, b) =>
                    {
                        // Seats whose u values differ by no more than uTie count as tied, and the
                        // corner order recorded for each seat then decides between them. A seat
                        // with no recorded corner order takes 0, so it sorts before positive
                        // corner values at the same u.
                        if (Math.Abs(a.u - b.u) > uTie) return a.u.CompareTo(b.u);
                        double ta = tieOf.TryGetValue(a.seat, out var x1) ? x1 : 0;
                        double tb = tieOf.TryGetValue(b.seat, out var x2) ? x2 : 0;
                        return ta.CompareTo(tb);
                    });
                    if (SeatDumpOn && _seatDump.Length == 0 && keyed.Count > 0)
                        if (DumpRow < 0 || row == DumpRow)
                    {
                        var sb = new StringBuilder(
                            $"t{t} r{row} n={keyed.Count} P={rowClosedU:F0}" +
                            $" ring={(ring != null ? ring.Count.ToString() : "none")} ");
                        for (int i = 0; i < Math.Min(26, keyed.Count); i++)
                        {
                            var o = brd.seat_planes3d[keyed[i].seat].Origin;
                            sb.Append($"[{keyed[i].u:F4}@{o.X:F0},{o.Y:F0},z{o.Z:F0}]");
                        }
                        if (ring != null) // first corners verify the ring
                        {
                            sb.Append(" ringpts");
                            for (int i = 3; i <= 7 && i < ring.Count; i++)
                                sb.Append($"[{i}:{ring[i].X:F0},{ring[i].Y:F0}]");
                        }
                        var pcsD = st?.seat_curve_pieces;
                        int rMapD = MapRow(st, row);
                        sb.Append($" mapRow={row}->{rMapD}");
                        sb.Append($" pieces={(pcsD == null ? "null" : (rMapD >= pcsD.Count ? "oob" : (pcsD[rMapD] == null ? "ROWNULL" : pcsD[rMapD].Count.ToString())))}");
                        if (pcsD != null && rMapD < pcsD.Count && pcsD[rMapD] != null)
                            foreach (var pcD in pcsD[rMapD])
                            { var pb = pcD.GetBoundingBox(true); sb.Append($"[pc {pb.Min.X:F0},{pb.Min.Y:F0}~{pb.Max.X:F0},{pb.Max.Y:F0}]"); }
                        _seatDump = sb.ToString();
                    }
                    // corner-order gaps; a natural (>gapThreshold) cut between
                    // consecutive seats starts a new zone run, so the higher u
                    // side is its own even when the row wraps. One small gap
                    // (<= gapThreshold) is ordering noise, not a corner.
                    var rowRuns = new List<Run>();
                    Run cur = null;
                    for (int i = 0; i < keyed.Count; i++)
                    {
                        bool brk = false;
                        // The first seat always opens a run, so every row with seats yields at
                        // least one run.
                        if (cur == null) brk = true;
                        else
                        {
                            // plan (Z=0) plane-origin gap to prev
                            var po = brd.seat_planes3d[cur.seats[cur.seats.Count - 1]].Origin; po.Z = 0;
                            var pc = brd.seat_planes3d[keyed[i].seat].Origin; pc.Z = 0;
                            // tier-uniform threshold
                            brk = po.DistanceTo(pc) > gapThreshold;
                        }
                        if (brk) { cur = new Run { tier = t, row = row }; rowRuns.Add(cur); }
                        cur.seats.Add(keyed[i].seat); cur.us.Add(keyed[i].u);
                    }
                    // one-shot dump: the measured GAP spectrum of a sample row,
                    // so bimodality is observed, never assumed
                    if (SeatDumpOn && _gapNote.Count < 3 && rowRuns.Count > 3)
                    {
                        var gs = new List<double>();
                        // The dump scans the whole sorted row again and keeps only the gaps above
                        // the threshold.
                        for (int i = 1; i < keyed.Count; i++)
                        {
                            var a2 = brd.seat_planes3d[keyed[i - 1].seat].Origin; a2.Z = 0;
                            var b2 = brd.seat_planes3d[keyed[i].seat].Origin; b2.Z = 0;
                            double g2 = a2.DistanceTo(b2);
                            if (g2 > gapThreshold) gs.Add(g2);
                        }
                        gs.Sort();
                        _gapNote.Add(
                            $"t{t}r{row}: runs={rowRuns.Count} gaps={gs.Count} [{string.Join(",", gs.Take(6).Select(g => g.ToString("F0")))}" +
                            (gs.Count > 6 ? $"…max={gs[gs.Count - 1]:F0}]" : "]"));
                    }
                    // circular wrap only on the row's ring-closed flag:
                    // half-open rows must not fuse
                    if (rowClosed && rowRuns.Count >= 2)
                    {
                        var lastRun = rowRuns[rowRuns.Count - 1];
                        var po = brd.seat_planes3d[lastRun.seats[lastRun.seats.Count - 1]].Origin; po.Z = 0;
                        var pc = brd.seat_planes3d[rowRuns[0].seats[0]].Origin; pc.Z = 0;
                        if (po.DistanceTo(pc) <= gapThreshold)
                        {
                            // last run wraps into the first (contiguous order kept)
                            var last = rowRuns[rowRuns.Count - 1];
                            rowRuns.RemoveAt(rowRuns.Count - 1);
                            // The last run's seats go in front of the first run's seats, so the
                            // merged run keeps travel order across the seam. Its u values then
                            // rise to the period, drop back and rise again.
                            rowRuns[0].seats.InsertRange(0, last.seats);
                            rowRuns[0].us.InsertRange(0, last.us);
                            rowRuns[0].wraps = true;
                        }
                    }
                    else if (rowClosed && rowRuns.Count == 1)
                    {
                        // a row whose ORDERED arc order returns to itself
                        var po = brd.seat_planes3d[rowRuns[0].seats[rowRuns[0].seats.Count - 1]].Origin; po.Z = 0;
                        var pc = brd.seat_planes3d[rowRuns[0].seats[0]].Origin; pc.Z = 0;
                        // A one-seat row is never marked full circle, even though its end and
                        // start are the same seat.
                        if (rowRuns[0].seats.Count > 1 && po.DistanceTo(pc) <= gapThreshold)
                            rowRuns[0].fullCircle = true;
                    }
                    // wrap-aware extents: a wrapping run's real arc is
                    // [first..Pu] + [0..last], not the naive min->max
                    foreach (var r2 in rowRuns)
                    {
                        if (r2.wraps)
                        {
                            // wrapping run: real arc [first..Pu] + [0..last]
                            r2.uMin = r2.us[0];
                            r2.uMax = r2.us[r2.us.Count - 1];
                        }
                        else
                        {
                            r2.uMin = r2.us.Min();
                            r2.uMax = r2.us.Max();
                        }
                        allRuns.Add(r2);
                    }
                }
                // Rows without a ring are left out of tierRings, and such tiers are listed in
                // tierAngleRows instead.
                tierRings[t] = cornersByRow.Values.Where(x => x != null).Select(x => x).ToList();
                if (cornersByRow.Values.Any(x => x == null)) tierAngleRows.Add(t);
                _tkU += Stopwatch.GetTimestamp() - tk;
                // tier-uniform SCALED threshold - depends
                // only on the tier ring + seat_w (seat_d excluded ->
                // dimensionally consistent, 0.05 fallback), never on which
                // run reaches assignment first.
                double sMed = 0;
                // tierClosedU stays 0 only when no row set it, and then sMed stays 0.
                if (tierClosedU > 0)
                {
                    double ringLen = 0.0;
                    var anyRing = cornersByRow.Values.FirstOrDefault(x => x != null);
                    if (anyRing != null) ringLen = anyRing.Length;
                    double segLen = anyRing != null && anyRing.Count > 1 ? ringLen / (anyRing.Count - 1) : 0;
                    // Worked example: a ring of length 100 with 51 points gives segLen = 2. With
                    // seatW = 0.5 this makes sMed = 0.4 * 0.5 / 2 = 0.1 in u units. A ring with no
                    // usable segments, or a tier with no ring at all, takes 0.05.
                    sMed = segLen > 1e-9 ? 0.4 * seatW / segLen : 0.05;
                }
                tierFrame[t] = (tierClosedU, tierClosed, sMed);
                long tr = Stopwatch.GetTimestamp();
                // zone interiors: one closed foreground curve per WHEELCHAIR
                // platform unit (left|right are SEPARATE sides of the stand;
                // one-side tier 00 must stay one side) that
                // has >= 1 seat; the whole tier when it has no wc units. No
                // stand2d / unmatched unit -> single-run fallback downstream.
                // cache regions per (build, tier): each tier's regions are
                // built ONCE, then reruns hit the cache
                var zc = _zoneCache.GetValue(brd, _ => new ZoneCache());
                List<Curve> regs;
                if (zc.byTier.TryGetValue(t, out regs)) _zoneHit++;
                else
                {
                    _zoneMiss++;
                    // seat FOOTPRINT CENTRES (plan position + centre offset
                    // along the plane axes) - centre-inside per unit then means
                    // "the seat's middle is on this side", never a skew front
                    // corner.
                    var ptsByRow3 = new Dictionary<int, List<Point3d>>();
                    foreach (var rr in rows)
                    {
                        var list = new List<Point3d>();
                        foreach (int idx in rr.Value)
                        {
                            var pl = brd.seat_planes3d[idx];
                            var pt = pl.Origin + pl.XAxis * (SeatLogic.SeatW(brd, idx, seatW) * 0.5)
                                               + pl.YAxis * (SeatLogic.SeatD(brd, idx, seatD) * 0.5);
                            list.Add(new Point3d(pt.X, pt.Y, 0));
                        }
                        // Keyed by the mapped row index, so two rows mapping to the same index
                        // overwrite each other's centre list.
                        ptsByRow3[MapRow(st, rr.Key)] = list;
                    }
                    var unitPts = new List<Point3d>();
                    if (sr != null)
                        for (int u = 0; u + 1 < sr.wc_unit_rects.Count; u += 2)
                        {
                            // Units belonging to other tiers, or with no tier entry, are skipped.
                            // A null first rectangle drops the whole unit.
                            if (u >= sr.wc_unit_tier.Count || sr.wc_unit_tier[u] != t) continue;
                            if (sr.wc_unit_rects[u] == null) continue;
                            var bb = sr.wc_unit_rects[u].GetBoundingBox(true);
                            if (sr.wc_unit_rects[u + 1] != null)
                                bb.Union(sr.wc_unit_rects[u + 1].GetBoundingBox(true));
                            unitPts.Add(new Point3d(bb.Center.X, bb.Center.Y, 0));
                        }
                    regs = BuildZoneRegions(st, sr, t, ptsByRow3, unitPts, seatW, seatD);
                    zc.byTier[t] = regs;
                }
                _tkRegions += Stopwatch.GetTimestamp() - tr;
                long ta = Stopwatch.GetTimestamp();
                // assign each run to a zone region by its MIDDLE seat (plane
                // origin projected to Z=0 = the region plane); a run that no
                // region takes is left out
                var zoneGroups = new List<(List<Run> g, Curve reg)>(); // per zone, runs + glow/drape curve
                // A tier that has regions never uses the union-find path, even if some runs match
                // no region.
                if (regs != null && regs.Count > 0)
                {
                    var byRegion = new Dictionary<int, List<Run>>();
                    var regBbs = regs.Select(rg0 => rg0.GetBoundingBox(true)).ToList();
                    foreach (var run in allRuns)
                    {
                        // The middle seat decides the region. For a one- or two-seat run this is
                        // index 0 or 1, and for a wrapping run it is the middle of the merged
                        // travel order.
                        var po = brd.seat_planes3d[run.seats[run.seats.Count / 2]].Origin; po.Z = 0;
                        int ir = FindRegion(regs, regBbs, po, out double td);
                        if (ir < 0) continue; // no region: left out
                        // A non-negative td is counted in the near statistics. Beyond RegionFarTol
                        // it is also recorded as far, per tier and with the largest distance seen.
                        if (td >= 0) { _nNearRuns++; _nNearSeats += run.seats.Count;
                            if (td > RegionFarTol)
                            { _nFarRuns++; _nFarSeats += run.seats.Count; _farTiers.Add(t); if (td > _farMaxD) _farMaxD = td; } }
                        if (!byRegion.TryGetValue(ir, out var lst)) { lst = new List<Run>(); byRegion[ir] = lst; }
                        lst.Add(run);
                    }
                    foreach (var kv in byRegion)
                        zoneGroups.Add((kv.Value, regs[kv.Key]));
                    // regions FULLY ENCLOSED by another (a hollow left front
                    // closed by the right section's central wrap) become
                    // HOLES of the capturing zone - never emitted as zones.
                    for (int hi = 0; hi < regs.Count; hi++)
                    {
                        // Only regions that received no runs can become holes. The break gives
                        // each hole exactly one owner, the first containing region found.
                        if (byRegion.ContainsKey(hi)) continue;
                        if (regs[hi] == null || !regs[hi].IsClosed) continue;
                        foreach (int ci in byRegion.Keys)
                        {
                            var bb = regBbs[ci]; var bh = regBbs[hi];
                            // The bounding-box test screens out pairs before the more costly
                            // planar containment test.
                            if (bh.Min.X < bb.Min.X || bh.Min.Y < bb.Min.Y) continue;
                            if (bh.Max.X > bb.Max.X || bh.Max.Y > bb.Max.Y) continue;
                            if (Curve.PlanarClosedCurveRelationship(
                                    regs[hi], regs[ci], Plane.WorldXY, Units.L(1))
                                != RegionContainment.AInsideB) continue;
                            if (!regionHoles.TryGetValue(regs[ci], out var ho))
                            { ho = new List<Curve>(); regionHoles[regs[ci]] = ho; }
                            ho.Add(regs[hi]); _nHoles++;
                            break;
                        }
                    }
                }
                else
                {
                    // no curve interiors built - runs on adjacent rows fuse by
                    // u overlap (union-find); each tier that takes this path
                    // is logged in _rowNote and counted for the warning at the
                    // end of the run.
                    nRegionFallbackTiers++;
                    var parent = Enumerable.Range(0, allRuns.Count).ToArray();
                    // per-row run index: union-find fusion touches ONLY
                    // adjacent-row pairs (cost ~N, not N^2 - the old all-pairs
                    // fusion was 7.4M predicates/tier and dominated the
                    // derive); ordering, contiguity and
                    // CircularOverlap's period semantics are unchanged.
                    var runsByRow = new Dictionary<int, List<(Run run, int idx)>>();
                    // Find uses path halving, so repeated lookups flatten the trees as the loops
                    // run.
                    int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
                    // The root of b is attached under the root of a, and equal roots are left
                    // alone, so repeated unions of the same pair are harmless.
                    void UnionRuns(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[rb] = ra; }
                    for (int i = 0; i < allRuns.Count; i++)
                    {
                        if (!runsByRow.TryGetValue(allRuns[i].row, out var l0))
                            runsByRow[allRuns[i].row] = l0 = new List<(Run, int)>();
                        l0.Add((allRuns[i], i));
                    }
                    var occRows = rows.Keys.OrderBy(x => x).ToList();
                    // Rows 3 and 5 with no row 4 never fuse directly. Runs are only compared
                    // across consecutive numbers that are both occupied.
                    for (int x = 0; x + 1 < occRows.Count; x++)
                    {
                        // only numerically adjacent occupied rows fuse; a
                        // missing row number breaks contiguity
                        if (occRows[x + 1] != occRows[x] + 1 ||
                            !runsByRow.TryGetValue(occRows[x], out var ra2) ||
                            !runsByRow.TryGetValue(occRows[x + 1], out var rbr)) continue;
                        foreach (var pa in ra2)
                            foreach (var pb in rbr)
                            {
                                // tier-uniform eps/P/closed on EVERY path
                                // (the last per-row call site was the
                                // fallback's)
                                if (CircularOverlap(pa.run, pb.run, tierClosedU, tierClosed, sMed)) UnionRuns(pa.idx, pb.idx);
                            }
                    }
                    var groups = new Dictionary<int, List<Run>>();
                    // Every run lands in exactly one group, including runs that fused with
                    // nothing.
                    for (int i = 0; i < allRuns.Count; i++)
                    {
                        int r = Find(i);
                        if (!groups.TryGetValue(r, out var g)) { g = new List<Run>(); groups[r] = g; }
                        g.Add(allRuns[i]);
                    }
                    foreach (var g in groups.Values)
                        zoneGroups.Add((g, null));
                    var occ3 = rows.Keys.OrderBy(x => x).ToList();
                    // per-row u-span dump: mixed-u rows show pass-through
                    // segments the tier-global zone start would split
                    var rowNote = new List<string>();
                    foreach (var oc in occ3)
                    {
                        if (!runsByRow.TryGetValue(oc, out var lux)) continue;
                        int nLux = lux.Sum(e => e.run.seats.Count);
                        var us = new HashSet<double>();
                        foreach (var e in lux) foreach (var u in e.run.us) us.Add(Math.Round(u, 3));
                        double umn = lux.Min(e => e.run.uMin), umx = lux.Max(e => e.run.uMax);
                        rowNote.Add($"r{oc}:{nLux}s/{lux.Count}run/{us.Count}u[{umn:F2},{umx:F2}]");
                    }
                    _rowNote = $"t{t} " + string.Join(" ", rowNote);
                    // ISOLATED_ORPHAN: the smallest group when it holds <=2
                    // seats. Reported, never a silent zone.
                    var smallest2 = groups.Values.OrderBy(g => g.Sum(r2 => r2.seats.Count)).FirstOrDefault();
                    // The orphan note needs more than one group, because a tier forming a single
                    // small group is not isolated from anything.
                    if (smallest2 != null &&
                        smallest2.Sum(r2 => r2.seats.Count) <= 2 && groups.Count > 1)
                    {
                        // where is this small run, and how far is the nearest
                        // other run? its first seat is used for the dump
                        var specimen = smallest2[0];
                        var at = new List<string>();
                        foreach (var si in specimen.seats.Take(3))
                        {
                            var o = brd.seat_planes3d[si].Origin;
                            at.Add($"({o.X:F0},{o.Y:F0},{o.Z:F0})");
                        }
                        double nearest = double.MaxValue;
                        string nearSeat = "-";
                        // nearest other-run seat (plan distance) on the run's
                        // own row
                        if (runsByRow.TryGetValue(specimen.row, out var rowRuns))
                            foreach (var rrun in rowRuns)
                            {
                                if (ReferenceEquals(rrun.run, specimen)) continue;
                                foreach (int nseat in rrun.run.seats)
                                {
                                    // Distances are measured in plan from the specimen's first
                                    // seat only, not from its nearest seat.
                                    var o2 = brd.seat_planes3d[specimen.seats[0]].Origin;
                                    var o3 = brd.seat_planes3d[nseat].Origin;
                                    o2.Z = 0; o3.Z = 0;
                                    double d = o2.DistanceTo(o3);
                                    if (d < nearest) { nearest = d; nearSeat = $"({o3.X:F0},{o3.Y:F0})"; }
                                }
                            }
                        // nearest run on the row below
                        double nearestB = double.MaxValue;
                        string nearSeatB = "-";
                        // Only row - 1 is searched. A gap in row numbers leaves nearestB at
                        // MaxValue and nearSeatB at "-".
                        if (runsByRow.TryGetValue(specimen.row - 1, out var below))
                            foreach (var rrun2 in below)
                                foreach (int nseat2 in rrun2.run.seats)
                                {
                                    var o2 = brd.seat_planes3d[specimen.seats[0]].Origin;
                                    var o3 = brd.seat_planes3d[nseat2].Origin;
                                    o2.Z = 0; o3.Z = 0;
                                    double d = o2.DistanceTo(o3);
                                    if (d < nearestB) { nearestB = d; nearSeatB = $"({o3.X:F0},{o3.Y:F0})"; }
                                }
                        // scan ALL tier seats near the orphan for structure at
                        // the wall: same/near/-z (adjacent rows resting a short
                        // step down) vs far-below (deeper void). Dump-gated.
                        if (SeatDumpOn)
                        {
                        var op = brd.seat_planes3d[specimen.seats[0]].Origin; op.Z = 0;
                        var near3 = new List<(int row, double x, double y, double d)>();
                        for (int i = 0; i < brd.seat_planes3d.Count; i++)
                        {
                            // Seats with no tier entry are skipped, and seats with no row entry
                            // are listed with row -1.
                            if (i >= brd.seat_tier.Count || brd.seat_tier[i] != t) continue;
                            var p2 = brd.seat_planes3d[i].Origin; p2.Z = 0;
                            double d = p2.DistanceTo(op);
                            // The search radius goes through Units.L, so it follows the model's
                            // unit scale rather than a fixed raw number.
                            if (d > Units.L(3500.0)) continue;
                            near3.Add((i < brd.seat_row.Count ? brd.seat_row[i] : -1, p2.X, p2.Y, d));
                        }
                        near3.Sort((a2, b2) => a2.d.CompareTo(b2.d));
                        var nb = new StringBuilder();
                        foreach (var r2 in occ3)
                        {
                            if (!runsByRow.TryGetValue(r2, out var rl)) continue;
                            nb.Append($"r{r2}");
                            foreach (var e in rl)
                            {
                                var a3 = brd.seat_planes3d[e.run.seats[0]].Origin;
                                var b3 = brd.seat_planes3d[e.run.seats[e.run.seats.Count - 1]].Origin;
                                nb.Append($"[{e.run.seats.Count}s {a3.X:F0},{a3.Y:F0}>{b3.X:F0},{b3.Y:F0}]");
                            }
                            nb.Append(';');
                        }
                        _orphanPlan = nb.ToString();
                        }
                        _orphanNote = $"t{t} grp{groups.Count} min={smallest2.Sum(r2 => r2.seats.Count)}s runs={smallest2.Count} at[{string.Join("", at)}] gapThr={gapThreshold:F0} sameRowNearest={nearest:F0}@{nearSeat} belowNearest={nearestB:F0}@{nearSeatB} [{string.Join(" ", smallest2.Select(RunTag))}]" + $" P={tierClosedU:F2} eps={sMed:F3} closed={tierClosed} | below={Neigh(specimen.row - 1)} | above={Neigh(specimen.row + 1)} | rows={string.Join(",", occ3)}";
                    string Neigh(int rowN)
                    {
                        if (!runsByRow.TryGetValue(rowN, out var b2)) return "(none)";
                        return string.Join(" ", b2.Select(e => RunTag(e.run)));
                    }
                    }
                }
                _tkAssign += Stopwatch.GetTimestamp() - ta;
                // zone NUMBERING + address assignment: zones in order of
                // their start u; each row's seats are written in ascending
                // u relative to the zone start, so S n follows that order.
                long tw = Stopwatch.GetTimestamp();
                // Tier names are 1-based, while tier_index stays the 0-based key.
                var tn = t + 1;
                string tname = tn.ToString();

                // assemble the per-zone start u we need to sort by
                var numbered = new List<(double su, List<Run> g, Curve reg)>();
                foreach (var (g, reg) in zoneGroups)
                    numbered.Add((ZoneStartU(g, tierClosedU, tierClosed, sMed), g, reg));
                // Zones are numbered in order of ascending start u, and zone_number is k + 1. The
                // label pads to two digits, so zone 3 in tier index 0 reads "<pfx>1 03".
                numbered.Sort((a, b) => a.su.CompareTo(b.su));

                for (int k = 0; k < numbered.Count; k++)
                {
                    var (su, grps, reg) = numbered[k];
                    var z = new Antlion.Contract.SeatMapZone
                    {
                        tier_index = t,
                        tier_name = tname,
                        zone_number = k + 1,
                        zone_label = $"{pfx}{tname} {(k + 1):00}",
                    };
                    int local = 0;
                    // each row's seats ordered EXPLICITLY left-to-right here:
                    // a zone's runs are contiguous in u, so this is a stable
                    // re-sort and the S-numbers
                    // never depend on zoneRuns list order
                    var byRow3 = new SortedDictionary<int, List<Run>>();
                    foreach (var rr in grps)
                    {
                        if (!byRow3.TryGetValue(rr.row, out var lst)) { lst = new List<Run>(); byRow3[rr.row] = lst; }
                        lst.Add(rr);
                    }
                    foreach (var kv in byRow3)
                    {
                        int occRow = kv.Key;
                        var rowSeats = new List<(int seat, double relU)>();
                        foreach (var rr in kv.Value)
                            for (int i = 0; i < rr.seats.Count; i++)
                                rowSeats.Add((rr.seats[i], RelU(rr.us[i], su, tierClosedU)));
                        // Sorting by relU makes S numbers independent of the order of runs within
                        // kv.Value.
                        rowSeats.Sort((a, b) => a.relU.CompareTo(b.relU));
                        z.rows.Add(occRow);
                        z.row_seats.Add(rowSeats.Count);
                        foreach (var (seat, _) in rowSeats)
                        {
                            // local keeps counting across rows, so S numbers run on through the
                            // whole zone rather than restarting on each row.
                            local++;
                            // zones.Count is read before this zone is added, so it equals this
                            // zone's index in zones.
                            smd.seat_zone[seat] = zones.Count;
                            smd.seat_number[seat] = local;
                            smd.seat_address[seat] = $"{z.zone_label} S {local}";
                        }
                    }
                    z.seat_count = local;
                    zones.Add(z);
                    zoneRuns.Add(grps);
                    zoneRegions.Add(reg);
                    zoneStartU.Add(su);
                }
                _tkAddr += Stopwatch.GetTimestamp() - tw;
            }

            // The warnings are issued once, after all tiers, with counts summed across them.
            if (nAngleFallbackRows > 0)
                w.Add(CmapCommon.Warn("WARNING", "M645",
                    $"{nAngleFallbackRows} row(s) had no tread ring curve - seat ordering fell back to polar angles " +
                    $"(exact only on convex bowls)."));
            if (nRegionFallbackTiers > 0)
                w.Add(CmapCommon.Warn("WARNING", "M649",
                    $"{nRegionFallbackTiers} tier(s) could not build zone regions by subtraction (boolean failure or " +
                    $"a closed ring with no aisles) - zones there fall back to seat-run merging and their boundaries may miss the wheelchair platform."));

        }

    }

}
