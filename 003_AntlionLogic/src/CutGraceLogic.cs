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
    /// Records an EXTEND (or FOLLOW) strip for every cut end with a non-zero offset: anchored at
    /// the end's axis point, stationed along its axis direction at each ring end, carried on along
    /// the tier frame's rx, ry by the offset.
    /// </summary>
    public static GraceStats ApplyEnds(SeatResult result, List<CutEndInfo> ends, List<GraceStrip> into,
        Func<CutEndInfo, double> offsetOf, Func<CutEndInfo, string> modeOf,
        List<string> warnings, List<string> dbg, SeatResult source, string portName)
    {
        var sw = Stopwatch.StartNew();
        var stats = new GraceStats();
        var strips = into ?? (result.metadata.TryGetValue("grace_strips", out var o) && o is List<GraceStrip> l ? l : new List<GraceStrip>());
        foreach (var e in ends)
        {
            double off = offsetOf(e);
            double dl = Math.Sqrt(e.dx * e.dx + e.dy * e.dy), rl = Math.Sqrt(e.rx * e.rx + e.ry * e.ry);
            if (Math.Abs(off) < SeatLogic.Tol || dl < SeatLogic.Tol || rl < SeatLogic.Tol || e.end_points.Count < 2) { stats.nSkipped++; continue; }
            var g = new GraceStrip { tier_index = e.tier_index, kind = e.kind, mode = modeOf(e), ax = e.ax, ay = e.ay, dx = e.dx / dl, dy = e.dy / dl,
                sx = e.rx / rl, sy = e.ry / rl, dist = Math.Abs(off), offset = off };
            foreach (var p in e.end_points)
            {
                g.stations.Add((p.X - e.ax) * g.dx + (p.Y - e.ay) * g.dy);
                g.tx.Add(g.sx * off); g.ty.Add(g.sy * off);
            }
            strips.Add(g);
            stats.nExposed++;
        }
        if (strips.Count > 0) result.metadata["grace_strips"] = strips;
        if (stats.nSkipped > 0) warnings?.Add($"{stats.nSkipped} cut end(s) not carried on ({portName}): no offset or no usable end frame.");
        stats.perf = $"grace_ms={sw.Elapsed.TotalMilliseconds:F1}";
        return stats;
    }

    /// <summary>
    /// After a curve cut, strips of tiers the cut touched are dropped: their ends no longer lie
    /// where they were anchored. "cut_curve_tiers" holds comma-separated tier numbers per curve,
    /// an empty entry meaning every tier.
    /// </summary>
    public static void RebaseStripsAfterCurveCut(Dictionary<string, object> meta, List<string> dbg)
    {
        if (!meta.TryGetValue("grace_strips", out var o) || o is not List<GraceStrip> strips) return;
        if (!meta.TryGetValue("cut_curve_tiers", out var t) || t is not List<string> tiers) return;
        var cut = new HashSet<int>(tiers.SelectMany(x => x.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse));
        int n = strips.RemoveAll(g => cut.Contains(g.tier_index) || tiers.Contains(""));
        dbg?.Add($"GRACE rebase dropped={n} kept={strips.Count}");
    }
}
