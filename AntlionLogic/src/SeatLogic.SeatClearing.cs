/*
 * Removes a tier's pending seats that conflict with open ring ends, aisle step cells, other seats
 * of the same tier, or jogs between the aisle cells of neighbouring rows, and builds the aisle
 * step cells at the two ends of open tread rings. StepNeed turns a row's riser height into a count
 * of rim steps, and BuildEndAisleCells places that many cells at each ring end. The clearing
 * methods share a SeatTierCtx whose parallel lists pendingRects, seatTier, seatRow and seatPoor
 * are always edited together at the same index, so they stay aligned. Each method touches only
 * seats from seat0 on, and removes them from the back so that lower indices stay valid. Each
 * records a drop reason in seatDebug and adds its counts to optional counter arrays.
 */
using Antlion.Contract;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Antlion.Logic
{
    public partial class SeatLogic
    {
        // inner vertex of an open ring end: the first vertex off the end vertex (duplicates skipped)
        private static Point3d? InnerVertex(List<Point3d> ring, bool atStart)
        {
            // A ring with fewer than two vertices has no inner vertex.
            if (ring.Count < 2)
                return null;
            var end = atStart ? ring[0] : ring[ring.Count - 1];
            var i = atStart ? 1 : ring.Count - 2;
            // Walks inward from the end. If every vertex coincides with the end within 1e-6, the
            // index runs off the list and the check below returns null.
            while (i >= 0 && i < ring.Count && ring[i].DistanceTo(end) < 1e-6)
                i += atStart ? 1 : -1;
            if (i < 0 || i >= ring.Count)
                return null;
            return ring[i];
        }

        // direction of the end line at an open end: towards the top ring's end when that lies at least a unit away, otherwise
        // square to the edge from the inner vertex to the end
        private static (double x, double y)? OpenEndDir(Point3d frontEnd, Point3d? topEnd, Point3d? inner)
        {
            // The top ring's end is preferred as the direction. Only the plan (X, Y) offset
            // counts, so a top end straight above the front end falls through to the square
            // direction.
            if (topEnd != null)
            {
                var dx = topEnd.Value.X - frontEnd.X;
                var dy = topEnd.Value.Y - frontEnd.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len >= Units.L(1))
                    return (dx / len, dy / len);
            }
            if (inner == null)
                return null;
            // The result (-ay, ax)/d is the inner-to-end edge turned a quarter turn
            // counter-clockwise. For example, inner (0,0) and end (2,0) give ax=2, ay=0, d=2, so
            // the result is (0,1).
            var ax = frontEnd.X - inner.Value.X;
            var ay = frontEnd.Y - inner.Value.Y;
            var d = Math.Sqrt(ax * ax + ay * ay);
            if (d < Degen)
                return null;
            return (-ay / d, ax / d);
        }

        // the end line runs at anchor along dir; the tread plate lies on the inner vertex's side of it. A seat conflicts only
        // when a corner lies strictly beyond it, on the side away from the plate: a corner on the line is flush, never a conflict
        private static bool CrossesEndLine(List<(double x, double y)> corners, Point3d anchor, Point3d? inner, (double x, double y) d)
        {
            if (inner == null)
                return false;
            // s is the side of the line the inner vertex lies on, from the 2D cross product with
            // d. Because OpenEndDir returns a unit vector, t below is the signed plan distance of
            // a corner from the line.
            var s = Math.Sign(d.x * (inner.Value.Y - anchor.Y) - d.y * (inner.Value.X - anchor.X));
            // An inner vertex lying on the line gives no plate side, so nothing is treated as
            // crossing.
            if (s == 0)
                return false;
            foreach (var (cx, cy) in corners)
            {
                var t = d.x * (cy - anchor.Y) - d.y * (cx - anchor.X);
                // For example, d=(0,1), anchor (0,0) and inner (-1,0) give s=1. A corner at
                // (0.5,0) gives t=-0.5, whose sign is -s, so it conflicts once 0.5 exceeds
                // TouchTol.
                if (Math.Sign(t) == -s && Math.Abs(t) > TouchTol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every seat rect whose footprint crosses the start or end line of an open ring
        /// and returns how many were removed. An end whose direction is null is not checked. Only
        /// items 1, 2 and 4 to 7 of each rect feed SeatRect.
        /// </summary>
        private static int ClampOpenEnds(List<(double, double, double, double, double, double, double)> rects,
            List<Point3d> ring, (double x, double y)? dS, (double x, double y)? dE, double halfW, double seatD)
        {
            if (ring.Count < 2)
                return 0;
            var aS = ring[0];
            var aE = ring[ring.Count - 1];
            var iS = InnerVertex(ring, true);
            var iE = InnerVertex(ring, false);
            var total = rects.Count;
            rects.RemoveAll(r =>
            {
                // The footprint is rebuilt from the rect's position and its two direction pairs,
                // using the given half width and seat depth.
                var c = SeatRect(r.Item1, r.Item2, (r.Item4, r.Item5), (r.Item6, r.Item7), halfW, seatD);
                return (dS != null && CrossesEndLine(c, aS, iS, dS.Value)) ||
                       (dE != null && CrossesEndLine(c, aE, iE, dE.Value));
            });
            return total - rects.Count;
        }

        // how many rim steps a tread's riser needs (0 = none)
        internal static int StepNeed(List<Row> rows, int i, int nTreadsAll, double maxRiserStep,
            out bool riserMissing, out bool capped)
        {
            riserMissing = capped = false;
            // The last tread has no riser above it to step, so it always needs 0.
            if (i >= nTreadsAll - 1)
                return 0;
            // A row index past the rows list counts as a missing riser, the same as a null or
            // non-positive height.
            double? r = i < rows.Count ? rows[i].riser_height : null;
            if (r == null || r <= 0)
            {
                riserMissing = true;
                return 0;
            }
            // Degen is subtracted so that exact multiples do not round up. With maxRiserStep 0.2,
            // a riser of 0.45 gives ceil(2.25)-1 = 2 and a riser of 0.4 gives ceil(2-Degen)-1 = 1.
            var need = (int)Math.Ceiling(r.Value / maxRiserStep - Degen) - 1; // risers above the plane-to-plane step
            if (need <= 0)
                return 0;
            // cap at two rim steps
            if (need > 2) { capped = true; return 2; }
            return need;
        }

        // aisle step cells at both ends of each open tread ring, one per rim step its riser needs
        internal static Dictionary<int, List<(Curve curve, int k, int kTotal)>> BuildEndAisleCells(
            List<Point3d> front, List<List<Point3d>> ringsAll, int nRef, int nSeg, int nTreadsAll,
            bool isClosed, double aisleW, List<Row> rows, double maxRiserStep, int[] shortCnt = null)
        {
            var result = new Dictionary<int, List<(Curve, int, int)>>();
            // Closed rings have no ends, so they get no cells, and neither do a non-positive aisle
            // width or an empty tread count. The result is then an empty dictionary.
            if (isClosed || aisleW <= 0 || nTreadsAll <= 0 || nSeg < 1)
                return result;
            var ringGeo = new Dictionary<int, (double[] cum, double cx, double cy)>();
            // RingGeoState carries the ring sources and the per-ring geometry cache ringGeo,
            // filled as rings are first asked for. It is passed by ref so RingAt and RingGeoAt
            // share it.
            var rs = new RingGeoState { front = front, ringsAll = ringsAll, ringGeo = ringGeo, nRef = nRef, nSeg = nSeg };
            for (int i = 0; i < nTreadsAll; i++)
            {
                var ring = RingAt(i, ref rs);
                var geo = RingGeoAt(i, ref rs);
                if (ring == null || geo == null) continue;
                var (cum, cx, cy) = geo.Value;
                // cum holds cumulative arc lengths by segment, so cum[nSeg] is the length of the
                // whole ring.
                var arcLen = cum[nSeg];
                // A ring too short to hold a full aisle at each end gets no cells. It is counted
                // in shortCnt[0] when a counter array is given.
                if (arcLen < aisleW * 2.0) { if (shortCnt != null) shortCnt[0]++; continue; }
                var need = StepNeed(rows, Math.Min(i, nTreadsAll - 1), nTreadsAll, maxRiserStep, out _, out _);
                if (need == 0) continue;
                // The tread depth comes from the row when it is present and positive, and is
                // DepthDefault otherwise.
                var depth = (i < rows.Count && rows[i].tread_depth is > 0 and var td) ? td : DepthDefault;
                var cells = new List<(Curve, int, int)>();
                // The cell centres sit half an aisle width inside each end of the ring, measured
                // along its arc.
                foreach (var arc in new[] { aisleW * 0.5, arcLen - aisleW * 0.5 })
                {
                    var pt = RingPointAt(ring, cum, nSeg, isClosed, cx, cy, arc,
                        SameVerts(RingAt(i + 1, ref rs), nRef));
                    if (pt == null) continue;
                    var (xA, yA, fx, fy, nx, ny) = pt.Value;
                    var segAt = SegIndexAtArc(cum, nSeg, arc); // the boundary's own segment
                    var avail = depth;
                    var nextRing = RingAt(i + 1, ref rs);
                    // When the next ring has the reference vertex count, the tread's real depth is
                    // measured along the normal to that ring's matching segment.
                    if (nextRing != null && nextRing.Count == nRef)
                    {
                        var foot = ProjectOntoSeg(xA, yA, nx, ny, nextRing, segAt);
                        if (foot != null)
                        {
                            var wd = Math.Sqrt((foot.Value.Item1 - xA) * (foot.Value.Item1 - xA) +
                                               (foot.Value.Item2 - yA) * (foot.Value.Item2 - yA));
                            // The measured depth replaces the row depth only when it is above
                            // Degen and below three times the row depth, which discards degenerate
                            // or far-off projections.
                            if (wd > Degen && wd < depth * 3) avail = wd;
                        }
                    }
                    for (int k = 0; k < need; k++)
                    {
                        // Each further step sits one AisleStepDepth less far out along the normal.
                        // For example, avail 0.8 with AisleStepDepth 0.3 and need 2 gives offsets
                        // of 0.5 and 0.2. An offset never goes below 0.
                        var overhang = Math.Max(0, avail - AisleStepDepth * (k + 1));
                        // The cell takes its height from its segment's start vertex, and is half
                        // the aisle width with AisleStepDepth as its depth. Each cell carries its
                        // step index k and the total need.
                        cells.Add((SeatCurve(xA + nx * overhang, yA + ny * overhang,
                            ring[segAt].Z, fx, fy, nx, ny, aisleW * 0.5, AisleStepDepth),
                            k, need));
                    }
                }
                if (cells.Count > 0)
                    result[i] = cells;
            }
            return result;
        }

        // drop any seat of the tier (from seat0 on) that overlaps one of the tier's aisle cells (from cell0 on)
        private static void ClearSeatsOnAisleCells(SeatTierCtx c, int seat0, int cell0,
            double seatW, double seatD)
        {
            // Each cell is kept as its plan polygon plus an axis-aligned bounding box used for
            // rejection.
            var cells = new List<(List<(double X, double Y)> c, double minx, double miny, double maxx, double maxy)>();
            for (int n = cell0; n < c.aisleStepRects.Count; n++)
            {
                var poly = PolylinePts(c.aisleStepRects[n]);
                if (poly == null || poly.Count < 3) continue;
                var v = poly.Select(p => (p.X, p.Y)).ToList();
                // A repeated closing vertex is dropped so the polygon has distinct corners for
                // SatIntersect.
                if (v.Count > 3 && Math.Abs(v[0].Item1 - v[v.Count - 1].Item1) < Tol &&
                    Math.Abs(v[0].Item2 - v[v.Count - 1].Item2) < Tol)
                    v.RemoveAt(v.Count - 1);
                cells.Add((v, v.Min(q => q.Item1), v.Min(q => q.Item2), v.Max(q => q.Item1), v.Max(q => q.Item2)));
            }
            if (cells.Count == 0)
                return;
            // A seat reaches at most halfW sideways and seatD deep from its reference point, so a
            // seat whose point is outside a box grown by this margin cannot touch the cell.
            var reach = seatW * 0.5 + seatD; // bounding-box margin around each cell for the cheap pre-test
            int dropped = 0;
            // The loop walks backwards so that RemoveAt(j) leaves the indices still to be visited
            // unchanged.
            for (int j = c.pendingRects.Count - 1; j >= seat0; j--)
            {
                var r = c.pendingRects[j];
                List<(double X, double Y)> sq = null;
                bool hit = false;
                foreach (var ce in cells)
                {
                    if (r.Item1 < ce.minx - reach || r.Item1 > ce.maxx + reach ||
                        r.Item2 < ce.miny - reach || r.Item2 > ce.maxy + reach) continue;
                    // The seat footprint is built once per seat, and only when some cell passes
                    // the box test. It is shifted TouchTol along its depth direction and shrunk by
                    // TouchTol on each side, with its depth kept at least Tol, so a seat merely
                    // touching a cell is not hit.
                    sq ??= SeatRect(r.Item1 + r.Item6 * TouchTol, r.Item2 + r.Item7 * TouchTol,
                        (r.Item4, r.Item5), (r.Item6, r.Item7), seatW * 0.5 - TouchTol,
                        Math.Max(seatD - 2 * TouchTol, Tol));
                    if (SatIntersect(ce.c, sq)) { hit = true; break; }
                }
                if (!hit)
                    continue;
                c.seatDebug.Add(DropLine("aisle", c.ti, c.seatRow[j], r, seatW, seatD));
                // All four parallel lists lose the same index, which keeps them aligned.
                c.pendingRects.RemoveAt(j);
                c.seatTier.RemoveAt(j);
                c.seatRow.RemoveAt(j);
                c.seatPoor.RemoveAt(j);
                dropped++;
            }
            if (dropped > 0)
            {
                if (c.aisleClearCnt != null) c.aisleClearCnt[0] += dropped;
                c.seatDebug.Add($"ACLEAR tier={c.ti} seats={dropped} cells={cells.Count}");
            }
        }

        // two same-tier seats that overlap: the one reaching further from the shifted seat axis is dropped; on a tie, or without
        // an axis, the later one goes. Dropped seats are removed afterwards, back to front, so earlier indices stay valid
        private static void DropOverlappingSeats(SeatTierCtx c, int seat0, double seatW, double seatD)
        {
            // The key packs gx into the high 32 bits and gy into the low 32 bits. The uint cast
            // stops a negative gy from sign-extending over gx.
            long Key(int gx, int gy) => ((long)gx << 32) ^ (uint)gy;
            int count = c.pendingRects.Count - seat0;
            if (count < 2)
                return;
            var halfW = seatW * 0.5;
            // Each seat lies within sqrt(halfW²+seatD²) of its reference point, so two overlapping
            // seats have points closer than twice that. Using this as the grid size means the 3x3
            // neighbourhood finds every candidate.
            var step = 2 * Math.Sqrt(halfW * halfW + seatD * seatD); // no two same-tier seats can cross that distance
            var reach = seatW + seatD;                               // max distance between two rects that touch
            var tieTol = Units.L(1.0) * Units.L(1.0); // within this the two reaches count as a tie
            var sz = new SeatSizeState { c = c, halfW = halfW, seatD = seatD, reach = reach, seatW = seatW };
            var grid = new Dictionary<long, List<int>>();
            var corners = new List<(double x, double y)>[count];
            var dropped = new bool[count];
            int hits = 0, axisCount = 0, tieCount = 0, crossRow = 0;
            for (int j = 0; j < count; j++)
            {
                int idx = seat0 + j;
                var r = c.pendingRects[idx];
                // Seats are checked in order against earlier seats already in the grid. Each pair
                // is therefore tested once, with o the earlier seat and j the current one.
                var gx = (int)Math.Floor(r.Item1 / step);
                var gy = (int)Math.Floor(r.Item2 / step);
                corners[j] = ShrunkRect(idx, 0, ref sz);
                // The earlier seat's full footprint is tested against the current seat's
                // TouchTol-shrunk footprint, so seats that only share an edge are not counted.
                var near = ShrunkRect(idx, TouchTol, ref sz); // corner walk is epsilon-shifted: touching is not overlapping
                for (int ox = -1; ox <= 1 && !dropped[j]; ox++)
                    for (int oy = -1; oy <= 1 && !dropped[j]; oy++)
                    {
                        if (!grid.TryGetValue(Key(gx + ox, gy + oy), out var others))
                            continue;
                        foreach (var o in others)
                        {
                            // An earlier seat already dropped stays in the grid list but is
                            // skipped here.
                            if (dropped[o] || !SatIntersect(corners[o], near))
                                continue;
                            hits++;
                            if (c.seatRow[seat0 + o] != c.seatRow[idx]) crossRow++;
                            var (ax, ay) = QuadCentroid(corners[o]);
                            var (bx, by) = QuadCentroid(corners[j]);
                            // The axis is looked up at the midpoint of the two seat centroids.
                            // With no axis, twinWins stays false and the current seat is dropped.
                            var shifts = NearestRingDir(0.5 * (ax + bx), 0.5 * (ay + by), ref sz);
                            bool twinWins = false;
                            if (shifts != null)
                            {
                                axisCount++;
                                var da = SplitArea(corners[o], shifts.Value, ref sz);
                                var db = SplitArea(corners[j], shifts.Value, ref sz);
                                // tieTol is a squared unit length, so it is meant for areas as
                                // returned by SplitArea (the smaller piece of the seat cut by the axis).
                                if (Math.Abs(da - db) <= tieTol) tieCount++;
                                else twinWins = da > db; // the greater reach is the one dropped
                            }
                            // When the earlier seat loses, the current seat stays alive and keeps
                            // checking the remaining neighbours.
                            if (twinWins)
                            {
                                dropped[o] = true;
                                continue;
                            }
                            // The current seat loses on a tie, on having the greater reach, or
                            // when no axis is found. The break leaves the list, and the
                            // !dropped[j] guards end both offset loops.
                            dropped[j] = true;
                            break;
                        }
                    }
                if (dropped[j])
                    continue;
                // Only surviving seats enter the grid, so later seats are never checked against a
                // seat already dropped as the current one.
                var key = Key(gx, gy);
                if (!grid.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    grid[key] = list;
                }
                list.Add(j);
            }
            int drops = 0;
            // Removal runs back to front so each seat0 + j still names the seat flagged at j.
            for (int j = count - 1; j >= 0; j--)
            {
                if (!dropped[j])
                    continue;
                int drop = seat0 + j;
                c.seatDebug.Add(DropLine("overlap", c.ti, c.seatRow[drop], c.pendingRects[drop], seatW, seatD));
                c.pendingRects.RemoveAt(drop);
                c.seatTier.RemoveAt(drop);
                c.seatRow.RemoveAt(drop);
                c.seatPoor.RemoveAt(drop);
                drops++;
            }
            if (drops > 0)
            {
                if (c.overlapDropCnt != null) c.overlapDropCnt[0] += drops;
                c.seatDebug.Add($"SOVL tier={c.ti} pairs={hits} dropped={drops} axis={axisCount} tie={tieCount} cross_row={crossRow}");
            }
        }

        // an aisle cell whose step above sits sideways off it, no further than JogMax, forms a jog: seats of the upper row
        // standing in that jog are dropped and the remaining runs are realigned
        private static void ClearAisleJogSeats(SeatTierCtx c, int seat0, int cell0, double seatW)
        {
            var rings = c.ringsAll;
            // The jog test needs the rings and a step row for every aisle cell. Without both, no
            // seat is touched.
            if (rings == null || c.aisleStepRow.Count != c.aisleStepRects.Count)
                return;
            var rc = new RingCache { rc = new(), rings = rings, c = c, hw = seatW * 0.5 };
            (List<Point3d>, double[], double len)? RingOf(int row) => rc.GetRing(row);
            // footprint arc spans per (step row, lower tread) of every aisle cell not removed by another rule
            var cellSpans = new Dictionary<(int stepRow, int tread), List<(double L, double R)>>();
            for (int n = cell0; n < c.aisleStepRects.Count; n++)
            {
                // Cells that the jogCellGone callback reports as removed do not take part in
                // forming jogs.
                if (c.jogCellGone != null && c.jogCellGone(c.aisleStepRects[n]))
                    continue;
                var row = c.aisleStepRow[n];
                var poly = PolylinePts(c.aisleStepRects[n]);
                if (poly == null || poly.Count < 3)
                    continue;
                // measured on the cell's own row ring and on the one below
                foreach (var t in new[] { row, row - 1 })
                {
                    var seg = RingOf(t);
                    if (seg == null)
                        continue;
                    var ringLen = seg.Value.len;
                    // The cell's span is the lowest and highest arc parameter of its corners on
                    // ring t.
                    double minArc = double.MaxValue, maxArc = double.MinValue;
                    foreach (var v in poly)
                    {
                        var a = ArcParamAt(seg.Value, v.X, v.Y);
                        if (a < minArc) minArc = a;
                        if (a > maxArc) maxArc = a;
                    }
                    // On a closed ring a span over half the length is taken to wrap past the seam.
                    // For example, with ringLen 100, corners at 2 and 98 become 102 and 98, which
                    // gives the span (98,102).
                    if (c.isClosed && maxArc - minArc > ringLen * 0.5) // straddles the seam: shift the early half by one length
                    {
                        minArc = double.MaxValue; maxArc = double.MinValue;
                        foreach (var v in poly)
                        {
                            var a = ArcParamAt(seg.Value, v.X, v.Y);
                            if (a < ringLen * 0.5) a += ringLen;
                            if (a < minArc) minArc = a;
                            if (a > maxArc) maxArc = a;
                        }
                        // A cell that still spans more than half the ring after the shift is left
                        // out of the spans.
                        if (maxArc - minArc > ringLen * 0.5)
                            continue;
                    }
                    if (!cellSpans.TryGetValue((row, t), out var list))
                        cellSpans[(row, t)] = list = new List<(double L, double R)>();
                    list.Add((minArc, maxArc));
                }
            }
            var jogHoles = new Dictionary<int, List<(double lo, double hi, double edge, int side)>>(); // step row -> jog holes
            int holeCount = 0;
            foreach (var kv in cellSpans)
            {
                var (row, t) = kv.Key;
                // Only (row, row) entries are used. They are paired with the next row's cells
                // measured on this same ring, so both sets share one arc parameter.
                if (t != row || !cellSpans.TryGetValue((row + 1, row), out var cs))
                    continue; // cells of a row on its own ring, paired with the next row's cells on the same ring
                var A = MergeIntervals(kv.Value);
                var B = MergeIntervals(cs);
                var ringLen = RingOf(row)?.len ?? 0.0;
                foreach (var h in A)
                {
                    var lMid = 0.5 * (h.Item1 + h.Item2);
                    // Each upper interval is moved by whole ring lengths through NearArc to lie
                    // near this lower interval, so wrapped parameters on closed rings compare
                    // directly.
                    var near = B.Select(p =>
                    {
                        var m = 0.5 * (p.Item1 + p.Item2);
                        var s = NearArc(m, lMid, ringLen, c.isClosed) - m;
                        return (p.Item1 + s, p.Item2 + s);
                    }).ToList();
                    if (near.Any(p => p.Item1 < h.Item2 && p.Item2 > h.Item1))
                        continue; // the step above still stands on this cell: no jog
                    (double, double, double, int)? hole = null;
                    double best = double.MaxValue;
                    foreach (var p in near)
                    {
                        // No interval overlaps at this point, so the upper interval lies wholly to
                        // one side. The gap is the distance between their facing edges.
                        var gap = p.Item1 > h.Item2 ? p.Item1 - h.Item2 : h.Item1 - p.Item2;
                        if (gap <= JogMax && gap < best)
                        {
                            best = gap;
                            // For example, h=(10,12) and p=(13,15) give a gap of 1 and the hole
                            // (10,13) with edge 10 and side -1. The hole runs from the lower
                            // cell's far edge to the near edge of the step above.
                            hole = p.Item1 > h.Item2 ? (h.Item1, p.Item1, h.Item1, -1) : (p.Item2, h.Item2, h.Item2, 1);
                        }
                    }
                    if (hole == null)
                        continue;
                    // Holes are filed under the upper row, since it is that row's seats that stand
                    // in them.
                    if (!jogHoles.TryGetValue(row + 1, out var lst))
                        jogHoles[row + 1] = lst = new List<(double lo, double hi, double edge, int side)>();
                    lst.Add(hole.Value);
                    holeCount++;
                }
            }
            if (jogHoles.Count == 0)
                return;
            int dropped = 0;
            var hw = seatW * 0.5;
            var moved = new List<(int row, int hole, double arc)>();
            // Seats are walked back to front so that RemoveAt leaves lower indices valid for the
            // walk and for AlignJogRuns.
            for (int r = c.pendingRects.Count - 1; r >= seat0; r--)
            {
                var stepRow = c.seatRow[r];
                if (!jogHoles.TryGetValue(stepRow, out var holes))
                    continue;
                var below = RingOf(stepRow - 1);
                if (below == null)
                    continue;
                var rect = c.pendingRects[r];
                // The seat's position is measured on the ring below its own row, the same ring the
                // hole intervals were measured on.
                var a0 = ArcParamAt(below.Value, rect.Item1, rect.Item2);
                // A seat hits a hole when its span of the centre arc plus or minus half the seat
                // width overlaps the hole strictly. Only the first such hole is used.
                var hi = holes.FindIndex(q =>
                {
                    var x = NearArc(a0, 0.5 * (q.lo + q.hi), below.Value.len, c.isClosed);
                    return x + hw > q.lo && x - hw < q.hi;
                });
                if (hi < 0)
                    continue;
                var arc = NearArc(a0, 0.5 * (holes[hi].lo + holes[hi].hi), below.Value.len, c.isClosed);
                c.seatDebug.Add(DropLine("jog", c.ti, stepRow, rect, seatW, c.seatD));
                c.pendingRects.RemoveAt(r);
                c.seatTier.RemoveAt(r);
                c.seatRow.RemoveAt(r);
                c.seatPoor.RemoveAt(r);
                // Each removed seat is recorded with its row, the index of its hole in that row's
                // list, and its arc.
                moved.Add((stepRow, hi, arc));
                dropped++;
            }
            // The remaining runs are realigned around the holes using the same ring lookup and arc
            // measure as above.
            var aligned = AlignJogRuns(c, seat0, seatW, jogHoles, moved, RingOf, ArcParamAt);
            if (c.jogClearCnt != null)
            {
                c.jogClearCnt[0] += dropped;
                c.jogClearCnt[1] += holeCount;
            }
            // This summary line is written whenever any jog hole exists, even if no seat was
            // dropped.
            c.seatDebug.Add($"AJOG tier={c.ti} joints={holeCount} seats={dropped} aligned={aligned}");
        }
    }
}
