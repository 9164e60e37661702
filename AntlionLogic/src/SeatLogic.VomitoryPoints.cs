using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
namespace Antlion.Logic;

// -----------------------------------------------------------------------
// Pure seat-placement math on plan geometry (Rhino.Geometry types only),
// free of plugin state.
// -----------------------------------------------------------------------
public partial class SeatLogic
{
    // Distinct in-range segment indices, ascending, and their neighbour pairs;
    // a closed ring adds the wrapping pair.
    internal static (List<int> uniq, List<(int sA, int sB, bool closer)> pairs) VomSegPairs(
        List<int> segIndices, int nSeg, bool isClosed)
    {
        // Indices outside 0..nSeg-1 are dropped before pairing, and duplicates are merged.
        var uniq = segIndices.Where(i => i >= 0 && i < nSeg).Distinct().OrderBy(x => x).ToList();
        var pairs = new List<(int, int, bool)>();
        for (int k = 0; k < uniq.Count - 1; k++) pairs.Add((uniq[k], uniq[k + 1], false));
        // With fewer than two indices there is no pair at all, even on a closed ring.
        if (isClosed && uniq.Count >= 2) pairs.Add((uniq[uniq.Count - 1], uniq[0], true));  // closing pair (wraps)
        return (uniq, pairs);
    }

    // Projects both width points onto (dx,dy) from (pax,pay); returns (lo,hi).
    static (double loD, double hiD) VomArcBounds((double x1, double y1, double x2, double y2) wp,
                                          double pax, double pay, double dx, double dy)
    {
        var d1 = (wp.x1 - pax) * dx + (wp.y1 - pay) * dy;
        var d2 = (wp.x2 - pax) * dx + (wp.y2 - pay) * dy;
        return d1 <= d2 ? (d1, d2) : (d2, d1);
    }

    // Width points of a vomitory rect (a closed polyline with >=4 corners): the two ends of a
    // segment through the corners' centroid, along the edge picked as width direction.
    // With a camera ray (tanx,tany) the edge most parallel to it is picked; otherwise the edge
    // least parallel to the radial from (ccx,ccy).
    // Corners taken from first 4 distinct vertices p0,p1,p2,p3;
    // a closing duplicate (p4==p0) is expected and dropped.
    internal static (double ax, double ay, double bx, double by)? VomWidthPts(
        Curve rect, double ccx, double ccy, double? tanx = null, double? tany = null,
        List<string> dbg = null, string tag = "")
    {
        if (!(rect is PolylineCurve plc)) return null;
        var poly = plc.ToPolyline();
        if (poly == null || poly.Count < 4) return null;
        // copy out & drop closing duplicate so ring is exactly 4 distinct corners
        var pts = new List<Point3d>();
        for (int q = 0; q < poly.Count; q++) pts.Add(poly[q]);
        // A closing point that repeats p0 within 1e-6 is removed, so an open 4-point outline and a
        // closed 5-point one both give the same four corners.
        if (pts.Count >= 5 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-6
                           && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-6)
            pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 4) return null;
        // Only the first four corners are used; any further vertices are ignored.
        var v = Enumerable.Range(0, 4).Select(k => (x: pts[k].X, y: pts[k].Y)).ToList();  // ring order
        // centroid of the 4 corners
        double mx = v.Sum(q => q.x) / 4.0, my = v.Sum(q => q.y) / 4.0;
        // 2 candidate edge directions (adjacent-corner vectors from v0): pick MORE-parallel to the
        // camera ray (tan) when given; else the one LESS parallel to the radial from (ccx,ccy).
        var e1 = (x: v[1].x - v[0].x, y: v[1].y - v[0].y);                  // p0->p1
        var e2 = (x: v[3].x - v[0].x, y: v[3].y - v[0].y);                  // p0->p3
        double la = Math.Sqrt(e1.x * e1.x + e1.y * e1.y), lb = Math.Sqrt(e2.x * e2.x + e2.y * e2.y);
        // A zero-length edge has no direction, so such a rectangle gives no width points.
        if (la < Degen || lb < Degen) return null;
        (double x, double y) pick; double plen; string mode; double dotA = 0, dotB = 0;
        if (tanx is double tx && tany is double ty)
        {   // camera ray: the edge most parallel to it (largest |dot|) carries the width points
            mode = "tan";
            dotA = Math.Abs(e1.x / la * tx + e1.y / la * ty);
            dotB = Math.Abs(e2.x / lb * tx + e2.y / lb * ty);
            // On a tie the p0->p1 edge wins, in both the camera-ray and the radial branch.
            if (dotA >= dotB) { pick = e1; plen = la; } else { pick = e2; plen = lb; }
        }
        else
        {
            mode = "rad";
            double rx = mx - ccx, ry = my - ccy, rlen = Math.Sqrt(rx * rx + ry * ry);
            // A rectangle centred on (ccx,ccy) has no radial direction, so it gives no width
            // points.
            if (rlen < Degen) return null;
            rx /= rlen; ry /= rlen;
            dotA = Math.Abs(e1.x / la * rx + e1.y / la * ry);
            dotB = Math.Abs(e2.x / lb * rx + e2.y / lb * ry);
            if (dotA <= dotB) { pick = e1; plen = la; } else { pick = e2; plen = lb; }
        }
        dbg?.Add($"VWP {tag} {mode} la={F(la, "0")} lb={F(lb, "0")} dotA={F(dotA, "0.000")} dotB={F(dotB, "0.000")} w={F(plen, "0")}");
        double half = plen * 0.5;
        double ux = pick.x / plen, uy = pick.y / plen;          // unit vector along width dir
        // Both width points are half the chosen edge length from the centroid, so they are always
        // exactly one edge length apart.
        return (mx - ux * half, my - uy * half, mx + ux * half, my + uy * half);
    }

    // Aisle points keyed by segment index, each as a degenerate point-pair.
    static Dictionary<int, (double ax, double ay, double bx, double by)> BuildAxisPts(
        List<int> segIndices, List<Point3d> pts, int ti = -1, List<string> warns = null)
    {
        var aisleAt = new Dictionary<int, (double ax, double ay, double bx, double by)>();
        if (pts == null) return aisleAt;
        int n = Math.Min(segIndices.Count, pts.Count);
        // count mismatch: warn that the surplus is dropped
        if (warns != null && segIndices.Count != pts.Count) warns.Add(
            $"tier {ti + 1}: {"Vomitory"} gave {pts.Count} aisle point(s) for {segIndices.Count} aisle segment(s)"
            + $" — {Math.Abs(segIndices.Count - pts.Count)} aisle axis/axes dropped. Recompute {"Vomitory"}.");
        // A repeated segment index keeps the later point. Any surplus beyond the shorter list is
        // dropped, as the warning says.
        for (int i = 0; i < n; i++) aisleAt[segIndices[i]] = (pts[i].X, pts[i].Y, pts[i].X, pts[i].Y);
        return aisleAt;
    }

    // Vomitory width point-pairs keyed by segment index, one per rect. The segment's tangent,
    // when the ring holds that segment, serves as camera ray for VomWidthPts.
    // Rects without width points are counted into wpMiss[0] and warned about.
    internal static Dictionary<int, (double ax, double ay, double bx, double by)> BuildVomPts(
        List<int> segIndices, List<Curve> rects, List<Point3d> ring,
        double ccx, double ccy, List<string> dbg = null, int ti = -1, List<string> warns = null,
        int[] wpMiss = null)
    {
        var vomPts = new Dictionary<int, (double ax, double ay, double bx, double by)>();
        int n = Math.Min(segIndices.Count, rects.Count);
        if (warns != null && segIndices.Count != rects.Count)
            warns.Add($"tier {ti + 1}: {"Vomitory"} gave {rects.Count} vomitory rect(s) for {segIndices.Count} vomitory segment(s) — {Math.Abs(segIndices.Count - rects.Count)} vomitory/vomitories dropped. Recompute {"Vomitory"}.");
        int miss = 0;
        for (int i = 0; i < n; i++)
        {
            int seg = segIndices[i];
            // The segment needs both ring points seg and seg+1; otherwise there is no tangent and
            // the radial rule is used.
            var g = (ring == null || seg < 0 || seg + 1 >= ring.Count) ? null : SegGeom(ring, seg);
            var wp = VomWidthPts(rects[i], ccx, ccy, g?.Item3, g?.Item4, dbg, $"t{ti} seg{seg}");
            // A segment listed twice keeps the width points of its later rect.
            if (wp != null) vomPts[seg] = wp.Value; else miss++;
        }
        if (miss > 0)
        {
            if (wpMiss != null) wpMiss[0] += miss;
            warns?.Add($"tier {ti + 1}: {miss} vomitory rect(s) gave no width points (not a closed 4-point polyline / degenerate) — seats there are clipped at the segment midpoint.");
        }
        return vomPts;
    }

    // Walk direction per vomitory segment: unit vector along its rect's non-width edge.
    internal static Dictionary<int, (double dx, double dy)> BuildVomDirs(
        List<int> segIndices, List<Curve> rects, List<Point3d> ring)
    {
        var dirs = new Dictionary<int, (double dx, double dy)>();
        int ln = Math.Min(segIndices.Count, rects.Count);
        for (int i = 0; i < ln; i++)
        {
            int seg = segIndices[i];
            var pl = PolylinePts(rects[i]);
            if (pl == null || pl.Count < 4) continue;
            double e1x = pl[1].X - pl[0].X, e1y = pl[1].Y - pl[0].Y, e1l = Math.Sqrt(e1x * e1x + e1y * e1y);
            double e2x = pl[3].X - pl[0].X, e2y = pl[3].Y - pl[0].Y, e2l = Math.Sqrt(e2x * e2x + e2y * e2y);
            if (e1l < Degen || e2l < Degen) continue;
            // the width edge is the one most parallel to the segment tangent; walk along the other edge
            var g = (ring == null || seg < 0 || seg + 1 >= ring.Count) ? null : SegGeom(ring, seg);
            bool widthE1;
            if (g != null) widthE1 = Math.Abs(e1x / e1l * g.Value.Item3 + e1y / e1l * g.Value.Item4)
                                 >= Math.Abs(e2x / e2l * g.Value.Item3 + e2y / e2l * g.Value.Item4);
            else widthE1 = e1l <= e2l;       // fallback: shorter edge = width
            // Direction is the other edge's unit vector, and its sign follows the corner order of
            // the rect.
            dirs[seg] = widthE1 ? (e2x / e2l, e2y / e2l) : (e1x / e1l, e1y / e1l);
        }
        return dirs;
    }

    // Trace p+t*d from (px,py) and return the nearest (by |t|) crossing of the ring's segments.
    internal static (double x, double y)? LineRingHit(double px, double py, double dx, double dy,
                                                      List<Point3d> ring)
    {
        double best = double.MaxValue; (double x, double y)? hit = null;
        for (int e = 0; e < ring.Count - 1; e++)
        {
            double qx = ring[e].X, qy = ring[e].Y;                 // segment start
            double sx = ring[e + 1].X - qx, sy = ring[e + 1].Y - qy;   // segment direction (q+s*u)
            double den = dx * sy - dy * sx;                        // cross(d,s)
            // Parallel or overlapping segments are skipped, so a ray running along an edge hits
            // only the neighbouring segments.
            if (Math.Abs(den) < 1e-12) continue;                   // parallel — no unique crossing
            double wx = qx - px, wy = qy - py;                     // q - p
            // allow only a sliver of numerical slop outside the segment's [0,1]
            double t = (wx * sy - wy * sx) / den, u = (wx * dy - wy * dx) / den;
            // Only the hit nearest the start point counts, by |t|, so crossings behind the point
            // are allowed too. A strictly closer crossing replaces the current best; on a tie the
            // earlier segment is kept.
            if (u < -0.000001 || u > 1.0 + 0.000001 || Math.Abs(t) >= best) continue;
            best = Math.Abs(t); hit = (px + dx * t, py + dy * t);
        }
        return hit;
    }

    // Moves both width points along dirs[si] onto the ring.
    // Returns wp unchanged when si has no dir or a point misses the ring.
    internal static (double ax, double ay, double bx, double by) WpOnRing(
        (double ax, double ay, double bx, double by) wp,
        Dictionary<int, (double dx, double dy)> dirs, int si, List<Point3d> ring)
        => WpOnRing(wp, dirs, si, ring, out _);

    // fellBack = a point missed the ring, so wp is returned unchanged.
    internal static (double ax, double ay, double bx, double by) WpOnRing(
        (double ax, double ay, double bx, double by) wp,
        Dictionary<int, (double dx, double dy)> dirs, int si, List<Point3d> ring, out bool fellBack)
    {
        fellBack = false;
        if (!dirs.TryGetValue(si, out var w)) return wp;
        var e = LineRingHit(wp.ax, wp.ay, w.dx, w.dy, ring);
        var f = LineRingHit(wp.bx, wp.by, w.dx, w.dy, ring);
        // Both points must land or neither moves, so a pair is never half moved onto the ring.
        if (e == null || f == null) { fellBack = true; return wp; }   // miss: caller falls back
        return (e.Value.x, e.Value.y, f.Value.x, f.Value.y);
    }

    // Vom point-pairs moved onto the ring along their walk dirs; unchanged without ring or dirs.
    internal static Dictionary<int, (double ax, double ay, double bx, double by)> VomPtsOnRing(
        Dictionary<int, (double ax, double ay, double bx, double by)> vomPts,
        Dictionary<int, (double dx, double dy)> dirs, List<Point3d> ring)
    {
        // With no ring or no directions the same dictionary instance is returned, not a copy.
        if (ring == null || dirs.Count == 0) return vomPts;
        var res = new Dictionary<int, (double ax, double ay, double bx, double by)>(vomPts.Count);
        foreach (var kv in vomPts) res[kv.Key] = WpOnRing(kv.Value, dirs, kv.Key, ring);
        return res;
    }

    // Whether a band end passes: not a clipped end segment, not an open ring's end,
    // and the turn at that end below maxTurn degrees.
    static bool FilterPass(List<Point3d> ring, int nSeg, bool isClosed,
        int segI, bool startSide, int iA, int iB,
        bool clipStart, bool clipEnd, double maxTurn = 1.0)
    {
        // A clipped end segment at the band's start or end never passes, whatever its turn.
        if ((startSide && segI == iA) && clipStart) return false;
        if (!startSide && segI == iB && clipEnd) return false;
        if (!isClosed) { if (startSide ? segI == 0 : segI == nSeg - 1) return false; }
        // Modulo is kept non-negative, so segment 0 has predecessor nSeg-1; for an open ring that
        // wrap is never reached, because the check above already rejects the end segments.
        int pred = ((segI - 1) % nSeg + nSeg) % nSeg, succ = (segI + 1) % nSeg;
        return (startSide ? TurnDeg(SegUnit(ring, pred), SegUnit(ring, segI))
                          : TurnDeg(SegUnit(ring, segI), SegUnit(ring, succ))) < maxTurn;
    }

    // Automatic aisle picks. Candidates are segments not excluded, at least one seat long and
    // present in segs1, sorted by centre position along the ring. Strides are tried from D down
    // to 1 (offset centred); the first whose longest seat run between picks fits maxBoth wins.
    // Each pick is the segment's midpoint as a degenerate point-pair.
    internal static (List<(int i1, (double ax, double ay, double bx, double by) wp)> picks,
                     int dSum, int bestStride, bool fenceOk) StrideSplitPicks(
        List<(double dbl, double len, double dx, double dy, int i1, double sx, double sy)> segsDec, double totDec,
        List<(double dbl, double len, double dx, double dy, int i, double sx, double sy)> segs1,
        double seatW, double aisleW, int maxBoth,
        Func<double, double, int> seatsBetween, Func<int, bool> exclude)
    {
        var bySeg = new Dictionary<int, (double len, double dx, double dy, double sx, double sy)>();
        // Only the first entry per segment index is kept, so later duplicates in segs1 are
        // ignored.
        foreach (var s in segs1)
            if (!bySeg.ContainsKey(s.i)) bySeg[s.i] = (s.len, s.dx, s.dy, s.sx, s.sy);
        // candidate aisle segments with their centre position along the ring
        var cand = new List<(int i1, double along)>();
        foreach (var s in segsDec)
        {
            // A candidate must be at least one seat long and present in segs1, otherwise bySeg
            // would have no entry for it below.
            if (exclude(s.i1) || s.len < seatW || !bySeg.ContainsKey(s.i1)) continue;
            cand.Add((s.i1, s.dbl + s.len * 0.5));
        }
        cand.Sort((a, b) => a.along.CompareTo(b.along));
        int D = cand.Count; var picks = new List<(int i1, (double, double, double, double) wp)>();
        if (D == 0) return (picks, 0, 0, false);
        int stride = 1, off = 0;
        bool fenceOk = false;
        // Larger strides mean fewer aisles, so the first stride that fits is the sparsest one
        // meeting maxBoth. If none fits, stride stays 1 and offset 0, so every candidate is picked
        // and fenceOk stays false.
        for (int s1 = D; s1 >= 1; s1--)
        {
            // Offset centres the picks: with D=7 and stride 3, (7-1)%3/2 = 0 picks 0,3,6; with D=8
            // and stride 3, (8-1)%3/2 = 0; with D=6 and stride 4, (6-1)%4/2 = 0; with D=9 and
            // stride 4, 8%4/2 = 0; with D=7 and stride 2, 6%2/2 = 0; with D=5 and stride 3, 4%3/2
            // = 0. Only leftovers of 2 or more shift the first pick inward.
            int o = (D - 1) % s1 / 2, d2 = 0; double start = 0;
            for (int p = o; p < D; p += s1)
            {
                // Each run ends half an aisle before the pick's centre and the next starts half an
                // aisle after it, so the aisle width itself holds no seats.
                d2 = Math.Max(d2, seatsBetween(start, cand[p].along - aisleW * 0.5));
                start = cand[p].along + aisleW * 0.5;
            }
            // The last run reaches totDec, so the tail after the final pick counts toward the
            // longest run too.
            d2 = Math.Max(d2, seatsBetween(start, totDec));
            if (d2 <= maxBoth) { stride = s1; off = o; fenceOk = true; break; }
        }
        for (int k = off; k < D; k += stride)
        {
            var (len, dx, dy, sx, sy) = bySeg[cand[k].i1];
            // The pick is the segment's start moved half its length along its direction;
            // the pair is degenerate (a == b) like the points from BuildAxisPts.
            double ax = sx + dx * len * 0.5, ay = sy + dy * len * 0.5;
            picks.Add((cand[k].i1, (ax, ay, ax, ay)));
        }
        return (picks, D, stride, fenceOk);
    }

    // Corner between segments s and sN: their RADIAL tags differ, or the turn is >= ArcStraddleDeg.
    internal static bool CornerBetween(List<Point3d> ring1, Dictionary<int, string> tmap, int s, int sN)
    {
        bool aR = tmap.TryGetValue(s, out var ca) && ca == "RADIAL";
        bool bR = tmap.TryGetValue(sN, out var cb) && cb == "RADIAL";
        // A RADIAL segment next to an untagged one always counts as a corner, even with no turn
        // between them.
        return aR != bR || TurnDeg(SegUnit(ring1, s), SegUnit(ring1, sN)) >= ArcStraddleDeg;
    }

    // Splits the ordered segments into straight pieces at corners, checking every ring step
    // between consecutive segments; each piece is (start, end) in arc position.
    internal static List<(double start, double end)> StraightPieces(
        List<(double dbl, double len, double dx, double dy, int i, double sx, double sy)> segs,
        List<Point3d> ring1, Dictionary<int, string> tmap, int nSeg)
    {
        var bounds = new List<(double start, double end)>();
        if (segs.Count == 0) return bounds;
        double pStart = segs[0].dbl;
        for (int k = 0; k + 1 < segs.Count; k++)
        {
            var allRad = false;
            { 
                int s = segs[k].i, sN = segs[k + 1].i, g = 0;
                // Walks every ring step from segment s up to sN, wrapping at nSeg, so a corner
                // hidden between two non-adjacent segments still splits the piece. The g guard
                // stops the loop after nSeg steps when sN is never reached.
                while (s != sN && g++ < nSeg)
                { int sP = (s + 1) % nSeg; if (CornerBetween(ring1, tmap, s, sP)) { allRad = true; break; } s = sP; }
            }
            // At a corner the current piece ends at the far end of segment k and the next piece
            // starts at segment k+1, so any gap between them belongs to neither piece.
            if (allRad) { bounds.Add((pStart, segs[k].dbl + segs[k].len)); pStart = segs[k + 1].dbl; }
        }
        var lastS = segs[segs.Count - 1];
        bounds.Add((pStart, lastS.dbl + lastS.len));
        return bounds;
    }

    // Seats fitting between a and b, summed over the straight pieces.
    internal static int SeatsBetween(List<(double start, double end)> pieces, double a, double b, double seatW)
    {
        int seats = 0;
        foreach (var (start, end) in pieces)
        {
            // Only the overlap of [a,b] with each piece counts, and seats are fitted per piece, so
            // a run crossing a corner fits no more seats than its pieces fit separately.
            double len = Math.Min(end, b) - Math.Max(start, a);
            if (len > 0) seats += SeatsIn(len, seatW);
        }
        return seats;
    }

    // Up to 3 over-run regions as text: per region its longest run (ties: later row) and its row
    // range, ordered by first row then x.
    internal static string OverRunsText(IEnumerable<(int row, int reg, int seats, double x, double y)> runs)
    {
        var regs = runs.GroupBy(r => r.reg)
            .Select(g =>
            {
                // Among runs of equal length, the higher row is reported.
                var top = g.OrderByDescending(r => r.seats).ThenByDescending(r => r.row).First();
                return (lo: g.Min(r => r.row), hi: g.Max(r => r.row), top);
            })
            .OrderBy(r => r.lo).ThenBy(r => r.top.x).ToList();
        var parts = regs.Take(3).Select(r =>
            $"up to {r.top.seats} seats on row{(r.lo == r.hi ? $" {r.lo + 1}" : $"s {r.lo + 1}-{r.hi + 1}")} near ({F(r.top.x, "0")}, {F(r.top.y, "0")})");
        // Only the first three regions are spelled out; the rest are counted as "+N more".
        return string.Join("; ", parts) + (regs.Count > 3 ? $"; +{regs.Count - 3} more" : "");
    }

    // Warns about seat runs still above maxBoth: failRegs regions had no free segment for an
    // automatic aisle; shortRegs regions have aisles everywhere yet a single segment exceeds the limit.
    internal static void ReportSplitOverRuns(List<string> warnings, int ti, int maxBoth,
                                             List<(int row, int reg, int seats, double x, double y)> overRuns,
                                             HashSet<int> failRegs, HashSet<int> shortRegs, string failRemedy)
    {
        var fails = overRuns.Where(r => failRegs.Contains(r.reg)).ToList();
        if (fails.Count > 0) warnings.Add(
            $"tier {ti + 1}: seat runs stay above Max Seats Per Run({maxBoth}) in "
            + $"{fails.Select(r => r.reg).Distinct().Count()} place(s) with no free segment for an automatic aisle"
            + $" (every segment center already holds a vomitory or aisle, or is too narrow for a seat) — {OverRunsText(fails)}. "
            + failRemedy);
        var shorts = overRuns.Where(r => shortRegs.Contains(r.reg)).ToList();
        if (shorts.Count > 0) warnings.Add(
            $"[HINT] tier {ti + 1}: seat runs stay above Max Seats Per Run({maxBoth}) in "
            + $"{shorts.Select(r => r.reg).Distinct().Count()} place(s) even with an aisle on every free ring segment"
            + $" - a single segment holds more seats than the limit ({OverRunsText(shorts)}). Add axes (shorter segments) or raise the limit.");
    }
}
