using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Open and cut ends of a stand: moving an open end past its end axis (End Offset), and the
/// EXTEND strips a cut end carries on. The strips go into metadata "grace_strips".
/// </summary>
public static class CutGraceLogic
{
    public sealed class GraceStats
    {
        public int nExposed, nSkipped;
        public string perf = "";

        public string Tail() => nSkipped > 0 ? $" skipped={nSkipped}" : "";
    }

    /// <summary>
    /// Moves each open end of every open tier by offset along the ring's end tangent: a positive
    /// offset carries every row on in a straight line with seats, a negative one drops what lies
    /// past the pulled-back end. With endAisle an aisle width stays clear at the new end. The
    /// returned line is empty when nothing moved.
    /// </summary>
    public static (SeatResult, string) ApplyOpenEndOffset(SeatResult sr, double offset, bool endAisle,
        List<string> warnings, List<string> dbg)
    {
        if (sr?.stand2d?.tiers == null || Math.Abs(offset) < SeatLogic.Tol) return (sr, "");
        double aisleW = sr.metadata != null && sr.metadata.TryGetValue("aisle_width", out var aw) ? Convert.ToDouble(aw) : 0;
        double limit = offset - (endAisle ? aisleW : 0);
        var res = sr.ShallowCopy();
        res.seat_planes = new List<Plane>(sr.seat_planes); res.seat_tier = new List<int>(sr.seat_tier);
        res.seat_row = new List<int>(sr.seat_row); res.seat_poor = new List<bool>(sr.seat_poor);
        res.seat_w = new List<double>(sr.seat_w); res.seat_d = new List<double>(sr.seat_d);
        res.metadata = new Dictionary<string, object>(sr.metadata ?? new Dictionary<string, object>());
        var strips = new List<GraceStrip>();
        int nEnds = 0, added = 0, removed = 0;
        foreach (var tier in sr.stand2d.tiers)
        {
            var rings = tier?.seat_curves?.Select(SeatLogic.PolylinePts).ToList();
            if (rings == null || rings.Count < 2 || rings.Any(r => r == null || r.Count < 2) || SeatLogic.IsClosedPts(rings[0])) continue;
            foreach (bool atStart in new[] { true, false })
            {
                Point3d EndOf(List<Point3d> r) => atStart ? r[0] : r[r.Count - 1];
                Point3d InOf(List<Point3d> r) => atStart ? r[1] : r[r.Count - 2];
                Point3d a = EndOf(rings[0]);
                var s = EndOf(rings[0]) - InOf(rings[0]); s.Z = 0;
                var d = EndOf(rings[rings.Count - 1]) - a; d.Z = 0;
                if (!s.Unitize() || !d.Unitize()) continue;
                nEnds++;
                double Along(Point3d p) => (p.X - a.X) * s.X + (p.Y - a.Y) * s.Y;
                // Seats whose far side lies past the new end are dropped.
                for (int i = res.seat_planes.Count - 1; i >= 0; i--)
                {
                    double w = SeatLogic.SeatW(res, i, 0);
                    var pl = res.seat_planes[i];
                    if (res.seat_tier[i] != tier.tier_index || Along(pl.Origin + pl.XAxis * (w * 0.5)) + w * 0.5 <= limit + SeatLogic.Tol) continue;
                    foreach (var l in new System.Collections.IList[] { res.seat_planes, res.seat_tier, res.seat_row, res.seat_poor, res.seat_w, res.seat_d })
                        if (i < l.Count) l.RemoveAt(i);
                    removed++;
                }
                if (offset > 0)
                {
                    // Each row goes on from its outermost seat, one seat width at a time.
                    foreach (var row in Enumerable.Range(0, res.seat_planes.Count).Where(i => res.seat_tier[i] == tier.tier_index).GroupBy(i => res.seat_row[i]).ToList())
                    {
                        int last = row.OrderBy(i => Along(res.seat_planes[i].Origin)).Last();
                        var pl = res.seat_planes[last];
                        double w = SeatLogic.SeatW(res, last, 0), dep = SeatLogic.SeatD(res, last, 0);
                        if (w <= 0) continue;
                        var x = pl.XAxis.X * s.X + pl.XAxis.Y * s.Y >= 0 ? s : -s;
                        var c = pl.Origin + pl.XAxis * (w * 0.5);
                        for (c += s * w; Along(c) + w * 0.5 <= limit + SeatLogic.Tol; c += s * w)
                        {
                            res.seat_planes.Add(new Plane(c - x * (w * 0.5), x, pl.YAxis));
                            res.seat_tier.Add(tier.tier_index); res.seat_row.Add(row.Key); res.seat_poor.Add(false);
                            res.seat_w.Add(w); res.seat_d.Add(dep);
                            added++;
                        }
                    }
                    var g = new GraceStrip { tier_index = tier.tier_index, kind = "OPEN_END", ax = a.X, ay = a.Y, dx = d.X, dy = d.Y, sx = s.X, sy = s.Y, dist = offset, offset = offset };
                    foreach (var r in rings)
                    {
                        var e = EndOf(r);
                        g.stations.Add((e.X - a.X) * d.X + (e.Y - a.Y) * d.Y);
                        g.tx.Add(s.X * offset); g.ty.Add(s.Y * offset);
                    }
                    strips.Add(g);
                }
            }
        }
        if (nEnds == 0)
        {
            warnings?.Add("End Offset has no effect: the stand has no open ends (a closed bowl).");
            return (sr, "");
        }
        res.metadata["open_end_offset"] = offset;
        if (strips.Count > 0) res.metadata["grace_strips"] = strips;
        string line = $"End Offset {Units.Fmt(offset)}: {nEnds} open end(s), +{added} seat(s), -{removed} seat(s)";
        dbg?.Add($"OPENEND ends={nEnds} off={offset:F0} limit={limit:F0} added={added} removed={removed} strips={strips.Count}");
        return (res, line);
    }

    /// <summary>
    /// Carries every cut end with a non-zero offset on as an EXTEND (or FOLLOW) strip: anchored at
    /// the end's axis point, stationed along its axis direction at each ring end, run along the
    /// tread (from the first ring's end toward the point rx, ry just past it) by the offset. On a
    /// + offset the seats of each row are re-laid along that straight run, shaped like the row's
    /// seat in source nearest the end; on a Custom Seat tier the seats and aisle cells of source
    /// in the strip come back instead.
    /// </summary>
    public static GraceStats ApplyEnds(SeatResult result, List<CutEndInfo> ends, List<GraceStrip> into,
        Func<CutEndInfo, double> offsetOf, Func<CutEndInfo, string> modeOf,
        List<string> warnings, List<string> dbg, SeatResult source, string portName)
    {
        var sw = Stopwatch.StartNew();
        var stats = new GraceStats();
        var strips = into ?? (result.metadata.TryGetValue("grace_strips", out var o) && o is List<GraceStrip> l ? l : new List<GraceStrip>());
        var custom = source?.metadata != null && source.metadata.TryGetValue("custom_seat_tiers", out var ct) && ct is List<int> cl ? cl : new List<int>();
        int added = 0;
        foreach (var e in ends)
        {
            double off = offsetOf(e);
            double dl = Math.Sqrt(e.dx * e.dx + e.dy * e.dy);
            var s = e.end_points.Count > 0 ? new Vector3d(e.rx - e.end_points[0].X, e.ry - e.end_points[0].Y, 0) : Vector3d.Zero;
            if (Math.Abs(off) < SeatLogic.Tol || dl < SeatLogic.Tol || !s.Unitize() || e.end_points.Count < 2) { stats.nSkipped++; continue; }
            var g = new GraceStrip { tier_index = e.tier_index, kind = e.kind, mode = modeOf(e), ax = e.ax, ay = e.ay, dx = e.dx / dl, dy = e.dy / dl,
                sx = s.X, sy = s.Y, dist = Math.Abs(off), offset = off };
            foreach (var p in e.end_points)
            {
                g.stations.Add((p.X - e.ax) * g.dx + (p.Y - e.ay) * g.dy);
                g.tx.Add(g.sx * off); g.ty.Add(g.sy * off);
            }
            strips.Add(g);
            stats.nExposed++;
            if (off > 0 && source != null)
                added += custom.Contains(e.tier_index) ? Restore(result, source, e, s * off) : Relay(result, source, e, s, off);
        }
        if (strips.Count > 0) result.metadata["grace_strips"] = strips;
        if (stats.nSkipped > 0) warnings?.Add($"{stats.nSkipped} cut end(s) not carried on ({portName}): no offset or no usable end frame.");
        stats.perf = $"grace_ms={sw.Elapsed.TotalMilliseconds:F1} seats+={added}";
        return stats;
    }

    // Lays seats on each row from its ring end along s up to off, each the size, facing and
    // setback from the ring of the row's seat in source nearest that end.
    static int Relay(SeatResult res, SeatResult source, CutEndInfo e, Vector3d s, double off)
    {
        int n = 0;
        for (int k = 0; k < e.end_points.Count && k < e.ring_index.Count; k++)
        {
            var p = e.end_points[k];
            int j = -1;
            for (int i = 0; i < source.seat_planes.Count; i++)
                if (source.seat_tier[i] == e.tier_index && source.seat_row[i] == e.ring_index[k]
                    && (j < 0 || source.seat_planes[i].Origin.DistanceTo(p) < source.seat_planes[j].Origin.DistanceTo(p))) j = i;
            if (j < 0) continue;
            var t = source.seat_planes[j];
            double w = SeatLogic.SeatW(source, j, SeatLogic.SeatWidthDefault), dep = SeatLogic.SeatD(source, j, SeatLogic.SeatDepthDefault);
            if (w <= 0) continue;
            var x = t.XAxis * s >= 0 ? s : -s;
            var y = new Vector3d(-x.Y, x.X, 0); if (y * t.YAxis < 0) y = -y;
            var front = p + y * ((t.Origin - p) * y); front.Z = t.Origin.Z;
            for (int m = 0; (m + 1) * w <= off + SeatLogic.Tol; m++)
            {
                res.seat_planes.Add(new Plane(front + s * ((x * s > 0 ? m : m + 1) * w), x, y));
                res.seat_tier.Add(e.tier_index); res.seat_row.Add(e.ring_index[k]); res.seat_poor.Add(false);
                res.seat_w.Add(w); res.seat_d.Add(dep);
                n++;
            }
        }
        return n;
    }

    // Brings back the seats and aisle cells of source in the strip (the ring ends and the same
    // points carried on by run): a cell by its centre, a seat by its far end along the run less
    // the cut's touch tolerance, so a seat across the cut end comes back and one across the
    // offset line does not.
    static int Restore(SeatResult res, SeatResult source, CutEndInfo e, Vector3d run)
    {
        var band = new List<Point3d>(e.end_points);
        band.AddRange(e.end_points.AsEnumerable().Reverse().Select(p => p + run));
        var u = run; u.Unitize();
        int n = 0;
        for (int i = 0; i < source.seat_planes.Count; i++)
        {
            var pl = source.seat_planes[i];
            double w = SeatLogic.SeatW(source, i, SeatLogic.SeatWidthDefault), d = SeatLogic.SeatD(source, i, SeatLogic.SeatDepthDefault);
            var c = pl.Origin + pl.XAxis * (w * 0.5) + pl.YAxis * (d * 0.5)
                + u * (0.5 * (Math.Abs(pl.XAxis * u) * w + Math.Abs(pl.YAxis * u) * d) - Cut001Logic.CornerTouchTol);
            if (source.seat_tier[i] != e.tier_index || !Cut001Logic.PointInPolyXy(band, c.X, c.Y)) continue;
            res.seat_planes.Add(pl); res.seat_tier.Add(source.seat_tier[i]); res.seat_row.Add(source.seat_row[i]);
            res.seat_poor.Add(source.seat_poor.ElementAtOrDefault(i)); res.seat_w.Add(w); res.seat_d.Add(d);
            n++;
        }
        for (int i = 0; i < source.aisle_steps.Count; i++)
        {
            var (x, y) = Cut001Logic.RectCenter(source.aisle_steps[i]);
            if (source.aisle_step_tier.ElementAtOrDefault(i) != e.tier_index || !Cut001Logic.PointInPolyXy(band, x, y)) continue;
            res.aisle_steps.Add(source.aisle_steps[i].DuplicateCurve()); res.aisle_step_tier.Add(e.tier_index);
            res.aisle_step_row.Add(source.aisle_step_row.ElementAtOrDefault(i)); res.aisle_step_sub.Add(source.aisle_step_sub.ElementAtOrDefault(i));
            res.aisle_step_n.Add(source.aisle_step_n.ElementAtOrDefault(i));
        }
        return n;
    }

    /// <summary>
    /// After a curve cut, the strips are rebased against each cut curve of their tier: a station
    /// whose ring end lies on the removed side (the side of the curve's removed-side point in
    /// "cut_curve_removed") is dropped, a run the curve crosses is trimmed back to it, and a strip
    /// left with fewer than two stations goes. "cut_curve_tiers" holds comma-separated tier numbers
    /// per curve, an empty entry meaning every tier.
    /// </summary>
    public static void RebaseStripsAfterCurveCut(Dictionary<string, object> meta, List<string> dbg)
    {
        if (!meta.TryGetValue("grace_strips", out var o) || o is not List<GraceStrip> strips) return;
        if (!meta.TryGetValue("cut_curve_pts", out var c) || c is not List<List<Point3d>> curves) return;
        if (!meta.TryGetValue("cut_curve_removed", out var r) || r is not List<Point3d> removed) return;
        var tiers = meta.TryGetValue("cut_curve_tiers", out var t) && t is List<string> tl ? tl : new List<string>();
        int nDropped = 0, nTrimmed = 0, n0 = strips.Count;
        for (int k = 0; k < curves.Count && k < removed.Count; k++)
        {
            if (!removed[k].IsValid) continue;
            var on = tiers.ElementAtOrDefault(k) is string ts && ts.Length > 0
                ? new HashSet<int>(ts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)) : null;
            foreach (var g in strips.Where(g => on == null || on.Contains(g.tier_index)))
                for (int i = g.stations.Count - 1; i >= 0; i--)
                {
                    var a = new Point3d(g.ax + g.dx * g.stations[i], g.ay + g.dy * g.stations[i], 0);
                    if (Crossings(curves[k], a, removed[k]).Count % 2 == 0)
                    {
                        g.stations.RemoveAt(i); g.tx.RemoveAt(i); g.ty.RemoveAt(i); nDropped++;
                        continue;
                    }
                    var hit = Crossings(curves[k], a, a + new Vector3d(g.tx[i], g.ty[i], 0));
                    if (hit.Count > 0) { g.tx[i] *= hit.Min(); g.ty[i] *= hit.Min(); nTrimmed++; }
                }
        }
        strips.RemoveAll(g => g.stations.Count < 2);
        dbg?.Add($"GRACE rebase stations dropped={nDropped} trimmed={nTrimmed} strips dropped={n0 - strips.Count} kept={strips.Count}");
    }

    // Where the segment a-b crosses the polyline, as fractions of a-b.
    static List<double> Crossings(List<Point3d> pl, Point3d a, Point3d b)
    {
        var res = new List<double>();
        double ex = b.X - a.X, ey = b.Y - a.Y;
        for (int i = 0; i + 1 < pl.Count; i++)
        {
            double fx = pl[i + 1].X - pl[i].X, fy = pl[i + 1].Y - pl[i].Y, den = ex * fy - ey * fx;
            if (Math.Abs(den) < 1e-12) continue;
            double qx = pl[i].X - a.X, qy = pl[i].Y - a.Y;
            double u = (qx * fy - qy * fx) / den, v = (qx * ey - qy * ex) / den;
            if (u >= 0 && u <= 1 && v >= 0 && v < 1) res.Add(u);
        }
        return res;
    }
}
