/*
 * Builds open rail paths for side cuts and openings. Each maker cleans a point chain by dropping a
 * closing duplicate and deduplicating, picks an offset side by a vote of segment normals, and
 * widens the chain into a band with BandOffset. It then fills per-vertex bottom and top z arrays,
 * mapped back through kept-index lists. Side rails take their z from rake profiles: RakeZ for the
 * top, and RakeZBottom for a bottom that stays flat for a run and then rises; SideNoseLine pins
 * on-ring vertices to deck levels and SideBottomFloor clamps the bottom down to ring floors.
 * WcPlatformBase can lift the second-to-last level and retarget the rake at a WC platform, while
 * InsertAtArc puts a vertex where the flat run ends. SegRingHit and RowTangent answer
 * segment-versus-ring and nearest-wall-direction queries, and counters and summary strings on S
 * record what happened.
 */
using Rhino.Geometry;
using Antlion.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Antlion.Logic
{
    public partial class Rail001Logic
    {
        /// <summary>
        /// Splits the segment containing arc length sMm so that a vertex sits exactly there,
        /// counting length only over segments not marked flat. If sMm falls within Degen of an
        /// existing vertex, or beyond the total counted length, nothing is inserted. Example:
        /// counted segments of 10 and 20 with sMm = 15 reach the second segment at c = 10, so a =
        /// 5, t = 0.25, and the new point lands a quarter of the way along it.
        /// </summary>
        static void InsertAtArc(List<Point3d> path, List<Point3d> kept, double sMm, List<bool> flat = null)
        {
            double c = 0;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                // Never split a flat segment; its length is not counted either.
                if (flat != null && i < flat.Count && flat[i]) continue;
                double d = System.Math.Sqrt(Dist2(path[i], path[i + 1]));
                // Zero-length segments add no length and cannot be split.
                if (d <= 1e-9) continue;
                if (c + d > sMm)
                {
                    double a = sMm - c;
                    if (a <= Degen || d - a <= Degen) return; // on a vertex already
                    double t = a / d;
                    // Only XY is interpolated; the new point gets z = 0.
                    path.Insert(i + 1, new Point3d(path[i].X + (path[i + 1].X - path[i].X) * t,
                                                    path[i].Y + (path[i + 1].Y - path[i].Y) * t, 0));
                    // kept is per vertex, so the new vertex repeats the kept point of its
                    // segment's start, which keeps both lists index-aligned.
                    if (i < kept.Count) kept.Insert(i + 1, kept[i]);
                    // flat is per segment: the split segment becomes two segments that both carry
                    // its flag (false, since flagged segments were skipped), so the mask keeps one
                    // entry per segment.
                    if (flat != null && i < flat.Count) flat.Insert(i, flat[i]); // interior
                    return;
                }
                c += d;
            }
        }

        // Bottom z along the rake: stays on the low anchor for `run`, then
        // rises to the high anchor, reaching it 1 mm before the rake tip.
        static double[] RakeZBottom(List<Point3d> path, int nRing, Point3d rakeEnd,
            List<double> zs, double run, bool[] flat = null)
        {
            int n = path.Count;
            var zb = new double[n];
            // An empty path or an empty level list yields an all-zero array of the path's length.
            if (n == 0 || zs == null || zs.Count == 0) return zb;
            // RakeAnchors supplies per-vertex parameters sVal, the rake vertex index rV, the low
            // and high anchor z, and run0, which converts a parameter to a length (MakeSideRail
            // uses s * run0 that way).
            var (sVal, rV, rz0, rz1, run0) = RakeAnchors(path, nRing,
                rakeEnd, zs, flat);
            double Lp = sVal[rV];
            // sEnd is the rake parameter minus 1 mm of length expressed in parameter units,
            // floored at zero; with no usable scale it stays at Lp.
            double sEnd = Math.Max(0, Lp - (run0 > 1e-9 ? Units.L(1.0) / run0 : 0));
            // The flat stretch is run converted to parameter units and capped at sEnd, so the rise
            // spans at least 1 mm before the rake vertex whenever the rake is longer than that.
            double sFlat = run0 > 1e-9
                ? Math.Max(0, Math.Min(run / run0, sEnd)) : 0;
            double sRun = Lp - sFlat; // bottom rake portion
            // Each vertex blends rz0 to rz1 by its clamped position within the rise. Example with
            // run0 = 1, Lp = 100, run = 40: sFlat = 40 and sRun = 60, so a vertex at s = 70 gets
            // rz0 + 0.5 (rz1 - rz0), and vertices past Lp stay at rz1. A degenerate rise becomes a
            // step at rV.
            for (int i = 0; i < n; i++)
                zb[i] = rz0 + (rz1 - rz0) * (sRun > 1e-9
                    ? Math.Max(0, Math.Min(1, (sVal[i] - sFlat) / sRun))
                    : i >= rV ? 1 : 0);
            return zb;
        }

        // Does segment a..b hit a wall of the ring? On a crossing, tBest is the
        // nearest crossing t along a..b; without one, a ring endpoint lying
        // within 300 mm of a..b counts, with tBest its projection onto a..b.
        static bool SegRingHit(Point3d a, Point3d b, List<List<Point3d>> ring,
                               out Point3d hit, out double tBest)
        {
            // tBest doubles as the found flag: it stays at MaxValue until a crossing or a near
            // endpoint is accepted.
            hit = a; tBest = double.MaxValue;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            foreach (var r in ring)
                for (int i = 0; i + 1 < r.Count; i++)
                {
                    double ex = r[i + 1].X - r[i].X, ey = r[i + 1].Y - r[i].Y;
                    // den is the 2D cross product of the two directions; a near-zero value means
                    // parallel or collinear edges, which are skipped.
                    double den = dx * ey - dy * ex;
                    if (Math.Abs(den) < 1e-12) continue;
                    double rx = r[i].X - a.X, ry = r[i].Y - a.Y;
                    // t is the position along a..b and u the position along the ring edge, both
                    // from Cramer's rule; the small eps admits touches at either end.
                    double t = (rx * ey - ry * ex) / den;
                    double u = (rx * dy - ry * dx) / den;
                    const double eps = 1e-9;
                    if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) continue;
                    // Only the crossing nearest a is kept, and hit is placed on a..b at that t
                    // with z = 0.
                    if (t < tBest) { tBest = t; hit = new Point3d(a.X + dx * t, a.Y + dy * t, 0); }
                }
            if (tBest != double.MaxValue) return true;

            // No crossing — take the nearest ring endpoint close to a..b.
            double d2 = dx * dx + dy * dy;
            if (d2 < 1e-12) return false; // zero-length new seg
            // ep2 starts as the squared 300 mm limit and shrinks to each accepted distance, so the
            // closest endpoint wins.
            double ep2 = Units.L(300) * Units.L(300);
            foreach (var r in ring)
            {
                if (r.Count == 0) continue;
                // Only the two endpoints of each ring are tested.
                Point3d[] ends = { r[0], r[r.Count - 1] };
                foreach (var p in ends)
                {
                    // Projects p onto the line of a..b; endpoints that project beyond a or b are
                    // ignored.
                    double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2;
                    if (t < 0 || t > 1) continue;
                    double px = a.X + dx * t, py = a.Y + dy * t;
                    double dd = (p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py);
                    // hit is the foot of the projection on a..b, not the ring endpoint itself.
                    if (dd < ep2) { ep2 = dd; tBest = t; hit = new Point3d(px, py, 0); }
                }
            }
            return tBest != double.MaxValue; // endpoint-or-corner
        }

        // Tangent (dx,dy) of the wall segment nearest Q across the rings.
        static (double X, double Y) RowTangent(List<List<List<Point3d>>> rings, Point3d q)
        {
            // Falls back to (1, 0) when no ring segment has length.
            double best = double.MaxValue, dx = 1, dy = 0;
            foreach (var gp in rings)
                foreach (var r in gp)
                    for (int i = 0; i + 1 < r.Count; i++)
                    {
                        double ax = r[i].X, ay = r[i].Y, bx = r[i + 1].X, by = r[i + 1].Y;
                        double sx = bx - ax, sy = by - ay, d2 = sx * sx + sy * sy;
                        if (d2 < 1e-12) continue;
                        // Finds the closest point on the segment by clamped projection. The
                        // winning segment's unit direction keeps that ring's vertex order, so its
                        // sign follows how the ring is wound.
                        double tt = Math.Max(0, Math.Min(1, ((q.X - ax) * sx + (q.Y - ay) * sy) / d2));
                        double cx = ax + sx * tt, cy = ay + sy * tt;
                        double dd = (q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy);
                        if (dd < best) { best = dd; double L = Math.Sqrt(d2); dx = sx / L; dy = sy / L; }
                    }
            return (dx, dy);
        }

        // ---- opening rails ----
        static RailPath MakeOpeningRailZ(List<Point3d> raw, double th, Point3d toward,
            double[] zBot, double[] zTop, int ti,
            ref int nConcave)
        {
            // Returns null for fewer than two points or a thickness under Tol.
            if (raw == null || raw.Count < 2 || th < Tol) return null;
            var core0 = new List<Point3d>(raw);
            // A closed input loses its repeated last point so the chain is treated as open.
            if (SeatLogic.IsClosedPts(core0)) core0.RemoveAt(core0.Count - 1);
            int n = core0.Count;
            if (n < 2) return null;
            // no dedup: parallel per-vertex arrays stay index-aligned
            var nr = SegNormals(core0, false, 1.0);
            int v = 0, cnt = 0;
            // Votes on the offset side: each segment whose normal has a clear component toward
            // `toward` adds +1, and one pointing away adds -1. A tie or no votes picks +1.
            for (int i = 0; i < nr.Count; i++)
            {
                // i1 is clamped so that a normal list as long as the chain cannot index past its
                // end.
                int i1 = Math.Min(n - 1, i + 1);
                double mx = (core0[i].X + core0[i1].X) * 0.5, my = (core0[i].Y + core0[i1].Y) * 0.5;
                double s = nr[i].nx * (toward.X - mx) + nr[i].ny * (toward.Y - my);
                if (Math.Abs(s) > 1e-6) { v += s > 0 ? 1 : -1; cnt++; }
            }
            VoteSeen(v, cnt, $"openz/t{ti}");
            double sg = v >= 0 ? 1.0 : -1.0;
            // MakeBandZ recomputes the normals with the chosen sign and runs its own dedup,
            // mapping zBot and zTop through the kept indices. This is why those arrays must match
            // the chain before dedup.
            return MakeBandZ(core0, th, sg, zBot, zTop, "OPENING_WALL", ti, ref nConcave);
        }

        /// <summary>
        /// Turns an open chain into a band of thickness th on the side set by sg, carrying
        /// per-vertex bottom and top z onto the offset vertices. Two index maps are composed: keep
        /// maps a band vertex to a deduplicated vertex, and fk maps that to the original. Example:
        /// with original points 0..4 and point 2 duplicating point 1, fk = {0,1,3,4}, so a band
        /// vertex with keep = 2 takes zBot[3].
        /// </summary>
        static RailPath MakeBandZ(List<Point3d> raw, double th, double sg, double[] zBot,
            double[] zTop, string type, int ti, ref int nConcave)
        {
            if (raw == null || raw.Count < 2 || th < Tol) return null;
            var core0 = new List<Point3d>(raw);
            if (SeatLogic.IsClosedPts(core0)) core0.RemoveAt(core0.Count - 1);
            var fk = DedupIdx(core0, false);
            var core = fk.Select(i => core0[i]).ToList();
            if (core.Count < 2) return null;
            // z arrays shorter than the chain reuse their last entry for the remaining vertices.
            var zbF = fk.Select(i => zBot[Math.Min(i, zBot.Length - 1)]).ToArray();
            var ztF = fk.Select(i => zTop[Math.Min(i, zTop.Length - 1)]).ToArray();
            var nr = SegNormals(core, false, sg);
            var (inner, outer, keep) = BandOffset(core, nr, false, th,ref nConcave);
            // path holds the inner line; the outer offset goes to off and the normals used go to
            // nrm.
            var path = new RailPath { type = type, tier = ti, path = inner, closed = false, th = th, nrm = nr, off = outer };
            int m = inner.Count;
            path.zb = new double[m]; path.zt = new double[m];
            for (int i = 0; i < m; i++) { path.zb[i] = zbF[keep[i]]; path.zt[i] = ztF[keep[i]]; }
            return path;
        }

        // ---- opening rail: z interpolated linearly along the arc parameter ----
        static RailPath MakeOpeningRail(List<Point3d> raw, double th, Point3d toward,
            double zBotA, double zBotB, double zTopA, double zTopB, int ti,
            ref int nConcave)
        {
            if (raw == null || raw.Count < 2 || th < Tol) return null;
            var core0 = new List<Point3d>(raw);
            if (SeatLogic.IsClosedPts(core0)) core0.RemoveAt(core0.Count - 1);
            // Unlike MakeOpeningRailZ, dedup happens before the vote, since z here comes from the
            // arc parameter rather than from per-vertex arrays.
            var core = DedupIdx(core0, false).Select(i => core0[i]).ToList();
            int n = core.Count;
            if (n < 2) return null;
            var nr = SegNormals(core, false, 1.0);
            int v = 0, cnt = 0;
            // This is the same majority vote as in MakeOpeningRailZ: normals end up facing
            // `toward`, and a tie chooses +1.
            for (int i = 0; i < nr.Count; i++)
            {
                int i1 = Math.Min(n - 1, i + 1);
                double mx = (core[i].X + core[i1].X) * 0.5, my = (core[i].Y + core[i1].Y) * 0.5;
                double s = nr[i].nx * (toward.X - mx) + nr[i].ny * (toward.Y - my);
                if (Math.Abs(s) > 1e-6) { v += s > 0 ? 1 : -1; cnt++; }
            }
            VoteSeen(v, cnt, $"open/t{ti}");
            double sg = v >= 0 ? 1.0 : -1.0;
            var nrm = SegNormals(core, false, sg);
            // arc gives one value per deduplicated vertex and serves below as the blend weight
            // between the A and B heights.
            var arc = ArcParam(core, out _);
            var (inner, outer, keep) = BandOffset(core, nrm, false, th,ref nConcave);
            var path = new RailPath { type = "OPENING_WALL", tier = ti, path = inner, closed = false, th = th, nrm = nrm, off = outer };
            { int m = inner.Count; path.zb = new double[m]; path.zt = new double[m]; for (int i = 0; i < m; i++) { path.zb[i] = zBotA + (zBotB - zBotA) * arc[keep[i]]; path.zt[i] = zTopA + (zTopB - zTopA) * arc[keep[i]]; } }
            return path;
        }

        // Side rail (type CUT_SIDE) for one tier: the bottom stays flat for
        // `run`, then rakes up toward the nose; the top follows the rake plus h.
        // Returns zero or one path.
        static List<RailPath> MakeSideRail(List<Point3d> chain0, List<Point3d> kept0,
            List<double> zs, double h, double dm, double th, int ti,
            List<Curve> cvs, List<GraceStrip> strips, ref int nIns,
            ref double sagMax, int nRing, Point3d rakeEnd, ref int nConcave, double baseRun, double? hRampEnd, ref double runMax, ref int nRamp,
            List<List<List<Point3d>>> rings,
            List<List<Point3d>> wcPolys = null)
        {
            var outs = new List<RailPath>();
            // chain0 and kept0 are parallel per-vertex lists, so both are filtered by the same
            // dedup indices.
            var fk = DedupIdx(chain0, false);
            var chain = fk.Select(i => chain0[i]).ToList();
            var kept = fk.Select(i => kept0[i]).ToList();
            // Default rake target for the top line; a WC platform hit below replaces it.
            Point3d tgt = NoseEnd(chain, nRing, rakeEnd, zs);
            var (bz, wcP) = WcPlatformBase(chain, rings, zs, wcPolys);
            if (wcP != null)
            {
                tgt = wcP.Value; // aim the raked tip at THIS platform's seat
                S.nSideWcBase++;
                // Records the lift applied to the second-to-last level, the only entry where bz
                // can differ from zs.
                S.sideWcLiftMax = Math.Max(S.sideWcLiftMax, bz[bz.Count - 2] - zs[zs.Count - 2]);
            }
            // full starts as the first segment's length and next remembers that segment's end
            // vertex, both taken before densification shifts vertex indices.
            double full = chain.Count >= 2 ? Math.Sqrt(Dist2(chain[0], chain[1])) : 0;
            Point3d? next = chain.Count >= 2 ? chain[1] : (Point3d?)null;

            // Densify along curved strips; each new vertex takes the kept
            // point of the nearest original vertex.
            var chain1 = DensifyByCurve(chain, cvs, strips, ti, ref nIns, ref sagMax, $"CUT_SIDE/t{ti}");
            // Runs only when densification added points: each point of chain1 is matched to the
            // nearest pre-densify vertex by a full scan and copies that vertex's kept point.
            if (chain1.Count != chain.Count)
            {
                var kept1 = new List<Point3d>(chain1.Count);
                foreach (var p in chain1)
                {
                    int bi = 0; double bd = double.MaxValue;
                    for (int j = 0; j < chain.Count; j++)
                    {
                        double d = Dist2(chain[j], p);
                        if (d < bd) { bd = d; bi = j; }
                    }
                    kept1.Add(kept[bi]);
                }
                chain = chain1; kept = kept1;
            }

            // The ring mask is indexed per segment below. It serves as the flat mask only when the
            // chain mixes ring and non-ring segments; otherwise flat handling is off.
            var onV = OnRingMask(chain, rings);
            List<bool> ringM = (onV.Any(b => b) && onV.Any(b => !b))
                ? onV : null;
            // With a mask, full is re-measured on the densified chain by summing non-ring segment
            // lengths from the start up to the vertex matching the original second vertex, so ring
            // segments no longer count.
            if (ringM != null && next.HasValue)
            {
                var nn = next.Value;
                double d1 = 0;
                for (int i = 1; i < chain.Count; i++)
                {
                    if (!ringM[i - 1]) d1 += Math.Sqrt(Dist2(chain[i - 1], chain[i]));
                    if (Dist2(chain[i], nn) <= Degen * Degen) { full = d1; break; }
                }
            }
            // Native n-boundary length (= where the raw base tip would sit)
            double run = baseRun >= 0 ? baseRun : full;
            // Flat band ends at least 1 mm before the rake tip.
            if (zs.Count > 0 && chain.Count >= 2)
            {
                // Caps run at the rake length s[rV] * run0 minus 1 mm, floored at zero. It then
                // places a vertex where the flat run ends so the bottom kink falls on a vertex;
                // InsertAtArc also grows ringM in place.
                var (s, rV, _, __, run0) = RakeAnchors(chain, nRing,
                    rakeEnd, zs, ringM?.ToArray());
                run = Math.Max(0, Math.Min(run, s[rV] * run0 - Units.L(1.0)));
                if (run > Degen) InsertAtArc(chain, kept, run, ringM);
            }
            // flat is copied after the insertion so that it has one entry per segment of the final
            // chain.
            var flat = ringM?.ToArray();
            int n = chain.Count;
            // An empty result here still leaves the WC statistics above counted.
            if (n < 2 || h < Tol || th < Tol) return outs;
            var nr = SegNormals(chain, false, 1.0);
            // Votes on the side of the kept points: a segment whose normal points toward the kept
            // midpoint counts -1. The majority sign ap therefore makes the normals face away from
            // kept, and a tie gives +1.
            int v = 0, cnt = 0;
            for (int i = 0; i < nr.Count; i++)
            {
                double mx = (chain[i].X + chain[i + 1].X) * 0.5, my = (chain[i].Y + chain[i + 1].Y) * 0.5;
                double px = (kept[i].X + kept[i + 1].X) * 0.5, py = (kept[i].Y + kept[i + 1].Y) * 0.5;
                double s = nr[i].nx * (px - mx) + nr[i].ny * (py - my);
                if (Math.Abs(s) > 1e-6) { v += s > 0 ? -1 : 1; cnt++; }
            }
            VoteSeen(v, cnt, $"CUT_SIDE/t{ti}");
            double ap = v >= 0 ? 1.0 : -1.0;
            // Normals pointing away from the kept side
            var nrm = SegNormals(chain, false, ap);
            // Top line follows the rake toward the nose target.
            var zh = RakeZ(chain, nRing, tgt, bz, flat);
            // SideNoseLine then rewrites the top line at ring vertices from the possibly lifted
            // levels bz and interpolates between them.
            SideNoseLine(chain, rings, bz, zh);
            runMax = Math.Max(runMax, run);
            // The bottom uses the unlifted levels zs and rakeEnd rather than the WC target, and is
            // then clamped down to each vertex's ring floor.
            var zb = RakeZBottom(chain, nRing, rakeEnd, zs, run, flat);
            SideBottomFloor(chain, rings, zs, zb);
            // This summary is filled only while flatWhere is still "-". It sums non-flat length
            // from the start until the bottom rises more than 0.5 mm above zb[0], for comparison
            // with the wanted run.
            if (S.flatWhere == "-")
            {
                double tot = 0;
                for (int i = 1; i < n; i++) { if (zb[i] > zb[0] + Units.L(0.5)) break; if (flat == null || !flat[i - 1]) tot += Math.Sqrt(Dist2(chain[i - 1], chain[i])); }
                S.flatWhere = $"want{run:F0} got{tot:F0}";
            }
            var zt = new double[n];
            // With a ramp end, the top's height above the rake line grows linearly from h at the
            // start to end at the top profile's rake vertex, and stays at end past it. Example: h
            // = 100 and end = 300 halfway along give zh + 200. A zero-length rake puts every
            // vertex at end.
            if (hRampEnd.HasValue)
            {
                double end = hRampEnd.Value;
                var (sv, rv, _, __, run0) = RakeAnchors(chain, nRing,
                    tgt, bz, flat);
                double L = sv[rv];
                for (int i = 0; i < n; i++)
                {
                    double t = L > 1e-9 ? Math.Min(1.0, sv[i] / L) : 1.0;
                    zt[i] = zh[i] + h + (end - h) * t;
                }
                if (S.rampWhere == "-") S.rampWhere = $"h{h:F0}->{end:F0}@nose";
                nRamp++;
            }
            else
                for (int i = 0; i < n; i++) zt[i] = zh[i] + h;
            // This is appended once, since the summary then contains "top". It measures the
            // trailing length over which zt stays within 0.5 mm of its last value.
            if (!S.flatWhere.Contains("top"))
            {
                double tt = 0;
                for (int i = n - 1; i > 0; i--)
                {
                    if (Math.Abs(zt[i - 1] - zt[n - 1]) > Units.L(0.5)) break;
                    tt += Math.Sqrt(Dist2(chain[i - 1], chain[i]));
                }
                S.flatWhere += $" top{tt:F0}";
            }

            // Band vertices take z from their source vertex; the bottom is lowered by dm while the
            // top is used unchanged.
            var (inner, outer, keepIdx) = BandOffset(chain, nrm, false, th,ref nConcave);
            var rail = new RailPath { type = "CUT_SIDE", tier = ti, path = inner, closed = false, th = th, nrm = nrm, off = outer };
            { int m = inner.Count; rail.zb = new double[m]; rail.zt = new double[m]; for (int i = 0; i < m; i++) { int srcI = keepIdx[i]; rail.zb[i] = zb[srcI] - dm; rail.zt[i] = zt[srcI]; } }
            outs.Add(rail);
            return outs;
        }

        // A side chain vertex on the second-to-last level's ring that lies in or
        // near a WC platform outline: that level takes the next level's z and
        // the vertex becomes the rake target. Returns the base levels and vertex.
        // Distance within which a ring vertex counts as touching a WC outline.
        static double WcTouchTol => Units.L(10);
        static (List<double> bz, Point3d? wc) WcPlatformBase(List<Point3d> ringChain,
            List<List<List<Point3d>>> rings, List<double> zs, List<List<Point3d>> wcPolys)
        {
            if (wcPolys == null || wcPolys.Count == 0 || zs == null || zs.Count < 2
             || rings == null || ringChain == null) return (zs, null);
            // lev is the second-to-last level, and nothing changes unless ring group lev exists
            // and the next level sits at least Tol higher. Example: zs = [0, 150, 300] gives lev =
            // 1 and, on a hit, bz = [0, 300, 300]. Chain vertices are tried in order and the first
            // hit wins; the lift goes into a copy, never into zs.
            int lev = zs.Count - 2;
            if (lev >= rings.Count || zs[lev + 1] - zs[lev] < Tol) return (zs, null);

            // First chain vertex on ring `lev` that touches a WC platform
            foreach (var q in ringChain)
            {
                // A vertex counts as on the ring when it lies within CvOnTol of any segment of any
                // ring in group lev.
                bool onRing = false;
                foreach (var r in rings[lev])
                {
                    for (int i = 0; i + 1 < r.Count && !onRing; i++)
                        if (DistToSeg(q, r[i], r[i + 1]) <= CvOnTol) onRing = true;
                    if (onRing) break;
                }
                if (!onRing) continue;
                foreach (var poly in wcPolys)
                {
                    // A platform counts as touched when the vertex is inside its outline or within
                    // WcTouchTol of one of its edges.
                    bool hit = InPoly(poly, q.X, q.Y);
                    for (int i = 0; i + 1 < poly.Count && !hit; i++)
                        if (DistToSeg(q, poly[i], poly[i + 1]) <= WcTouchTol) hit = true;
                    if (!hit) continue;
                    var bz = new List<double>(zs); bz[lev] = zs[lev + 1];
                    return (bz, q);
                }
            }
            return (zs, null);
        }

        // Vertices on a ring take that ring's deck z; vertices between two ring
        // vertices interpolate by path length, the ends take the nearest one.
        static void SideNoseLine(List<Point3d> chain, List<List<List<Point3d>>> rings,
            List<double> zs, double[] zc, bool count = true)
        {
            // data carries zs and the per-vertex ring group index rOf; the value written to zc for
            // a vertex comes from data.bdg.
            var data = new ji();
            data.zs = zs;
            int n = chain.Count;
            // Leaves zc untouched when there is nothing to pin to.
            if (n < 2 || data.zs == null || data.zs.Count == 0 || rings == null || rings.Count == 0) return;
            data.rOf = new int[n];
            var onV = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                data.rOf[i] = -1;
                // rOf records the first ring group, in group order, that has a segment within
                // CvOnTol of the vertex, or -1 if none does.
                for (int gp = 0; gp < rings.Count && data.rOf[i] < 0; gp++)
                    foreach (var r in rings[gp])
                        for (int k = 0; k + 1 < r.Count; k++)
                            if (DistToSeg(chain[i], r[k], r[k + 1]) <= CvOnTol)
                            { data.rOf[i] = gp; break; }
                if (data.rOf[i] >= 0) onV.Add(i);
            }
            // With fewer than two on-ring vertices, zc keeps the caller's profile.
            if (onV.Count < 2) return;
            var plen = new double[n];
            // plen is the cumulative path length from the first vertex.
            for (int i = 1; i < n; i++) plen[i] = plen[i - 1] + Math.Sqrt(Dist2(chain[i - 1], chain[i]));
            for (int i = 0; i < n; i++)
            {
                if (data.rOf[i] >= 0) { zc[i] = data.bdg(i); continue; }
                int lo = -1, hi = -1;
                // lo is the last on-ring vertex before i and hi the first one after it. Vertices
                // before the first or after the last copy that end's value; the others interpolate
                // by path length. Example: lo at length 0 with z 300, hi at length 200 with z 450,
                // a vertex at length 50 gets 337.5.
                foreach (int v in onV) { if (v < i) lo = v; else if (v > i && hi < 0) hi = v; }
                if (lo < 0) zc[i] = data.bdg(hi);
                else if (hi < 0) zc[i] = data.bdg(lo);
                else
                {
                    double s = plen[hi] - plen[lo];
                    double q = s > 1e-9 ? (plen[i] - plen[lo]) / s : 0;
                    zc[i] = data.bdg(lo) + (data.bdg(hi) - data.bdg(lo)) * q;
                }
            }
            // count = false skips the statistics; the summary is appended to only while it is
            // under 200 characters.
            if (count)
            {
                S.nSideNose++;
                // Diagnostic: the ring span a side nose reaches (read-only).
                int rMin = onV.Min(data.bdh), rMax = onV.Max(data.bdi);
                if (S.noseWhere.Length < 200)
                    S.noseWhere += $" {onV.Count}/{n}v r{rMin}-{rMax}";
            }
        }

        // Clamp the bottom z down to the floor of each vertex's ring (ring r
        // uses zs[r-1]); off-ring vertices take the lower of the floors next
        // to their nearest ring vertices on either side.
        static void SideBottomFloor(List<Point3d> chain, List<List<List<Point3d>>> rings,
            List<double> zs, double[] zcB)
        {
            // Returns the first ring group with a segment within CvOnTol of q, or -1.
            int RingOf(Point3d q)
            {
                for (int gp = 0; gp < rings.Count; gp++)
                    foreach (var r in rings[gp])
                        for (int k = 0; k + 1 < r.Count; k++)
                            if (DistToSeg(q, r[k], r[k + 1]) <= CvOnTol) return gp;
                return -1;
            }
            // Ring r's floor is zs[r - 1] clamped into range, so ring 0 uses zs[0] and rings
            // beyond the level list use the last level.
            double FloorOfRing(int r) => zs[Math.Max(0, Math.Min(r - 1, zs.Count - 1))];
            int n = chain.Count;
            if (n < 2 || zs == null || zs.Count == 0 || rings == null || rings.Count == 0) return;
            var floor = new double[n];
            var rOf = new int[n];
            for (int i = 0; i < n; i++)
            {
                rOf[i] = RingOf(chain[i]);
                floor[i] = rOf[i] >= 0 ? FloorOfRing(rOf[i]) : double.NaN;
            }
            // An off-ring vertex takes the smaller of two candidates: zs[r] from the previous
            // on-ring vertex on ring r, and the floor of the next on-ring vertex's ring. Example
            // with zs = [0, 150, 300]: previous on ring 2 gives 300 and next on ring 2 gives 150,
            // so the floor is 150. If the chain has no on-ring vertex, the value stays NaN.
            for (int i = 0; i < n; i++)
                if (double.IsNaN(floor[i]))
                {
                    double lo = double.NaN, hi = double.NaN;
                    for (int j = i - 1; j >= 0; j--) if (rOf[j] >= 0) { lo = FloorOfRing(rOf[j] + 1); break; }
                    for (int j = i + 1; j < n; j++) if (rOf[j] >= 0) { hi = FloorOfRing(rOf[j]); break; }
                    floor[i] = double.IsNaN(lo) ? hi : double.IsNaN(hi) ? lo : Math.Min(lo, hi);
                }
            // Clamping only lowers z: vertices at or below their floor, or without one, are left
            // alone, while each lowering is counted and the largest drop kept.
            for (int i = 0; i < n; i++)
            {
                if (double.IsNaN(floor[i])) continue;
                if (zcB[i] <= floor[i]) continue;
                double over = zcB[i] - floor[i];
                zcB[i] = floor[i];
                S.nSideFloor++;
                if (over > S.sideFloorMax) S.sideFloorMax = over;
            }
        }
    }
}
