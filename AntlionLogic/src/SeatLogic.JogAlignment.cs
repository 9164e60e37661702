/*
 * Shifts seats sideways so that a row whose seats were dropped ends flush with the row behind it,
 * and writes debug lines for these moves and for dropped seats. AlignJogRuns measures positions as
 * arc length along the ring given by ringOf for the row behind. NearArc unwraps those arcs on
 * closed rings, and TangentSign turns an arc shift into a move in the plane. Seat tuples in
 * c.pendingRects are replaced in place, so later readers see the shifted centres.
 */
namespace Antlion.Logic;

using System.Collections.Concurrent;
using System.Text.Json;
using Antlion.Contract;
using Rhino.Geometry;

public partial class SeatLogic
{
    static double JogMax      => Units.L(3000.0);

    /// <summary>Edge-jog alignment for rows with dropped seats.
    /// Finds the seat next to the dropped run, takes the limit from the
    /// row behind (or the edge distance when no seat there qualifies) and,
    /// when the jog lies strictly between the touch tolerance and one seat
    /// width, moves that seat and its collinear neighbours along the row.
    /// Returns the total relocated-seat count.</summary>
    static int AlignJogRuns(SeatTierCtx c, int seat0, double seatW,
        Dictionary<int, List<(double Item1, double Item2, double Item3, int Item4)>> clear,
        List<(int row, int hole, double along)> removed,
        Func<int, (List<Point3d>, double[], double)?> ringOf,
        Func<(List<Point3d>, double[], double), double, double, double> arc)
    {
        if (removed.Count == 0) return 0;
        // The side sign cl.Item4 is treated as -1 or +1 throughout, so side times seatW steps one
        // seat outward and side times half reaches a seat's outer edge.
        var half = seatW * 0.5;
        // Cosine of one degree. The absolute dot product of two seat directions must reach it, so
        // seats facing opposite ways still count as collinear.
        var collinearMin = Math.Cos(1.0 * Math.PI / 180.0);
        int moved = 0;
        // Each (row, hole) pair is handled once. Each pair must have an entry in clear, or the
        // lookup below throws.
        var groups = removed.GroupBy(x => (x.row, x.hole)).ToList();
        foreach (var g in groups)
        {
            var (row, hole) = g.Key;
            var cl = clear[row][hole];
            var ring = ringOf(row - 1);
            if (ring is null) continue;
            // For side -1 the run's lowest arc is its edge, and for +1 its highest. Stepping one
            // seat width outward from there gives the arc where the bordering kept seat should
            // sit.
            double dcol = cl.Item4 < 0
                ? g.Min(x => x.along)
                : g.Max(x => x.along);
            double target = dcol + cl.Item4 * seatW;
            double total = ring.Value.Item3;
            var segNear = new List<(int si, double a)>();
            for (int si = seat0; si < c.pendingRects.Count; si++)
                if (c.seatRow[si] == row)
                    segNear.Add((si, NearArc(arc(ring.Value, c.pendingRects[si].Item1, c.pendingRects[si].Item2), target, total, c.isClosed)));
            int segI = -1;
            double segA = 0;
            foreach (var (si0, a0) in segNear)
                if (Math.Abs(a0 - target) <= TouchTol) { segI = si0; segA = a0; break; }
            // Without a seat within TouchTol of the target there is nothing to jog, so this group
            // is skipped.
            if (segI < 0) continue;
            double limitA = cl.Item3;
            string limitFrom = "edge";
            for (int si = seat0; si < c.pendingRects.Count; si++)
            {
                if (c.seatRow[si] != row - 1) continue;
                var frow = c.pendingRects[si];
                // fa is the outer edge of the seat behind. fb measures how far that edge lies
                // inward of the edge limit cl.Item3. Only edges from zero up to just under one
                // seat width inward qualify.
                double fa = NearArc(arc(ring.Value, frow.Item1, frow.Item2), cl.Item3, total, c.isClosed) - cl.Item4 * half;
                var fb = -cl.Item4 * (cl.Item3 - fa);
                if (fb < -TouchTol || fb >= seatW - TouchTol) continue;
                // The first qualifying seat always replaces the edge limit; after that, only a
                // seat lying further out on the dropped side (higher arc for side -1, lower for
                // +1) wins.
                if (limitFrom == "edge" ? false : cl.Item4 < 0 ? fa <= limitA : fa >= limitA) continue;
                limitA = fa;
                limitFrom = "seat";
            }
            // Gap between the limit and the seat's outer edge, for example side -1, limitA 1000,
            // segA 700, half 250: 1000 - 950 = 50.
            double jog = cl.Item4 < 0
                ? limitA - (segA + half)
                : segA - half - limitA;
            if (jog <= TouchTol || jog >= seatW - TouchTol) continue;
            var rect = c.pendingRects[segI];
            var col = new List<int> { segI };
            double colA = segA;
            while (true)
            {
                // The column grows outward one seat pitch at a time. The check against col stops
                // the walk if it would revisit a seat.
                double stepTo = colA + cl.Item4 * seatW;
                int pick = -1;
                double pickA = 0;
                foreach (var (si, a) in segNear)
                {
                    if (Math.Abs(a - stepTo) > TouchTol) continue;
                    var cand = c.pendingRects[si];
                    if (Math.Abs(cand.Item4 * rect.Item4 + cand.Item5 * rect.Item5) < collinearMin) continue;
                    pick = si; pickA = a; break;
                }
                if (pick < 0 || col.Contains(pick)) break;
                col.Add(pick);
                colA = pickA;
            }
            // q has the same sign as the arc shift. inSign flips it when the seat's direction
            // points against the ring's local tangent.
            double q = -cl.Item4 * jog;
            double inSign = TangentSign(ring.Value.Item1, rect.Item1, rect.Item2, rect.Item4, rect.Item5);
            foreach (int si in col)
            {
                var f = c.pendingRects[si];
                c.pendingRects[si] = (
                    f.Item1 + f.Item4 * inSign * q,
                    f.Item2 + f.Item5 * inSign * q,
                    f.Item3, f.Item4, f.Item5, f.Item6, f.Item7);
            }
            c.seatDebug.Add($"AJOGALIGN tier={c.ti} row={row} side={cl.Item4} to={limitFrom} gap={F(jog, "0")} seats={col.Count} c=({F(rect.Item1, "0")},{F(rect.Item2, "0")})");
            moved += col.Count;
        }
        return moved;
    }

    /// <summary>
    /// Shifts a by whole ring lengths to land closest to refA, for example total 1000, a 50, refA
    /// 980: round(0.93) = 1 gives 1050. Open rings and non-positive totals return a unchanged.
    /// </summary>
    static double NearArc(double a, double refA, double total, bool closed)
        => !closed || total <= 0 ? a : a + Math.Round((refA - a) / total) * total;

    static double TangentSign(List<Point3d> ring, double x, double y, double tx, double ty)
    {
        // If every segment is degenerate or the ring has fewer than two points, the default
        // direction (1, 0) decides the sign.
        double best = double.MaxValue, dx = 1, dy = 0;
        for (int k = 0; k + 1 < ring.Count; k++)
        {
            double ex = ring[k].X, ey = ring[k].Y;
            double fx = ring[k + 1].X - ex, fy = ring[k + 1].Y - ey;
            double den = fx * fx + fy * fy;
            if (den < 1e-12) continue;
            // Projection clamped to the segment, so the distance is to the nearest point on that
            // segment rather than on its infinite line.
            double t = Math.Max(0, Math.Min(1, ((x - ex) * fx + (y - ey) * fy) / den));
            double px = ex + fx * t - x, py = ey + fy * t - y;
            double dd = px * px + py * py;
            if (dd < best) { best = dd; dx = fx; dy = fy; }
        }
        return tx * dx + ty * dy < 0 ? -1 : 1;
    }

    static string DropLine(string kind, int ti, int row,
        (double, double, double, double, double, double, double) r, double seatW, double seatD)
    {
        // The centroid printed is the mean of the corners returned by SeatRect, not r.Item1 and
        // r.Item2 as given.
        var quad = SeatRect(r.Item1, r.Item2, (r.Item4, r.Item5), (r.Item6, r.Item7), seatW * 0.5, seatD);
        double cx = quad.Average(v => v.Item1);
        double cy = quad.Average(v => v.Item2);
        return $"ADROP kind={kind} tier={ti} row={row} c=({F(cx, "0")},{F(cy, "0")}) q={string.Join(";", quad.Select(v => F(v.Item1, "0") + "," + F(v.Item2, "0")))}";
    }
}
