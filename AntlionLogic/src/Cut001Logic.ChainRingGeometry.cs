/*
 * Flattens curves into point chains and answers geometric questions about a chain and about rings
 * in the XY plane. The questions are which side of the chain a point lies on, whether points and
 * rects are removed by a cut, where a ring crosses the chain, and how a band is trimmed to the
 * kept units. Flattened curves are cached in _chainCache, a short list of fingerprint/point pairs
 * guarded by _chainLock. Chain queries walk the chain's box tree, whose leaves cover runs of
 * segments. Ring helpers take a cumulative arc array from RingArcs, so that array must be built
 * from the same ring first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Cut001Logic
    {
        /// <summary>
        /// Tries three conversions in order: SeatLogic.PolylinePts, then TryGetPolyline, then a
        /// cached or fresh ToPolyline flattening. `how` records which one succeeded and gets the
        /// curve type name appended. Returns null and logs when none yields at least two points.
        /// </summary>
        static CutChain ChainFromCurve(Curve curve, List<string> dbg, out string how)
        {
            var pts = SeatLogic.PolylinePts(curve);
            how = "polyline";
            if (pts == null && curve.TryGetPolyline(out var pl) && pl.Count >= 2)
            {
                pts = new List<Point3d>(pl.Count);
                for (int i = 0; i < pl.Count; i++) pts.Add(pl[i]);
                how = "trygetpolyline";
            }
            if (pts == null)
            {
                // ToPolyline is a full flattening, so its result is cached on a
                // geometry fingerprint of the curve (the last few curves are kept).
                var sig = ChainFingerprint(curve);
                // Cache entries match only when the fingerprints have equal length and equal
                // elements; a hit hands back the cached list itself, not a copy.
                lock (_chainLock)
                    foreach (var (s, p) in _chainCache)
                        if (s.Length == sig.Length && s.AsSpan().SequenceEqual(sig)) { pts = p; how = "hit"; break; }
                if (pts == null)
                {
                    PolylineCurve pc = null;
                    // Flattens with SeatLogic.Tol and a one-degree angle tolerance. Any exception
                    // is swallowed and leaves pc null, which ends in the failure branch below.
                    try { pc = curve.ToPolyline(SeatLogic.Tol, Math.PI / 180.0, Units.L(1), 0.0); } catch { }
                    if (pc != null)
                    {
                        var flat = pc.ToPolyline();
                        pts = new List<Point3d>();
                        for (int i = 0; i < flat.Count; i++) pts.Add(flat[i]);
                    }
                    // Set to "miss" even when flattening failed, so the debug line is only reached
                    // on success.
                    how = "miss";
                    // Only usable results are cached. New entries go to the front and the fifth is
                    // dropped, so at most four are kept; a hit does not move its entry forward.
                    if (pts != null && pts.Count >= 2)
                        lock (_chainLock)
                        {
                            _chainCache.Insert(0, (sig, pts));
                            if (_chainCache.Count > 4) _chainCache.RemoveAt(_chainCache.Count - 1);
                        }
                }
            }
            if (pts == null || pts.Count < 2) { dbg.Add("CHAIN curve→polyline failed"); return null; }
            dbg.Add($"CHAIN mode=CURVE pts={pts.Count} conv={how} type={curve.GetType().Name} spans={curve.SpanCount}");
            how = how + ":" + curve.GetType().Name;
            return ChainFromPts(pts);
        }

        // side of the chain at (px,py): the nearest chain segment decides; a
        // nearest point on an open end gives no verdict, and at a vertex the
        // vertex test settles the side.
        static (bool ok, bool left, double dist) SideOf(CutChain c, double px, double py)
        {
            // bestK is the nearest segment, bestT the clamped foot parameter on it and bestL its
            // length; all three feed the end and vertex tests after the walk.
            double bestD2 = double.MaxValue, bestT = 0, bestL = 0;
            int bestK = 0;
            void Visit(ChainNode q)
            {
                // Prunes subtrees whose box is farther than the best so far; with bestD2 starting
                // at MaxValue the first leaf is always scanned.
                if (BoxDist2(q, px, py) > bestD2) return;
                if (q.left == null)
                {
                    // A leaf covers segments i0..i1 inclusive, segment s running from pts[s] to
                    // pts[s+1].
                    for (int s = q.i0; s <= q.i1; s++)
                    {
                        double sx = c.pts[s].X, sy = c.pts[s].Y;
                        double ex = c.pts[s + 1].X - sx, ey = c.pts[s + 1].Y - sy;
                        double len2 = ex * ex + ey * ey;
                        if (len2 < 1e-9) continue;
                        // Clamped projection, e.g. segment (0,0)-(10,0) and point (4,3) give
                        // t=0.4, foot (4,0), d2=9.
                        double t = Math.Max(0.0, Math.Min(1.0, ((px - sx) * ex + (py - sy) * ey) / len2));
                        double qx = sx + ex * t, qy = sy + ey * t;
                        double d2 = (px - qx) * (px - qx) + (py - qy) * (py - qy);
                        // Equal distances go to the lower segment index, so the result does not
                        // depend on the order the tree is walked.
                        if (d2 < bestD2 || d2 == bestD2 && s < bestK)
                        {
                            bestD2 = d2;
                            bestK = s;
                            bestT = t;
                            bestL = Math.Sqrt(len2);
                        }
                    }
                    return;
                }
                double dl = BoxDist2(q.left, px, py), dr = BoxDist2(q.right, px, py);
                // The nearer child is walked first so bestD2 shrinks early and prunes more of the
                // other child.
                if (dl <= dr) { Visit(q.left); Visit(q.right); }
                else { Visit(q.right); Visit(q.left); }
            }
            Visit(c.root);
            // t·len is the distance from the segment start, so these flag a foot point within
            // EndEps of the first or last point of an open chain.
            bool endHit = !c.closed && bestK == 0 && bestT * bestL < EndEps;
            bool lastHit = !c.closed && bestK == c.pts.Count - 2 && (1 - bestT) * bestL < EndEps;
            var a = c.pts[bestK];
            var b = c.pts[bestK + 1];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            // Cross product of the segment direction with foot→point; for a=(0,0), b=(10,0),
            // p=(4,3) it is 10·3=30≥0, so left.
            bool inside = dx * (py - a.Y - dy * bestT) - dy * (px - a.X - dx * bestT) >= 0;
            // A vertex only when the foot is clamped onto a point shared by two segments; on an
            // open chain the two outer ends are excluded.
            bool isVertex = bestT >= 1.0 ? (bestK + 1 < c.pts.Count - 1 || c.closed) : bestT <= 0.0 && (bestK > 0 || c.closed);
            if (isVertex)
            {
                // j is the segment ending at the vertex and k the one leaving it. On a closed
                // chain the wrap reads pts[1] as the next point, so the last point stands for the
                // same vertex as the first.
                int j = bestT >= 1.0 ? bestK : (bestK > 0 ? bestK - 1 : c.pts.Count - 2);
                int k = bestT >= 1.0 ? (bestK + 1 < c.pts.Count - 1 ? bestK + 1 : 0) : bestK;
                var side = VertexLeft(c.pts[j].X, c.pts[j].Y, c.pts[j + 1].X, c.pts[j + 1].Y, c.pts[k + 1].X, c.pts[k + 1].Y, px, py);
                // A null verdict (sides agree or a segment is degenerate) keeps the segment-based
                // answer.
                if (side.HasValue) inside = side.Value;
            }
            // ok is false at open ends, so callers treat such points as undecided.
            return (!(endHit || lastHit), inside, Math.Sqrt(bestD2));
        }
        // Side test at a vertex: where the two adjacent segments disagree, the
        // turn direction of the vertex decides (convex: both left, reflex: either).
        internal static bool? VertexLeft(double ax, double ay, double vx, double vy, double bx, double by, double px, double py)
        {
            // i1 runs into the vertex and i2 out of it; t1 and t2 below are cross products of each
            // with vertex→point.
            double i1x = vx - ax, i1y = vy - ay, i2x = bx - vx, i2y = by - vy, l1 = i1x * i1x + i1y * i1y, l2 = i2x * i2x + i2y * i2y;
            if (l1 < 1e-9 || l2 < 1e-9) return null;
            double t1 = i1x * (py - vy) - i1y * (px - vx), t2 = i2x * (py - vy) - i2y * (px - vx);
            // When both segments agree the caller already has the right answer, so no verdict is
            // given.
            if (t1 >= 0 == t2 >= 0) return null;
            double cross = i1x * i2y - i1y * i2x;
            // For a left turn the point is left only if left of both; for a right turn left of
            // either suffices. E.g. a=(0,0), v=(1,0), b=(1,1), p=(2,0.5): t1=0.5, t2=−1, cross=1,
            // so false.
            return cross > 0 ? t1 >= 0 && t2 >= 0 : t1 >= 0 || t2 >= 0;
        }

        /// <summary>
        /// Undecided points are never removed. On the kept side a point is removed only inside an
        /// end aisle, when closer than aisleW to the chain. On the other side points within `touch`
        /// of the chain still count as kept.
        /// </summary>
        static bool RemovedPt(CutChain c, double px, double py, bool keepSide, bool endAisle, double aisleW, double touch = 0.0)
        {
            var (ok, left, dist) = SideOf(c, px, py);
            if (!ok) return false;
            if (left == keepSide) return endAisle && aisleW > 0 && dist < aisleW;
            return dist > touch;
        }

        /// <summary>
        /// Clips a closed polygon, treated cyclically via the modulo, against the line through
        /// (ax,ay) with direction (dx,dy). keepSign +1 keeps the left side and −1 the right. Points
        /// with f exactly 0 are kept, and crossing points are interpolated linearly, Z included.
        /// </summary>
        internal static List<Point3d> ClipHalfPlane(List<Point3d> poly, double ax, double ay, double dx, double dy, double keepSign)
        {
            var outp = new List<Point3d>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d s = poly[i], e = poly[(i + 1) % n];
                double fs = (dx * (s.Y - ay) - dy * (s.X - ax)) * keepSign, fe = (dx * (e.Y - ay) - dy * (e.X - ax)) * keepSign;
                if (fs >= 0) outp.Add(s);
                if ((fs >= 0) != (fe >= 0))
                {
                    double f = fs / (fs - fe);
                    outp.Add(new Point3d(s.X + (e.X - s.X) * f, s.Y + (e.Y - s.Y) * f, s.Z + (e.Z - s.Z) * f));
                }
            }
            return outp;
        }

        /// <summary>
        /// Picks the units of the given tier whose vertex centroid lies in the band or that have at
        /// least two vertices inside. A unitTier list shorter than units makes the extra units read
        /// as tier 0.
        /// </summary>
        static List<List<Point3d>> UnitsOnBand(List<Point3d> band, int tier, List<Curve> units, List<int> unitTier)
        {
            var ring = new List<List<Point3d>>();
            for (int i = 0; i < units.Count; i++)
            {
                if ((unitTier.ElementAtOrDefault(i)) != tier || units[i] == null) continue;
                var pl = SeatLogic.PolylinePts(units[i]);
                if (pl == null || pl.Count < 3) continue;
                // A repeated closing vertex is left out so it neither weights the centroid nor is
                // returned.
                int nV = SeatLogic.IsClosedPts(pl) ? pl.Count - 1 : pl.Count;
                double cx = 0, cy = 0; int inC = 0;
                for (int k = 0; k < nV; k++) { cx += pl[k].X; cy += pl[k].Y; if (PointInPolyXy(band, pl[k].X, pl[k].Y)) inC++; }
                if (PointInPolyXy(band, cx / nV, cy / nV) || inC >= 2) ring.Add(pl.Take(nV).ToList());
            }
            return ring;
        }

        // Trims the band to the kept units: positions are measured as arc
        // length along `top.line`, kept units are merged into intervals, and
        // each interval's share of the band is clipped at its ends where a
        // neighbouring interval or a mark lies beyond it. Returns null when a
        // clipped ring still reaches past the overhang allowance.
        internal static List<List<Point3d>> TrimBandToKeptUnits(List<Point3d> band, (List<Point3d> line, double[] arcs, double total, bool closed) top, List<List<Point3d>> keptUnits, List<Point3d> marks)
        {
            if (band.Count < 3 || top.line == null || top.line.Count < 2 || top.total < 1e-9) return null;
            double total = top.total;
            // Points RingProject cannot place read as arc 0.
            double along(Point3d p) => RingProject(top.line, top.arcs, p.X, p.Y)?.arc ?? 0;
            var axes = band.Select(along).ToArray();
            double origin = axes.Min();
            // On a closed ring the origin moves to the far end of the widest gap between band
            // positions, so the band does not straddle the seam. E.g. total 100 with arcs
            // 5,10,90,95: gaps 5, 80, 5 and 10 (wrapped), origin 90.
            if (top.closed)
            {
                var w = axes.OrderBy(a => a).ToArray();
                double bestG = -1;
                for (int i = 0; i < w.Length; i++)
                {
                    double next = i + 1 < w.Length ? w[i + 1] : w[0] + total;
                    if (next - w[i] > bestG) { bestG = next - w[i]; origin = i + 1 < w.Length ? w[i + 1] : w[0]; }
                }
            }
            double offset(double a)
            {
                double r = a - origin;
                // Wraps offsets into [0,total); continuing the example, 5→15, 10→20, 95→5, so span
                // is 20.
                if (top.closed) r -= Math.Floor(r / total) * total;
                return r;
            }
            double span = axes.Max(offset);
            // half is half of the arc the band does not cover. rel sends positions in the trailing
            // half of that gap to negatives: with half 40, arc 85 gives offset 95 > 60, so −5.
            double half = 0.5 * (total - span);
            double rel(Point3d p)
            {
                double r = offset(along(p));
                return top.closed && r > total - half ? r - total : r;
            }

            var iv = new List<(double lo, double hi)>();
            foreach (var pl in keptUnits)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var p in pl) { double q = rel(p); lo = Math.Min(lo, q); hi = Math.Max(hi, q); }
                iv.Add((lo, hi));
            }
            // No kept units yields an empty list, not null, unlike the bad-input case above.
            if (iv.Count == 0) return new List<List<Point3d>>();
            iv.Sort((x, y) => x.lo.CompareTo(y.lo));
            var mk = marks.Select(rel).OrderBy(a => a).ToList();
            double tol = CornerTouchTol;
            // Intervals whose gap is at most tol merge into one.
            bool separated(double aHi, double bLo) => bLo > aHi + tol;
            var mergedAlong = new List<(double lo, double hi)>();
            var cur = iv[0];
            for (int i = 1; i < iv.Count; i++)
            {
                if (separated(cur.hi, iv[i].lo)) { mergedAlong.Add(cur); cur = iv[i]; }
                else cur = (cur.lo, Math.Max(cur.hi, iv[i].hi));
            }
            mergedAlong.Add(cur);
            var rings = new List<List<Point3d>>();
            double Overhang = Units.L(50);
            for (int cc = 0; cc < mergedAlong.Count; cc++)
            {
                double lo = mergedAlong[cc].lo, hi = mergedAlong[cc].hi;
                // An end is clipped only when another interval or a mark lies beyond it; otherwise
                // the band keeps its full extent there.
                bool atLo = cc > 0 || mk.Any(a => a < lo);
                bool atHi = cc < mergedAlong.Count - 1 || mk.Any(a => a > hi);
                var poly = new List<Point3d>(band);
                // ClipByField keeps points with a field ≥ 0, here rel ≥ lo − tol.
                if (atLo) poly = ClipByField(poly, p => rel(p) - (lo - tol));
                if (atHi && poly.Count >= 3) poly = ClipByField(poly, p => hi + tol - rel(p));
                var clean = CleanLoop(poly, tol);
                // Pieces that collapse below three vertices are skipped rather than failing the
                // trim.
                if (clean.Count < 3) continue;
                // One ring still reaching more than Overhang past a clipped end makes the whole
                // trim return null.
                if (atLo && clean.Min(rel) < lo - Overhang || atHi && clean.Max(rel) > hi + Overhang) return null;
                rings.Add(clean);
            }
            return rings;
        }

        // drop duplicate vertices and a closing vertex that repeats the first,
        // so the caller reads one clean ring.
        static List<Point3d> CleanLoop(List<Point3d> poly, double tol)
        {
            // Each point is compared to the last kept one in 3D, so a run of points within tol
            // collapses to its first.
            var cleaned = new List<Point3d>();
            foreach (var q in poly)
            {
                if (cleaned.Count == 0 || cleaned[cleaned.Count - 1].DistanceTo(q) > tol) cleaned.Add(q);
            }
            if (cleaned.Count >= 2 && cleaned[0].DistanceTo(cleaned[cleaned.Count - 1]) <= tol) cleaned.RemoveAt(cleaned.Count - 1);
            return cleaned;
        }

        /// <summary>
        /// Same walk as ClipHalfPlane but for any field. The crossing is found by 40 bisection
        /// steps, since rel is not linear along an edge, leaving an error of about 2^-40 of the
        /// edge.
        /// </summary>
        static List<Point3d> ClipByField(List<Point3d> poly, Func<Point3d, double> f)
        {
            var outp = new List<Point3d>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d s = poly[i], e = poly[(i + 1) % n];
                double fs = f(s), fe = f(e);
                if (fs >= 0) outp.Add(s);
                if ((fs >= 0) != (fe >= 0))
                {
                    double lo = 0, hi = 1;
                    for (int k = 0; k < 40; k++)
                    {
                        double mid = 0.5 * (lo + hi);
                        var m = s + (e - s) * mid;
                        // The half whose sign matches the edge start is discarded from the
                        // bracket, so it closes on the sign change.
                        if ((f(m) >= 0) == (fs >= 0)) lo = mid; else hi = mid;
                    }
                    outp.Add(s + (e - s) * (0.5 * (lo + hi)));
                }
            }
            return outp;
        }

        internal static double CornerTouchTol => SeatLogic.TouchTol;

        // a rect counts as removed when any of its corners is removed.
        static bool RemovedRectCurve(CutChain c, Curve rect, bool keepSide, bool endAisle, double aisleW)
        {
            // Without a polyline the four bounding-box corners are tested instead; only their X
            // and Y are read.
            var pl = SeatLogic.PolylinePts(rect);
            if (pl == null)
            {
                var bb = rect.GetBoundingBox(false);
                pl = new List<Point3d> { bb.Min, bb.Max, new Point3d(bb.Min.X, bb.Max.Y, 0), new Point3d(bb.Max.X, bb.Min.Y, 0) };
            }
            // Passing CornerTouchTol lets corners touching the chain on the cut side stay kept.
            foreach (var p in pl) if (RemovedPt(c, p.X, p.Y, keepSide, endAisle, aisleW, CornerTouchTol)) return true;
            return false;
        }

        internal static (double x, double y) RectCenter(Curve rect)
        {
            var pl = SeatLogic.PolylinePts(rect);
            if (pl != null && pl.Count >= 2)
            {
                // The repeated closing point is excluded, so a square
                // (0,0),(2,0),(2,2),(0,2),(0,0) averages four vertices to (1,1).
                int n = SeatLogic.IsClosedPts(pl) ? pl.Count - 1 : pl.Count;
                double cx = 0, cy = 0;
                for (int k = 0; k < n; k++) { cx += pl[k].X; cy += pl[k].Y; }
                return (cx / n, cy / n);
            }
            var bb = rect.GetBoundingBox(false);
            return ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5);
        }

        // first-edge midpoint, first-edge unit axis, half its length and the
        // length of the adjacent side of a strip rect
        static (double cx, double cy, double ux, double uy, double hw, double hl)? CellFrame(Curve rect)
        {
            // Reads pl[0], pl[1] and pl[3], so the vertices must run around the rect. For
            // (0,0),(4,0),(4,2),(0,2) this gives centre (2,0), axis (1,0), hw 2 and hl 2; hl is a
            // full side, not a half.
            var pl = SeatLogic.PolylinePts(rect);
            if (pl == null || pl.Count < 4) return null;
            double dx = pl[1].X - pl[0].X, dy = pl[1].Y - pl[0].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 1e-9) return null;
            double ex = pl[3].X - pl[0].X, ey = pl[3].Y - pl[0].Y;
            return ((pl[0].X + pl[1].X) * 0.5, (pl[0].Y + pl[1].Y) * 0.5, dx / len, dy / len, len * 0.5, Math.Sqrt(ex * ex + ey * ey));
        }

        // SPAN of a curve along (ux,uy): max−min of its points' projections;
        // 0 when the curve has no polyline.
        static double ExtentAlong(Curve c, double ux, double uy)
        {
            // The axis is not normalised, so the span scales with its length.
            var pl = SeatLogic.PolylinePts(c);
            if (pl == null || pl.Count < 2) return 0;
            double mn = double.MaxValue, mx = double.MinValue;
            foreach (var q in pl) { double t = q.X * ux + q.Y * uy; if (t < mn) mn = t; if (t > mx) mx = t; }
            return mx - mn;
        }

        // cumulative arc lengths: arcs[i] = arc of ring[0..i], arcs[N] = total
        static double[] RingArcs(List<Point3d> ring)
        {
            // arcs has one entry per point, arcs[0]=0, so the last entry is the total;
            // (0,0),(3,0),(3,4) gives [0,3,7].
            var arcs = new double[ring.Count];
            for (int i = 0; i + 1 < ring.Count; i++)
            {
                double dx = ring[i + 1].X - ring[i].X, dy = ring[i + 1].Y - ring[i].Y;
                arcs[i + 1] = arcs[i] + Math.Sqrt(dx * dx + dy * dy);
            }
            return arcs;
        }

        // position, tangent and the normal facing (ccx,ccy) on the ring at
        // cumulative arc `a`; null off the ring. Closed ring wraps; open
        // clamps to the two ends.
        static (double x, double y, double ux, double uy, double nx, double ny, double z)? RingAt(List<Point3d> ring, double[] arcs, bool closed, double ccx, double ccy, double a)
        {
            int N = ring.Count - 1;
            if (N < 1) return null;
            double total = arcs[N];
            if (total <= 1e-9) return null;
            // A closed ring wraps, e.g. −5 on a total of 100 becomes 95. An open ring accepts
            // overshoot up to Tol, clamped below.
            if (closed) a -= Math.Floor(a / total) * total;
            else if (a < -SeatLogic.Tol || a > total + SeatLogic.Tol) return null;
            if (a < 0) a = 0; else if (a > total) a = total;
            int i = 0;
            while (i < N - 1 && arcs[i + 1] < a) i++;
            double dx = ring[i + 1].X - ring[i].X, dy = ring[i + 1].Y - ring[i].Y;
            double segLen = arcs[i + 1] - arcs[i];
            // A zero-length segment gives no tangent, so null is returned.
            if (segLen <= 1e-9) return null;
            double f = a - arcs[i]; if (f < 0) f = 0; else if (f > segLen) f = segLen;
            double ux = dx / segLen, uy = dy / segLen;
            double px = ring[i].X + ux * f, py = ring[i].Y + uy * f;
            double nx = -uy, ny = ux;
            // The left normal is flipped when it points away from (ccx,ccy). Z is the segment
            // start's, not interpolated.
            if (nx * (ccx - px) + ny * (ccy - py) < 0) { nx = -nx; ny = -ny; }
            return (px, py, ux, uy, nx, ny, ring[i].Z);
        }

        // normal of (ux,uy) turned toward the nearest point of the ahead ring;
        // falls back to (fnx,fny) when the ring is missed or too close to decide.
        static (double nx, double ny) FieldNormal(double x, double y, double ux, double uy, List<Point3d> ahead, double[] aheadArcs, bool aheadClosed, double fnx, double fny)
        {
            var proj = RingProject(ahead, aheadArcs, x, y);
            if (proj.HasValue)
            {
                // Only the position of the returned state is used; the normal RingAt returns is
                // ignored.
                var st = RingAt(ahead, aheadArcs, aheadClosed, x, y, proj.Value.arc);
                if (st.HasValue)
                {
                    double nx = -uy, ny = ux;
                    double side = nx * (st.Value.x - x) + ny * (st.Value.y - y);
                    // Within Tol of the tangent line the side is too close to call, so the
                    // fallback is used.
                    if (Math.Abs(side) > SeatLogic.Tol) return side > 0 ? (nx, ny) : (-nx, -ny);
                }
            }
            return (fnx, fny);
        }

        // carries a curve from ring arc aFrom to aTo, keeping its coordinates
        // in the local tangent/normal frame of the ring.
        static Curve MoveAlongRing(Curve c, List<Point3d> ring, double[] arcs, bool closed, double aFrom, double aTo)
        {
            // Normals are recomputed as plain left normals from the tangents, so the frame never
            // flips.
            var a = RingAt(ring, arcs, closed, 0, 0, aFrom);
            var b = RingAt(ring, arcs, closed, 0, 0, aTo);
            var pl = SeatLogic.PolylinePts(c);
            if (a == null || b == null || pl == null || pl.Count < 2) return null;
            double fnx = -a.Value.uy, fny = a.Value.ux, tnx = -b.Value.uy, tny = b.Value.ux;
            var outp = new List<Point3d>(pl.Count);
            foreach (var q in pl)
            {
                // Each point is split into tangent (up) and normal (fn) parts at aFrom and rebuilt
                // at aTo. E.g. from (0,0) tangent (1,0) to (10,5) tangent (0,1), the point (2,1)
                // maps to (9,7). Z is kept.
                double dx = q.X - a.Value.x, dy = q.Y - a.Value.y;
                double up = dx * a.Value.ux + dy * a.Value.uy, fn = dx * fnx + dy * fny;
                outp.Add(new Point3d(b.Value.x + up * b.Value.ux + fn * tnx, b.Value.y + up * b.Value.uy + fn * tny, q.Z));
            }
            return new PolylineCurve(outp);
        }

        // arc position of the nearest ring point to (px,py) and its distance
        static (double arc, double dist)? RingProject(List<Point3d> ring, double[] arcs, double px, double py)
        {
            int n = ring.Count - 1;
            if (n < 1) return null;
            double bestD2 = double.MaxValue, bestArc = 0;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                double dx = ring[i + 1].X - ring[i].X, dy = ring[i + 1].Y - ring[i].Y;
                double len2 = dx * dx + dy * dy;
                // Degenerate segments are skipped; if all are, null is returned.
                if (len2 <= 1e-9) continue;
                double t = ((px - ring[i].X) * dx + (py - ring[i].Y) * dy) / len2;
                t = Math.Max(0.0, Math.Min(1.0, t));
                double qx = ring[i].X + dx * t, qy = ring[i].Y + dy * t;
                double d2 = (px - qx) * (px - qx) + (py - qy) * (py - qy);
                // Strict < keeps the earliest segment on ties.
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    bestArc = arcs[i] + t * Math.Sqrt(len2);
                    found = true;
                }
            }
            if (!found) return null;
            return (bestArc, Math.Sqrt(bestD2));
        }

        // crossings of the ring with the chain, sorted by ring arc and merged
        // within SeatLogic.Tol
        static List<(double arc, int seg, Point3d pt)> RingHits(List<Point3d> ring, CutChain c, double[] cum)
        {
            int n = ring.Count - 1;
            var hits = new List<(double arc, int seg, Point3d pt)>();
            var near = new List<int>();
            for (int h = 0; h < n; h++)
            {
                double rx = ring[h + 1].X - ring[h].X, ry = ring[h + 1].Y - ring[h].Y;
                near.Clear();
                // Candidate chain segments are those whose tree boxes overlap this ring segment's
                // box padded by Tol; `near` holds their indices.
                CollectOverlap(c.root,
                    Math.Min(ring[h].X, ring[h + 1].X) - SeatLogic.Tol, Math.Min(ring[h].Y, ring[h + 1].Y) - SeatLogic.Tol,
                    Math.Max(ring[h].X, ring[h + 1].X) + SeatLogic.Tol, Math.Max(ring[h].Y, ring[h + 1].Y) + SeatLogic.Tol, near);
                foreach (int m in near)
                {
                    double cx = c.pts[m + 1].X - c.pts[m].X, cy = c.pts[m + 1].Y - c.pts[m].Y;
                    double den = rx * cy - ry * cx;
                    // Parallel or collinear pairs are skipped, so overlapping collinear segments
                    // give no crossing.
                    if (Math.Abs(den) < 1e-9) continue;
                    double ox = c.pts[m].X - ring[h].X, oy = c.pts[m].Y - ring[h].Y;
                    double t = (ox * cy - oy * cx) / den;
                    double s = (ox * ry - oy * rx) / den;
                    double ringLen = Math.Sqrt(rx * rx + ry * ry), chainLen = Math.Sqrt(cx * cx + cy * cy);
                    // Tol is turned into parameter slack, so crossings just past a segment end are
                    // accepted and clamped onto it.
                    double tSlack = ringLen > 1e-9 ? SeatLogic.Tol / ringLen : 0;
                    double sSlack = chainLen > 1e-9 ? SeatLogic.Tol / chainLen : 0;
                    if (t < -tSlack || t > 1 + tSlack || s < -sSlack || s > 1 + sSlack) continue;
                    double tc = Math.Max(0.0, Math.Min(1.0, t));
                    var pt = new Point3d(ring[h].X + rx * tc, ring[h].Y + ry * tc, ring[h].Z + (ring[h + 1].Z - ring[h].Z) * tc);
                    hits.Add((cum[h] + (cum[h + 1] - cum[h]) * tc, h, pt));
                }
            }
            hits.Sort((x, y) => x.arc.CompareTo(y.arc));
            var merged = new List<(double arc, int seg, Point3d pt)>();
            foreach (var hit in hits)
                if (merged.Count == 0 || hit.arc - merged[merged.Count - 1].arc > SeatLogic.Tol) merged.Add(hit);
            return merged;
        }

        // a closed ring needs two crossings to be cut, an open one needs one
        static bool CurveCanCut(CutChain c, List<Point3d> ring)
        {
            // Whether the ring is closed is decided by SeatLogic.IsClosedPts on its points.
            if (ring.Count < 2) return false;
            var cum = BuildCum(ring).Item1;
            int hits = RingHits(ring, c, cum).Count;
            return SeatLogic.IsClosedPts(ring) ? hits >= 2 : hits >= 1;
        }
    }
