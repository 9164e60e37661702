/*
 * Builds rail bands along the curved edges of one tier. CollectKnots finds where ends of open ring
 * components touch the edge curves. MakeCurveEdgeRails sorts those knots along each curve, gives
 * the curve's vertices parameters, and votes a side sign from the knot directions. It then chains
 * knot-to-knot spans into paths, breaking them where both knots sit on chain paths, and splits
 * each path into runs of row-parallel (rear) and other (cut-side) segments. Each run goes to
 * MakeBandZ with per-point low and high z arrays; results are appended to tierPaths and tallied in
 * shared counters. TierMinSeatDepth caches per-tier seat depth, and ProbeLineFp and IsCurveFp find
 * which footprint lies beside an opening-edge line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Rail001Logic
    {
        private sealed partial class RailRun
        {
            private void MakeCurveEdgeRails()
            {
                // Without edge curves, at least two rings or any row heights there is nothing to
                // attach bands to.
                if (cvEdges.Count == 0 || nRings < 2 || zs.Count == 0) return;
                bool rear = Bb(rOn, pti, true) && hRear >= Tol;
                // Cosine threshold for the rear test below; for example a limit of 20° gives about
                // 0.940, so segments within 20° of the row tangent count as row-parallel.
                double rowT = Math.Cos(RowDevLimit * Math.PI / 180.0);
                var knots = CollectKnots(cvEdges, nRings - 1);
                int used = knots.Count(k => k.used);
                // These totals accumulate with += across calls rather than being reset here.
                nCvKnot += knots.Count; nCvKnotUsed += used;
                dbg.Add($"CVEDGE t{ti}: knots={knots.Count} used={used} curves={cvEdges.Count}");
                if (knots.Count < 2) return;
                for (int ci = 0; ci < cvEdges.Count; ci++)
                {
                    // Knots on this curve in parameter order; consecutive pairs become the spans
                    // walked below.
                    var own = knots.Where(k => k.cv == ci).OrderBy(k => k.param).ToList();
                    if (own.Count < 2) continue;
                    // Vertex parameters: precomputed where available, otherwise via ClosestPoint; kept monotone.
                    var pv = CurvePts(cvEdges[ci]);
                    if (pv == null || pv.Count < 2) continue;
                    // VertexParams may return null or contain NaN entries; the fast/slow counters
                    // record which route was taken.
                    double[]? tprec = VertexParams(cvEdges[ci], pv);
                    if (tprec != null) nCvFast++; else nCvSlow++;
                    var tvi = new double[pv.Count];
                    for (int o = 0; o < pv.Count; o++)
                    {
                        if (tprec != null && !double.IsNaN(tprec[o])) tvi[o] = tprec[o];
                        else tvi[o] = cvEdges[ci].ClosestPoint(new Point3d(pv[o].X, pv[o].Y, 0), out double tc) ? tc : o > 0 ? tvi[o - 1] : 0; // fallback
                        // Keeping tvi nondecreasing lets the segment lookup and the span vertex
                        // filter below treat parameters as ordered.
                        if (o > 0 && tvi[o] < tvi[o - 1]) tvi[o] = tvi[o - 1]; // enforce monotone
                    }
                    // Per-edge winding: sign of cross(curve segment under the knot, knot direction).
                    bool closed = pv.Count >= 3 && Dist2(pv[0], pv[^1]) <= Degen * Degen;
                    double[] fn = tvi;
                    int sum = 0, nSeen = 0;
                    foreach (var x in own)
                    {
                        int y = 0;
                        while (y + 1 < pv.Count - 1 && fn[y + 1] <= x.param) y++;
                        double ex = pv[y + 1].X - pv[y].X, ey = pv[y + 1].Y - pv[y].Y;
                        double kx = x.pt2.X - x.pt.X, ky = x.pt2.Y - x.pt.Y;
                        // Z of the cross product of the segment direction and the knot's direction
                        // toward its ring neighbour pt2; near-zero values abstain.
                        double cr = ex * ky - ey * kx;
                        if (Math.Abs(cr) > 1e-9) { sum += cr > 0 ? 1 : -1; nSeen++; }
                    }
                    VoteSeen(sum, nSeen, $"cvedge/t{ti}/cv{ci}");
                    // A positive majority gives -1; ties and no votes give +1. For example votes
                    // +1, +1, -1 sum to 1, giving -1.
                    double sideSign = sum > 0 ? -1 : 1;
                    // Closed curve: walk starting at knot 0's param so the parameters are continuous across the
                    // wrap and the wrap segment itself gets a band entry.
                    if (closed)
                    {
                        double t0 = own[0].param, T = cvEdges[ci].Domain.Max - cvEdges[ci].Domain.Min;
                        // Shifts by t0 and wraps into [0, T): with T=10 and t0=7, a vertex at 2
                        // gives (2-7)%10 = -5, then (-5+10)%10 = 5.
                        tvi = tvi.Select(v => ((v - t0) % T + T) % T).ToArray();
                        own = own.Select(k => (k.pt, k.pt2, k.ring, k.cv, param: (k.param - t0 + T) % T, k.used)).OrderBy(k => k.param).ToList();
                        // Without this copy the span from the last knot back to knot 0 would never
                        // be walked.
                        own.Add((own[0].pt, own[0].pt2, own[0].ring, own[0].cv, T, own[0].used)); // closing copy at param T
                        dbg.Add($"CVEDGE t{ti}/cv{ci}: closed curve — knots rotated to t0={t0 - cvEdges[ci].Domain.Min:F0}/{T:F0}, wrap segment included");
                    }

                    // Group consecutive knots into paths; a span whose two knots are both used breaks the path.
                    var paths = new List<List<(Point3d p, int ring)>>();
                    List<(Point3d p, int ring)>? cur = null;
                    for (int kk = 0; kk + 1 < own.Count; kk++)
                    {
                        (Point3d pt, Point3d pt2, int ring, int cv, double param, bool used) ka = own[kk], kb = own[kk + 1];
                        // Resetting cur means the next usable span starts a new path.
                        if (ka.used && kb.used) { cur = null; continue; } // interior span: dome handles
                        // Skipped without resetting cur, so the path continues through the
                        // duplicate knot.
                        if (kb.param - ka.param <= 1e-12 && Dist2(ka.pt, kb.pt) <= Degen * Degen) continue; // no-advance span
                        if (cur == null) { cur = new List<(Point3d, int)> { (ka.pt, ka.ring) }; paths.Add(cur); }
                        // Only vertices strictly between the two knot parameters; the 1e-12
                        // margins keep vertices at the knots themselves out.
                        foreach (int vk in Enumerable.Range(0, pv.Count).Where(j => tvi[j] > ka.param + 1e-12 && tvi[j] < kb.param - 1e-12)
                            .OrderBy(j => tvi[j]))
                        {
                            var q = new Point3d(pv[vk].X, pv[vk].Y, 0);
                            // Interior vertices get ring -1, which marks them for the band lookup
                            // later; near-duplicates of neighbours are dropped.
                            if (Dist2(q, cur[^1].p) > Degen * Degen && Dist2(q, kb.pt) > Degen * Degen)
                                cur.Add((q, -1));
                        }
                        cur.Add((kb.pt, kb.ring));
                    }
                    foreach (var p in paths)
                    {
                        int n = p.Count;
                        if (n < 2) continue;
                        var pts = p.Select(v => v.p).ToList();
                        var zL = new double[n];
                        for (int kk = 0; kk < n; kk++)
                        {
                            // Knots carry the ring of their source chord; interior vertices look up their row band.
                            int rr = p[kk].ring >= 0 ? p[kk].ring : RowBandAt(rings, zs.Count, pts[kk], out double zUnused, false);
                            zL[kk] = zs[Math.Min(Math.Max(rr, 0), zs.Count - 1)];
                        }
                        var rowEdge = new bool[n - 1];
                        var zRow = new double[n - 1];
                        for (int kk = 0; kk + 1 < n; kk++)
                        {
                            double dx = pts[kk + 1].X - pts[kk].X, dy = pts[kk + 1].Y - pts[kk].Y, seg = Math.Sqrt(dx * dx + dy * dy);
                            var mid = new Point3d((pts[kk].X + pts[kk + 1].X) * 0.5, (pts[kk].Y + pts[kk + 1].Y) * 0.5, 0);
                            // zRow comes from the segment midpoint's band and is only read for
                            // rear runs.
                            zRow[kk] = zs[Math.Min(Math.Max(RowBandAt(rings, zs.Count, mid, out double zU, false), 0), zs.Count - 1)];
                            // A segment is a rear edge when it runs within RowDevLimit° of the local row tangent;
                            // a degenerate segment inherits the previous segment's classification.
                            if (seg < 1e-9) { rowEdge[kk] = kk > 0 && rowEdge[kk - 1]; continue; }
                            var tg2 = RowTangent(rings, mid);
                            // The absolute projection onto the row tangent means running either
                            // way along the row counts.
                            rowEdge[kk] = Math.Abs((dx * tg2.Item1 + dy * tg2.Item2) / seg) > rowT;
                        }
                        int rs = 0, concL = 0, rearL = 0;
                        while (rs < n - 1)
                        {
                            int re = rs;
                            while (re + 1 < n - 1 && rowEdge[re + 1] == rowEdge[rs]) re++;
                            var rpts = pts.GetRange(rs, re + 2 - rs);
                            var zLo = new double[re + 2 - rs]; var zHi = new double[re + 2 - rs];
                            string kind;
                            if (rowEdge[rs])
                            {
                                kind = "REAR";
                                // Rear runs are counted as off and skipped when rear bands are
                                // disabled.
                                if (!rear) { nCvBandOff++; rs = re + 1; continue; }
                                // rear: one constant band at the lowest row z under the run
                                double zE = double.MaxValue;
                                // One flat band from zE-dmRear to zE+hRear at the lowest row z
                                // among the run's segments.
                                for (int j = rs; j <= re; j++) zE = Math.Min(zE, zRow[j]);
                                for (int j = 0; j < re + 2 - rs; j++) { zLo[j] = zE - dmRear; zHi[j] = zE + hRear; }
                            }
                            else
                            {
                                kind = "CUT_SIDE";
                                if (hSide < Tol) { nCvBandOff++; rs = re + 1; continue; }
                                // Interpolate z by arc length from the run start up to the first point within 0.5 of
                                // the end z; hold the end z after that.
                                double zA = zL[rs], zB = zL[re + 1];
                                int bi = rs;
                                while (bi < re + 1 && Math.Abs(zL[bi] - zB) > Units.L(0.5)) bi++;
                                // If the very start is already within 0.5 of zB, the whole run is
                                // interpolated instead.
                                if (bi <= rs) bi = re + 1;
                                // Fractions over points rs..bi; for example zA=0, zB=3 and
                                // fractions 0, 0.5, 1 give 0, 1.5, 3, and later points hold 3.
                                var fA = ArcParam(pts.GetRange(rs, bi + 1 - rs), out double _);
                                for (int j = rs; j <= re + 1; j++)
                                {
                                    double d = j <= bi ? zA + (zB - zA) * fA[j - rs] : zB;
                                    zLo[j - rs] = d - dmSide; zHi[j - rs] = d + hSide;
                                }
                            }
                            // A null result is tallied as a missing rear or side path instead of
                            // being added.
                            var pt = MakeBandZ(rpts, thAll, sideSign, zLo, zHi, kind, ti, ref nConcave);
                            if (pt != null) { tierPaths.Add(pt); if (kind == "REAR") { nCvBandRear++; rearL++; } else { nCvBandSide++; concL++; } }
                            else if (kind == "REAR") nRearNoPath++; else nSideNoPath++;
                            rs = re + 1;
                        }
                        // The length check happens before appending, so the summary can end up
                        // somewhat past 300 characters.
                        if (cvBandWhere.Length < 300) cvBandWhere += $" t{ti}/cv{ci}:{n}p[r{p[0].ring}→r{p[n - 1].ring}]side{concL}/rear{rearL}";
                        dbg.Add($"CVEDGE t{ti}/cv{ci}: path {n}p ring[{p[0].ring}→{p[n - 1].ring}] runs side={concL} rear={rearL} sg={sideSign:+0;-0}");
                    }
                }
            }

            /// <summary>
            /// For each open component with two or more points in rings 0..rMax, both ends become
            /// candidate knots, with pt2 set to the neighbouring point. Each is matched to the
            /// nearest curve by ClosestPoint and kept only within CvOnTol. Curve errors are counted
            /// in S.nKnotErr and that curve is skipped.
            /// </summary>
            private List<(Point3d pt, Point3d pt2, int ring, int cv, double param, bool used)> CollectKnots(List<Curve> cvs, int rMax)
            {
                // "used" = the knot lies on one of the chain paths.
                bool UsedByChain(Point3d ka)
                {
                    // Linear scan over every point of every chain, matched within Degen.
                    foreach (var ch in chains0All) foreach (var p in ch.Item1)
                        if (Dist2(p, ka) <= Degen * Degen) return true;
                    return false;
                }
                var k = new List<(Point3d pt, Point3d pt2, int ring, int cv, double param, bool used)>();
                for (int r = 0; r <= rMax && r < nRings; r++)
                    foreach (var comp in rings[r])
                    {
                        if (comp.Count < 2 || SeatLogic.IsClosedPts(comp)) continue;
                        var pairs = new[] { (comp[0], comp[1]), (comp[^1], comp[^2]) };
                        foreach (var (ka, kb) in pairs)
                        {
                            var a = new Point3d(ka.X, ka.Y, 0);
                            int bi = -1; double bd = double.MaxValue, bpar = 0;
                            for (int ci = 0; ci < cvs.Count; ci++)
                                try
                                {
                                    if (!cvs[ci].ClosestPoint(a, out double par)) continue;
                                    double dd = Math.Sqrt(Dist2(cvs[ci].PointAt(par), a));
                                    if (dd < bd) { bd = dd; bi = ci; bpar = par; }
                                }
                                catch { S.nKnotErr++; }
                            if (bi >= 0 && bd <= CvOnTol)
                                k.Add((a, new Point3d(kb.X, kb.Y, 0), r, bi, bpar, UsedByChain(a)));
                        }
                    }
                return k;
            }

            private double TierMinSeatDepth(int tier, double metaD)
            {
                if (minSeatDOf.TryGetValue(tier, out double cached)) return cached;
                double m = double.MaxValue;
                for (int i = 0; i < sr.seat_tier.Count; i++) if (sr.seat_tier[i] == tier) m = Math.Min(m, SeatLogic.SeatD(sr, i, metaD));
                // When the tier has no seats, metaD is used, and that fallback is cached too.
                cached = m == double.MaxValue ? metaD : m;
                return minSeatDOf[tier] = cached;
            }

            private int ProbeLineFp(List<Point3d> path, List<(List<Point3d>, int)> fps)
            {
                // Uses the middle segment; with 4 points m=2, so a=path[1] and b=path[2].
                int m = path.Count / 2;
                Point3d a = path[Math.Max(0, m - 1)], b = path[Math.Min(path.Count - 1, m)];
                double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
                if (L < Degen) return -2;
                double nx = -dy / L, ny = dx / L;
                // The probe offset is the larger of 50 length units and half of thAll, along the
                // unit normal.
                double mx = (a.X + b.X) * 0.5, my = (a.Y + b.Y) * 0.5, off = Math.Max(Units.L(50), thAll * 0.5);
                // The positive side is checked against all footprints before the negative side;
                // the first hit is returned, -1 means no hit and -2 means a degenerate segment.
                foreach (double s in new[] { 1.0, -1.0 }) for (int f = 0; f < fps.Count; f++)
                        if (InPoly(fps[f].Item1, mx + nx * off * s, my + ny * off * s)) return f;
                return -1;
            }

            // True unless an opening-edge line on this tier probes into footprint fk.
            private bool IsCurveFp(int fk, List<(List<Point3d>, int)> fps)
            {
                for (int li = 0; li < sr.railing_lines.Count; li++)
                {
                    // A line without a kind or tier entry gets "" or -1 and never matches.
                    if ((li < sr.railing_kind.Count ? sr.railing_kind[li] : "") != "OPENING_EDGE") continue;
                    if ((li < sr.railing_tier.Count ? sr.railing_tier[li] : -1) != ti) continue;
                    var pv = CurvePts(sr.railing_lines[li]);
                    // A single matching opening-edge line that probes into fk is enough to return
                    // false.
                    if (pv != null && pv.Count >= 2 && ProbeLineFp(pv, fps) == fk) return false;
                }
                return true;
            }
        }
    }
