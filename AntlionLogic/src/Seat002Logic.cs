/*
 * Judges hand-placed seat rectangles on one stand tier against that tier's rings and the run-size
 * limits, and supplies the ring geometry this needs. RingGeo precomputes each ring polyline's
 * segments so nearest-point and arc-length queries are cheap. RingSetOf builds these for a 2D
 * tier's tread rings, and RunsAlongRings tests whether a segment follows them. JudgeTierSeats
 * gives each rect a band, an arc position and a front side, and splits each band into runs at
 * vomitory and aisle crossings. It counts each run's seats as total width over seat width, flags
 * runs outside the limits as poor, and appends its results and warnings to lists the caller owns;
 * RunSeat002Core hands every input to Seat2Run and returns its Run result.
 */
using System;
using System.Collections.Generic;
using Antlion.Contract;
using static Antlion.Logic.StandLogic;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Seat002Logic
{
    // ───────── CONSTANTS ─────────
    static readonly double[] RingSamples = { 0.15, 0.5, 0.85 }; // fractions along the segment that are judged

    // ───────── RUN EMBEDDING ON A RING ─────────
    /// <summary>True when each of 3 sample points along segment a→b has a nearest ring segment
    /// AND none of those ring segments is raked (≥30°) against a→b.</summary>
    static bool RunsAlongRings(RingGeo[] geo, int nRef, Point3d a, Point3d b)
    {
        // Only the plan (XY) length is used, so any height difference between a and b is ignored.
        double dx = b.X - a.X, dy = b.Y - a.Y, baseLen = Math.Sqrt(dx * dx + dy * dy);
        // A near-zero segment has no direction to compare, so it counts as not running along the
        // rings.
        if (baseLen < 1e-9) return false;
        foreach (double f in RingSamples)
        {
            // Each sample lies at fraction f of the way from a to b; a negative ring index means
            // no ring was found near that sample.
            var (ri, k, _) = NearestRingOf(geo, nRef, a.X + dx * f, a.Y + dy * f);
            if (ri < 0) return false;
            var sg = geo[ri]?.Seg(k);
            // The dot product with the unit tangent, divided by baseLen, is the absolute cosine of
            // the angle between a→b and the ring segment; a perpendicular segment gives 0 and
            // fails. A null ring or a zero-length segment also fails.
            if (sg == null || Math.Abs((dx * sg.Value.tx + dy * sg.Value.ty) / baseLen) < RingParallelCos) return false;
        }
        return true;
    }

    // ===========================

    // ───────── RING SET OF A 2D TIER ─────────
    // seat_curves[0] is the reference ring, [1..] are the tread rings; a curve whose polyline
    // cannot be extracted gets null (it simply sees no ring nearby).
    static (RingGeo[] geo, int nRef)? RingSetOf(Stand2DTier s2)
    {
        var rings = s2?.seat_curves;
        // A reference ring plus at least one tread ring is required.
        if (rings == null || rings.Count < 2) return null;
        var refPts = SeatLogic.PolylinePts(rings[0]);
        if (refPts == null) return null;
        // geo[k] holds seat_curves[k + 1], so geo[0] is the first tread ring.
        var geo = new RingGeo[rings.Count - 1];
        for (int k = 0; k < geo.Length; k++)
        {
            var p = SeatLogic.PolylinePts(rings[k + 1]);
            geo[k] = p == null ? null : new RingGeo(p);
        }
        // Only the reference ring's point count is returned; callers pass it on as nRef, and
        // ArcTable accepts only rings with exactly that many points.
        return (geo, refPts.Count);
    }

    // ===========================

    // ---- Sample a curve at n divisions; falls back to its end points ----
    static List<Point3d> SampleCurve(Curve crv, int n)
    {
        var pts = new List<Point3d>();
        try
        {
            // Passing true includes both end points, so an open curve gives n + 1 parameters.
            double[] par = crv.DivideByCount(n, true);
            if (par != null) foreach (var t in par) pts.Add(crv.PointAt(t));
        }
        catch { }
        // A thrown exception or fewer than two samples falls back to the start and end points, so
        // the result always holds at least two points.
        if (pts.Count < 2) { pts.Clear(); pts.Add(crv.PointAtStart); pts.Add(crv.PointAtEnd); }
        return pts;
    }


    // ---- Judge one tier's rects (JUDGE mode) ----
    // Returns: (over-run groups, under-run groups, judged rects, poor rects)
    static (int, int, int, int) JudgeTierSeats(int ti, List<Curve> tSeats,
        RingGeo geoFront, RingGeo[] geoAll, int nRef, bool isClosed,
        List<int> vomIdx, Dictionary<int, (double px, double py, double qx, double qy)> vomPts,
        List<SeatLogic.AisleAxis> axes,
        int maxBoth, int sMin, double seatW,
        List<Plane> jPlanes, List<Curve> jRects, List<Curve> jGood, List<Curve> jPoor,
        List<int> jTier, List<int> jRow, List<bool> jPoorFlags,
        List<double> jW, List<double> jD,
        List<string> warnings, List<string> seatDebug)
    {
        // Arc-length tables per band, and the run boundaries (vomitories, aisles) per band.
        var vArcCache = new Dictionary<int, double[]>();
        // Both caches are keyed by band index and live only for this call.
        var bArcsOf = new Dictionary<int, List<double>>();

        // table[k] is the arc length from the ring start to the start of segment k. A ring whose
        // point count differs from nRef gets null, which is not cached and is recomputed on each
        // call.
        double[] ArcTable(int j)
        {
            if (vArcCache.TryGetValue(j, out var cached)) return cached;
            var ring = geoAll[j];
            if (ring == null || ring.pts.Count != nRef) return null;
            var table = new double[ring.nSeg + 1];
            for (int k = 0; k < ring.nSeg; k++)
            {
                var sg = ring.Seg(k);
                // A zero-length segment adds 0, so the table stays indexed by segment.
                table[k + 1] = table[k] + (sg.HasValue ? sg.Value.len : 0);
            }
            vArcCache[j] = table;
            return table;
        }

        double? ArcAt(int j, double px, double py)
        {
            var ring = geoAll[j];
            var table = ArcTable(j);
            if (ring == null || table == null) return null;
            var hit = ring.Closest(px, py);
            if (!hit.HasValue) return null;
            var sg = ring.Seg(hit.Value.k);
            if (!sg.HasValue) return null;
            // The closest point is projected onto its segment and clamped to [0, len]; with
            // segment lengths 2 and 3 the table is {0, 2, 5}, and a hit 1.5 along segment 1 gives
            // 3.5.
            double along = (hit.Value.x - sg.Value.ax) * sg.Value.tx + (hit.Value.y - sg.Value.ay) * sg.Value.ty;
            return table[hit.Value.k] + Math.Max(0, Math.Min(sg.Value.len, along));
        }

        List<double> BoundaryArcs(int j)
        {
            if (bArcsOf.TryGetValue(j, out var cached)) return cached;
            var arcs = new List<double>();
            foreach (int v in vomIdx)
            {
                if (vomPts.TryGetValue(v, out var vp))
                {
                    // A vomitory is placed at the midpoint of its p and q points.
                    var s = ArcAt(j, (vp.px + vp.qx) * 0.5, (vp.py + vp.qy) * 0.5);
                    if (s.HasValue) arcs.Add(s.Value);
                }
            }
            foreach (var axis in axes)
            {
                // An aisle axis only bounds bands within its inclusive range jFrom..jTo.
                if (axis.jFrom <= j && j <= axis.jTo)
                {
                    var p = axis.PosAt(j);
                    var s = ArcAt(j, p.Item1, p.Item2);
                    if (s.HasValue) arcs.Add(s.Value);
                }
            }
            arcs.Sort();
            bArcsOf[j] = arcs;
            return arcs;
        }

        int SectionOf(List<double> arcs, double s)
        {
            // With no boundaries the whole band is one run.
            if (arcs.Count == 0) return 0;
            int n = 0;
            foreach (double b in arcs) if (b <= s) n++;
            // With boundaries {10, 20, 30}: s = 5 gives 0 and s = 25 gives 2; s = 35 gives 3,
            // which a closed ring wraps to 0 so the stretch past the last boundary joins the
            // stretch before the first.
            return isClosed ? n % arcs.Count : n;
        }

        // ---- Pass 1: band, arc position, ring side and size of every rect ----
        var cand = new List<(Curve crv, double z, int band, double arc, int side, double w, double d)>();
        // These counters only feed the warnings at the end.
        int invalid = 0, degenerate = 0, offGeo = 0;
        // minOffGeoD stays at MaxValue when no rect is off the rings, which the debug line prints
        // as n/a.
        double minOffGeoD = double.MaxValue, maxOffGeoD = 0;
        foreach (var crv in tSeats)
        {
            var pts = SeatLogic.PolylinePts(crv);
            var q = RectQuad(crv, CollinearDeg);
            // A rect must yield both a polyline and a quad to be judged.
            if (crv == null || pts == null || !q.HasValue) { invalid++; continue; }
            var (corners, mx, my) = q.Value;
            int band = CenterBand(mx, my, geoFront, geoAll, nRef, out double centerDist);
            if (band < 0) // every band misses this center
            {
                offGeo++;
                if (centerDist < minOffGeoD) minOffGeoD = centerDist;
                // An infinite distance is kept out of the maximum so the reported range stays
                // finite.
                if (centerDist != double.MaxValue && centerDist > maxOffGeoD) maxOffGeoD = centerDist;
                continue;
            }
            double? arc = ArcAt(band, mx, my);
            // ArcAt gives null when the band's ring lacks nRef points or no valid segment is hit;
            // such rects count as invalid.
            if (!arc.HasValue) { invalid++; continue; }
            // the side whose midpoint lies nearest the band's ring is the seat's front
            var ring = geoAll[band];
            // Side k is the edge from corners[k] to corners[k + 1]; on equal distances the lowest
            // k is kept.
            int side = 0;
            double best = double.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                double ex = (corners[k].Item1 + corners[(k + 1) % 4].Item1) * 0.5;
                double ey = (corners[k].Item2 + corners[(k + 1) % 4].Item2) * 0.5;
                var hit = ring.Closest(ex, ey);
                if (hit.HasValue && hit.Value.d < best) { best = hit.Value.d; side = k; }
            }
            var c0 = corners[side];
            var c1 = corners[(side + 1) % 4];
            var c2 = corners[(side + 2) % 4];
            // w is the front edge length (seat width) and d the following edge (seat depth).
            double w = Math.Sqrt((c1.Item1 - c0.Item1) * (c1.Item1 - c0.Item1) + (c1.Item2 - c0.Item2) * (c1.Item2 - c0.Item2));
            double d = Math.Sqrt((c2.Item1 - c1.Item1) * (c2.Item1 - c1.Item1) + (c2.Item2 - c1.Item2) * (c2.Item2 - c1.Item2));
            if (w < 1e-9 || d < 1e-9) { degenerate++; continue; }
            // The height comes from the first polyline vertex and sets the output plane's Z.
            cand.Add((crv, pts[0].Z, band, arc.Value, side, w, d));
        }

        // ---- Pass 2: group rects into runs (band, section between boundaries) ----
        var groups = new Dictionary<(int band, int section), List<int>>();
        for (int i = 0; i < cand.Count; i++)
        {
            // A run is identified by its band together with its section between boundaries.
            int sec = SectionOf(BoundaryArcs(cand[i].band), cand[i].arc);
            if (!groups.TryGetValue((cand[i].band, sec), out var members))
            {
                members = new List<int>();
                groups[(cand[i].band, sec)] = members;
            }
            members.Add(i);
        }

        // A run is counted as its total width ÷ Seat Width; over or under the limits flags it poor.
        var poor = new bool[cand.Count];
        int over = 0, under = 0, offWidth = 0;
        foreach (var g in groups)
        {
            double sumW = 0;
            bool odd = false;
            foreach (int i in g.Value)
            {
                sumW += cand[i].w;
                // An off-width seat is only reported in the warning; it does not make the run poor
                // by itself.
                if (Math.Abs(cand[i].w - seatW) > SeatLogic.TouchTol) odd = true;
            }
            // With seatW 0.5 and widths summing to 2.9, 5.8 rounds to 6 seats; a non-positive
            // seatW falls back to counting rects.
            int seats = seatW > 0 ? (int)Math.Round(sumW / seatW) : g.Value.Count;
            if (odd) offWidth++;
            // When both limits are broken the run is counted as over, and every rect in it is
            // flagged poor.
            if (seats > maxBoth || seats < sMin)
            {
                if (seats > maxBoth) over++; else under++;
                foreach (int i in g.Value) poor[i] = true;
            }
        }
        if (over + under > 0)
        {
            warnings.Add($"[INFO] tier {ti + 1}: seat run violations — over {over} / under {under} (judge mode, limits Max Seats Per Run={maxBoth} / Min Seats Per Run={sMin}"
                + (offWidth > 0 ? $"; {offWidth} group(s) hold seats wider or narrower than Seat Width {Units.Fmt(seatW)}, counted as width ÷ Seat Width" : "")
                + ") — shown in Poor Seat Rects.");
        }

        // ---- Output: a plane on the front side facing into the rect, plus the verdict ----
        int poorCount = 0;
        for (int i = 0; i < cand.Count; i++)
        {
            var (crv, z, band, _, side, w, d) = cand[i];
            // Corners are recomputed because cand does not store them; pass 1 kept only curves
            // whose quad had a value.
            var (corners, mx, my) = RectQuad(crv, CollinearDeg).Value;
            var p0 = corners[side];
            var p1 = corners[(side + 1) % 4];
            // The plane's X axis is the unit vector along the front edge, normalised by the stored
            // width w.
            double ux = (p1.Item1 - p0.Item1) / w, uy = (p1.Item2 - p0.Item2) / w;
            // v is u turned 90° counterclockwise in plan.
            double vx = -uy, vy = ux;
            double ex = (p0.Item1 + p1.Item1) * 0.5, ey = (p0.Item2 + p1.Item2) * 0.5;
            // v is flipped when it points away from the rect center, so the plane's Y axis always
            // faces into the seat.
            if (vx * (mx - ex) + vy * (my - ey) < 0) { vx = -vx; vy = -vy; }
            jPlanes.Add(new Plane(new Point3d(p0.Item1, p0.Item2, z), new Vector3d(ux, uy, 0), new Vector3d(vx, vy, 0)));
            // Every output list gets exactly one entry per candidate, so one index addresses the
            // same seat across all of them.
            jTier.Add(ti);
            jRow.Add(band);
            jPoorFlags.Add(poor[i]);
            jW.Add(w);
            jD.Add(d);
            if (poor[i]) poorCount++;
            // jRects and the good/poor list each receive their own duplicate rather than sharing
            // one curve.
            jRects.Add(crv.DuplicateCurve());
            var dup = crv.DuplicateCurve();
            if (poor[i]) jPoor.Add(dup); else jGood.Add(dup);
        }

        if (invalid + degenerate > 0)
            warnings.Add($"tier {ti + 1}: {invalid + degenerate} Custom Seats curve(s) excluded from judging — not a closed 4-point polyline, no tread ring found near it, or a degenerate rect.");
        if (offGeo > 0)
        {
            warnings.Add($"tier {ti + 1}: {offGeo} custom seat rect(s) skipped — they do not sit on the current rings (nearest ring {Rng(minOffGeoD, maxOffGeoD)} from the seat center). The curves are stale, or the tree branch (tier number) is wrong.");
            seatDebug.Add($"SREJ tier={ti} off={offGeo} dmin={(minOffGeoD == double.MaxValue ? "n/a" : F(minOffGeoD, "0"))} dmax={F(maxOffGeoD, "0")}");
        }
        // The judged count covers only the candidates; invalid, degenerate and off-ring rects are
        // excluded.
        return (over, under, cand.Count, poorCount);
    }

    // ---- Core entry: one seat run over all sections ----
    static (List<Plane>, List<Curve>, List<int>, List<string>, string, List<string>, List<Curve>,
        List<Curve>, List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>,
        List<Curve>, List<int>, SeatResult, string) RunSeat002Core(
        List<StandSection> sections, Axis axis, Stand2DResult stand2d,
        List<List<Curve>> vomTree, List<List<Curve>> aisleTree, List<List<Curve>> seatTree, List<List<Curve>> wcTree,
        double seatWidth, double seatDepth, int seatMaxBoth, int seatMin, double aisleWidth, List<int> aisleSide,
        double maxRiserStep, bool aisleSplit, double wcRatioTarget, double wcWidth, double wcDepth,
        VomitoryResult vomitory)
    {
        // All inputs are forwarded unchanged to a new Seat2Run, and its Run result is returned as
        // is.
        return new Seat2Run(sections, axis, stand2d, vomTree, aisleTree, seatTree, wcTree,
            seatWidth, seatDepth, seatMaxBoth, seatMin, aisleWidth, aisleSide, maxRiserStep, aisleSplit,
            wcRatioTarget, wcWidth, wcDepth, vomitory).Run();
    }

    // ───────── RING GEOMETRY ─────────
    // Per-segment start, unit direction, length and bounding box of a ring polyline.
    sealed class RingGeo
    {
        /// <summary>
        /// The constructor stores the caller's list reference rather than a copy.
        /// </summary>
        public readonly List<Point3d> pts;
        public readonly int nSeg;
        readonly double[] pax, pay, dirx, diry, len;
        readonly double[] bx0, by0, bx1, by1;
        readonly bool[] ok;

        public RingGeo(List<Point3d> ring)
        {
            pts = ring;
            // A ring with fewer than two points has no segments.
            nSeg = Math.Max(0, ring.Count - 1);
            pax = new double[nSeg]; pay = new double[nSeg];
            dirx = new double[nSeg]; diry = new double[nSeg];
            len = new double[nSeg];
            bx0 = new double[nSeg]; by0 = new double[nSeg];
            bx1 = new double[nSeg]; by1 = new double[nSeg];
            ok = new bool[nSeg];
            for (int k = 0; k < nSeg; k++)
            {
                var a = ring[k];
                var b = ring[k + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy);
                pax[k] = a.X;
                pay[k] = a.Y;
                len[k] = l;
                bx0[k] = Math.Min(a.X, b.X);
                bx1[k] = Math.Max(a.X, b.X);
                by0[k] = Math.Min(a.Y, b.Y);
                by1[k] = Math.Max(a.Y, b.Y);
                // Near-zero segments are marked unusable and keep a zero direction; Seg and
                // Closest skip them.
                if (l < 1e-9) ok[k] = false;
                else
                {
                    ok[k] = true;
                    dirx[k] = dx / l;
                    diry[k] = dy / l;
                }
            }
        }

        // Segment k as (start x, start y, unit dir x, unit dir y, length); null if missing or zero-length.
        public (double ax, double ay, double tx, double ty, double len)? Seg(int k)
        {
            if (k < 0 || k >= nSeg || !ok[k]) return null;
            return (pax[k], pay[k], dirx[k], diry[k], len[k]);
        }

        // Closest point on the ring to (px, py): (x, y, segment index, distance); null if no valid segment.
        public (double x, double y, int k, double d)? Closest(double px, double py)
        {
            double bestSq = double.MaxValue, bx = 0, by = 0;
            int bestK = -1;
            for (int k = 0; k < nSeg; k++)
            {
                if (!ok[k]) continue;
                // ox and oy give the distance from the point to the segment's bounding box, a
                // lower bound on the distance to the segment itself.
                double ox = px < bx0[k] ? bx0[k] - px : px > bx1[k] ? px - bx1[k] : 0;
                double oy = py < by0[k] ? by0[k] - py : py > by1[k] ? py - by1[k] : 0;
                if (ox * ox + oy * oy >= bestSq) continue; // box already farther than the best hit
                // t is the projection onto the segment, clamped so the hit stays between its ends.
                double t = (px - pax[k]) * dirx[k] + (py - pay[k]) * diry[k];
                t = Math.Max(0, Math.Min(len[k], t));
                double hx = pax[k] + dirx[k] * t, hy = pay[k] + diry[k] * t;
                double dSq = (px - hx) * (px - hx) + (py - hy) * (py - hy);
                // The strict comparison keeps the first segment when distances tie.
                if (dSq < bestSq)
                {
                    bestSq = dSq;
                    bx = hx;
                    by = hy;
                    bestK = k;
                }
            }
            // There is no hit when the ring has no segments or every segment is zero-length.
            if (bestK < 0) return null;
            return (bx, by, bestK, Math.Sqrt(bestSq));
        }
    }
}
