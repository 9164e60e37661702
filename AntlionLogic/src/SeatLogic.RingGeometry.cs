/*
 * Places seats along tier rings and supplies the ring geometry the placement needs. Per-ring
 * cumulative arc lengths and centroids are cached by ring index in the state struct passed by ref,
 * so repeat calls for the same index reuse them. Other helpers turn plane points into arc
 * positions and back, cut a ring between two arc positions, cast rays across to a neighbouring
 * ring, and clip a seat quad by a line to measure area. FillSeat appends each placed seat to
 * a.rects and returns its footprint, which the next call takes as prevF for its overlap check.
 * Calls must therefore run in seat order along the ring. The nested classes carry per-tier and
 * aisle context between these helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class SeatLogic
{
    /// <summary>
    /// Returns the arc midpoint of a vomitory's extent on the segment described by a.g, or null
    /// when there are no bounds. a.g must hold a value, because .Value is read without a check.
    /// </summary>
    private static double? VomMidArc(
        (double, double, double, double)? wp, ref VomitoryState a
    )
    {
        (double, double, double, double)? ww = wp ?? (a.vomPts.TryGetValue(a.iA, out var c) ? c : ((double, double, double, double)?)null);
        if (ww == null)
        {
            return null;
        }

        var (dlenAt, vlen) = VomArcBounds(ww.Value, a.g.Value.Item1, a.g.Value.Item2, a.g.Value.Item3, a.g.Value.Item4);
        // Midpoint of the (lo, hi) arc pair from VomArcBounds. For example, lo 4 and hi 10 give 7.
        return (dlenAt + vlen) * 0.5;
    }

    /// <summary>
    /// Places one seat at arc position pos and returns its footprint, or returns prevF unchanged
    /// when the seat is rejected. Returning prevF keeps the next seat's overlap test aimed at the
    /// last seat actually placed.
    /// </summary>
    private static List<(double, double)> FillSeat(
        double pos,
        string kind,
        List<(double, double)> prevF,
        ref SeatSegmentState a
    )
    {
        var anchor = AnchorAt(a.segsUp, pos, a.ccx, a.ccy);
        if (anchor is not { } p)
        {
            if (TrOn)
            {
                Tr($"FILLNO kind={kind} pos={pos:F0} why=anchor");
            }

            return prevF;
        }

        var (x, y, seg, tx, ty, _, _, (loc, segLen)) = p;
        // The seat's half-width overhangs the start or end of its segment beyond Tol. For example,
        // loc 0.2 and halfW 0.25 give -0.05, which is a start overhang, so FilterPass decides
        // whether the seat may cross that end.
        if (loc - a.halfW < -Tol || loc + a.halfW > segLen + Tol)
        {
            bool atStart = loc - a.halfW < -Tol;
            if (!FilterPass(a.ring, a.nSeg, a.isClosed, seg, atStart, a.iA, a.iB, a.clipStart, a.clipEnd, 1d))
            {
                if (TrOn)
                {
                    Tr($"FILLNO kind={kind} pos={pos:F0} why=clip seg={seg} loc={loc:F0} segL={segLen:F0} side={(atStart ? "S" : "E")} xy=({x:F0},{y:F0})");
                }

                return prevF;
            }
        }

        if (TrOn && _trDetail)
        {
            TrD($"FILL kind={kind} pos={pos:F0} seg={seg} xy=({x:F0},{y:F0})");
        }

        // The left normal (-ty, tx) is the candidate seat direction, and FieldSide may flip it
        // toward the seating field.
        var (nx, ny) = FieldSide(-ty, tx, x, y, a.sideRef, seg, a.sideAhead, a.ccx, a.ccy);
        var rect = SeatRect(x, y, (tx, ty), (nx, ny), a.halfW, a.seatDepth);
        // An overlap with the previous seat is only counted in satCnt[0]. The seat is still
        // recorded and returned.
        if (a.satCnt != null && SeatOverlapsPrev(prevF, x, y, tx, ty, nx, ny, a.halfW, a.seatDepth))
        {
            a.satCnt[0]++;
        }

        // Each record holds center x, y, z, then tangent, then normal. ShrunkRect and
        // SeatSide.SeatPlane read this same seven-value layout.
        a.rects.Add((x, y, a.z, tx, ty, nx, ny));
        return rect;
    }

    /// <summary>
    /// Index 0 is the front edge, and index k ≥ 1 is ringsAll[k - 1]. Indices past the last ring
    /// return null.
    /// </summary>
    private static List<Point3d> RingAt(int k, ref RingGeoState s)
    {
        if (k == 0)
        {
            return s.front;
        }

        if (k - 1 >= s.ringsAll.Count)
        {
            return null;
        }

        return s.ringsAll[k - 1];
    }

    /// <summary>
    /// Result holds cumulative arc lengths with segment starts at arcs[j] and total length at
    /// arcs[nSeg], plus the ring centroid. A null result is not cached, so a ring whose point count
    /// differs from nRef is checked again on each call.
    /// </summary>
    private static (double[], double, double)? RingGeoAt(int k, ref RingGeoState s)
    {
        if (s.ringGeo.TryGetValue(k, out var cached))
        {
            return cached;
        }

        var ring = RingAt(k, ref s);
        if (ring == null || ring.Count != s.nRef)
        {
            return null;
        }

        var arcs = new double[s.nSeg + 1];
        for (int j = 0; j < s.nSeg; j++)
        {
            var sg = SegGeom(ring, j);
            // A segment for which SegGeom gives null adds zero length. For example, segment
            // lengths 3 and 4 give arcs [0, 3, 7].
            arcs[j + 1] = arcs[j] + (sg?.Item5 ?? 0d);
        }

        var (cx, cy) = Centroid(ring);
        var geo = (arcs, cx, cy);
        s.ringGeo[k] = geo;
        return geo;
    }

    /// <summary>
    /// Rebuilds pending seat k smaller by shrink. The center moves along the normal, the half-width
    /// drops by shrink and the depth drops by twice shrink, floored at Tol. For example, halfW
    /// 0.25, seatD 0.8 and shrink 0.05 give 0.2 and 0.7.
    /// </summary>
    private static List<(double, double)> ShrunkRect(int k, double shrink, ref SeatSizeState s)
    {
        var r = s.c.pendingRects[k];
        return SeatRect(
            r.Item1 + r.Item6 * shrink,
            r.Item2 + r.Item7 * shrink,
            (r.Item4, r.Item5),
            (r.Item6, r.Item7),
            s.halfW - shrink,
            Math.Max(s.seatD - 2d * shrink, Tol)
        );
    }

    /// <summary>
    /// Vertex average, not the area centroid. The two agree for parallelograms, and LINQ Average
    /// throws on an empty list.
    /// </summary>
    internal static (double, double) QuadCentroid(List<(double, double)> q)
    {
        return (q.Average(p => p.Item1), q.Average(p => p.Item2));
    }

    /// <summary>
    /// Finds the ring vertex nearest (x, y) within s.reach. Returns that vertex and the unit
    /// direction to the vertex with the same index on an adjacent ring. Returns null when no ring
    /// list exists or nothing qualifies.
    /// </summary>
    private static (double, double, double, double)? NearestRingDir(double x, double y, ref SeatSizeState s)
    {
        var rings = s.c.ringsAll;
        if (rings == null)
        {
            return null;
        }

        // Squared distances are compared throughout. Because of the strict test below, a vertex
        // exactly at reach is excluded, and on ties the first vertex found is kept.
        double best = s.reach * s.reach;
        (double, double, double, double)? hit = null;
        for (int f = 0; f < rings.Count; f++)
        {
            var g = rings[f];
            if (g == null || g.Count < 2)
            {
                continue;
            }

            // The partner ring must have the same point count so that index l matches. The next
            // ring is preferred and the previous ring is the fallback, and a ring with neither is
            // skipped.
            List<Point3d> h = f + 1 < rings.Count && rings[f + 1]?.Count == g.Count
                ? rings[f + 1]
                : f - 1 >= 0 && rings[f - 1]?.Count == g.Count
                    ? rings[f - 1]
                    : null;
            if (h == null)
            {
                continue;
            }

            for (int l = 0; l < g.Count; l++)
            {
                double ddx = g[l].X - x;
                double ddy = g[l].Y - y;
                double d2 = ddx * ddx + ddy * ddy;
                if (d2 >= best)
                {
                    continue;
                }

                double ox = h[l].X - g[l].X;
                double oy = h[l].Y - g[l].Y;
                double len = Math.Sqrt(ox * ox + oy * oy);
                // A zero-length offset has no direction, so that vertex is passed over instead of
                // dividing by near zero.
                if (len < Degen)
                {
                    continue;
                }

                best = d2;
                hit = (g[l].X, g[l].Y, ox / len, oy / len);
            }
        }

        return hit;
    }

    /// <summary>
    /// Clips polygon q to the half-plane left of the directed line through (px, py) along (dx, dy),
    /// then takes the shoelace area. A crossing edge gains its intersection point. Example: the
    /// unit square cut by the line through (0.5, 0) along (0, 1) keeps (0,0), (0.5,0), (0.5,1),
    /// (0,1), for area 0.5.
    /// </summary>
    internal static double ClippedArea(List<(double, double)> q, double px, double py, double dx, double dy)
    {
        var kept = new List<(double, double)>();
        for (int c = 0; c < q.Count; c++)
        {
            var d = q[c];
            var e = q[(c + 1) % q.Count];
            // The sign of the cross product of the direction with the vertex offset gives the
            // side. Zero counts as kept.
            double f = dx * (d.Item2 - py) - dy * (d.Item1 - px);
            double g = dx * (e.Item2 - py) - dy * (e.Item1 - px);
            if (f >= 0d)
            {
                kept.Add((d.Item1, d.Item2));
            }

            if (f >= 0d != g >= 0d)
            {
                // Linear interpolation factor where the signed distance crosses zero. f and g have
                // opposite signs here, so the denominator is nonzero.
                double t = f / (f - g);
                kept.Add((d.Item1 + (e.Item1 - d.Item1) * t, d.Item2 + (e.Item2 - d.Item2) * t));
            }
        }

        double area = 0d;
        for (int i = 0; i < kept.Count; i++)
        {
            var j = kept[i];
            var k = kept[(i + 1) % kept.Count];
            area += j.Item1 * k.Item2 - k.Item1 * j.Item2;
        }

        // The absolute value makes the result independent of q's winding. An empty clip gives 0.
        return Math.Abs(area) * 0.5;
    }

    /// <summary>
    /// Smaller of the two parts cut by the axis, taking seatW × seatD as the whole seat area. For
    /// example, a 0.5 × 0.8 seat with 0.1 on the left gives min(0.1, 0.3) = 0.1.
    /// </summary>
    private static double SplitArea(List<(double, double)> q, (double, double, double, double) ax, ref SeatSizeState s)
    {
        double area = ClippedArea(q, ax.Item1, ax.Item2, ax.Item3, ax.Item4);
        return Math.Min(area, s.seatW * s.seatD - area);
    }

    /// <summary>
    /// Arc position on polyline g.Item1 of the point nearest (x, y), with g.Item2[c] as the
    /// cumulative arc at vertex c. For example, the segment (0,0)→(4,0) with the point (1,2) gives
    /// t 0.25 and a result of arcs[0] + 1.
    /// </summary>
    internal static double ArcParamAt((List<Point3d>, double[], double) g, double x, double y)
    {
        double best = double.MaxValue;
        double param = 0d;
        for (int c = 0; c + 1 < g.Item1.Count; c++)
        {
            double x0 = g.Item1[c].X;
            double y0 = g.Item1[c].Y;
            double ex = g.Item1[c + 1].X - x0;
            double ey = g.Item1[c + 1].Y - y0;
            double len2 = ex * ex + ey * ey;
            // Segments shorter than 1e-6 are skipped. A polyline with fewer than two usable points
            // yields 0.
            if (len2 < 1e-12)
            {
                continue;
            }

            double t = Math.Max(0d, Math.Min(1d, ((x - x0) * ex + (y - y0) * ey) / len2));
            double ddx = x0 + ex * t - x;
            double ddy = y0 + ey * t - y;
            double d2 = ddx * ddx + ddy * ddy;
            if (d2 < best)
            {
                best = d2;
                param = g.Item2[c] + Math.Sqrt(len2) * t;
            }
        }

        return param;
    }

    /// <summary>
    /// Sorts the caller's list in place by start, then joins intervals that overlap or sit within
    /// TouchTol. For example, (0,2), (1,1.5) and (2,5) become (0,5), and Max keeps an inner
    /// interval from shortening the end.
    /// </summary>
    internal static List<(double, double)> MergeIntervals(List<(double, double)> l)
    {
        l.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var merged = new List<(double, double)>();
        foreach (var e in l)
        {
            if (merged.Count > 0 && e.Item1 <= merged[^1].Item2 + TouchTol)
            {
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, e.Item2));
            }
            else
            {
                merged.Add(e);
            }
        }

        return merged;
    }

    /// <summary>
    /// Steps needed at tread j, with j clamped to the last tread. Riser misses are logged per tread
    /// and capped results are counted into b.
    /// </summary>
    private static int StepNeedAt(int j, ref RowBuildState a, ref RiserState b)
    {
        int jc = Math.Min(j, a.nTreadsAll - 1);
        int need = StepNeed(a.rows, jc, a.nTreadsAll, a.maxRiserStep, out bool riserMiss, out bool capped);
        // Treads at or beyond the last row, when treads outnumber rows, do not report riser
        // misses.
        bool pastRows = a.rows.Count > 0 && a.nTreadsAll > a.rows.Count && jc >= a.rows.Count - 1;
        if (riserMiss && !pastRows)
        {
            b.riserMissJ.Add(jc);
        }

        if (capped)
        {
            b.capped++;
        }

        return need;
    }

    /// <summary>
    /// Same indexing as RingAt, over the row-build state.
    /// </summary>
    private static List<Point3d> TierRingAt(int k, ref RowBuildState s)
    {
        if (k == 0)
        {
            return s.front;
        }

        if (k - 1 >= s.ringsAll.Count)
        {
            return null;
        }

        return s.ringsAll[k - 1];
    }

    /// <summary>
    /// Same computation as RingGeoAt, with its cache kept in the riser state so it outlives the
    /// row-build struct.
    /// </summary>
    private static (double[] arcs, double cx, double cy)? TierRingGeoAt(int k, ref RowBuildState s, ref RiserState st)
    {
        if (st.ringGeo.TryGetValue(k, out var cached))
        {
            return cached;
        }

        var ring = TierRingAt(k, ref s);
        if (ring == null || ring.Count != s.nRef)
        {
            return null;
        }

        var arcs = new double[s.nSeg + 1];
        for (int j = 0; j < s.nSeg; j++)
        {
            var sg = SegGeom(ring, j);
            arcs[j + 1] = arcs[j] + (sg?.Item5 ?? 0d);
        }

        var (cx, cy) = Centroid(ring);
        var geo = (arcs, cx, cy);
        st.ringGeo[k] = geo;
        return geo;
    }

    /// <summary>
    /// Ring-wide arc intervals covered on tread j by each non-continuous aisle axis that has bounds
    /// there. The result is cached per tread, including an empty list when the ring or its geometry
    /// is missing. Intervals come back unsorted and unmerged.
    /// </summary>
    private static List<(double lo, double hi)> UserIntervals(int j, ref RowBuildState a, ref RiserState b)
    {
        if (b.userIv.TryGetValue(j, out var cached))
        {
            return cached;
        }

        var ivs = new List<(double, double)>();
        var ring = TierRingAt(j, ref a);
        var geo = TierRingGeoAt(j, ref a, ref b);
        if (ring != null && geo.HasValue)
        {
            foreach (AisleAxis ax in a.tierAisleAxes)
            {
                if (ax.cont || j < ax.jFrom || j > ax.jTo)
                {
                    continue;
                }

                var bounds = ax.BoundsAt(j);
                if (!bounds.HasValue)
                {
                    continue;
                }

                int k = ax.SegAtJ(j);
                var sg = SegGeom(ring, k);
                if (!sg.HasValue)
                {
                    continue;
                }

                var (lo, hi) = VomArcBounds(bounds.Value, sg.Value.Item1, sg.Value.Item2, sg.Value.Item3, sg.Value.Item4);
                // The segment-local bounds are shifted by the segment's start arc. For example,
                // arcs[k] 12 with lo 1 and hi 2.2 gives (13, 14.2).
                ivs.Add((geo.Value.Item1[k] + lo, geo.Value.Item1[k] + hi));
            }
        }

        b.userIv[j] = ivs;
        return ivs;
    }

    /// <summary>
    /// Returns the ring polyline from arc a to arc b: an interpolated start point, every vertex
    /// strictly inside, and an interpolated end point. Closed rings wrap positions modulo tot, so a
    /// = -1 with tot 10 maps to 9. Open rings clamp to [0, tot].
    /// </summary>
    private static List<Point3d> ArcSlice(List<Point3d> ring, double[] va, double tot, double a, double b, ref RowBuildState c)
    {
        var pts = new List<Point3d>();
        var (sx, sy) = PointAtArc(ring, va, c.nSeg, c.isClosed, tot, c.isClosed ? (a % tot + tot) % tot : Math.Max(0d, Math.Min(tot, a)));
        pts.Add(new Point3d(sx, sy, ring[0].Z));
        // Vertex scanning starts at the segment containing a. Crossing the seam is written as b
        // past tot, for example a 9 and b 11 on tot 10.
        int first = SegIndexAtArc(va, c.nSeg, (a % tot + tot) % tot);
        for (int i = 0; i <= c.nSeg; i++)
        {
            int j = (first + i) % c.nSeg;
            // va[j + 1] is the arc at the end vertex of segment j, which is the vertex added
            // below.
            double k = va[j + 1];
            // Moves each vertex's cumulative arc to its first wrap above a, so a slice that crosses
            // the ring's seam still collects the vertices after the wrap.
            while (k < a)
            {
                k += tot;
            }

            // On closed rings, keeps k within one turn above a, so a vertex is not pushed a full
            // lap too far.
            while (c.isClosed && k - tot > a)
            {
                k -= tot;
            }

            // The first vertex at or past b ends the scan, so when b ≤ a only the two end points
            // are returned.
            if (k >= b)
            {
                break;
            }

            int l = (j + 1) % c.nSeg;
            pts.Add(new Point3d(ring[l].X, ring[l].Y, ring[l].Z));
        }

        var (ex, ey) = PointAtArc(ring, va, c.nSeg, c.isClosed, tot, c.isClosed ? (b % tot + tot) % tot : Math.Max(0d, Math.Min(tot, b)));
        // Both interpolated points take the Z of ring[0] rather than an interpolated height.
        pts.Add(new Point3d(ex, ey, ring[0].Z));
        return pts;
    }

    /// <summary>
    /// Casts a ray from (px, py) along the left normal of (dx0, dy0), then along the right normal,
    /// against segment jSeg and its neighbours at offsets 0, ±1, ±2 on b.rr2. The first hit within
    /// the segment, with a margin of Units.L(1d), gives the hit point and its clamped arc position
    /// on that ring.
    /// </summary>
    private static (double, double, double)? ProjectAcross(
        double px,
        double py,
        double dx0,
        double dy0,
        int jSeg,
        ref RowBuildState a,
        ref RingScratch b,
        ref ArcScratch c
    )
    {
        foreach (double sgn in new[] { 1d, -1d })
        {
            foreach (int off in new[] { 0, 1, -1, 2, -2 })
            {
                // The double modulo keeps negative offsets in range. For example, jSeg 0 with off
                // -1 and nSeg 8 gives 7.
                int j = ((jSeg + off) % a.nSeg + a.nSeg) % a.nSeg;
                var hit = ProjectOntoSeg(px, py, -dy0 * sgn, dx0 * sgn, b.rr2, j);
                if (hit.HasValue && hit.Value.Item5 >= -Units.L(1d) && hit.Value.Item5 <= hit.Value.Item6 + Units.L(1d))
                {
                    return (hit.Value.Item1, hit.Value.Item2, c.arcsR2[j] + Math.Max(0d, Math.Min(hit.Value.Item6, hit.Value.Item5)));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Bundles one tier's ring, vomitory lookups and working arrays, so that a pass can share them
    /// through one reference.
    /// </summary>
    private sealed class BTier
    {
        public int ti;
        public int nSeg;
        public int nRef;
        public bool isClosed;
        public List<Point3d> ring;
        public List<List<Point3d>> ringsAll;
        public Dictionary<int, string> tmap;
        public Func<int, bool> isVomJ;
        public double vomW;
        public double totalArc;
        public double[] vArc;
        public List<int> vomIdx;
        public Dictionary<int, (double, double, double, double)> vomPtsIn;
        public Curve[] rectOf;
        public bool hasRects;
        public int[] segCur;
        public double[] lo0;
        public double[] hi0;
        public double[] aLo;
        public double[] aHi;
        public double[] delta;
        public double[] mx;
        public double[] my;
        public double[] tx;
        public double[] ty;
        public double[] sdx;
        public double[] sdy;
        public (double, double, double, double)[] wpCur;
        public bool[] movable;
        public bool[] hasWp;
        public bool[] curveAdj;
    }

    /// <summary>
    /// Aisle axis spanning treads jFrom..jTo, with a default point (ax, ay) and segment segI. The
    /// at and segAt maps override these per tread, holding bounds as two corner points. Axes with
    /// cont set are passed over by UserIntervals.
    /// </summary>
    internal sealed class AisleAxis
    {
        public double ax;
        public double ay;
        public int segI;
        public int jFrom;
        public int jTo;
        public bool cont;
        public Dictionary<int, (double, double, double, double)> at;
        public Dictionary<int, int> segAt;
        public bool poly;
        public HashSet<int> yieldAt;

        /// <summary>
        /// Falls back to segI when the tread has no override.
        /// </summary>
        public int SegAtJ(int j)
        {
            if (segAt == null || !segAt.TryGetValue(j, out int s))
            {
                return segI;
            }

            return s;
        }

        /// <summary>
        /// Also true if any tread override uses segment s. ContainsValue scans every entry.
        /// </summary>
        public bool OccupiesSeg(int s)
        {
            return segI == s || segAt != null && segAt.ContainsValue(s);
        }

        /// <summary>
        /// Midpoint of the tread's corner points. For example, (0, 0, 2, 4) gives (1, 2). Without
        /// an entry, returns (ax, ay).
        /// </summary>
        public (double cx, double cy) PosAt(int j)
        {
            if (at == null || !at.TryGetValue(j, out var b))
            {
                return (ax, ay);
            }

            return ((b.Item1 + b.Item3) * 0.5, (b.Item2 + b.Item4) * 0.5);
        }

        /// <summary>
        /// Unlike PosAt, there is no fallback here: a tread without bounds gives null.
        /// </summary>
        public (double, double, double, double)? BoundsAt(int j)
        {
            if (at == null || !at.TryGetValue(j, out var b))
            {
                return null;
            }

            return b;
        }

        public bool IsPoly => poly;
    }

    /// <summary>
    /// Per-tier context for seat placement. It carries rings, vomitory and aisle data, output lists
    /// and counters. The int[] counters let holders of this object increment shared totals.
    /// pendingRects uses the seven-value seat layout of center, tangent and normal.
    /// </summary>
    internal sealed class SeatTierCtx
    {
        public int ti;
        public List<Point3d> front;
        public List<Point3d> ring1;
        public List<Point3d> ringDec;
        public List<List<Point3d>> ringsAll;
        public int nRef;
        public int nSeg;
        public int nTreadsAll;
        public bool isClosed;
        public Dictionary<int, string> tmap;
        public double vomW;
        public Dictionary<int, (double, double, double, double)> vomPts;
        public Func<int, bool> isVomJ;
        public bool decVom;
        public int? startTread;
        public int? endTread;
        public Dictionary<int, List<(int, int)>> vomRowsBySeg;
        public List<(int, int, (double, double, double, double)?, (double, double, double, double)?, bool, bool, int, (int, AisleAxis, AisleAxis))> finalRegions;
        public bool endAisle;
        public bool autoVomCellsOff;
        public List<string> autoOffWhere;
        public List<AisleAxis> aisleAxes;
        public List<Row> rows;
        public int? wcRow;
        public bool wcPlatform;
        public List<Curve> wcPlatformRects;
        public List<int> wcPlatformTier;
        public List<Curve> wcUnitRects;
        public List<int> wcUnitTier;
        public double wcW;
        public double wcD;
        public List<List<(double, double)>> wcBlockQuads;
        public int[] wcBlockCnt;
        public List<List<(double, double)>> barBlockQuads;
        public int[] barBlockCnt;
        public List<List<(double, double)>> entryBlockQuads;
        public int[] entryBlockCnt;
        public List<List<(double, double)>> aisleBlockQuads;
        public int[] aisleBlockCnt;
        public List<List<(double, double)>> vomBlockQuads;
        public int[] vomBlockCnt;
        public bool clearSeatsOnAisle;
        public int[] aisleClearCnt;
        public bool dropOverlapSeats;
        public int[] overlapDropCnt;
        public bool clearAisleJogs;
        public int[] jogClearCnt;
        public Func<Curve, bool> jogCellGone;
        public HashSet<int> watchRegs;
        public List<(int, int, int, double, double)> overRuns;
        public int[] wcUnitCount;
        public int[] failCnt;
        public bool dbg;
        public double seatW;
        public double seatD;
        public double aisleW;
        public double maxRiserStep;
        public Dictionary<int, List<(Curve, int, int)>> endAisleCells;
        public int maxBoth;
        public int sMin;
        public int aisleS;
        public long tkAisle;
        public List<(double, double, double, double, double, double, double)> pendingRects;
        public List<int> seatTier;
        public List<int> seatRow;
        public List<bool> seatPoor;
        public List<string> warnings;
        public List<string> seatDebug;
        public List<Curve> aisleStepRects;
        public List<int> aisleStepTier;
        public List<int> aisleStepRow;
        public List<int> aisleStepSub;
        public List<int> aisleStepN;
        public Dictionary<int, (double, double)> vomDirs = new Dictionary<int, (double, double)>();
        public bool wcAutoUnits = true;
    }

    private sealed class TreadWindow
    {
        public bool aisleOnly;
        public int? startTread;
        public int? endTread;
        public BTier bt;
        public List<Point3d> ringDec;

        /// <summary>
        /// With no bounds every tread is inside, and in aisle-only mode none is. Otherwise the
        /// window is widened by one tread each side, so startTread 5 admits tread 4.
        /// </summary>
        internal bool InTreads(int jj)
        {
            if (aisleOnly)
            {
                return false;
            }

            bool afterStart = !startTread.HasValue || jj >= startTread.Value - 1;
            bool beforeEnd = !endTread.HasValue || jj <= endTread.Value + 1;
            if (!startTread.HasValue && !endTread.HasValue)
            {
                return true;
            }

            return afterStart && beforeEnd;
        }

        /// <summary>
        /// A break between consecutive segments occurs when their radial status differs or when
        /// they turn by at least ArcStraddleDeg.
        /// </summary>
        internal bool IsBreak(int jPrev, int jNext)
        {
            return BIsRad(bt, jPrev) != BIsRad(bt, jNext)
                || TurnDeg(SegUnit(ringDec, jPrev), SegUnit(ringDec, jNext)) >= ArcStraddleDeg;
        }
    }

    internal sealed class SeatSide
    {
        public List<int> aisleSideList;
        public double seatW;
        public double halfWo0;

        /// <summary>
        /// Clamps t into the list. Values other than 0 to 3 read as 0, so t = -2 uses entry 0.
        /// </summary>
        internal int AisleSideAt(int t)
        {
            int side = aisleSideList[Math.Max(0, Math.Min(t, aisleSideList.Count - 1))];
            return side is 0 or 1 or 2 or 3 ? side : 0;
        }

        /// <summary>
        /// Plane at the seat's tangent-side edge: the center minus the tangent times halfWo0, at
        /// the seat's z. Its X axis is the tangent and its Y axis is the normal.
        /// </summary>
        internal Plane SeatPlane((double, double, double, double, double, double, double) r)
        {
            return new Plane(
                new Point3d(r.Item1 - r.Item4 * halfWo0, r.Item2 - r.Item5 * halfWo0, r.Item3),
                new Vector3d(r.Item4, r.Item5, 0d),
                new Vector3d(r.Item6, r.Item7, 0d)
            );
        }
    }

    private sealed class TreadRange
    {
        public int nSeg;
        public bool aisleOnly;
        public int? startTread;
        public int? endTread;
        public Dictionary<int, (double, double, double, double)> vomPts;
        public SeatSide side;

        /// <summary>
        /// Valid segment indices are 0..nSeg-1, with no wrap for closed rings.
        /// </summary>
        internal bool OutOfRange(int i)
        {
            return i < 0 || i >= nSeg;
        }

        /// <summary>
        /// Same window rule as TreadWindow.InTreads: widened by one tread each side, always true
        /// with no bounds, always false in aisle-only mode.
        /// </summary>
        internal bool InTreads(int jj)
        {
            if (aisleOnly)
            {
                return false;
            }

            bool afterStart = !startTread.HasValue || jj >= startTread.Value - 1;
            bool beforeEnd = !endTread.HasValue || jj <= endTread.Value + 1;
            if (!startTread.HasValue && !endTread.HasValue)
            {
                return true;
            }

            return afterStart && beforeEnd;
        }

        internal bool OutsideTreads(int jj)
        {
            return !InTreads(jj);
        }
    }

    private sealed class VomCells
    {
        public int iA;
        public bool cA;
        public int iB;
        public bool cB;
        public TreadRange range;

        /// <summary>
        /// iA and iB count only when their flags are set. Any tread with stored vomitory bounds
        /// also counts, because &amp;&amp; binds tighter than ||.
        /// </summary>
        internal bool IsVomCell(int jD)
        {
            return jD == iA && cA || jD == iB && cB || range.vomPts.ContainsKey(jD);
        }
    }

    private sealed class PieceSpans
    {
        public List<(double, double)> piecesDec;
        public VomCells cells;

        /// <summary>
        /// Seat count between arcs a and b over piecesDec, at the seat width held by the tread
        /// range's side.
        /// </summary>
        internal int SeatsBetweenAt(double a, double b)
        {
            return SeatsBetween(piecesDec, a, b, cells.range.side.seatW);
        }
    }

    private sealed partial class SeatGridScope
    {
        public List<Point3d> front;
        public List<List<Point3d>> ringsAll;
        public int nRef;
        /// <summary>
        /// Each entry pairs a polygon with its axis-aligned bounds and an index k.
        /// </summary>
        public List<(double minX, double minY, double maxX, double maxY, List<(double, double)> poly, int k)> wcBB;
        public double wcCell;
        public Dictionary<long, List<int>> wcGrid;
        public double seatW;
        public double seatD;
        public List<(int, int)> tierSeatMeta;
        public Func<int, (int, int)> tierMetaOf;
    }
}
