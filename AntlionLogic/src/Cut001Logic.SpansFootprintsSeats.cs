using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Cut001Logic
{
    // Wraps a into [0, t), even for negative a: Mod(-1, 10) = 9.
    static double Mod(double a, double t) => ((a % t) + t) % t;

    private sealed partial class CutRun
    {
        /// <summary>
        /// The span ends of every axis span (moved by their From/To Offsets), and per tier the
        /// span on the front ring with the boundary lines its ends are judged by.
        /// </summary>
        private void Spans()
        {
            specGeo = new(); specExt = new(); specShown = new();
            keptSpansOf = new(); sameDirOf = new(); bndCtxsOf = new();
            if (axisMode)
                for (int k = 0; k < axisSpecs.Count; k++)
                {
                    var (f, t) = axisSpecs[k];
                    var (fo, to) = canonical ? axisOffs[k] : (0.0, 0.0);
                    // An end moves by its offset across its axis, away from the span's other end.
                    // EXTEND cuts a + offset on the axis and carries the treads on to the moved
                    // line; any other end is cut on the moved line.
                    ((double, double) geo, (double, double) shown, double ext) End(int i, double o, int other)
                    {
                        var p = baseAnchors[i]; var d = axDirs[i];
                        if (d == null || Math.Abs(o) < SeatLogic.Tol) return (p, p, 0);
                        double l = Math.Sqrt(d.Value.x * d.Value.x + d.Value.y * d.Value.y);
                        double nx = -d.Value.y / l, ny = d.Value.x / l;
                        if (nx * (p.x - baseAnchors[other].x) + ny * (p.y - baseAnchors[other].y) < 0) { nx = -nx; ny = -ny; }
                        var moved = (p.x + nx * o, p.y + ny * o);
                        return endMode == "EXTEND" && o > 0 ? (p, moved, o) : (moved, moved, 0);
                    }
                    var ef = End(f, fo, t); var et = End(t, to, f);
                    specGeo.Add((ef.geo, et.geo, axDirs[f], axDirs[t]));
                    specShown.Add((ef.shown, et.shown));
                    specExt.Add((ef.ext, et.ext));
                }
            foreach (var kv in frontOf)
            {
                var fr = kv.Value;
                if (!axisMode || fr.pts.Count < 2 || fr.total <= SeatLogic.Tol) continue;
                bool sd = SameDir(baseAnchors.Select(a => ArcPos(fr.pts, fr.cum, a.x, a.y).Arc).ToList(), fr.total, fr.closed);
                sameDirOf[kv.Key] = sd;
                var spans = new List<(double a, double b)?>(); var bnds = new List<AxisBnd>();
                foreach (var g in specGeo)
                {
                    double a0 = BndArc(fr, g.fr, g.Db), a1 = BndArc(fr, g.to, g.De);
                    bool loFrom = fr.closed ? sd : a0 <= a1;
                    double b0 = loFrom ? a0 : a1, len = fr.closed ? Mod(loFrom ? a1 - a0 : a0 - a1, fr.total) : Math.Abs(a1 - a0);
                    if (len < SeatLogic.Tol) { spans.Add(null); bnds.Add(null); continue; }
                    // The side of each boundary line the span runs on just inside that end is the
                    // inside, and the line judges only within its own length across the tier of
                    // that end: a span wrapping round the field is not judged where the line
                    // crosses its far side.
                    double step = Math.Min(len * 0.5, Units.L(1000));
                    int Side((double x, double y) p, (double x, double y)? d, Point3d q) =>
                        d == null ? 0 : Math.Sign(d.Value.x * (q.Y - p.y) - d.Value.y * (q.X - p.x));
                    double Width(double arc, (double x, double y) p, (double x, double y)? d) =>
                        topOf.TryGetValue(kv.Key, out var top) ? RingAt(fr.pts, fr.cum, arc).DistanceTo(RingAt(top.pts, top.cum, BndArc(top, p, d))) : len * 0.5;
                    var b = new AxisBnd { b0 = b0, span = len, loP = loFrom ? g.fr : g.to, hiP = loFrom ? g.to : g.fr,
                        loD = loFrom ? g.Db : g.De, hiD = loFrom ? g.De : g.Db };
                    b.wLo = Width(b0, b.loP, b.loD); b.wHi = Width(b0 + len, b.hiP, b.hiD);
                    b.sLo = Side(b.loP, b.loD, RingAt(fr.pts, fr.cum, b0 + step)); b.sHi = Side(b.hiP, b.hiD, RingAt(fr.pts, fr.cum, b0 + len - step));
                    if (b.sLo == 0) b.loD = null;
                    if (b.sHi == 0) b.hiD = null;
                    spans.Add((b0, len)); bnds.Add(b);
                }
                keptSpansOf[kv.Key] = spans; bndCtxsOf[kv.Key] = bnds;
                dbg.Add($"SPANS tier={kv.Key} sameDir={sd} [" + string.Join(",", spans.Select(s => s == null ? "-" : $"{s.Value.a:F0}+{s.Value.b:F0}")) + "]");
            }
            tA3 = sw.ElapsedMilliseconds;
        }

        // The offset an end's treads run straight on by (EXTEND, + offsets only).
        private double ExtAt(int ti, int k, bool first) =>
            k < specExt.Count ? (first ? specExt[k].fp : specExt[k].tp) : 0;

        /// <summary>
        /// Plan footprints of the cut for Stand 3D Plus, per enabled tier: each axis span between
        /// its front and top rings (GLOBAL; inverted = the kept span), and the kept side of the
        /// cut curve (CURVE, inverted).
        /// </summary>
        private void Footprints()
        {
            fpNew = new(); fpTierNew = new(); fpRowToNew = new(); fpKindNew = new(); fpInvertNew = new(); fpSplitNew = new();
            nFpFail = 0;
            void Add(List<Point3d> pts, int ti, string kind, bool inv)
            {
                if (pts.Count < 3) { nFpFail++; return; }
                pts.Add(pts[0]);
                fpNew.Add(new PolylineCurve(pts)); fpTierNew.Add(ti); fpRowToNew.Add(-1);
                fpKindNew.Add(kind); fpInvertNew.Add(inv); fpSplitNew.Add(-1);
            }
            foreach (var kv in mode == "none" ? frontOf.Take(0) : frontOf)
            {
                int ti = kv.Key; var fr = kv.Value;
                if (!TierOn(ti)) continue;
                if (axisMode && keptSpansOf.TryGetValue(ti, out var spans))
                    for (int k = 0; k < spans.Count; k++)
                    {
                        var b = bndCtxsOf[ti][k];
                        if (spans[k] == null || !topOf.TryGetValue(ti, out var top)) { nFpFail++; continue; }
                        double t0 = BndArc(top, b.loP, b.loD), t1 = BndArc(top, b.hiP, b.hiD);
                        double tl = top.closed ? Mod(t1 - t0, top.total) : t1 - t0;
                        if (!top.closed && tl < 0) { t0 = t1; tl = -tl; }
                        var pts = BuildArcPiece(fr.pts, fr.cum, fr.total, fr.closed, b.b0, b.b0 + b.span);
                        var back = BuildArcPiece(top.pts, top.cum, top.total, top.closed, t0, t0 + tl);
                        back.Reverse(); pts.AddRange(back);
                        Add(pts, ti, "GLOBAL", keepSpan);
                    }
                if (chain != null)
                {
                    var cp = chain.pts;
                    // A closed curve's inside lies on its left when it runs counter-clockwise.
                    if (chain.closed)
                    {
                        double ar = 0; for (int i = 0; i + 1 < cp.Count; i++) ar += cp[i].X * cp[i + 1].Y - cp[i + 1].X * cp[i].Y;
                        Add(cp.Take(cp.Count - 1).ToList(), ti, "CURVE", (ar > 0) == keepSide); continue;
                    }
                    // An open curve keeps the side its Keep Side names, closed far off that side.
                    double dx = cp[cp.Count - 1].X - cp[0].X, dy = cp[cp.Count - 1].Y - cp[0].Y, l = Math.Sqrt(dx * dx + dy * dy);
                    if (l < SeatLogic.Tol) { nFpFail++; continue; }
                    double s = (keepSide ? 1 : -1) * lineExt * 2 / l;
                    var pts = new List<Point3d>(cp) { cp[cp.Count - 1] + new Vector3d(-dy * s, dx * s, 0), cp[0] + new Vector3d(-dy * s, dx * s, 0) };
                    Add(pts, ti, "CURVE", true);
                }
            }
            fpComplete = nFpFail == 0 && fpNew.Count > 0;
            msAxes = sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Marks the seats the cut removes: the seat's centre on the removed side, or, near a span
        /// end, any corner of it.
        /// </summary>
        private void FilterSeats()
        {
            sw.Restart();
            nSeat = sr.seat_planes.Count;
            removed = new bool[nSeat];
            seatArc = Enumerable.Repeat(double.NaN, nSeat).ToArray();
            nSeatCorner = 0;
            for (int i = 0; i < nSeat && mode != "none"; i++)
            {
                int ti = sr.seat_tier.ElementAtOrDefault(i);
                var pl = sr.seat_planes[i];
                double hw = SeatLogic.SeatW(sr, i, seatW) * 0.5, d = SeatLogic.SeatD(sr, i, seatD);
                var c = pl.Origin + pl.XAxis * hw + pl.YAxis * (d * 0.5);
                if (RemovedPoint2(ti, c.X, c.Y, SeatLogic.Tol, CornerTouchTol)) { removed[i] = true; continue; }
                var o = pl.Origin + pl.XAxis * hw;
                if (axisMode && RemovedRectCorners(ti, SeatLogic.SeatCurve(o.X, o.Y, o.Z, pl.XAxis.X, pl.XAxis.Y, pl.YAxis.X, pl.YAxis.Y, hw, d)))
                { removed[i] = true; nSeatCorner++; }
            }
            msSeats = sw.ElapsedMilliseconds;
        }

        // Seat runs the cut leaves shorter than seat_min are marked poor.
        private void Judge()
        {
            sw.Restart();
            poorNew = new bool[nSeat]; nPoorNew = 0;
            if (mode != "none")
            {
                var (runs, nSplit) = JudgeSeatRuns(sr, removed, seatArc, frontOf, seatW, seatD, seatMin, warnings, dbg);
                for (int i = 0; i < nSeat; i++) if (runs[i] && !removed[i]) { poorNew[i] = true; nPoorNew++; }
                dbg.Add($"JUDGE short runs → poor {nPoorNew} (seats {nSplit})");
            }
            msJudge = sw.ElapsedMilliseconds;
        }
    }
}
