/*
 * Entrance openings are cut through a seating layout: tread rings are split where they enter an
 * opening, and the seats, voms, aisle cells, WC units and WC platforms whose test points fall in
 * one are removed. RunCut002Multi builds opening outlines, per enabled tier, from pairs of
 * resolved axes (SPAN or VOM) and from closed cut curves that split at least one tread ring. Each
 * element is tested against the outlines of its own tier. The result is a shallow copy whose
 * filtered lists are new lists, and the outlines and their edges are appended to its footprint and
 * railing lists. Axis openings in EXTEND mode with a positive offset also produce end records,
 * which are passed to CutGraceLogic.ApplyEnds last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// Opening Cut: local entrance openings through a seating layout, between two axes over the
    /// first rows of a tier (SPAN, or a VOM rectangle at the span's middle) or under a closed
    /// curve. Only what an opening covers is removed; its edges become OPENING_EDGE railing lines.
    /// </summary>
    public static class Cut002Logic
    {
        /// <summary>
        /// Splits ring pieces where they cross a footprint, keeping the runs outside it (inside it
        /// with keepInside). A piece left whole is handed back as the same object.
        /// </summary>
        public static List<List<Point3d>> SplitByFootprint(List<List<Point3d>> pieces, Func<double, double, bool> inside, bool keepInside)
        {
            // Segments are probed every step, so a footprint that a long segment crosses between
            // two vertices is still found.
            double step = Units.L(100);
            // Collects the output runs, plus every piece passed through unchanged.
            var res = new List<List<Point3d>>();
            foreach (var pc in pieces)
            {
                // Null or single-point pieces are passed through as they are, whatever the
                // footprint says.
                if (pc == null || pc.Count < 2) { res.Add(pc); continue; }
                // With keepInside false, K is true for points outside the footprint, so those are
                // the ones kept.
                bool K(Point3d p) => inside(p.X, p.Y) == keepInside;
                // The footprint edge between a kept and a dropped point, found by halving.
                Point3d Edge(Point3d a, Point3d b, bool aKeep)
                {
                    double lo = 0, hi = 1;
                    // Forty halvings shrink the bracket to 2^-40 of the probe interval; lo always
                    // stays on a's side of the edge.
                    for (int it = 0; it < 40; it++) { double m = (lo + hi) * 0.5; if (K(a + (b - a) * m) == aKeep) lo = m; else hi = m; }
                    return a + (b - a) * ((lo + hi) * 0.5);
                }
                var runs = new List<List<Point3d>>();
                // k0 is the first point's state, ks the state of the last probe, and cut records
                // whether any change of state was seen.
                bool k0 = K(pc[0]), ks = k0, cut = false;
                // cur is the run being built; it is null while the walk is on the dropped side.
                var cur = k0 ? new List<Point3d> { pc[0] } : null;
                for (int i = 1; i < pc.Count; i++)
                {
                    Point3d a = pc[i - 1], b = pc[i], s = a;
                    // A segment 2.5 steps long gives n = 3 probes, at 1/3, 2/3 and b; a
                    // zero-length segment still gets one probe.
                    int n = Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / step));
                    for (int j = 1; j <= n; j++)
                    {
                        // The last probe is b itself, so a run ends exactly on the vertex rather
                        // than on an interpolated copy.
                        var q = j == n ? b : a + (b - a) * ((double)j / n);
                        bool kq = K(q);
                        if (kq != ks)
                        {
                            cut = true;
                            var x = Edge(s, q, ks);
                            // Leaving the kept side closes the run at the edge point; entering it
                            // starts a new run at that point.
                            if (ks) { cur.Add(x); runs.Add(cur); cur = null; } else cur = new List<Point3d> { x };
                        }
                        // Edge bisects only between neighbouring probes, at most one step apart,
                        // so it finds the crossing nearest the probe.
                        s = q; ks = kq;
                    }
                    // Only the segment's end vertex is added, never the intermediate probes, so a
                    // kept run holds the original vertices plus edge points.
                    if (ks) cur.Add(b);
                }
                if (cur != null) runs.Add(cur);
                // With no change of state the piece is either kept as the same object, which
                // callers detect with ReferenceEquals, or dropped whole.
                if (!cut) { if (k0) res.Add(pc); continue; }
                // On a closed piece the run through the seam is one run.
                if (SeatLogic.IsClosedPts(pc) && k0 && ks && runs.Count > 1)
                {
                    var last = runs[runs.Count - 1]; runs.RemoveAt(runs.Count - 1);
                    // runs[0] starts at pc[0], which the closed piece repeats as its last point,
                    // so Skip(1) keeps the seam point from appearing twice.
                    last.AddRange(runs[0].Skip(1)); runs[0] = last;
                }
                res.AddRange(runs.Where(r => r.Count >= 2));
            }
            return res;
        }

        /// <summary>
        /// fromIn, toIn, rowsIn, typesIn, widthsIn and offsetsIn are read per opening. Modes are
        /// compared upper-cased, with null combine taken as BOTH and null end mode as EXTEND.
        /// </summary>
        public static (SeatResult SeatResult, List<Curve> RailingLines, List<Curve> OpeningRects, List<Point3d> AxisPts, List<string> AxisInfo,
            List<string> Records, List<Curve> RemovedRects, List<string> Warnings, string Info, List<string> Debug,
            List<Curve> SeatRects, List<Curve> VomRects, List<Curve> Aisles, string Perf) RunCut002Multi(
            SeatResult sr, List<Curve> cutCurves, List<int> fromIn, List<int> toIn, List<int> rowsIn, List<bool> tierEnabled,
            List<string> typesIn, List<double> widthsIn, string combineIn, double minDepth, List<double> offsetsIn, string endModeIn)
        {
            // Timed from the start, so the Perf string covers every stage, including ApplyEnds.
            var swAll = Stopwatch.StartNew();
            var warnings = new List<string>(); var dbg = new List<string> { "STAGE=cut002" };
            var rails = new List<Curve>(); var openings = new List<Curve>(); var removedRects = new List<Curve>();
            var records = new List<string>();
            var axisPts = new List<Point3d>(); var axisInfo = new List<string>();
            if (sr == null)
            {
                warnings.Add("Seat Result missing — no output.");
                // With no Seat Result, an empty SeatResult and empty lists are returned with a
                // warning.
                return (new SeatResult(), rails, openings, axisPts, axisInfo, records, removedRects, warnings, "CUT-002: no input", dbg,
                    new List<Curve>(), new List<Curve>(), new List<Curve>(), "perf_ms: n/a");
            }
            string combine = (combineIn ?? "BOTH").Trim().ToUpperInvariant(), endMode = (endModeIn ?? "EXTEND").Trim().ToUpperInvariant();
            // A missing or empty list enables every tier; a tier index past the list uses the last
            // entry, and a negative one uses the first.
            bool TierOn(int ti) => tierEnabled == null || tierEnabled.Count == 0 || tierEnabled[Math.Max(0, Math.Min(ti, tierEnabled.Count - 1))];
            // Shorter lists repeat their last value, so a one-element width list applies to every
            // opening; an empty or null list gives the default.
            T At<T>(List<T> l, int i, T dflt) => l != null && l.Count > 0 ? l[Math.Min(i, l.Count - 1)] : dflt;
            // Only tiers with a front ring and at least one more ring take part.
            var tiers = (sr.stand2d?.tiers ?? new List<Stand2DTier>()).Where(t => t != null && t.seat_curves.Count >= 2).ToList();
            // Tier indices must be distinct here, since ToDictionary rejects duplicate keys.
            var ringsOf = tiers.ToDictionary(t => t.tier_index, t => t.seat_curves.Select(SeatLogic.PolylinePts).ToList());
            var frontOf = new Dictionary<int, (List<Point3d>, double[], double, bool)>();
            foreach (var kv in ringsOf.Where(kv => kv.Value[0] != null && kv.Value[0].Count >= 2))
            {
                var (cum, total) = Cut001Logic.BuildCum(kv.Value[0]);
                // A tier whose front ring cannot be read gets no entry, and axis openings skip it.
                frontOf[kv.Key] = (kv.Value[0], cum, total, SeatLogic.IsClosedPts(kv.Value[0]));
            }
            // Footprints: tier, closed outline, last row removed (-1 = every row), the side lines and
            // the back edge that become railing lines.
            var fps = new List<(int tier, List<Point3d> fp, int rowTo, List<Curve> edges)>();
            // endOff keeps each end record's offset, which the ApplyEnds callback reads back.
            var ends = new List<CutEndInfo>(); var endOff = new Dictionary<CutEndInfo, double>();

            // The opening count is the longer of the two axis lists; the shorter one repeats its
            // last index through At.
            int nAxis = Math.Max(fromIn?.Count ?? 0, toIn?.Count ?? 0);
            if (nAxis > 0 && combine == "CURVE_ONLY") warnings.Add("[HINT] Cut Combine Mode is Curve only - the axis openings are ignored.");
            else if (nAxis > 0)
            {
                var ax = Cut001Logic.ResolveAxes(sr, frontOf, dbg);
                axisPts.AddRange(ax.markers); axisInfo.AddRange(ax.info);
                for (int i = 0; i < nAxis; i++)
                {
                    int f = At(fromIn, i, -1), t = At(toIn, i, -1);
                    // Both indices must name a resolved anchor; -1, the At default, always fails
                    // this test.
                    if (f < 0 || t < 0 || f >= ax.anchors.Count || t >= ax.anchors.Count)
                    { warnings.Add($"opening[{i}] axis index out of range 0..{ax.anchors.Count - 1} (from={f} to={t}) — skipped."); continue; }
                    if (f == t) { warnings.Add($"opening[{i}] from == to — skipped."); continue; }
                    // Ordered so that f < t, which the records and the back-edge direction rely
                    // on.
                    if (f > t) (f, t) = (t, f);
                    string type = At(typesIn, i, "SPAN")?.Trim().ToUpperInvariant() ?? "SPAN";
                    // Offsets are read only for SPAN; VOM openings always use 0.
                    double w = At(widthsIn, i, Units.Norm(1200, 48)), off = type == "SPAN" ? At(offsetsIn, i, 0.0) : 0;
                    // Rows 0, the default, opens every tread.
                    int rowsN = At(rowsIn, i, 0) is var rn && rn != 0 ? rn : int.MaxValue;
                    foreach (var tier in tiers.Where(x => TierOn(x.tier_index) && frontOf.ContainsKey(x.tier_index)))
                    {
                        var rings = ringsOf[tier.tier_index];
                        if (rings.Any(r => r == null || r.Count < 2)) { warnings.Add($"tier {tier.tier_index + 1}: a row curve could not be read - opening[{i}] skipped there."); continue; }
                        // With 5 rings (4 treads), Rows 4 or the default gives a through opening
                        // whose back is ring 4, while Rows 2 stops at ring 2.
                        bool through = rowsN >= rings.Count - 1;
                        // A negative Rows value is raised to ring 1, the back of the first tread.
                        var back = rings[through ? rings.Count - 1 : Math.Max(1, rowsN)];
                        var (fCum, _) = Cut001Logic.BuildCum(rings[0]); var (bCum, _) = Cut001Logic.BuildCum(back);
                        // A long reach lets the side lines meet rings far from the axis point.
                        double ext = Units.L(100000);
                        // A side line: through the axis point along the axis, run from the front ring to the back.
                        (Point3d p, Vector3d d) Side(int k)
                        {
                            var p = new Point3d(ax.anchors[k].Item1, ax.anchors[k].Item2, 0);
                            var q = Cut001Logic.RingAt(back, bCum, Cut001Logic.ArcPos(back, bCum, p.X, p.Y).Arc) - p; q.Z = 0;
                            // With no direction given for the axis, the line aims at the back
                            // ring's nearest point; either way it is turned to point toward the
                            // back.
                            var d = ax.dirs[k] is { } dk ? new Vector3d(dk.Item1, dk.Item2, 0) : q;
                            d.Unitize(); if (d * q < 0) d = -d;
                            return (p, d);
                        }
                        var (pa, da) = Side(f); var (pb, db) = Side(t);
                        var nA = new Vector3d(-da.Y, da.X, 0); if (nA * (pb - pa) < 0) nA = -nA;
                        // Each normal points across the opening toward the other side line, so a
                        // positive offset moves both sides inward.
                        var nB = new Vector3d(-db.Y, db.X, 0); if (nB * (pa - pb) < 0) nB = -nB;
                        if (type == "VOM")
                        {
                            var dm = da + db; dm.Unitize();
                            var c = (pa + pb) * 0.5; var h = Cut001Logic.LineRingHit(rings[0], fCum, c.X, c.Y, dm.X, dm.Y, ext);
                            if (h != null) c = Cut001Logic.RingAt(rings[0], fCum, h.Value.Arc);
                            var tn = new Vector3d(-dm.Y, dm.X, 0);
                            (pa, da, pb, db) = (c - tn * (w * 0.5), dm, c + tn * (w * 0.5), dm);
                            // pa lies at -tn and pb at +tn, so tn points inward from side a and
                            // -tn inward from side b.
                            nA = tn; nB = -tn;
                        }
                        // SPAN offsets narrow the opening; EXTEND cuts a + offset on the axis and carries the treads on.
                        bool carry = endMode == "EXTEND" && off > SeatLogic.Tol;
                        // Without carry, the sides are moved by the offset along their inward
                        // normals; a negative offset widens the opening.
                        if (!carry && Math.Abs(off) > SeatLogic.Tol) { pa += nA * off; pb += nB * off; }
                        var ha = Cut001Logic.LineRingHit(rings[0], fCum, pa.X, pa.Y, da.X, da.Y, ext); var hb = Cut001Logic.LineRingHit(rings[0], fCum, pb.X, pb.Y, db.X, db.Y, ext);
                        var ka = Cut001Logic.LineRingHit(back, bCum, pa.X, pa.Y, da.X, da.Y, ext); var kb = Cut001Logic.LineRingHit(back, bCum, pb.X, pb.Y, db.X, db.Y, ext);
                        // All four front and back hits are needed to close the outline.
                        if (ha == null || hb == null || ka == null || kb == null) { warnings.Add($"tier {tier.tier_index + 1}: opening[{i}] side lines miss the rows - skipped there."); continue; }
                        Point3d fa = Cut001Logic.RingAt(rings[0], fCum, ha.Value.Arc), fb = Cut001Logic.RingAt(rings[0], fCum, hb.Value.Arc);
                        Point3d ba = Cut001Logic.RingAt(back, bCum, ka.Value.Arc), bb = Cut001Logic.RingAt(back, bCum, kb.Value.Arc);
                        // The back edge runs from side f to side t past the axes between them, never
                        // past axis 0 (a VOM rectangle: the short way between its sides).
                        double bTot = bCum[back.Count - 1], a0 = ka.Value.Arc, a1 = kb.Value.Arc;
                        bool closed = SeatLogic.IsClosedPts(back);
                        // On a closed ring len is the forward arc from a0 to a1, wrapped into
                        // 0..bTot; for example bTot 100, a0 90 and a1 10 give len 20.
                        double len = closed ? ((a1 - a0) % bTot + bTot) % bTot : a1 - a0;
                        bool rev = closed ? type == "VOM" ? len > bTot * 0.5
                            : !Cut001Logic.SameDir(ax.anchors.Select(q => Cut001Logic.ArcPos(back, bCum, q.Item1, q.Item2).Arc).ToList(), bTot, true) : len < 0;
                        // The reversed case walks forward from a1 for the rest of the ring, which
                        // ends at a0, and is then flipped so the back edge still runs from side f
                        // to side t.
                        var bk = rev ? Cut001Logic.BuildArcPiece(back, bCum, bTot, closed, a1, a1 + (closed ? bTot - len : -len))
                                     : Cut001Logic.BuildArcPiece(back, bCum, bTot, closed, a0, a0 + len);
                        if (rev) bk.Reverse();
                        // The front edge is a chord pushed toward the field, so ring 0 lies inside;
                        // a through opening pushes its back edge out past the last ring too.
                        double m = Units.L(100);
                        // Outline order is the front of side a, the back edge, then the front of
                        // side b, and it closes implicitly; the front points are pulled back by m
                        // along their sides.
                        var fp = new List<Point3d> { fa - da * m };
                        var mid = (fa + fb) * 0.5;
                        // For a through opening each back point is pushed m further out from the
                        // front midpoint.
                        foreach (var p in bk) { var v = p - mid; v.Z = 0; v.Unitize(); fp.Add(through ? p + v * m : p); }
                        fp.Add(fb - db * m);
                        var edges = new List<Curve> { new LineCurve(fa, ba), new LineCurve(fb, bb) };
                        // A through opening gets no back railing, since its back is the outer
                        // ring.
                        if (!through) edges.Add(new PolylineCurve(bk));
                        // rowTo -1 means every row; otherwise it is the last tread inside the
                        // opening, one before the back ring.
                        fps.Add((tier.tier_index, fp, through ? -1 : rowsN - 1, edges));
                        // The segment range is taken from the front ring hits, with the smaller
                        // index first.
                        records.Add(new CutRecord { tier_index = tier.tier_index, kind = "OPENING", seg_from = Math.Min(ha.Value.Seg, hb.Value.Seg),
                            seg_to = Math.Max(ha.Value.Seg, hb.Value.Seg), row_from = 0, row_to = through ? rings.Count - 2 : rowsN - 1 }.ToString());
                        if (carry)
                            foreach (var (p, d, n, k) in new[] { (pa, da, nA, f), (pb, db, nB, t) })
                            {
                                // End records use the side lines before any offset is applied,
                                // because carry skips the shift.
                                var e = new CutEndInfo { tier_index = tier.tier_index, axis_index = k, kind = "OPENING", ax = p.X, ay = p.Y, dx = d.X, dy = d.Y };
                                // Collects the side line's hit on each ring it crosses, up to the
                                // back ring.
                                for (int r = 0; r < (through ? rings.Count : rowsN); r++)
                                {
                                    var (rc, _) = Cut001Logic.BuildCum(rings[r]);
                                    var hr = Cut001Logic.LineRingHit(rings[r], rc, p.X, p.Y, d.X, d.Y, ext);
                                    if (hr != null) { e.ring_index.Add(r); e.end_points.Add(Cut001Logic.RingAt(rings[r], rc, hr.Value.Arc)); }
                                }
                                // rx, ry: a point just past the first ring's end, into the opening.
                                if (e.end_points.Count > 0) (e.rx, e.ry) = (e.end_points[0].X + n.X, e.end_points[0].Y + n.Y);
                                // Opening ends are collected here but handled only after the
                                // footprints are stored.
                                ends.Add(e); endOff[e] = off;
                            }
                    }
                }
            }

            var curves = cutCurves?.Where(c => c != null).ToList() ?? new List<Curve>();
            if (curves.Count > 0 && combine == "AXIS_ONLY") warnings.Add("[HINT] Cut Combine Mode is Axis only - the wired Cut Curve is ignored.");
            else
                for (int i = 0; i < curves.Count; i++)
                {
                    var pts = SeatLogic.PolylinePts(curves[i]);
                    // Closed curves that are not polylines are approximated, with one-degree angle
                    // tolerance.
                    if (pts == null && curves[i].IsClosed) pts = curves[i].ToPolyline(SeatLogic.Tol, Math.PI / 180.0, Units.L(1), 0.0)?.ToPolyline()?.ToList();
                    // A closed polyline needs at least four points, a triangle plus its repeated
                    // start.
                    if (!curves[i].IsClosed || pts == null || pts.Count < 4) { warnings.Add($"Cut Curve {i} is not a closed curve - ignored."); continue; }
                    int hit = 0;
                    foreach (var tier in tiers.Where(x => TierOn(x.tier_index)))
                    {
                        // The rows it opens: those whose tread ring it splits (the back ring counts for
                        // the last row).
                        var r0 = ringsOf[tier.tier_index];
                        var open = Enumerable.Range(0, r0.Count).Where(r => r0[r] != null
                            && SplitByFootprint(new List<List<Point3d>> { r0[r] }, (x, y) => Cut001Logic.PointInPolyXy(pts, x, y), false) is var sp && !(sp.Count == 1 && ReferenceEquals(sp[0], r0[r]))).ToList();
                        if (open.Count == 0) continue;
                        // A curve footprint covers every row, and the whole curve becomes its
                        // railing.
                        fps.Add((tier.tier_index, pts, -1, new List<Curve> { new PolylineCurve(pts) }));
                        // Rows are clamped to r0.Count - 2, the last tread, because the back ring
                        // belongs to the last row.
                        records.Add(new CutRecord { tier_index = tier.tier_index, kind = "OPENING", seg_from = -1, seg_to = -1, row_from = Math.Min(open.Min(), r0.Count - 2), row_to = Math.Min(open.Max(), r0.Count - 2) }.ToString());
                        hit++;
                    }
                    if (hit == 0) warnings.Add($"Cut Curve {i} does not cover any tread of an enabled tier - it may be off the bowl. The curve was ignored; nothing was removed by it.");
                }

            // ---- remove what lies inside the footprints ----
            bool Inside(int ti, double x, double y, bool rowCap, int row) =>
                fps.Any(o => o.tier == ti && (!rowCap || o.rowTo < 0 || row <= o.rowTo) && Cut001Logic.PointInPolyXy(o.fp, x, y));
            double seatW = Cut001Logic.MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault), seatD = Cut001Logic.MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault);
            Curve SeatRect(SeatResult s, int i)
            {
                var pl = s.seat_planes[i]; double hw = SeatLogic.SeatW(s, i, seatW) * 0.5;
                var o = pl.Origin + pl.XAxis * hw;
                return SeatLogic.SeatCurve(o.X, o.Y, o.Z, pl.XAxis.X, pl.XAxis.Y, pl.YAxis.X, pl.YAxis.Y, hw, SeatLogic.SeatD(s, i, seatD));
            }
            // A null rectangle is never removed; an element with no tier entry is treated as tier
            // 0.
            bool[] Gone(List<Curve> rects, List<int> tierOf) => rects.Select((c, i) =>
            {
                var (x, y) = c == null ? (double.NaN, double.NaN) : Cut001Logic.RectCenter(c);
                return c != null && Inside(tierOf.ElementAtOrDefault(i), x, y, false, 0);
            }).ToArray();
            // A seat goes when its centre, or (with Min Tread Depth) the tread that far behind its
            // front edge, lies in an opening.
            var seatGone = sr.seat_planes.Select((pl, i) =>
            {
                double hw = SeatLogic.SeatW(sr, i, seatW) * 0.5, d = SeatLogic.SeatD(sr, i, seatD);
                int ti = sr.seat_tier.ElementAtOrDefault(i), row = sr.seat_row.ElementAtOrDefault(i);
                // c is the seat centre; e is the point minDepth behind the front edge, both on the
                // seat's middle line.
                var c = pl.Origin + pl.XAxis * hw + pl.YAxis * (d * 0.5); var e = pl.Origin + pl.XAxis * hw + pl.YAxis * minDepth;
                return Inside(ti, c.X, c.Y, false, row) || minDepth > 0 && Inside(ti, e.X, e.Y, false, row);
            }).ToArray();
            // Rectangles are built from the input seats before they are filtered out.
            for (int i = 0; i < seatGone.Length; i++) if (seatGone[i]) removedRects.Add(SeatRect(sr, i));
            var vomGone = Gone(sr.vom_rects, sr.vom_tier); var stepGone = Gone(sr.aisle_steps, sr.aisle_step_tier);
            var wcGone = Gone(sr.wc_unit_rects, sr.wc_unit_tier); var platGone = Gone(sr.wc_platform_rects, sr.wc_platform_tier);
            // Items past the end of the flag array are kept, so a longer parallel list keeps its
            // tail.
            List<T> Keep<T>(List<T> l, bool[] gone) => l.Where((_, i) => i >= gone.Length || !gone[i]).ToList();

            // The filtered and extended lists below are assigned as new lists, so the input's
            // lists are left untouched.
            var res = sr.ShallowCopy();
            res.seat_planes = Keep(sr.seat_planes, seatGone); res.seat_tier = Keep(sr.seat_tier, seatGone); res.seat_row = Keep(sr.seat_row, seatGone);
            res.seat_poor = Keep(sr.seat_poor, seatGone); res.seat_w = Keep(sr.seat_w, seatGone); res.seat_d = Keep(sr.seat_d, seatGone);
            res.vom_rects = Keep(sr.vom_rects, vomGone); res.vom_tier = Keep(sr.vom_tier, vomGone); res.vom_shift_mm = Keep(sr.vom_shift_mm, vomGone);
            res.vom_group = Keep(sr.vom_group, vomGone); res.vom_st_row = Keep(sr.vom_st_row, vomGone); res.vom_end_row = Keep(sr.vom_end_row, vomGone);
            res.vom_edge_kind = Keep(sr.vom_edge_kind, vomGone); res.vom_descent = Keep(sr.vom_descent, vomGone);
            res.aisle_steps = Keep(sr.aisle_steps, stepGone); res.aisle_step_tier = Keep(sr.aisle_step_tier, stepGone); res.aisle_step_row = Keep(sr.aisle_step_row, stepGone);
            res.aisle_step_sub = Keep(sr.aisle_step_sub, stepGone); res.aisle_step_n = Keep(sr.aisle_step_n, stepGone);
            // An aisle axis goes when its own anchor point lies in an opening of its tier.
            res.aisle_axes = sr.aisle_axes.Where(a => !Inside(a.tier_index, a.ax, a.ay, false, 0)).ToList();
            res.wc_unit_rects = Keep(sr.wc_unit_rects, wcGone); res.wc_unit_tier = Keep(sr.wc_unit_tier, wcGone);
            res.wc_platform_rects = Keep(sr.wc_platform_rects, platGone); res.wc_platform_tier = Keep(sr.wc_platform_tier, platGone);

            // Rows an opening reaches are split where they enter it; a row left with nothing is removed.
            int nRowsCut = 0, nRowsGone = 0;
            if (sr.stand2d != null)
            {
                res.stand2d = new Stand2DResult { tier_count = sr.stand2d.tier_count, metadata = sr.stand2d.metadata };
                foreach (var t in sr.stand2d.tiers)
                {
                    // Tiers without an opening are reused as the same object.
                    if (t == null || !fps.Any(o => o.tier == t.tier_index)) { res.stand2d.tiers.Add(t); continue; }
                    var nt = new Stand2DTier { tier_index = t.tier_index, seat_curves = t.seat_curves, metadata = t.metadata, seat_curve_pieces = new List<List<Curve>>() };
                    for (int r = 0; r < t.seat_curves.Count; r++)
                    {
                        // A row with no recorded pieces is treated as one piece, the whole ring.
                        var old = t.seat_curve_pieces != null && r < t.seat_curve_pieces.Count ? t.seat_curve_pieces[r] : new List<Curve> { t.seat_curves[r] };
                        if (old == null || old.Count == 0) { nt.seat_curve_pieces.Add(old); continue; }
                        var pts = old.Select(SeatLogic.PolylinePts).Where(p => p != null).ToList();
                        // The row cap lets a footprint with rowTo 1 split rings 0 and 1 but not
                        // ring 2, whose back edge becomes a railing line instead.
                        var split = SplitByFootprint(pts, (x, y) => Inside(t.tier_index, x, y, true, r), false);
                        // Unchanged means each piece came back as the same object, in the same
                        // order.
                        bool same = split.Count == pts.Count && split.Zip(pts, ReferenceEquals).All(b => b);
                        if (same) { nt.seat_curve_pieces.Add(old); continue; }
                        nRowsCut++;
                        if (split.Count == 0) nRowsGone++;
                        // An empty result is stored as null, which marks the row as gone.
                        nt.seat_curve_pieces.Add(split.Count == 0 ? null : split.Select(p => (Curve)new PolylineCurve(p)).ToList());
                    }
                    res.stand2d.tiers.Add(nt);
                }
            }

            res.metadata = new Dictionary<string, object>(sr.metadata) { ["producer_component"] = "STD-CUT-002" };
            res.railing_lines = new List<Curve>(sr.railing_lines); res.railing_tier = new List<int>(sr.railing_tier); res.railing_kind = new List<string>(sr.railing_kind);
            res.cut_footprints = new List<Curve>(sr.cut_footprints); res.cut_fp_tier = new List<int>(sr.cut_fp_tier); res.cut_fp_row_to = new List<int>(sr.cut_fp_row_to);
            // Each new footprint is appended with its tier, its row cap, kind OPENING, invert
            // false and split -1, keeping the lists parallel.
            res.cut_fp_kind = new List<string>(sr.cut_fp_kind); res.cut_fp_invert = new List<bool>(sr.cut_fp_invert); res.cut_fp_split = SeatLogic.FpSplitAligned(sr);
            foreach (var o in fps)
            {
                // The outline is closed by repeating its first point.
                var outline = new PolylineCurve(o.fp.Concat(new[] { o.fp[0] }));
                openings.Add(outline);
                res.cut_footprints.Add(outline); res.cut_fp_tier.Add(o.tier); res.cut_fp_row_to.Add(o.rowTo);
                res.cut_fp_kind.Add("OPENING"); res.cut_fp_invert.Add(false); res.cut_fp_split.Add(-1);
                foreach (var e in o.edges) { rails.Add(e); res.railing_lines.Add(e); res.railing_tier.Add(o.tier); res.railing_kind.Add("OPENING_EDGE"); }
            }
            if (ends.Count > 0)
            {
                // ApplyEnds runs after res holds the new footprints and railings, every end uses
                // the EXTEND mode, and each offset is read from endOff.
                var stats = CutGraceLogic.ApplyEnds(res, ends, null, e => endOff[e], _ => "EXTEND", warnings, dbg, sr, "Opening End Mode");
                dbg.Add($"GRACE openings={stats.nExposed}/{ends.Count}{stats.Tail()} | {stats.perf}");
            }

            // Seat rectangles are rebuilt from the seats that remain.
            var seatRects = Enumerable.Range(0, res.seat_planes.Count).Select(i => SeatRect(res, i)).ToList();
            string info = $"CUT-002 openings={fps.Count} seats removed={removedRects.Count} kept={res.seat_planes.Count} | voms removed={vomGone.Count(g => g)}"
                + $" | aisle cells removed={stepGone.Count(g => g)} | rows cut={nRowsCut} (gone {nRowsGone}) | railings new={rails.Count}";
            // Vom and aisle curves are returned as duplicates, so the output lists do not share
            // curve objects with the result.
            return (res, rails, openings, axisPts, axisInfo, records, removedRects, warnings, info, dbg,
                seatRects, res.vom_rects.Select(v => v.DuplicateCurve()).ToList(), res.aisle_steps.Select(a => a.DuplicateCurve()).ToList(),
                $"perf_ms: total={swAll.ElapsedMilliseconds}");
        }
    }
}
