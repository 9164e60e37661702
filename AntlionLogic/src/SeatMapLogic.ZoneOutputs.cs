using Antlion.Contract;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        // ───────────────────── boundaries, labels, the zone table ─────────────────────
        private sealed partial class SeatMapRun
        {
            private void BuildBoundaries()
            {
                // ① boundaries and labels
                //
                // A zone that has a region takes that region, with its holes, as its boundary.
                // Otherwise the footprint is rebuilt from the seat bands: one band per run, and
                // the bands are boolean-united when a zone holds several runs.
                var boundSrc = new List<string>();
                long _tb0 = Stopwatch.GetTimestamp();
                for (int z = 0; z < zones.Count; z++)
                {
                    var zn = zones[z];
                    // boundSrc gets one entry per zone before any branch, so index z always
                    // exists; "none" marks a zone that got neither a region nor a band.
                    boundSrc.Add("none");
                    if (zoneRegions[z] != null)
                    {
                        boundSrc[z] = "region";
                        zn.boundary = new List<Curve> { zoneRegions[z] };
                        // Holes go into the same boundary list as the outer region, and they are
                        // tested the same way later.
                        if (regionHoles.TryGetValue(zoneRegions[z], out var holes)) zn.boundary.AddRange(holes);   // a donut/gap part inside is outside too
                        // If no centre can be taken from the boundary, the label falls back to a
                        // point found from the zone's runs.
                        zn.label_point = BoundaryCenter(zn.boundary) ?? ZoneFallbackCenter(zoneRuns[z], brd);
                        continue;
                    }
                    var bands = new List<Curve>();
                    foreach (var r in zoneRuns[z])
                    {
                        var stand = sr?.stand2d?.tiers?.FirstOrDefault(x => x != null && x.tier_index == r.tier);
                        var band = RunBand(r, stand, brd, seatW, seatD);
                        if (band != null) bands.Add(band);
                        else nBandDropped++;
                    }
                    // a run too short to draw drops out and the union goes ahead with the rest (the
                    // footprint hole that gap kept) - but the reader has to learn of it, hence HINT
                    if (bands.Count == 0) zn.label_point = ZoneFallbackCenter(zoneRuns[z], brd);
                    else
                    {
                        // a single run's outline is that run's rectangle; the boolean union is only
                        // reached when a zone holds several runs, and a union that comes back empty
                        // keeps the runs apart rather than dropping some of them
                        var united = bands.Count > 1 ? Curve.CreateBooleanUnion(bands, Units.L(1.0)) : bands.ToArray();
                        // A failed union falls back to the separate bands, so every run still
                        // draws, and the case is counted for the M644 hint.
                        if (united == null || united.Length == 0) { nUnionFail++; zn.boundary = bands; boundSrc[z] = "bands"; }
                        else { zn.boundary = united.ToList(); boundSrc[z] = bands.Count > 1 ? "union" : "band1"; }
                        zn.label_point = BoundaryCenter(zn.boundary) ?? ZoneFallbackCenter(zoneRuns[z], brd);
                    }
                }
                _tkBound += Stopwatch.GetTimestamp() - _tb0;
                // a zone has to carry at least one drawable closed outline; a curve with a start/end
                // gap is surfaced as numbers, never mended - the gap is what exposes a trim-edit defect
                var bg = new SortedDictionary<string, int[]>();      // source → {n, bad, nonplanar, open}
                int badPts = -1, badPtsMax = -1;                     // vertex-count range of the bad curves
                double badDiag = -1, badDiagMax = -1;                // their bbox diagonals
                string badFirst = "";                                // the first bad curve, written out
                for (int z = 0; z < zones.Count; z++)
                {
                    // Each bucket holds, in order, the count of curves, invalid ones, non-planar
                    // ones, and open ones.
                    var src = z < boundSrc.Count ? boundSrc[z] : "none";
                    if (!bg.TryGetValue(src, out var c)) bg[src] = c = new int[4];
                    foreach (var crv in zones[z].boundary)
                    {
                        if (crv == null) continue;
                        c[0]++;
                        // Counted per offending reason, and the first such curve written out, because
                        // "invalid" alone hides whether it is zero-length, self-intersecting, or 3D on a
                        // 2D path. An open curve is tallied but does not make a curve bad.
                        bool invalid = !crv.IsValid, nonPlanar = !crv.IsPlanar(Units.L(1.0));
                        if (invalid) c[1]++;
                        if (nonPlanar) c[2]++;
                        if (!crv.IsClosed) c[3]++;          // a gap - where a trim-edit defect would speak
                        if (invalid || nonPlanar)
                        {
                            var pl = crv as PolylineCurve;
                            int np = pl != null ? pl.PointCount : crv.SpanCount + 1;
                            double dg = crv.GetBoundingBox(true).Diagonal.Length;
                            // Both minimums start at -1, meaning no bad curve seen yet, so the
                            // first bad curve seeds the minimum instead of being compared against
                            // -1.
                            badPts = badPts < 0 ? np : Math.Min(badPts, np);
                            badPtsMax = Math.Max(badPtsMax, np);
                            badDiag = badDiag < 0 ? dg : Math.Min(badDiag, dg);
                            badDiagMax = Math.Max(badDiagMax, dg);
                            // Only a polyline can be written out point by point, so the first bad
                            // non-polyline curve leaves badFirst empty.
                            if (badFirst.Length == 0 && pl != null)
                            {
                                var sb = new StringBuilder();
                                for (int i = 0; i < pl.PointCount; i++) { var q = pl.Point(i); sb.Append($"({q.X:F1},{q.Y:F1},{q.Z:F1})"); }
                                badFirst = sb + $" valid={crv.IsValid} closed={crv.IsClosed}";
                            }
                        }
                    }
                }
                bndNote = string.Join(" ", bg.Select(kv => $"{kv.Key}:{kv.Value[0]}(bad {kv.Value[1]}/np {kv.Value[2]}/open {kv.Value[3]})"))
                        + (badPts < 0 ? "" : $" bad_detail[pts {badPts}..{badPtsMax} diag {badDiag:F2}..{badDiagMax:F2} first {badFirst}]");
                if (nBandDropped > 0) w.Add(CmapCommon.Warn("HINT", "M650",
                    $"{nBandDropped} seat run(s) were too short to draw a zone boundary band - those runs are seated "
                  + "and numbered as usual, but the zone outline does not wrap around them."));
                if (nUnionFail > 0) w.Add(CmapCommon.Warn("HINT", "M644",
                    $"{nUnionFail} zone boundary union(s) failed - those zones show per-row bands instead."));
                if (_nFarSeats > 0)
                {
                    // Tiers are shown as their layer numbers, 1-based, with duplicates removed and
                    // sorted; two far tiers on one layer print once.
                    string ts = string.Join(", ", _farTiers.Select(ft => CmapCommon.LayerOfTier(layerOf, ft)).Distinct().OrderBy(x => x).Select(x => (x + 1).ToString()));
                    w.Add(CmapCommon.Warn("HINT", "M651",
                        $"{_nFarSeats} seat(s) in {_nFarRuns} run(s) on tier(s) {ts} sit outside every zone outline "
                      + $"(up to {Units.Fmt(_farMaxD)} away) - they are numbered with the nearest zone, but that zone's "
                      + "outline does not wrap around them."));
                }
            }

            private void AssignWcUnits()
            {
                long _tw0 = Stopwatch.GetTimestamp();
                // ② wheelchair units → zone: among the zones on the unit's tier, the one whose outline
                //    holds the centre of the unit's marking gets it, else the one whose outline is nearest.
                //    Addresses are "<label> W <n>", n running 1..n by position along the zone's seat line.
                if (sr != null && sr.wc_unit_rects.Count > 0)
                {
                    // Rects come in pairs of unit outline then line curve, so an odd trailing
                    // entry is ignored. wc_unit_tier is read at the same even index.
                    nWcUnits = sr.wc_unit_rects.Count / 2;
                    var tiersWithSeats = new HashSet<int>(brd.seat_tier);
                    foreach (var zn in zones) tiersWithSeats.Add(zn.tier_index);
                    var wcByZone = new Dictionary<int, List<(int idx, double key)>>();
                    // the tier set of each zone's runs, so a unit on any of a zone's tiers can be its
                    var tiersByZone = zoneRuns.Select(rs => rs.Select(r => r.tier).ToHashSet()).ToList();
                    for (int z = 0; z < zones.Count; z++)
                        if (tiersByZone[z].Count == 0) tiersByZone[z].Add(zones[z].tier_index);
                    for (int i = 0; i < nWcUnits; i++)
                    {
                        // Every unit gets a slot, filled with -1 and "" first, so the lists stay
                        // aligned with unit indices even for units that are skipped.
                        smd.wc_zone.Add(-1); smd.wc_number.Add(-1); smd.wc_address.Add("");
                        int tierIdx = i * 2 < sr.wc_unit_tier.Count ? sr.wc_unit_tier[i * 2] : -1;
                        Curve unitRect = sr.wc_unit_rects[i * 2], lineCrv = i * 2 + 1 < sr.wc_unit_rects.Count ? sr.wc_unit_rects[i * 2 + 1] : null;
                        if (tierIdx < 0 || unitRect == null) { nWcNoData++; continue; }
                        // Units are only skipped for being on another tier when some tier is known
                        // to hold seats; with an empty set every unit is kept.
                        if (tiersWithSeats.Count > 0 && !tiersWithSeats.Contains(tierIdx)) { nWcOtherTier++; continue; }
                        var bb = unitRect.GetBoundingBox(true);
                        if (lineCrv != null) bb.Union(lineCrv.GetBoundingBox(true));   // the whole marking, num/text included - the dashes span both
                        // Z is flattened because the inside and nearest tests work in plan.
                        var pt = bb.Center; pt.Z = 0;
                        int bestZ = -1; double best = double.MinValue;
                                    for (int z = 0; z < zones.Count; z++)
                                    {
                            if (!tiersByZone[z].Contains(tierIdx)) continue;
                            bool inside = false; double d = double.MaxValue;
                            var zHoles = zoneRegions[z] != null && regionHoles.TryGetValue(zoneRegions[z], out var hl) ? hl : null;
                            foreach (var crv in zones[z].boundary)
                            {
                                if (crv == null || !crv.IsClosed) continue;
                                if (zHoles != null && zHoles.Contains(crv)) continue;
                                if (InsideXY(crv, pt, Units.L(1.0))) { inside = true; d = 0; break; }
                                if (crv.ClosestPoint(pt, out double t)) d = Math.Min(d, crv.PointAt(t).DistanceTo(pt));
                            }
                            // A point inside one of the region's holes lies outside the zone; its
                            // distance is then measured to that hole's outline.
                            if (inside && zHoles != null)
                                foreach (var h in zHoles)
                                    if (h != null && h.IsClosed && InsideXY(h, pt, Units.L(1.0)))
                                    {
                                        inside = false;
                                        d = h.ClosestPoint(pt, out double th) ? h.PointAt(th).DistanceTo(pt) : double.MaxValue;
                                        break;
                                    }
                            // With no closed outline to measure, the distance to the zone's
                            // nearest seat is used instead, so the zone still competes.
                            if (d == double.MaxValue) { NearestSeatU(zoneRuns[z], brd, pt, out d, out _); }   // outline missing or unreadable
                            // A zone whose outline holds the point always outranks one that only
                            // lies near it, because 1e9 − d beats any −d. Among outside zones the
                            // nearest wins, for example −2.0 beats −5.0. Ties keep the first zone
                            // in order.
                            double key = inside ? 1e9 - d : -d;
                            if (key > best) { best = key; bestZ = z; }
                        }
                        if (bestZ < 0) continue;
                        // Numbering follows the position along the seat line, not the distance
                        // used to pick the zone.
                        NearestSeatU(zoneRuns[bestZ], brd, pt, out _, out double u);   // distance to the SEAT LINE, seats already placed
                        if (!wcByZone.TryGetValue(bestZ, out var lst)) wcByZone[bestZ] = lst = new List<(int, double)>();
                        lst.Add((i, u));
                    }
                    foreach (var kv in wcByZone)
                    {
                        // The sort on u gives W 1 to the unit earliest along the zone's seat line,
                        // and the numbers then run without gaps.
                        kv.Value.Sort((a, b) => a.key.CompareTo(b.key));
                        for (int k = 0; k < kv.Value.Count; k++)
                        {
                            int i = kv.Value[k].idx;
                            smd.wc_zone[i] = kv.Key; smd.wc_number[i] = k + 1;
                            smd.wc_address[i] = $"{zones[kv.Key].zone_label} W {k + 1}";
                        }
                        zones[kv.Key].wc_units = kv.Value.Count;
                    }
                    if (nWcNoData > 0) w.Add(CmapCommon.Warn("WARNING", "M655", $"{nWcNoData} wheelchair unit(s) came without a tier number or outline - they get no zone, number or address."));
                }
                smd.metadata["spec_version"] = "1.1"; smd.metadata["producer_component"] = "SEATMAP-001"; smd.metadata["prefix"] = pfx;
                _tkWc += Stopwatch.GetTimestamp() - _tw0;
            }
            private void BuildOutputs()
            {
                int dla(int t) => CmapCommon.LayerOfTier(layerOf, t);
                // ③ sheets
                long _ts0 = Stopwatch.GetTimestamp();
                sheetsOut = BuildSheets(smd, brd, sr, zones, origin, sheetSize, sheetColumns, scaleStep, margin, gap, dimStyle, hatchPatternIndex, seatW, seatD, w, out double scaleN, out string sizeStr);
                _tkSheets += Stopwatch.GetTimestamp() - _ts0;

                // ④ zone table and report, grouped by tier
                long _tt0 = Stopwatch.GetTimestamp();
                var zoneSecs = ZoneSections(smd);         // per zone: the distinct stand sections it spans, 0-based, in order
                zoneTable = new List<string> { "tier\ttier_name\tzone\tzone_label\tstand_section\trows\tseats\twheelchair_units\tseats_per_row" };
                for (int z = 0; z < zones.Count; z++)
                {
                    var zn = zones[z];
                    // The tier column is the layer index from dla plus one, and the sections are
                    // 1-based joined with "/", for example sections 0 and 2 print as "1/3".
                    zoneTable.Add($"{dla(zn.tier_index)+1}\t{zn.tier_name}\t{zn.zone_number}\t{zn.zone_label}\t{string.Join("/", zoneSecs[z].Select(s => s + 1))}\t{zn.rows.Count}\t{zn.seat_count}\t{zn.wc_units}\t{string.Join("/", zn.row_seats)}");
                }
                // one row per seated seat: address, tier, zone label, stand section, row, seat number,
                // the seat plane origin and the poor flag. Sent only on request.
                if (emitSeatTable)
                {
                    seatTable.Add("address\ttier\tzone_label\tstand_section\trow\tseat_no\tx\ty\tz\tpoor");
                    for (int i = 0; i < nSeat; i++)
                    {
                        // Seats without a zone have no address and are left out of the table.
                        if (smd.seat_zone[i] < 0) continue;
                        var zn = zones[smd.seat_zone[i]]; var o = brd.seat_planes3d[i].Origin;
                        bool poor = sr?.seat_poor != null && i < sr.seat_poor.Count && sr.seat_poor[i];
                        // When the poor list does not match the seat count one to one, every seat
                        // is written as not poor rather than trusting a partial list.
                        if (sr == null || sr.seat_poor == null || sr.seat_poor.Count != nSeat) poor = false;   // pre-M653 solve - nothing known
                        seatTable.Add($"{smd.seat_address[i]}\t{dla(zn.tier_index)+1}\t{zn.zone_label}\t{(i < brd.seat_tier.Count ? brd.seat_tier[i] : zn.tier_index) + 1}\t{brd.seat_row[i]}\t{smd.seat_number[i]}\t{o.X:F1}\t{o.Y:F1}\t{o.Z:F1}\t{(poor ? 1 : 0)}");
                    }
                }
                // Zones are grouped by layer (dla), not by raw tier index, so tiers merged onto
                // one layer share one report block.
                foreach (var tierGroup in Enumerable.Range(0, zones.Count).GroupBy(z => dla(zones[z].tier_index)).OrderBy(g => g.Key))
                {
                    var zs = tierGroup.Select(z => zones[z]).ToList();
                    var secs = tierGroup.SelectMany(z => zoneSecs[z]).Distinct().OrderBy(x => x).ToList();
                    report.Add($"TIER {tierGroup.Key + 1} ({zs[0].tier_name}) - {zs.Count} zones, {zs.Sum(z => z.seat_count):N0} seats, {zs.Sum(z => z.wc_units)} wheelchair units"
                        + (secs.Count > 1 ? " - stand sections " + string.Join(", ", secs.Select(x => x + 1)) : ""));
                    foreach (var zn in zs.OrderBy(z => z.zone_number))
                        report.Add($"{zn.zone_label} | rows {zn.rows.Count} | seats {string.Join("/", zn.row_seats)} | total {zn.seat_count:N0}" + (zn.wc_units > 0 ? $" | wheelchair {zn.wc_units}" : ""));
                }
                // An empty report gets a single line, so the output is never blank.
                if (report.Count == 0) report.Add("No zones - no seats with known rows arrived in the BRD.");
                _tkTables += Stopwatch.GetTimestamp() - _tt0;

                // ⑤ logging
                var tierCounts = string.Join(" | ", zones.GroupBy(z2 => z2.tier_index).OrderBy(g => g.Key)
                    .Select(g => { var ns = g.OrderBy(z2 => z2.zone_number).Select(z2 => z2.seat_count).ToList(); var str = string.Join(",", ns.Take(8)); return $"t{g.Key}: {str}" + (ns.Count > 8 ? $",…(n={ns.Count} min={ns.Min()} max={ns.Max()})" : ""); }));
                // A seat counts as numbered exactly when its address is not empty.
                int numbered = smd.seat_address.Count(a => a.Length > 0);
                info = (_orphanPlan.Length > 0 ? "oplan[" + _orphanPlan + "] | " : "")
                     + $"SEATMAP-001: zones={zones.Count} tiers={byTierRow.Count} seats={nSeat:N0} addressed={numbered:N0} wc_units={nWcUnits}"
                     + $" | gap_threshold={gapThreshold:F0}{Units.Label}(seat_width+aisle/2)"
                     + $" | sheets={sheetsOut.Item1.Count} scale_n={scaleN:0} size={sizeStr}"
                     + $" | wc_assigned={smd.wc_zone.Count(x => x >= 0)}/{nWcUnits - nWcOtherTier}" + (nWcOtherTier > 0 ? $"(+{nWcOtherTier} other-tier)" : "") + (nWcNoData > 0 ? $"(+{nWcNoData} no-data)" : "")
                     + $" | region_fallback_tiers={nRegionFallbackTiers} union_fail={nUnionFail} band_dropped={nBandDropped} holes={_nHoles}"
                     + $" region_nearest={_nNearRuns}/{_nNearSeats} region_far={_nFarRuns}/{_nFarSeats}" + (_nFarRuns > 0 ? $" [far_tiers={string.Join(",", _farTiers)} far_max={_farMaxD:F0}]" : "") + $" | zone_seats[{tierCounts}]"
                     + (_layerNote.Count > 0 ? " | layers[" + string.Join("; ", _layerNote) + "]" : "")
                     + (nLayerMerged + nLayerMergeFail > 0 ? $" | layer_merge={nLayerMerged} merge_fail={nLayerMergeFail} row_z={rowZMismatch.Count}" : "")
                     + (_orphanNote.Length > 0 ? " | orphan[" + _orphanNote + "]" : "")
                     + (_rowNote.Length > 0 ? " | rows[" + _rowNote + "]" : "")
                     + (_tierInfo.Count > 0 ? " | tierinfo[" + string.Join(" | ", _tierInfo) + "]" : "")
                     + (_idxNote.Count > 0 ? " | idx[" + string.Join(" | ", _idxNote) + "]" : "")
                     + (_gapNote.Count > 0 ? " | gaps[" + string.Join(" | ", _gapNote) + "]" : "")
                     + (_seatDump.Length > 0 ? " | seatdump[" + _seatDump + "]" : "")
                     + " | boundary[" + bndNote + "]" + $" row_unknown={nRowUnknown} angle_fallback_rows={nAngleFallbackRows} | seat_table=" + (emitSeatTable ? seatTable.Count.ToString("N0") : "off(no wire)") + $" | {GeoDigest(sheetsOut.Item3)} simp_tol=0 cull=True"
                     + PerfReport();
            }
            private double ClosestU(Polyline pl, Point3d p) => ClosestU(pl, p, out _);

            private double ClosestU(Polyline pl, Point3d p, out int vertexClamp)
            {
                // Exhaustive over segments, which is exact.
                _nClosestU++;
                double best = double.MaxValue; double bestU = 0; vertexClamp = -1;
                // A polyline with fewer than two points has no segments, so u stays 0 and
                // vertexClamp stays -1.
                for (int i = 0; i < pl.Count - 1; i++)
                {
                    // Z is dropped on a and b only, so a p with nonzero Z adds its height to every
                    // distance alike; the nearest segment is chosen in plan.
                    var a = pl[i]; var b = pl[i + 1]; a.Z = 0; b.Z = 0;
                    var ab = b - a; double l2 = ab.SquareLength;
                    double t = l2 > 1e-12 ? ((p - a) * ab) / l2 : 0; double tc = Math.Max(0, Math.Min(1, t));
                    // Projects p onto segment a→b with t = ((p−a)·ab)/|ab|², then clamps t to
                    // [0,1]. A degenerate segment (|ab|² ≤ 1e-12) takes t = 0, so it scores as its
                    // start point and nothing is divided by zero.
                    var cpt = a + ab * tc; double d2 = cpt.DistanceToSquared(p);
                    // u is the segment index plus the clamped fraction, so 2.25 means a quarter of
                    // the way along segment 2. vertexClamp names the vertex the foot was pushed
                    // onto, or is -1 when the foot lies inside the segment.
                    if (d2 < best) { best = d2; bestU = i + tc; vertexClamp = t < 0 ? i : (t > 1 ? i + 1 : -1); }
                }
                return bestU;
            }

            private double CornerOrder(Polyline pl, int kv, Point3d p)
            {
                // With fewer than three points there is no interior corner to order around.
                int last = pl.Count - 1; if (last < 2) return 0;
                int kl = kv - 1, kr = kv + 1;
                // On a closed outline the first and last points coincide, so the neighbour before
                // vertex 0 is last−1 and not the duplicate at last. On an open line the end vertex
                // stands in for its missing neighbour.
                if (kl < 0)  kl = pl.IsClosed ? last - 1 : 0;     // real neighbour on the closed outline
                if (kr > last) kr = pl.IsClosed ? 1 : last;
                Point3d vp = pl[kv];
                var bp = vp - pl[kl]; var np = pl[kr] - vp; var wp = p - vp;
                bp.Z = np.Z = wp.Z = 0;
                // If the incoming edge has zero length, the outgoing edge stands in as the
                // reference direction. If both edges have zero length the corner has no direction
                // and the order is 0.
                if (!bp.Unitize()) { if (!np.Unitize()) return 0; bp = np; } else np.Unitize();
                // x is the turn direction of the corner from the cross product of the incoming and
                // outgoing edges. ang is the signed angle from the incoming edge to p, in (−π, π].
                double x = bp.X * np.Y - bp.Y * np.X, ang = Math.Atan2(bp.X * wp.Y - bp.Y * wp.X, bp * wp);
                // The sign of ang is flipped on a right-hand turn, so the result reads the same
                // way whichever way the outline winds.
                return x < 0 ? -ang : ang;
            }
        }
    }
}
