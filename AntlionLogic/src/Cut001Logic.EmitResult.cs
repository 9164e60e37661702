/*
 * Assembles the final output of one cut run from state that earlier steps of `CutRun` filled in.
 * It draws cut lines and cut-edge railings along each span boundary in axis mode, and the
 * cut-curve polyline when a chain exists. It then gathers kept and fill seats, merges the new cut
 * data into the section metadata, and decides which wheelchair units and platform bands survive or
 * get trimmed. Finally it builds the new `SeatResult`, applies extended cut ends to it, and turns
 * the removal counters into warnings, a perf line and a one-line summary. Lists and metadata taken
 * from the incoming result are copied or appended to, so earlier cuts' records, footprints and
 * railings carry forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>STD-CUT-001 Cut Cross-Axis — cut a section's two-axis block along a line or two-span window.</summary>
    public partial class Cut001Logic
    {
        private sealed partial class CutRun
        {
            /// <summary>
            /// Returns the new seat result, then display geometry (cut lines, axis points, removed
            /// seat outlines, seat, vomitory and aisle-step curves) and text (axis info, record
            /// strings, warnings, summary, debug lines, perf line) in a fixed tuple order.
            /// </summary>
            private (Contract.SeatResult, List<Curve>, List<Point3d>, List<string>, List<string>, List<Curve>, List<string>,
                string, List<string>, List<Curve>, List<Curve>, List<Curve>, string) Emit()
            {
                // Builds a seat's outline from its plane: the origin is shifted half a seat width
                // along the plane X axis before calling `SeatCurve`, so the outline is placed from
                // that point with the per-seat width and depth.
                Curve SeatRect(Contract.SeatResult res, int idx)
                {
                    Plane pl = res.seat_planes[idx];
                    // Per-seat width comes from `SeatW` with `seatW` as the fallback. For example,
                    // a width of 500 gives halfW = 250, so the reference point sits 250 along
                    // XAxis from the origin.
                    double halfW = SeatLogic.SeatW(res, idx, seatW) * 0.5;
                    double rx = pl.Origin.X + pl.XAxis.X * halfW;
                    double ry = pl.Origin.Y + pl.XAxis.Y * halfW;
                    return SeatLogic.SeatCurve(rx, ry, pl.Origin.Z, pl.XAxis.X, pl.XAxis.Y, pl.YAxis.X, pl.YAxis.Y,
                        halfW, SeatLogic.SeatD(res, idx, seatD));
                }

                // ── cut lines and cut-edge railings along the span boundaries ──
                if (axisMode)
                {
                    // For each enabled tier that has both a front ring and a top ring, both
                    // boundaries (first and second) of every span spec produce one cut line and
                    // one railing that runs from the front ring to the top ring.
                    foreach (var front in frontOf)
                    {
                        // Tiers with no top ring are skipped, because without one the line has no
                        // upper end.
                        if (!TierOn(front.Key) || !topOf.TryGetValue(front.Key, out var top)) continue;
                        for (int si = 0; si < specGeo.Count; si++)
                        {
                            foreach (bool first in new[] { true, false })
                            {
                                var spec = specGeo[si];
                                var span = first ? spec.Item1 : spec.Item2;
                                var dir = first ? spec.Item3 : spec.Item4;
                                // p0 and p1 are the actual boundary positions on the front and top
                                // rings. The railing always uses these, even when the displayed
                                // cut line is moved.
                                Point3d p0 = Cut001Logic.RingAt(front.Value.Item1, front.Value.Item2, BndArc(front.Value, span, dir));
                                Point3d p1 = Cut001Logic.RingAt(top.Item1, top.Item2, BndArc(top, span, dir));
                                // When this boundary has a positive end extension, the drawn cut
                                // line uses the shown span value instead of the real one, while
                                // the railing below stays on the real boundary.
                                if (ExtAt(front.Key, si, first) > SeatLogic.Tol)
                                {
                                    var shown = first ? specShown[si].Item1 : specShown[si].Item2;
                                    cutLines.Add(new LineCurve(
                                        Cut001Logic.RingAt(front.Value.Item1, front.Value.Item2, BndArc(front.Value, shown, dir)),
                                        Cut001Logic.RingAt(top.Item1, top.Item2, BndArc(top, shown, dir))));
                                }
                                else
                                {
                                    cutLines.Add(new LineCurve(p0, p1));
                                }
                                railNew.Add(new LineCurve(p0, p1));
                                railTierNew.Add(front.Key);
                                railKindNew.Add("CUT_EDGE");
                                // Checks, for debug output only, how far the drawn line turns away
                                // from the axis direction in plan: the deviation is the angle
                                // between the unit line direction and `dir`.
                                double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                                double len = Math.Sqrt(dx * dx + dy * dy);
                                if (len > 1e-9 && dir.HasValue)
                                {
                                    // The absolute dot product is capped at 1 before `Acos`, so
                                    // rounding just above 1 cannot give NaN. A line exactly along
                                    // `dir` gives cos = 1 and dev = 0.00deg, and one at right
                                    // angles gives 90.00deg.
                                    double cos = Math.Abs(dx / len * dir.Value.Item1 + dy / len * dir.Value.Item2);
                                    dbg.Add($"CUTLINE tier={front.Key} p0=({SeatLogic.F(p0.X, "0")},{SeatLogic.F(p0.Y, "0")}) p1=({SeatLogic.F(p1.X, "0")},{SeatLogic.F(p1.Y, "0")}) dev={SeatLogic.F(Math.Acos(Math.Min(1.0, cos)) * 180.0 / Math.PI, "0.00")}deg");
                                }
                                else if (len > 1e-9)
                                {
                                    // With no axis direction available the angle can't be
                                    // measured, so the line is only logged as a projection
                                    // fallback.
                                    dbg.Add($"CUTLINE tier={front.Key} (projection fallback — no axis dir)");
                                }
                            }
                        }
                    }
                }

                // The displayed curve-cut line is clipped to the bowl's XY box, and the clipped
                // length is kept in `nCutLineTrim` for the summary. Railings below still use the
                // full, unclipped chain points.
                if (chain != null)
                {
                    var shownPts = ClipPtsToBox(chain.pts, BowlBoxXy(), out double trimmed);
                    if (trimmed > 0.0)
                        dbg.Add("CUTLINE display trimmed to bowl extent — " + SeatLogic.F(trimmed, "0") + " removed from the ends");
                    nCutLineTrim = trimmed;
                    cutLines.Add(new PolylineCurve(shownPts));
                }
                // Curve-edge railings are added only for a real cut (mode not "none") with at
                // least two chain points. Each tier in `curveCutTiers` gets its own copy of the
                // same polyline so that every railing has a tier tag.
                if (chain != null && mode != "none" && chain.pts.Count >= 2 && curveCutTiers.Count > 0)
                {
                    foreach (int tier in curveCutTiers)
                    {
                        railNew.Add(new PolylineCurve(chain.pts));
                        railTierNew.Add(tier);
                        railKindNew.Add("CURVE_EDGE");
                    }
                    dbg.Add($"RAIL curve boundary emitted as CURVE_EDGE ({chain.pts.Count}p) for tiers [{string.Join(",", curveCutTiers)}]");
                }

                // ── kept seats ──
                var planes = new List<Plane>();
                // These lists run in parallel with `planes`: index i of each describes seat i of
                // the output. Kept original seats come first, then fill seats.
                var seatTiers = new List<int>();
                var seatRows = new List<int>();
                var seatPoor = new List<bool>();
                var seatWs = new List<double>();
                var seatDs = new List<double>();
                int nRemoved = 0;
                // Removed seats are counted and their outlines collected for display. Kept seats
                // copy their attributes, and a missing tier falls back to 0 and a missing row to
                // -1.
                for (int si = 0; si < nSeat; si++)
                {
                    if (removed[si])
                    {
                        nRemoved++;
                        removedRects.Add(SeatRect(sr, si));
                    }
                    else
                    {
                        planes.Add(sr.seat_planes[si]);
                        seatTiers.Add(sr.seat_tier.ElementAtOrDefault(si));
                        seatRows.Add(si < sr.seat_row.Count ? sr.seat_row[si] : -1);
                        // A kept seat is marked poor if it already was, or if this cut flagged it
                        // in `poorNew`.
                        seatPoor.Add(sr.seat_poor.ElementAtOrDefault(si) || poorNew[si]);
                        seatWs.Add(SeatLogic.SeatW(sr, si, seatW));
                        seatDs.Add(SeatLogic.SeatD(sr, si, seatD));
                    }
                }
                // Fill seats are appended after the kept seats with the default width and depth
                // and are never marked poor.
                for (int fi = 0; fi < fillPlanes.Count; fi++)
                {
                    planes.Add(fillPlanes[fi]);
                    seatTiers.Add(fillTier.ElementAtOrDefault(fi));
                    seatRows.Add(fillRow.ElementAtOrDefault(fi));
                    seatPoor.Add(false);
                    seatWs.Add(seatW);
                    seatDs.Add(seatD);
                }

                // ── metadata ──
                var meta = new Dictionary<string, object>(sr.metadata) { ["producer_component"] = "STD-CUT-001" };
                bool complete = false;
                if (fpComplete)
                    complete = sr.metadata.TryGetValue("cut001_fp_complete", out var prevComplete) && prevComplete is bool prevFlag ? prevFlag : true;
                meta["cut001_fp_complete"] = complete;

                // Cut records, removed-vomitory counts and curve data build up across chained
                // cuts: earlier values are read from the incoming metadata and this run's values
                // are added after them.
                var records = new List<Contract.CutRecord>();
                if (sr.metadata.TryGetValue("cut_records", out var prevRecords) && prevRecords is List<Contract.CutRecord> prevRecordList)
                    records.AddRange(prevRecordList);
                records.AddRange(newRecords);
                meta["cut_records"] = records;
                int prevVomRemoved = sr.metadata.TryGetValue("cut_vom_removed", out var prevVom) && prevVom is int prevVomN ? prevVomN : 0;
                meta["cut_vom_removed"] = prevVomRemoved + nVomRemoved;

                // `cut_curve_pts`, `cut_curve_removed` and `cut_curve_tiers` are kept aligned by
                // index. The padding below fills missing entries with `Point3d.Unset` and "" so
                // that entry i of each list refers to the same curve.
                var curvePts = new List<List<Point3d>>();
                if (sr.metadata.TryGetValue("cut_curve_pts", out var prevPts) && prevPts is List<List<Point3d>> prevPtsList)
                    curvePts.AddRange(prevPtsList);
                var curveRemoved = new List<Point3d>();
                var curveTiers = new List<string>();
                if (sr.metadata.TryGetValue("cut_curve_removed", out var prevRemoved) && prevRemoved is List<Point3d> prevRemovedList)
                    curveRemoved.AddRange(prevRemovedList);
                if (sr.metadata.TryGetValue("cut_curve_tiers", out var prevTiers) && prevTiers is List<string> prevTierList)
                    curveTiers.AddRange(prevTierList);
                while (curveRemoved.Count < curvePts.Count) curveRemoved.Add(Point3d.Unset);
                while (curveTiers.Count < curvePts.Count) curveTiers.Add("");

                if (chain != null && chain.pts != null && chain.pts.Count >= 2)
                {
                    // This run's curve points are stored as a fresh copy, so later changes to
                    // `chain.pts` do not reach the metadata.
                    curvePts.Add(new List<Point3d>(chain.pts));
                    // probe point a short step off the middle segment, on the removed side
                    Point3d probe = Point3d.Unset;
                    // The search starts at the middle segment. With two points, start = 1 is
                    // pulled back to 0, the only segment. The loop then walks backward past
                    // zero-length segments until it finds one with a direction. If every segment
                    // is degenerate, the probe stays Unset.
                    int start = chain.pts.Count / 2;
                    if (start >= chain.pts.Count - 1) start = chain.pts.Count - 2;
                    for (int ii = start; ii >= 0 && ii < chain.pts.Count - 1; ii--)
                    {
                        Point3d a = chain.pts[ii], b = chain.pts[ii + 1];
                        double tx = b.X - a.X, ty = b.Y - a.Y;
                        double tl = Math.Sqrt(tx * tx + ty * ty);
                        if (tl < 1e-9) continue;
                        tx /= tl;
                        ty /= tl;
                        // When `keepSide` is set, (ty, -tx) is the right-hand normal of the travel
                        // direction; otherwise the left-hand normal is used. This puts the probe
                        // on the side opposite the kept one (the summary prints keepSide as "L").
                        // The probe is placed at Z = 0.
                        double nx = keepSide ? ty : -ty;
                        double ny = keepSide ? -tx : tx;
                        probe = new Point3d((a.X + b.X) * 0.5 + nx * GraceProbeLen, (a.Y + b.Y) * 0.5 + ny * GraceProbeLen, 0.0);
                        break;
                    }
                    curveRemoved.Add(probe);
                    // The tier tag lists the enabled tiers that have front rings, in ascending
                    // order and comma-joined. It is "" when no tier mask was given.
                    curveTiers.Add(tierEnabled != null && tierEnabled.Count > 0
                        ? string.Join(",", frontOf.Keys.Where(TierOn).OrderBy(x => x)) : "");
                }
                // The curve keys are written only when some curve exists, from this run or an
                // earlier one.
                if (curvePts.Count > 0)
                {
                    meta["cut_curve_pts"] = curvePts;
                    meta["cut_curve_removed"] = curveRemoved;
                    meta["cut_curve_tiers"] = curveTiers;
                }
                // Runs on the new metadata after the curve keys are written, and only when this
                // run cut along a curve.
                if (chain != null)
                    CutGraceLogic.RebaseStripsAfterCurveCut(meta, dbg);

                // ── cut ends ──
                var extOfEnd = new Dictionary<Contract.CutEndInfo, double>();
                // Maps each collected cut end to its extension offset, for ends that have one.
                // Those ends are handled later by `ApplyEnds` rather than stored in `cut_ends`.
                foreach (var kv in endCollector)
                {
                    if (extOffOf.TryGetValue(kv.Key, out double ext))
                        extOfEnd[kv.Value] = ext;
                }
                var ends = new List<Contract.CutEndInfo>();
                if (sr.metadata.TryGetValue("cut_ends", out var prevEnds) && prevEnds is List<Contract.CutEndInfo> prevEndList)
                    ends.AddRange(prevEndList);
                // Only ends without an extension join the stored `cut_ends` list, added after any
                // ends from earlier cuts.
                ends.AddRange(endCollector.Values.Where(e2 => !extOfEnd.ContainsKey(e2)));
                if (ends.Count > 0)
                    meta["cut_ends"] = ends;
                if (endCollector.Count > 0)
                    dbg.Add($"ENDS +{endCollector.Count} (rings {endCollector.Values.Sum(e2 => e2.ring_index.Count)}, extend {extOfEnd.Count}) total={ends.Count}");

                // ── railings ──
                var rails = sr.railing_lines.Select(c => c.DuplicateCurve()).ToList();
                var railTiers = new List<int>(sr.railing_tier);
                var railKinds = new List<string>(sr.railing_kind);
                rails.AddRange(railNew);
                railTiers.AddRange(railTierNew);
                railKinds.AddRange(railKindNew);
                WarnUpstreamCutOverlaps(sr, fpNew, fpTierNew, fpInvertNew, "CUT-001", warnings, dbg, ownFpFrom);

                // ── wheelchair units, judged in pairs ──
                var unitsKept = new List<Curve>();
                var unitTiersKept = new List<int>();
                int nUnitRemoved = 0, nUnitCorner = 0;
                var unitsGone = new List<Curve>();
                var unitTiersGone = new List<int>();
                int nUnits = sr.wc_unit_rects?.Count ?? 0;
                // Wheelchair units are taken in consecutive pairs (ka, kb), and both are kept or
                // dropped together. With an odd count the last unit pairs with itself: for 5
                // units, ka = 4 gives kb = 4, and it counts as 1.
                for (int ka = 0; ka < nUnits; ka += 2)
                {
                    int kb = Math.Min(ka + 1, nUnits - 1);
                    // A pair is removed if either rect is judged removed. Otherwise it is removed
                    // if either rect has a removed corner, and that case is also counted in
                    // `nUnitCorner`.
                    bool gone = mode != "none"
                        && (RemovedRect2(sr.wc_unit_tier.ElementAtOrDefault(ka), sr.wc_unit_rects[ka])
                            || (kb != ka && RemovedRect2(sr.wc_unit_tier.ElementAtOrDefault(kb), sr.wc_unit_rects[kb])));
                    if (!gone && mode != "none"
                        && (RemovedRectCorners(sr.wc_unit_tier.ElementAtOrDefault(ka), sr.wc_unit_rects[ka])
                            || (kb != ka && RemovedRectCorners(sr.wc_unit_tier.ElementAtOrDefault(kb), sr.wc_unit_rects[kb]))))
                    {
                        gone = true;
                        nUnitCorner += kb - ka + 1;
                    }
                    if (gone)
                    {
                        nUnitRemoved += kb - ka + 1;
                        for (int ki = ka; ki <= kb; ki++)
                        {
                            unitsGone.Add(sr.wc_unit_rects[ki]);
                            unitTiersGone.Add(sr.wc_unit_tier.ElementAtOrDefault(ki));
                        }
                    }
                    else
                    {
                        for (int ki = ka; ki <= kb; ki++)
                        {
                            // Kept units are duplicated. Removed ones go into `unitsGone` as they
                            // are, since they are only used to find the bands they sit on.
                            unitsKept.Add(sr.wc_unit_rects[ki].DuplicateCurve());
                            unitTiersKept.Add(sr.wc_unit_tier.ElementAtOrDefault(ki));
                        }
                    }
                }

                // ── wheelchair platform bands ──
                var bandsKept = new List<Curve>();
                var bandTiersKept = new List<int>();
                int nBandRemoved = 0, nBandClipped = 0, nBandTrimFail = 0;
                var trimFailWhere = new List<string>();
                // Each platform band is either kept whole, removed, trimmed back to the wheelchair
                // units left on it, or clipped straight on the cut when that trim fails.
                for (int kv = 0; kv < (sr.wc_platform_rects?.Count ?? 0); kv++)
                {
                    int tB = sr.wc_platform_tier.ElementAtOrDefault(kv);
                    Curve band = sr.wc_platform_rects[kv];
                    // With no cut, or on a tier the cut does not cover, the band passes through
                    // unchanged.
                    if (mode == "none" || !TierOn(tB))
                    {
                        bandsKept.Add(band.DuplicateCurve());
                        bandTiersKept.Add(tB);
                        continue;
                    }
                    var bandPts = SeatLogic.PolylinePts(band);
                    // A band that is not a polyline with at least four points cannot be tested
                    // corner by corner, so it is judged as a whole rect instead.
                    if (bandPts == null || bandPts.Count < 4)
                    {
                        if (RemovedRect2(tB, band))
                        {
                            nBandRemoved++;
                        }
                        else
                        {
                            bandsKept.Add(band.DuplicateCurve());
                            bandTiersKept.Add(tB);
                        }
                        continue;
                    }
                    // A closed polyline repeats its first point at the end, so that point is
                    // dropped: a closed rectangle of 5 points gives 4 corners.
                    int nCorner = SeatLogic.IsClosedPts(bandPts) ? bandPts.Count - 1 : bandPts.Count;
                    var loop = bandPts.Take(nCorner).ToList();
                    bool hasFront = frontOf.TryGetValue(tB, out var bandFront);
                    var removedCorners = new List<Point3d>();
                    for (int ci = 0; ci < nCorner; ci++)
                    {
                        Point3d c = bandPts[ci];
                        // A corner counts as removed if it lies on the removed side of the cut
                        // curve, or, in axis mode, if its arc position on the tier's front ring
                        // falls in a removed span. Both tests use `CornerTouchTol`.
                        bool gone = chain != null && RemovedPt(chain, c.X, c.Y, keepSide, endAisle, aisleW, CornerTouchTol);
                        if (!gone && axisMode && hasFront)
                            gone = RemovedArc(tB, c.X, c.Y, FrontArc(tB, bandFront, c.X, c.Y), CornerTouchTol, false);
                        if (gone) removedCorners.Add(c);
                    }
                    int nCornerGone = removedCorners.Count;
                    // Units are matched to this band's loop separately among kept and removed
                    // units. The points of removed units are added to the removed corners that
                    // guide the trim.
                    var keptUnits = UnitsOnBand(loop, tB, unitsKept, unitTiersKept);
                    var goneUnits = UnitsOnBand(loop, tB, unitsGone, unitTiersGone);
                    foreach (var unit in goneUnits)
                        removedCorners.AddRange(unit);
                    // A band with no removed corner and no removed unit is kept whole. A touched
                    // band with no kept unit left on it is dropped.
                    if (nCornerGone == 0 && goneUnits.Count == 0)
                    {
                        bandsKept.Add(band.DuplicateCurve());
                        bandTiersKept.Add(tB);
                    }
                    else if (keptUnits.Count == 0)
                    {
                        nBandRemoved++;
                    }
                    else
                    {
                        // The trim needs the tier's top ring. A missing top ring or a failed trim
                        // both yield null and fall back to clipping on the cut line.
                        var pieces = topOf.TryGetValue(tB, out var bandTop)
                            ? TrimBandToKeptUnits(loop, bandTop, keptUnits, removedCorners) : null;
                        // The field is -1 at removed points and +1 at kept ones, so `ClipByField`
                        // keeps the +1 part of each loop.
                        Func<Point3d, double> field = p =>
                            RemovedPoint2(tB, p.X, p.Y, CornerTouchTol, CornerTouchTol, false) ? -1.0 : 1.0;
                        if (pieces == null)
                        {
                            nBandTrimFail++;
                            // Fallback: the whole band is clipped on the cut line. Up to four
                            // locations are kept for the warning, with tiers shown 1-based. A
                            // result with fewer than 3 points counts as removed.
                            var clipped = CleanLoop(ClipByField(loop, field), CornerTouchTol);
                            if (clipped.Count >= 3)
                            {
                                var box = new BoundingBox(clipped);
                                if (trimFailWhere.Count < 4)
                                    trimFailWhere.Add($"tier {tB + 1} at ({SeatLogic.F(box.Center.X, "0")}, {SeatLogic.F(box.Center.Y, "0")})");
                                // The clipped loop is closed by repeating its first point before
                                // it becomes a polyline.
                                clipped.Add(clipped[0]);
                                bandsKept.Add(new PolylineCurve(clipped));
                                bandTiersKept.Add(tB);
                                nBandClipped++;
                            }
                            else
                            {
                                nBandRemoved++;
                            }
                        }
                        else
                        {
                            int nPieces = 0;
                            foreach (var piece in pieces)
                            {
                                // Each trimmed piece is clipped again by the cut field, and pieces
                                // with fewer than 3 points are skipped. If no piece survives, the
                                // band counts as removed.
                                var clipped = CleanLoop(ClipByField(piece, field), CornerTouchTol);
                                if (clipped.Count < 3) continue;
                                clipped.Add(clipped[0]);
                                bandsKept.Add(new PolylineCurve(clipped));
                                bandTiersKept.Add(tB);
                                nBandClipped++;
                                nPieces++;
                            }
                            if (nPieces == 0) nBandRemoved++;
                        }
                    }
                }
                if (nUnitRemoved + nBandRemoved + nBandClipped > 0)
                    dbg.Add($"WC-CUT: 유닛 제거={nUnitRemoved} 밴드 조각 제거={nBandRemoved} 트림={nBandClipped} 트림 실패={nBandTrimFail} (안전 범위 = 남은 유닛 구간)");
                // The warning lists at most four locations (from `trimFailWhere`) even when more
                // bands failed.
                if (nBandTrimFail > 0)
                    warnings.Add($"{nBandTrimFail} wheelchair platform band(s) could not be trimmed back to the wheelchair spaces left beside the cut"
                        + (trimFailWhere.Count > 0 ? " (" + string.Join("; ", trimFailWhere) + ")" : "")
                        + " - they were cut on the cut line instead, so the platform may run past the last wheelchair space.");

                // ── result ──
                var result = new Contract.SeatResult
                {
                    stand2d = s2Out ?? sr.stand2d,
                    vomitory = sr.vomitory,
                    sections = new List<Contract.StandSection>(sr.sections),
                    axis = sr.axis,
                    seat_planes = planes,
                    seat_tier = seatTiers,
                    seat_row = seatRows,
                    seat_poor = seatPoor,
                    seat_w = seatWs,
                    seat_d = seatDs,
                    vom_rects = vomKept,
                    vom_tier = vomTierKept,
                    vom_shift_mm = vomShiftKept,
                    vom_group = vomGroupKept,
                    vom_st_row = vomStKept,
                    vom_end_row = vomEndKept,
                    vom_edge_kind = vomKindKept,
                    vom_descent = vomDescKept,
                    aisle_steps = stepKept,
                    aisle_step_tier = stepTierKept,
                    aisle_step_row = stepRowKept,
                    aisle_step_sub = stepSubKept,
                    aisle_step_n = stepNKept,
                    aisle_axes = axesKept,
                    metadata = meta,
                    railing_lines = rails,
                    railing_tier = railTiers,
                    railing_kind = railKinds,
                    cut_footprints = sr.cut_footprints.Select(c => c.DuplicateCurve()).Concat(fpNew).ToList(),
                    cut_fp_tier = sr.cut_fp_tier.Concat(fpTierNew).ToList(),
                    cut_fp_row_to = sr.cut_fp_row_to.Concat(fpRowToNew).ToList(),
                    cut_fp_kind = sr.cut_fp_kind.Concat(fpKindNew).ToList(),
                    cut_fp_invert = sr.cut_fp_invert.Concat(fpInvertNew).ToList(),
                    cut_fp_split = SeatLogic.FpSplitAligned(sr).Concat(fpSplitNew).ToList(),
                    wc_platform_rects = bandsKept,
                    wc_platform_tier = bandTiersKept,
                    wc_unit_rects = unitsKept,
                    wc_unit_tier = unitTiersKept
                };

                // Extended cut ends are applied to the finished result, so it must exist first.
                // This needs a new stand outline (`s2Out`) and at least one end with an extension,
                // and each end gets its offset from `extOfEnd` with the kind "EXTEND".
                if (extOfEnd.Count > 0 && s2Out is not null)
                {
                    var extEnds = endCollector.Values.Where(extOfEnd.ContainsKey).ToList();
                    CutGraceLogic.GraceStats stats = CutGraceLogic.ApplyEnds(result, extEnds, null,
                        e2 => extOfEnd[e2], _ => "EXTEND", warnings, dbg, sr, "Cut End Mode");
                    graceSum = $"extend ends={stats.nExposed}/{extEnds.Count}" + stats.Tail();
                    dbg.Add("GRACE " + graceSum + " | " + stats.perf);
                }
                // Record text covers only this run's records, not the ones carried forward from
                // earlier cuts.
                foreach (var rec in newRecords)
                    recordsText.Add(rec.ToString());

                // Seat curves are rebuilt from the result, so they include fill seats and use each
                // seat's stored width and depth.
                var seatCurves = new List<Curve>(result.seat_planes.Count);
                for (int si = 0; si < result.seat_planes.Count; si++)
                    seatCurves.Add(SeatRect(result, si));
                var vomCurves = result.vom_rects.Select(v => v.DuplicateCurve()).ToList();
                var stepCurves = result.aisle_steps.Select(v => v.DuplicateCurve()).ToList();

                // ── warnings ──
                int nTotalRemoved = nRemoved + nVomRemoved + nStepRemoved + nAxisRemoved + nRingClipped + nUnitRemoved + nBandRemoved + nBandClipped;
                if (mode != "none" && nTotalRemoved == 0)
                    warnings.Add("The cut removed nothing - check the axis span numbers, Keep Span, or Tier Enabled.");
                // Hints that the kept side may be wrong when more than twice as many seats were
                // removed as kept: for example, 100 kept and 250 removed gives 200 < 250, so the
                // hint appears.
                if (mode == "CURVE" && nRemoved > 0 && planes.Count * 2 < nRemoved)
                    warnings.Add($"[HINT] the curve cut removed {nRemoved} seats and kept {planes.Count} - if the wrong side survived, toggle Keep Side.");
                if (nVomStraddle > 0)
                    warnings.Add($"[HINT] the cut line runs through {nVomStraddle} vomitory(ies), so they were dropped whole - a vomitory is never cut in half, and those exits are gone."
                        + (nFillVoms > 0
                            ? $" The aisles around {nFillVoms} of them were rebuilt: the side aisles ({nStepVomOrphan} cell(s)) gave way to one aisle on the vomitory centerline ({nFillCells} cell(s)), and {nFillSeats} seat(s) filled the space that freed up."
                            : "")
                        + " If you need an exit there, place it with the Custom Seat vomitory input so it sits clear of the cut.");
                if (nVomCustomStraddle > 0)
                {
                    var parts = new List<string>();
                    if (nVomCustomClipped > 0)
                        parts.Add($"{nVomCustomClipped} trimmed to the cut line ({nVomClipPieces} piece(s)"
                            + (nVomClipApprox > 0 ? $", {nVomClipApprox} corner(s) squared off by up to {Contract.Units.Fmt(vomClipApproxMax)}" : "")
                            + ")");
                    if (nVomGoneWhole > 0)
                        parts.Add($"{nVomGoneWhole} removed whole - only a closed cut curve trims a vomitory");
                    if (nVomGoneEmpty > 0)
                        parts.Add($"{nVomGoneEmpty} with nothing left on the kept side, so {(nVomGoneEmpty == 1 ? "it is" : "they are")} gone");
                    if (nVomGoneFail > 0)
                        parts.Add($"{nVomGoneFail} could not be trimmed, so {(nVomGoneFail == 1 ? "it was" : "they were")} removed whole");
                    // Joins the parts in English list form: one part on its own, and three parts
                    // as "a, b and c".
                    string joined = parts.Count <= 1
                        ? string.Join("", parts)
                        : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
                    warnings.Add($"[HINT] the cut line runs through {nVomCustomStraddle} custom vomitory rectangle(s)"
                        + (joined.Length > 0 ? ": " + joined : "")
                        + ". A trimmed vomitory stops at the cut face and nothing is rebuilt beyond it - move it with the Custom Seat vomitory input if it should stay whole.");
                }
                if (vomClipDiag.Count > 0)
                    dbg.Add($"VOMCLIP custom={nVomCustomClipped}/{nVomCustomStraddle} pieces={nVomClipPieces} approx={nVomClipApprox}(max {vomClipApproxMax:F0}) | {string.Join(" ; ", vomClipDiag)}");
                if (nVomKeptStraddle > 0)
                    warnings.Add($"[HINT] {nVomKeptStraddle} vomitory(ies) straddle the cut line but were kept whole, so they stick out past the cut face - a vomitory is judged by its center, not trimmed. Move them with the Custom Seat vomitory input, or narrow Vom Widths, so the exit sits clear of the cut.");
                // Warns only when the curve missed every tread ring it was tested against.
                if (chain != null && nCurveRingHit == 0 && nCurveRingMiss > 0)
                    warnings.Add("Cut Curve does not cross any tread ring - it may be off the bowl or too short.");
                // Only for an open curve that crossed some rings but left others in mixed state,
                // which suggests the curve ends inside the bowl.
                if (chain != null && cutCurve is not null && !cutCurve.IsClosed && nMissMixed > 0 && nCurveRingHit > 0)
                    warnings.Add($"[HINT] the cut curve ends inside the bowl, so {nMissMixed} tread ring(s) it does not reach were left whole"
                        + " while seats on them were still filtered - extend the curve past the outermost ring if you meant to cut every tier.");
                if (tierAxisClipFail.Count > 0)
                    warnings.Add("tier " + string.Join(",", tierAxisClipFail.Select(x => x + 1))
                        + " - the span boundary could not clip the tread rings, so seats were removed but those rings stay whole.");
                if (nTinyDropped > 0)
                    warnings.Add($"{nTinyDropped} kept ring piece(s) shorter than one row were removed - too small to seat, so those rows end at the cut.");
                if (nFpFail > 0)
                    warnings.Add($"{nFpFail} cut footprint(s) could not be built, so Stand 3D Plus falls back to a rough prism - the 3D cut face may not match the plan.");

                // ── timings and summary ──
                msOut = sw.ElapsedMilliseconds;
                // The curve-stage time is split into conversion, extension and the remainder
                // labelled cancut. The remainder is clamped at 0 so rounding between the stamps
                // cannot print a negative number.
                string perf = $"perf_ms: cache={msCache} axes={msAxes}(resolve={tA1} curve={tA2 - tA1}[conv={tConv}({chainHow}) ext={tExt} cancut={Math.Max(0L, tA2 - tA1 - tConv - tExt)}] spans={tA3 - tA2} fp={msAxes - tA3}) seats={msSeats} judge={msJudge} rects={msRects} rings={msRings} out={msOut} total={swAll.ElapsedMilliseconds}";
                dbg.Add(perf);

                // The summary has fixed slots that are concatenated in order. Slots that don't
                // apply are "", so the line only shows sections relevant to this mode.
                var summary = new string[20];
                summary[0] = "CUT-001: mode=";
                summary[1] = mode;
                summary[2] = " axis=";
                summary[3] = axisSrc;
                summary[4] = mode == "AND" ? " combine=" + combine : "";
                // In axis mode this lists every span spec as from→to, labelled keep or cut
                // depending on `keepSpan`.
                summary[5] = axisMode
                    ? $" {(keepSpan ? "keep" : "cut")}=[{string.Join(",", axisSpecs.Select(s2 => $"{s2.Item1}→{s2.Item2}"))}]"
                    : "";
                summary[6] = axisMode && anyOff
                    ? " end_offsets=[" + string.Join(",", axisOffs.Select(o => SeatLogic.F(o.Item1, "0") + "/" + SeatLogic.F(o.Item2, "0"))) + "] end_mode=" + endMode
                    : "";
                summary[7] = chain != null ? " keep_side=" + (keepSide ? "L" : "R") + " end_aisle=" + (endAisle ? "on" : "off") : "";
                summary[8] = tierEnabled != null && tierEnabled.Count > 0
                    ? " tiers=[" + string.Join(",", tierEnabled.Select(b => b ? "1" : "0")) + "]"
                    : "";
                summary[9] = $" | seats kept={planes.Count} removed={nRemoved}{(nSeatCorner > 0 ? $"(corner {nSeatCorner})" : "")} | vom kept={vomKept.Count} removed={nVomRemoved}{(nVomCustomClipped > 0 ? $"(clipped {nVomCustomClipped}→{nVomClipPieces})" : "")}";
                summary[10] = $" | aisle cells kept={stepKept.Count} removed={nStepRemoved}{(nStepTopN > 0 ? $"(top_n {nStepTopN})" : "")}";
                summary[11] = $" | WC units kept={unitsKept.Count} removed={nUnitRemoved}{(nUnitCorner > 0 ? $"(corner {nUnitCorner})" : "")} bands kept={bandsKept.Count} removed={nBandRemoved} clipped={nBandClipped}{(nBandTrimFail > 0 ? $"(trim failed {nBandTrimFail})" : "")}";
                summary[12] = $" | axes kept={axesKept.Count} removed={nAxisRemoved} | ring clips={nRingClipped} (tiers {nTierClipped}) records={newRecords.Count} (total {records.Count}) ends=+{endCollector.Count}";
                summary[13] = $" | fp={fpNew.Count} complete={(fpComplete ? "T" : "F")}";
                summary[14] = $" | railings={rails.Count} (new {railNew.Count})";
                summary[15] = nCutLineTrim > 0.0 ? " | cutline_trim=" + SeatLogic.F(nCutLineTrim, "0") : "";
                summary[16] = graceSum.Length > 0 ? " | " + graceSum : "";
                summary[17] = nExtEndSkip > 0 ? $" | extend_skip={nExtEndSkip}" : "";
                summary[18] = $" | poor new={nPoorNew} (seat_min={seatMin} seat_width={SeatLogic.F(seatW, "0")} aisle_width={SeatLogic.F(aisleW, "0")})";
                // The failure section appears only when at least one failure counter is nonzero.
                // Location lists are capped at eight entries each.
                summary[19] = nFpFail + tierAxisClipFail.Count + nCurveRingMiss + nCurveMultiKept + nRowAllRemoved + nFragOut > 0
                    ? $" | fail fp={nFpFail} axis_clip_tiers={tierAxisClipFail.Count} frag_out={nFragOut} ring_miss={nCurveRingMiss}"
                      + (nCurveRingMiss > 0
                          ? $"(dropped={nMissRemovedSide} keepside={nMissKeepSide} mixed={nMissMixed} outside={nMissOutside}"
                            + (missRemovedWhere.Count > 0 ? " @" + string.Join(",", missRemovedWhere.Take(8)) : "")
                            + ")"
                          : "")
                      + $" multi_kept={nCurveMultiKept} rows_removed={nRowAllRemoved}"
                      + (rowsRemovedWhere.Count > 0 ? "@" + string.Join(",", rowsRemovedWhere.Take(8)) : "")
                    : "";
                string info = string.Concat(summary);

                // The tuple order must match the declared return type above, since callers unpack
                // it by position.
                return (result, cutLines, axisPts, axisInfo, recordsText, removedRects, warnings,
                    info, dbg, seatCurves, vomCurves, stepCurves, perf);
            }
        }
    }
}
