/*
 * Turns a footprint outline into the rail path along an opening and gives that path its heights.
 * OpeningBoundaryPath flattens the footprint and cuts it at its two ring-0 knots. It keeps the way
 * round that sits on higher rings and returns the points, their ring indices and a traversal sign
 * voted by the knots. OpeningZProfile maps those rings to deck heights through zs, holds them flat
 * along rows and ramps them across rows, then adds a rail height that blends toward the handrail
 * height at ring-0 ends. ZSymCheck reruns the profile on the reversed path and logs any top height
 * that changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;
using static Antlion.Logic.Cut001Logic;

namespace Antlion.Logic;

public static partial class Rail001Logic
{
    private sealed partial class RailRun
    {
        /// <summary>
        /// Returns null for fewer than three corners, for any ring-0 knot count other than two, or
        /// when the path shrinks below three points; only the knot-count case writes a line to dbg.
        /// </summary>
        private (List<Point3d> path, int[] nRing, double sg)? OpeningBoundaryPath(List<Point3d> fpPts, int K)
        {
            if (fpPts == null || fpPts.Count < 3) return null;
            // The footprint in the deck plane, closed when its first and
            // last corners are not the same corner.
            var fp = fpPts.Select(q => new Point3d(q.X, q.Y, 0)).ToList();
            // Closing only past Degen keeps an already closed footprint from gaining a zero-length
            // last edge.
            if (Dist2(fp[0], fp[^1]) > Degen * Degen) fp.Add(fp[0]);
            Curve fpCurve = new PolylineCurve(fp);
            var knots = CollectKnots(new List<Curve> { fpCurve }, K);
            // The opening is bounded by exactly two ring-0 knots.
            var ends = knots.Where(k => k.Item3 == 0).OrderBy(k => k.Item5).ToList();
            if (ends.Count != 2)
            {
                dbg.Add($"OPEN t{ti}: footprint boundary — ring0 knots={ends.Count} (need 2), fallback");
                return null;
            }
            double standD = TierMinSeatDepth(ti, MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault));
            // Gives a corner the ring of the nearest ring vertex in the plane; a corner farther
            // than the seat depth from every ring vertex counts as the top ring zs.Count - 1, and
            // the result is clamped into zs.
            int ringOfVertex(Point3d p)
            {
                int best = 0; double bestD = double.MaxValue;
                for (int ri = 0; ri < rings.Count; ri++)
                    foreach (var loop in rings[ri])
                        foreach (var q in loop)
                        {
                            double dd = Dist2(p, new Point3d(q.X, q.Y, 0));
                            if (dd < bestD) { bestD = dd; best = ri; }
                        }
                if (bestD > standD * standD) best = zs.Count - 1;
                return Math.Max(0, Math.Min(best, zs.Count - 1));
            }
            // Knots and footprint corners, ordered along the footprint curve.
            var along = new List<(double t, Point3d p, int ring)>();
            foreach (var k in knots) along.Add((k.Item5, k.Item1, Math.Min(k.Item3, zs.Count - 1)));
            // Stops before the last corner, which always repeats the first once the footprint is
            // closed.
            for (int v = 0; v + 1 < fp.Count; v++)
                if (fpCurve.ClosestPoint(fp[v], out double tv)) along.Add((tv, fp[v], ringOfVertex(fp[v])));
            along.Sort((a, b) => a.t.CompareTo(b.t));
            double tA = ends[0].Item5, tB = ends[1].Item5;
            // Two ways round from the first end to the second: the one whose
            // points sit on the higher rings on average is the opening.
            var inner = along.Where(e => e.t > tA && e.t < tB).ToList();
            // Walks backwards from the first end to the curve start, then from the curve end back
            // to the second end: the other way round the closed curve.
            var outer = along.Where(e => e.t < tA).OrderByDescending(e => e.t)
                .Concat(along.Where(e => e.t > tB).OrderByDescending(e => e.t)).ToList();
            double innerRing = inner.Count > 0 ? inner.Average(e => e.ring) : 0;
            double outerRing = outer.Count > 0 ? outer.Average(e => e.ring) : 0;
            // Ties go to the inner way; e.g. inner rings 2,3 average 2.5 against outer 1,1,0 at
            // about 0.67, so the inner way wins.
            var chosen = innerRing >= outerRing ? inner : outer;
            var pts = new List<Point3d> { ends[0].Item1 };
            var ringOf = new List<int> { 0 };
            foreach (var e in chosen)
                if (Dist2(e.p, pts[^1]) > Degen * Degen) { pts.Add(e.p); ringOf.Add(e.ring); }
            if (Dist2(ends[1].Item1, pts[^1]) > Degen * Degen) { pts.Add(ends[1].Item1); ringOf.Add(0); }
            if (pts.Count < 3) return null;
            // Traversal sign: each knot on the path votes by the side its
            // direction points to, relative to the path's local direction.
            int vote = 0, votes = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var near = knots.Where(k => Dist2(k.Item1, pts[i]) <= Degen * Degen).ToList();
                if (near.Count == 0) continue;
                // Direction runs from neighbour to neighbour, falling back to one side at the path
                // ends.
                int ia = Math.Max(0, i - 1), ib = Math.Min(pts.Count - 1, i + 1);
                double dx = pts[ib].X - pts[ia].X, dy = pts[ib].Y - pts[ia].Y;
                foreach (var k in near)
                {
                    // Cross of the path direction with the knot's vector from Item1 to Item2:
                    // positive means that vector points left of travel; near-zero crosses cast no
                    // vote.
                    double cross = dx * (k.Item2.Y - k.Item1.Y) - dy * (k.Item2.X - k.Item1.X);
                    if (Math.Abs(cross) > 1e-9) { vote += cross > 0 ? 1 : -1; votes++; }
                }
            }
            VoteSeen(vote, votes, $"openfp/t{ti}");
            // A majority of left-pointing votes gives sign -1; a tie, including no votes at all,
            // gives +1.
            return (pts, ringOf.ToArray(), vote > 0 ? -1.0 : 1.0);
        }

        /// <summary>
        /// Counts every checked path in nZSymPath; when the worst mismatch passes Units.L(1) it
        /// also raises nZAsym, keeps the largest mismatch in zAsymMax and logs it. zTop must hold
        /// one value per point.
        /// </summary>
        private void ZSymCheck(List<Point3d> pts, int[] ringOf, double[] zTop, bool openSameFront, double hOpen, string where)
        {
            int n = pts.Count;
            if (n < 2) return;
            // The same path walked backwards must give the same top heights.
            var rev = new List<Point3d>(pts);
            rev.Reverse();
            var ringRev = Enumerable.Reverse(ringOf).ToArray();
            var zBack = OpeningZProfile(rev, ringRev, openSameFront, hOpen).zTop;
            nZSymPath++;
            double worst = 0;
            // Point i walked forwards pairs with point n-1-i walked backwards.
            for (int i = 0; i < n; i++) worst = Math.Max(worst, Math.Abs(zTop[i] - zBack[n - 1 - i]));
            if (worst > Units.L(1))
            {
                nZAsym++;
                zAsymMax = Math.Max(zAsymMax, worst);
                dbg.Add($"ZSYM {where}: top z differs by {worst:F1} when the path is walked backwards");
            }
        }

        /// <summary>
        /// Expects one ring index per chain point, clamping out-of-range ones onto zs; zLow is
        /// zs[0] less dmSide at every point.
        /// </summary>
        private (double[] zLow, double[] zTop, bool[] alongRow) OpeningZProfile(List<Point3d> chainC, int[] ringOf, bool openSameFront, double hOpen)
        {
            int n = chainC.Count;
            var zRing = new double[n];
            for (int i = 0; i < n; i++) zRing[i] = zs[Math.Min(Math.Max(ringOf[i], 0), zs.Count - 1)];
            // A segment runs along a row when it lies within 30° of the row tangent.
            var alongRow = new bool[Math.Max(0, n - 1)];
            for (int i = 0; i + 1 < n; i++)
            {
                double dx = chainC[i + 1].X - chainC[i].X, dy = chainC[i + 1].Y - chainC[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length segment inherits the previous segment's flag, or false at the
                // start.
                if (len < 1e-9) { alongRow[i] = i > 0 && alongRow[i - 1]; continue; }
                var mid = new Point3d((chainC[i].X + chainC[i + 1].X) * 0.5, (chainC[i].Y + chainC[i + 1].Y) * 0.5, 0);
                var (tx, ty) = RowTangent(rings, mid);
                // 0.866 is cos 30°; the absolute value lets either walking direction count.
                alongRow[i] = Math.Abs((dx * tx + dy * ty) / len) >= 0.866;
            }
            // Deck height: flat along rows, ramped by arc length across them.
            var zDeck = (double[])zRing.Clone();
            int firstCross = -1, lastCross = -1;
            int y = 0;
            while (y < n - 1)
            {
                // Grows the run of segments y..z that share y's flag; the run covers points y to
                // z+1.
                int z = y;
                while (z + 1 < n - 1 && alongRow[z + 1] == alongRow[y]) z++;
                if (!alongRow[y])
                {
                    double z0 = zRing[y], z1 = zRing[z + 1];
                    // hi becomes the first point already at the far height z1, and lo the last
                    // point before it still at z0, both within Units.L(0.5); the ramp spans only
                    // lo..hi. E.g. heights 10,10,25,40,40 with gaps above the tolerance give lo =
                    // y+1 and hi = y+3, so y stays 10, y+1..y+3 rise by arc parameter, and y+4 is
                    // 40.
                    int hi = y;
                    while (hi < z + 1 && Math.Abs(zRing[hi] - z1) > Units.L(0.5)) hi++;
                    if (hi <= y) hi = z + 1;
                    // firstCross keeps the first cross-row run's hi and lastCross the last run's
                    // lo; they bound the rail-height ramps below.
                    if (firstCross < 0) firstCross = hi;
                    int lo = hi;
                    while (lo > y && Math.Abs(zRing[lo] - z0) > Units.L(0.5)) lo--;
                    if (lo >= hi) lo = y;
                    lastCross = lo;
                    for (int k = y; k < lo; k++) zDeck[k] = z0;
                    var s = ArcParam(chainC.GetRange(lo, hi + 1 - lo), out _);
                    for (int k = lo; k <= hi; k++) zDeck[k] = z0 + (z1 - z0) * s[k - lo];
                    for (int k = hi + 1; k <= z + 1; k++) zDeck[k] = z1;
                }
                else
                {
                    // Along a row, every point after the run's first takes the run's end height;
                    // the first keeps what the previous run set.
                    double zEnd = zRing[Math.Min(z + 1, n - 1)];
                    for (int k = y + 1; k <= z; k++) zDeck[k] = zEnd;
                }
                y = z + 1;
            }
            // Rail height above the deck, blending between the handrail height
            // and the opening height at ring-0 ends.
            var zTop = new double[n];
            double hRail = hrH ?? hOpen;
            // A ramp needs a handrail height, an opening not on the same front, a ring-0 end, and
            // a cross-row run to end against.
            bool rampIn = ringOf[0] == 0 && !openSameFront && hrH.HasValue && firstCross > 0;
            bool rampOut = ringOf[n - 1] == 0 && !openSameFront && hrH.HasValue && lastCross >= 0 && lastCross < n - 1;
            int inEnd = rampIn ? Math.Min(firstCross, n - 1) : 0;
            int outStart = rampOut ? lastCross : n - 1;
            for (int i = 0; i < n; i++)
            {
                double h = openSameFront && hrH.HasValue ? hRail : hOpen;
                // The entry ramp goes from hRail at point 0 to hOpen at firstCross, and firstCross
                // > 0 keeps the divisor nonzero; where both ramps reach a point, the entry ramp
                // wins.
                if (rampIn && i <= inEnd) h = hRail + (hOpen - hRail) * ((double)i / inEnd);
                else if (rampOut && i >= outStart) h = hOpen + (hRail - hOpen) * ((double)(i - outStart) / Math.Max(1, n - 1 - outStart));
                zTop[i] = zDeck[i] + h;
            }
            return (Enumerable.Repeat(zs[0] - dmSide, n).ToArray(), zTop, alongRow);
        }
    }
}
