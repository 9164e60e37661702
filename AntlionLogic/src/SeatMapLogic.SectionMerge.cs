/*
 * Groups seat zones by compiled layer, fuses overlapping zones from different tiers of a layer,
 * and assigns final zone numbers, seat numbers and addresses. MergeAcrossSections runs a
 * union-find over zone regions, rebuilds the parallel lists zones, zoneRuns, zoneRegions and
 * zoneStartU, and renumbers merged zones through NumberMerged. NumberByLayer then orders each
 * layer's zones with OrderLayer and relabels them. Both methods rewrite smd.seat_zone through an
 * old-to-new index map, so the four lists must stay index-aligned with each other and with the
 * zone indices held in smd.seat_zone. AxisFrame decides whether positions along the axis can be
 * used; otherwise AngleFrame supplies a polar frame for angle-based ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino.Geometry;
using Rhino.Collections;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        private sealed partial class SeatMapRun
        {
            /// <summary>
            /// True only when an axis exists and every listed tier is absent from tierAngleRows and
            /// has at least one ring, with all its rings passing OnAxisFrame. One failing tier
            /// sends the caller to the angular path. An empty tier list gives true whenever the
            /// axis exists.
            /// </summary>
            bool AxisFrame(IEnumerable<int> tiers)
            {
                Axis ax = sr?.axis;
                return ax != null && tiers.All(t =>
                    !tierAngleRows.Contains(t) && tierRings.TryGetValue(t, out List<Polyline> rs)
                    && rs.Count > 0 && rs.All(pl => SeatMapLogic.OnAxisFrame(pl, ax)));
            }

            // Angular frame: centre = axis base plane origin (else the seat centroid), start angle
            // and turning sign taken from the first ring of the lowest tier.
            (double cx, double cy, double th0, double sgn) AngleFrame(List<int> tiers, IEnumerable<int> seats)
            {
                Axis ax = sr?.axis;
                double cx = 0, cy = 0;
                // An invalid base plane falls back to the mean of the seat origins; with no seats
                // the centre stays at (0, 0).
                if (ax != null && ax.base_plane.IsValid) { cx = ax.base_plane.Origin.X; cy = ax.base_plane.Origin.Y; }
                else
                {
                    long n = 0;
                    foreach (int si in seats)
                    {
                        Point3d o = brd.seat_planes3d[si].Origin;
                        cx += o.X; cy += o.Y; n++;
                    }
                    if (n > 0) { cx /= n; cy /= n; }
                }

                // Sign of the summed, wrapped turning angle about (cx, cy) gives the ring direction.
                Polyline r0 = tierRings.TryGetValue(tiers.Min(), out List<Polyline> rr) && rr.Count > 0 ? rr[0] : null;
                // th0 is the angle of the ring's first vertex. tiers must be non-empty because Min
                // throws on an empty sequence. With no ring, th0 is 0 and the sum stays 0, so sgn
                // is +1.
                double th0 = r0 != null ? Math.Atan2(r0[0].Y - cy, r0[0].X - cx) : 0;
                double sum = 0;
                // Example: vertices at 0°, 90° and 180° about the centre give steps of +90° each
                // and a sum of +180°, so sgn is +1; the same vertices in reverse order give -1.
                if (r0 != null) for (int i = 0; i + 1 < r0.Count; i++)
                        sum += SeatMapLogic.WrapPi(Math.Atan2(r0[i + 1].Y - cy, r0[i + 1].X - cx)
                                               - Math.Atan2(r0[i].Y - cy, r0[i].X - cx));
                return (cx, cy, th0, sum < 0 ? -1 : 1);
            }

            // Joins zones of different tiers in the same layer whose regions overlap
            // substantially into one zone, then renumbers each merged zone.
            void MergeAcrossSections()
            {
                // layerOf is stored on the run as well as read locally. A null map or fewer than
                // two zones leaves everything unchanged.
                layerOf = CmapCommon.LayerMap(sr);
                if (layerOf == null || zones.Count < 2) return;
                int[] lm = layerOf;

                // eps is the boolean tolerance. The bounding boxes are inflated by ten times eps
                // so regions that only touch still pass the cheap Overlap2D test before the costly
                // union.
                double eps = Units.L(1.0);
                int nz = zones.Count;
                int[] parent = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, nz));
                // Find walks parent links to the root without path compression. Joins always point
                // the larger root at the smaller, so each group's root is its lowest zone index.
                int Find(int x) { while (parent[x] != x) x = parent[x]; return x; }
                var bb = new BoundingBox[nz];
                for (int i = 0; i < nz; i++) if (zoneRegions[i] != null) { bb[i] = zoneRegions[i].GetBoundingBox(true); bb[i].Inflate(eps * 10.0); }

                int njoin = 0;
                for (int a = 0; a < nz; a++)
                {
                    if (zoneRegions[a] == null) continue;
                    int la = CmapCommon.LayerOfTier(lm, zones[a].tier_index);
                    for (int b = a + 1; b < nz; b++)
                    {
                        // Only pairs from different tiers are candidates. Zones of one tier are
                        // never joined directly, though they can end up in one group through a
                        // zone of another tier.
                        if (zoneRegions[b] == null || zones[b].tier_index == zones[a].tier_index) continue;
                        if (CmapCommon.LayerOfTier(lm, zones[b].tier_index) != la || !SeatMapLogic.Overlap2D(bb[a], bb[b])) continue;
                        // The union must be one closed curve and the shared boundary at least one seat width.
                        var u = Curve.CreateBooleanUnion(new[] { zoneRegions[a], zoneRegions[b] }, eps);
                        if (u == null || u.Length != 1 || u[0] == null || !u[0].IsClosed) continue;
                        // The perimeter lost in the union measures the shared boundary. Two 10×4
                        // rectangles abutting on a 10-long edge have perimeters 28 + 28 = 56, and
                        // their 10×8 union has 36, so the difference is 20, twice the shared edge.
                        // A pair whose difference is below seatW is not joined.
                        if (zoneRegions[a].GetLength() + zoneRegions[b].GetLength() - u[0].GetLength() < seatW) continue;
                        int ra = Find(a), rb = Find(b);
                        if (ra != rb) { parent[System.Math.Max(ra, rb)] = System.Math.Min(ra, rb); njoin++; }
                    }
                }
                // With no joins, the lists and seat_zone are left exactly as they were.
                if (njoin == 0) return;

                var groups = new Dictionary<int, List<int>>();
                // Members are added in ascending index order, so members[0] is the group's root.
                for (int i = 0; i < nz; i++) { int r = Find(i); if (!groups.TryGetValue(r, out List<int> gg)) { gg = new List<int>(); groups[r] = gg; } gg.Add(i); }

                int[] old2new = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(-1, nz));
                var nz2 = new List<SeatMapZone>(); var nzRuns = new List<List<Run>>(); var nzReg = new List<Curve>(); var nzStart = new List<double>();
                for (int i = 0; i < nz; i++)
                {
                    // Once a group is handled, every member has a new index, so later members of
                    // the same group are skipped here.
                    if (old2new[i] >= 0) continue;
                    var members = groups[Find(i)];
                    var us = members.Count > 1
                        ? Curve.CreateBooleanUnion(members.Select(a => zoneRegions[a]), eps)
                        : null;
                    // Pairwise unions can succeed while the union of the whole group does not. In
                    // that case every member is copied through unchanged as its own zone and the
                    // failure is counted.
                    if (members.Count == 1 || us == null || us.Length != 1 || us[0] == null || !us[0].IsClosed)
                    {   // no single clean envelope → keep separate.
                        if (members.Count > 1) nLayerMergeFail++;
                        foreach (int m in members) { old2new[m] = nz2.Count; nz2.Add(zones[m]); nzRuns.Add(zoneRuns[m]); nzReg.Add(zoneRegions[m]); nzStart.Add(zoneStartU[m]); }
                        continue;
                    }
                    var runs = members.SelectMany(a => zoneRuns[a]).ToList();
                    // Carry each member's holes over to the merged envelope.
                    var hs = new List<Curve>();
                    foreach (int m in members) if (zoneRegions[m] != null && regionHoles.TryGetValue(zoneRegions[m], out List<Curve> hh)) hs.AddRange(hh);
                    // Holes are keyed by the new envelope curve, because the member curves no
                    // longer appear in zoneRegions after the rebuild.
                    if (hs.Count > 0) regionHoles[us[0]] = hs;
                    // A merged zone starts at the earliest start of its members.
                    double mstart = members.Min(a => zoneStartU[a]);
                    // The merged zone takes the tier name of the lowest-index member. NumberMerged
                    // may overwrite mstart by reference on its axis path.
                    var mz = NumberMerged(runs, zones[members[0]].tier_name, ref mstart);
                    foreach (int m in members) old2new[m] = nz2.Count;
                    nz2.Add(mz); nzRuns.Add(runs); nzReg.Add(us[0]); nzStart.Add(mstart);
                    nLayerMerged += members.Count;
                }
                // Every seat assigned to a zone is redirected to that zone's new index; all
                // members of a merged group map to the same index.
                for (int i = 0; i < nSeat; i++) if (smd.seat_zone[i] >= 0) smd.seat_zone[i] = old2new[smd.seat_zone[i]];
                zones = nz2; zoneRuns = nzRuns; zoneRegions = nzReg; zoneStartU = nzStart;
            }

            // Numbers one merged multi-tier zone row by row.
            SeatMapZone NumberMerged(List<Run> runs, string tierName, ref double startU)
            {
                var tiers = runs.Select(r => r.tier).Distinct().OrderBy(x => x).ToList();
                var items = new List<(int gi, int row, double rel)>();
                // The axis path is taken only when AxisFrame holds, every tier has a tierFrame
                // entry and all entries share one ac value. The lowest tier's frame then defines
                // startU and each seat's relative position.
                if (AxisFrame(tiers) && tiers.All(t => tierFrame.ContainsKey(t))
                    && tiers.Select(t => tierFrame[t].ac).Distinct().Count() == 1)
                {
                    var (th0, aligned, sgn) = tierFrame[tiers[0]];
                    startU = SeatMapLogic.ZoneStartU(runs, th0, aligned, sgn);
                    foreach (var r in runs)
                        for (int k = 0; k < r.seats.Count; k++)
                            items.Add((r.seats[k], r.row, SeatMapLogic.RelU(r.us[k], startU, th0)));
                }
                else // angular start on the full circle
                {
                    // Angular path: each seat's angle about the centre is measured from th0 in the
                    // ring's turning direction and folded into [0, 2π). Example: th0 = π/2, sgn =
                    // +1 and a seat at angle 0 give -π/2 % 2π = -π/2, which is shifted to 3π/2.
                    var (cx, cy, th0, sgn) = AngleFrame(tiers, runs.SelectMany(r => r.seats));
                    var rel = runs.SelectMany(r => r.seats.Select(si =>
                    {
                        Point3d o = brd.seat_planes3d[si].Origin;
                        double th = sgn * (Math.Atan2(o.Y - cy, o.X - cx) - th0)
                            % (2 * Math.PI);
                        return (si, row: r.row, th: th < 0 ? th + 2 * Math.PI : th);
                    })).ToList();
                    double start = SeatMapLogic.CircularStart(rel.Select(x => x.th).ToList(), 2 * Math.PI);
                    foreach (var (si, row, th) in rel) items.Add((si, row, SeatMapLogic.RelU(th, start, 2 * Math.PI)));
                }
                var z = new SeatMapZone { tier_name = tierName };
                int cnt = 0;
                // Rows are numbered in ascending row key, and seats within a row by ascending
                // relative position. The count does not restart per row, so rows of 4 and 5 seats
                // are numbered 1–4 and 5–9. The zone's tier_index becomes the tier of seat number
                // 1.
                foreach (var rowGroup in items.GroupBy(s => s.row).OrderBy(g => g.Key))
                {
                    var seq = rowGroup.OrderBy(s => s.rel).ToList();
                    z.rows.Add(rowGroup.Key); z.row_seats.Add(seq.Count);
                    foreach (var s in seq)
                    {
                        cnt++; smd.seat_number[s.gi] = cnt;
                        if (cnt == 1) z.tier_index = brd.seat_tier[s.gi];
                    }
                    // A row whose per-tier mean seat heights differ by more than Units.L(100) is recorded.
                    var rowZ = seq.GroupBy(s => brd.seat_tier[s.gi]).Select(tg => tg
                        .Average(s => brd.seat_planes3d[s.gi].Origin.Z)).ToList();
                    if (rowZ.Count > 1 && rowZ.Max() - rowZ.Min() > Units.L(100))
                        rowZMismatch.Add((z, rowGroup.Key, rowZ.Max() - rowZ.Min()));
                }
                z.seat_count = cnt;
                return z;
            }

            void NumberByLayer()
            {
                // Tier → compiled layer: one layer = one zone number.
                layerOf = CmapCommon.LayerMap(sr);
                if (layerOf == null || zones.Count == 0) return;   // compile failure: keep per-tier labels
                int[] lm = layerOf;

                var order = new List<int>();                          // zones in final display order
                // Zones are grouped by the layer of their tier_index, and layers are taken in
                // ascending order. GroupBy keeps zone indices ascending within a group, which is
                // the order kept when a layer spans a single tier.
                foreach (var lg in Enumerable.Range(0, zones.Count)
                    .GroupBy(zi => CmapCommon.LayerOfTier(lm, zones[zi].tier_index)).OrderBy(lg => lg.Key))
                {
                    var zis = lg.ToList();
                    var tiers = lg.SelectMany(zi => zoneRuns[zi].Select(r => r.tier)).Distinct().OrderBy(x => x).ToList();
                    string by = "one"; var ords = tiers.Count > 1 ? OrderLayer(zis, tiers, out by) : zis;
                    string num = (lg.Key + 1).ToString();                 // one shared zone number per layer
                    // Every zone in a layer gets the same tier_name (the layer key plus one) and a
                    // two-digit position. For example, the third zone of layer 0 gets the label
                    // pfx + "1 03".
                    for (int j = 0; j < ords.Count; j++) { var z = zones[ords[j]]; z.tier_name = num; z.zone_number = j + 1; z.zone_label = pfx + num + " " + z.zone_number.ToString("00"); }
                    order.AddRange(ords);
                    if (tiers.Count > 1) _layerNote.Add("L" + lg.Key + ": sections=" + string.Join(",", tiers) + " zones=" + ords.Count + " by=" + by);

                }
                // Each zone belongs to exactly one layer group, so order is a permutation and pos
                // is its inverse.
                var pos = new int[zones.Count]; for (int p = 0; p < order.Count; p++) pos[order[p]] = p;   // old→new index
                zones = order.Select(i => zones[i]).ToList(); zoneRuns = order.Select(i => zoneRuns[i]).ToList(); zoneRegions = order.Select(i => zoneRegions[i]).ToList(); zoneStartU = order.Select(i => zoneStartU[i]).ToList();
                // The address joins the new zone label and the seat's number, for example pfx + "1
                // 03 S 12".
                for (int i = 0; i < nSeat; i++) { int z = smd.seat_zone[i]; if (z >= 0) { int nz = pos[z]; smd.seat_zone[i] = nz; smd.seat_address[i] = zones[nz].zone_label + " S " + smd.seat_number[i]; } }
            }

            // Zones of one layer in order: by axis start if every tier is axial,
            // else merged by angle.
            List<int> OrderLayer(List<int> zis, List<int> tiers, out string by)
            {
                Axis ax = sr?.axis;
                if (AxisFrame(tiers))
                {
                    by = "axis";
                    // Axis ordering sorts by zone start position, breaking ties first by tier and
                    // then by the zone's current zone_number.
                    return System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(
                        System.Linq.Enumerable.OrderBy(zis, (int zi) => zoneStartU[zi]),
                        (int zi) => zones[zi].tier_index), (int zi) => zones[zi].zone_number));
                }
                by = "angle";
                return MergeByAngle(zis, tiers, ax);
            }

            // Merge a layer's sections by angle: each tier's zones in ring order,
            // closed rings above the lowest tier rotated to their earliest zone.
            List<int> MergeByAngle(List<int> zis, List<int> tiers, Axis ax)
            {
                double cx, cy, th0; int t0u;
                double sgn;
                (cx, cy, th0, sgn) = AngleFrame(tiers, zis.SelectMany(zi => zoneRuns[zi]).SelectMany(r => r.seats));
                double Ang(Point3d p) => Math.Atan2(p.Y - cy, p.X - cx);
                Polyline RingOf(int tier) => tierRings.TryGetValue(tier, out List<Polyline> rs) && rs.Count > 0 ? rs[0] : null;
                double Winding(Polyline pl)
                {
                    double s = 0;
                    for (int i = 0; i + 1 < pl.Count; i++) s += SeatMapLogic.WrapPi(Ang(pl[i + 1]) - Ang(pl[i]));
                    return s;
                }
                t0u = tiers.Min();
                var ang = new Dictionary<int, double>();
                // Each zone's start angle is the CircularStart of its seats' angles, which are
                // folded into [0, 2π) as on NumberMerged's angular path.
                foreach (int zi in zis)
                {
                    var angs = new List<double>();
                    foreach (var r in zoneRuns[zi]) foreach (int si in r.seats)
                        { double a = sgn * (Ang(brd.seat_planes3d[si].Origin) - th0) % (2 * Math.PI); angs.Add(a < 0 ? a + 2 * Math.PI : a); }
                    ang[zi] = SeatMapLogic.CircularStart(angs, 2 * Math.PI);
                }

                var gseq = new List<List<int>>();
                foreach (int t in tiers.OrderBy((int x) => x))
                {
                    // A zone with runs in several tiers appears in several sequences; the merge
                    // below keeps only its first occurrence.
                    var gs = zis.Where((int zi) => zoneRuns[zi].Any((Run r) => r.tier == t)).ToList();
                    Polyline ring = RingOf(t);
                    // A tier whose first ring turns against the layer's direction has its zone
                    // list reversed. A zero winding leaves the list as it is.
                    if (ring != null) { double aT = Winding(ring); if (aT != 0 && System.Math.Sign(aT) != System.Math.Sign(sgn)) gs.Reverse(); }
                    // On closed rings above the lowest tier, the sequence is rotated so the zone
                    // with the smallest start angle comes first. For example, zones with angles
                    // [2.0, 0.4, 1.1] become [0.4, 1.1, 2.0].
                    if (t != t0u && ring != null && ring.IsClosed && gs.Count > 1)
                    {
                        int min = 0; for (int g2 = 1; g2 < gs.Count; g2++) if (ang[gs[g2]] < ang[gs[min]]) min = g2;
                        gs = gs.Skip(min).Concat(gs.Take(min)).ToList();

                    }
                    gseq.Add(gs);
                }
                // K-way merge of the per-tier sequences by start angle.
                var next = new int[gseq.Count];
                var merged = new List<int>();
                while (true)
                {
                    int pick = -1;
                    // Each step takes the sequence head with the smallest start angle, with ties
                    // going to the lower tier. Each sequence's own order is kept, so this is a
                    // merge and not a full sort. Example: sequences [z0 at 0.1, z1 at 1.0] and [z2
                    // at 0.5] give z0, z2, z1.
                    for (int ti = 0; ti < gseq.Count; ti++)
                        if (next[ti] < gseq[ti].Count && (pick < 0 || ang[gseq[ti][next[ti]]] < ang[gseq[pick][next[pick]]])) pick = ti;
                    if (pick < 0) break;
                    if (!merged.Contains(gseq[pick][next[pick]])) merged.Add(gseq[pick][next[pick]]); next[pick]++;
                }
                return merged;
            }
        }

    }
}
