/*
 * Builds Rhino Brep solids from paired XY polylines: a path, its offset line, and bottom and top
 * heights at each vertex. BuildRailFanSplit and BuildRailPlanar both make faces through
 * AddSpanFaces, AddEndCap and AddQuad. They join with JoinTol, retry with JoinTol2, and keep a
 * solid result first, then the one with the most faces. PathParapet derives an offset line from a
 * raw polyline and passes both to StripSolid. BuildChains links open-ring endpoints across
 * successive frames into chains. The remaining helpers compute arc-length parameters, a curvature
 * test, squared XY distance and a vertical extrusion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Antlion.Logic
{
    public partial class Rail001Logic
    {
        /// <summary>Degenerate span: path or offset segment length ~0.</summary>
        private static bool HasFanSpan(RailPath rp)
        {
            int n = rp.path.Count;
            // A closed path has n spans, including the span from the last vertex back to index 0;
            // an open path has n-1. The method returns true at the first span whose path or offset
            // segment is within Degen in XY.
            int segs = rp.closed ? n : n - 1;
            double degen2 = Degen * Degen;
            for (int i = 0; i < segs; i++)
            {
                // The modulo only wraps on the closing span of a closed path.
                int j = (i + 1) % n;
                bool pathDegen = Dist2(rp.path[i], rp.path[j]) <= degen2;
                bool offDegen = Dist2(rp.off[i], rp.off[j]) <= degen2;
                if (pathDegen || offDegen)
                    return true;
            }
            return false;
        }

        private static void AddQuad(List<Brep> faces, Point3d a, Point3d b, Point3d c, Point3d d)
        {
            // Drops each corner within Degen of the previous kept corner, then drops the last one
            // if it coincides with the first. A quad collapsed at one end therefore becomes a
            // triangle. For corners a,b,b,a, the kept list goes a,b then a,b,a, and the trailing a
            // is removed. Only two points remain, so no face is added.
            var cands = new List<Point3d>(4);
            foreach (var p in new[] { a, b, c, d })
            {
                if (cands.Count > 0 && cands[cands.Count - 1].DistanceTo(p) <= Degen)
                    continue;
                cands.Add(p);
            }
            if (cands.Count > 1 && cands[cands.Count - 1].DistanceTo(cands[0]) <= Degen)
                cands.RemoveAt(cands.Count - 1);
            if (cands.Count < 3)
                return;
            Brep br = null;
            try
            {
                // Three survivors give a triangle and four give a quad. An exception or a null
                // result is dropped, so the caller simply gets one face fewer.
                br = cands.Count == 3
                    ? Brep.CreateFromCornerPoints(cands[0], cands[1], cands[2], Tol)
                    : Brep.CreateFromCornerPoints(cands[0], cands[1], cands[2], cands[3], Tol);
            }
            catch { br = null; }
            if (br != null)
                faces.Add(br);
        }

        /// <summary>
        /// Only X and Y come from the list; the height is always the given z.
        /// </summary>
        private static Point3d At(List<Point3d> l, int i, double z) { return new Point3d(l[i].X, l[i].Y, z); }

        /// <summary>Ruled quads only — path side, offset side, top and bottom of one span.</summary>
        private static void AddSpanFaces(RailPath rp, int i, int j, List<Brep> faces)
        {
            // The four quads are the wall under the path line, the wall under the offset line, the
            // top at zt and the bottom at zb. Heights are per vertex, so the top and bottom can
            // slope along a span.
            AddQuad(faces, At(rp.path, i, rp.zb[i]), At(rp.path, j, rp.zb[j]), At(rp.path, j, rp.zt[j]), At(rp.path, i, rp.zt[i]));
            AddQuad(faces, At(rp.off, i, rp.zb[i]), At(rp.off, j, rp.zb[j]), At(rp.off, j, rp.zt[j]), At(rp.off, i, rp.zt[i]));
            AddQuad(faces, At(rp.path, i, rp.zt[i]), At(rp.path, j, rp.zt[j]), At(rp.off, j, rp.zt[j]), At(rp.off, i, rp.zt[i]));
            AddQuad(faces, At(rp.path, i, rp.zb[i]), At(rp.path, j, rp.zb[j]), At(rp.off, j, rp.zb[j]), At(rp.off, i, rp.zb[i]));
        }

        private static void AddEndCap(RailPath rp, int i, List<Brep> faces)
        {
            // Closes the cross-section at vertex i between the path and offset points, from zb up
            // to zt.
            AddQuad(faces, At(rp.path, i, rp.zb[i]), At(rp.path, i, rp.zt[i]), At(rp.off, i, rp.zt[i]), At(rp.off, i, rp.zb[i]));
        }

        /// <summary>
        /// Degenerate spans get planar quads; each run of normal spans is lofted as straight ruled strips
        /// (path/off/top/bottom). Faces and end caps are then joined.
        /// </summary>
        private static Brep BuildRailFanSplit(RailPath rp, List<string> dbg, string tag)
        {
            Curve Sub(List<Point3d> pp, double[] z, int a, int b)
            {
                // Covers vertices a through b inclusive, so a run of spans s..e becomes one
                // polyline through e-s+2 points.
                var l = new List<Point3d>(b - a + 1);
                for (int m = a; m <= b; m++)
                    l.Add(new Point3d(pp[m].X, pp[m].Y, z[m]));
                return new PolylineCurve(l);
            }
            int n = rp.path.Count;
            // Closed paths and arrays whose lengths differ from the path count return null.
            if (n < 2 || rp.closed || rp.off.Count != n || rp.zb.Length != n || rp.zt.Length != n) return null;

            // skip[i] marks span i (vertex i to i+1) as degenerate, using the same test as
            // HasFanSpan but without wrap-around.
            var skip = new bool[n - 1];
            for (int i = 0; i < n - 1; i++)
                skip[i] = Dist2(rp.path[i], rp.path[i + 1]) <= Degen * Degen || Dist2(rp.off[i], rp.off[i + 1]) <= Degen * Degen;
            var faces = new List<Brep>();
            void Loft(Curve ca, Curve cb)
            {
                Brep[] br = null;
                try
                {
                    br = Brep.CreateFromLoft(new[] { ca, cb }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
                }
                catch { br = null; }
                if (br != null) faces.AddRange(br);
            }
            // Each degenerate span gets its own quads. There, AddQuad's collapsing turns
            // zero-length sides into triangles or into no face at all.
            for (int i = 0; i < n - 1; i++)
            {
                if (skip[i])
                    AddSpanFaces(rp, i, i + 1, faces);
            }
            // Walks maximal runs of non-degenerate spans. With n=5 and skip = {F,F,T,F}, the first
            // run has s=0 and e=1 and lofts vertices 0..2. s then jumps to 2, span 2 is skipped,
            // and the run s=3, e=3 lofts vertices 3..4.
            int s = 0;
            while (s < n - 1)
            {
                if (skip[s]) { s++; continue; }
                int e = s;
                while (e + 1 < n - 1 && !skip[e + 1]) e++;
                int j0 = s, j1 = e + 1;
                // A straight loft between two polylines gives ruled strips over the whole run. The
                // four lofts match the four sides made by AddSpanFaces.
                Loft(Sub(rp.path, rp.zb, j0, j1), Sub(rp.path, rp.zt, j0, j1));
                Loft(Sub(rp.off, rp.zb, j0, j1), Sub(rp.off, rp.zt, j0, j1));
                Loft(Sub(rp.path, rp.zt, j0, j1), Sub(rp.off, rp.zt, j0, j1));
                Loft(Sub(rp.path, rp.zb, j0, j1), Sub(rp.off, rp.zb, j0, j1));
                s = j1;
            }
            // Both end caps are always added because this method only accepts open paths.
            AddEndCap(rp, 0, faces);
            AddEndCap(rp, n - 1, faces);
            if (faces.Count == 0)
            {
                dbg.Add("RAIL " + tag + ": fan split — no faces");
                return null;
            }
            // A join at JoinTol that yields nothing is retried at JoinTol2.
            var joined = Brep.JoinBreps(faces, JoinTol);
            if (joined == null || joined.Length == 0)
                joined = Brep.JoinBreps(faces, JoinTol2);
            if (joined == null || joined.Length == 0)
            {
                dbg.Add("RAIL " + tag + ": fan split — join fail");
                return null;
            }
            // Sorting descending on IsSolid puts solids first, then larger face counts. First
            // cannot throw because joined is non-empty here.
            var best = joined.OrderByDescending(b => b.IsSolid).ThenByDescending(b => b.Faces.Count).First();
            // Only the fan-split builder runs kink splitting on its result; BuildRailPlanar
            // returns the joined Brep as is.
            return SplitKinks(best, dbg, tag);
        }

        /// <summary>Splits kinky faces; the split result is kept only if it stays valid and does not lose solidity.</summary>
        private static Brep SplitKinks(Brep best, List<string> dbg, string tag)
        {
            try
            {
                // Splits a duplicate, with the angle given as 1 degree in radians. If splitting
                // fails, throws or gives an invalid Brep, the unmodified input is returned.
                var b = best.DuplicateBrep();
                // A split that loses solidity the input had is rejected; an input that was not
                // solid accepts any valid split.
                if (b != null && b.Faces.SplitKinkyFaces(Math.PI / 180.0 * 1.0, true) && b.IsValid && (b.IsSolid || !best.IsSolid))
                    return b;
            }
            catch (Exception ex)
            {
                dbg.Add("RAIL " + tag + ": kink split skipped (" + ex.GetType().Name + ")");
            }
            return best;
        }

        private static Brep BuildRailPlanar(RailPath rp, List<string> dbg, string tag)
        {
            // Unlike the fan split, closed paths are accepted. They use the wrap-around span n-1→0
            // and get no end caps.
            int n = rp.path.Count;
            if (n < 2 || rp.off.Count != n || rp.zb.Length != n || rp.zt.Length != n) return null;
            int segs = rp.closed ? n : n - 1;
            // Capacity is four quads per span plus two caps.
            var faces = new List<Brep>(segs * 4 + 2);
            for (int i = 0; i < segs; i++) AddSpanFaces(rp, i, (i + 1) % n, faces);
            if (!rp.closed)
            {
                AddEndCap(rp, 0, faces);
                AddEndCap(rp, n - 1, faces);
            }
            if (faces.Count == 0)
            {
                dbg.Add("RAIL " + tag + ": planar rebuild — no faces");
                return null;
            }
            var joined = Brep.JoinBreps(faces, JoinTol);
            if (joined == null || joined.Length == 0)
                joined = Brep.JoinBreps(faces, JoinTol2);
            if (joined == null || joined.Length == 0)
            {
                dbg.Add("RAIL " + tag + ": planar rebuild — join fail");
                return null;
            }
            return joined.OrderByDescending(b => b.IsSolid).ThenByDescending(b => b.Faces.Count).First();
        }

        /// <summary>Top polyline (zt) over the path only.</summary>
        private static Curve TopCurve(RailPath rp)
        {
            int n = rp.path.Count;
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i < n; i++)
            {
                var p = new Point3d(rp.path[i].X, rp.path[i].Y, rp.zt[i]);
                // A vertex is skipped only when it is within Degen of the previous kept point both
                // in XY and in height. A repeated XY point with a different zt is kept.
                if (pts.Count > 0 && Dist2(pts[pts.Count - 1], p) <= Degen * Degen
                    && Math.Abs(pts[pts.Count - 1].Z - p.Z) <= Degen)
                    continue;
                pts.Add(p);
            }
            // A closed path gets its first point appended so the polyline closes.
            if (rp.closed && pts.Count > 0) pts.Add(pts[0]);
            if (pts.Count < 2)
                return new PolylineCurve(new List<Point3d> { pts.Count > 0 ? pts[0] : Point3d.Origin, Point3d.Origin });
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// Returns Bv(l, ti, -1) when it is non-negative; otherwise returns hr, or 0 when hr is
        /// null.
        /// </summary>
        private static double Skirt(List<double> l, int ti, double? hr) { var k = Bv(l, ti, -1); return k >= 0 ? k : (hr ?? 0); }

        /// <summary>Lateral strip solid — offsets path by t perpendicular, toward the side given by sideDir.</summary>
        private static Brep PathParapet(List<Point3d> raw, double t, Func<Point3d, Vector3d> sideDir, double zb, double zt, List<string> dbg, string tag)
        {
            // Returns null for a missing or one-point path, or when the height zt-zb or the
            // thickness t is below Tol.
            if (raw == null || raw.Count < 2 || zt - zb < Tol || t < Tol) return null;
            bool closed = SeatLogic.IsClosedPts(raw);
            var path = new List<Point3d>(raw);
            // A closed input repeats its first point at the end. It is removed so that vertex
            // indices can wrap with modulo.
            if (closed) path.RemoveAt(path.Count - 1);
            int m = path.Count;
            if (m < 2 || (closed && m < 3)) return null;
            var off = new List<Point3d>(m);
            for (int i = 0; i < m; i++)
            {
                // The tangent is a central difference. On an open path the clamped prev/next
                // indices make it one-sided at the two ends.
                int prev = closed ? (i - 1 + m) % m : Math.Max(0, i - 1);
                int next = closed ? (i + 1) % m : Math.Min(m - 1, i + 1);
                double tx = path[next].X - path[prev].X;
                double ty = path[next].Y - path[prev].Y;
                double len = Math.Sqrt(tx * tx + ty * ty);
                // Where the tangent vanishes, the offset point stays on the path, giving zero
                // width there.
                if (len < 1e-9) { off.Add(path[i]); continue; }
                // (nx, ny) is the tangent turned 90° counter-clockwise. side flips it whenever it
                // points away from sideDir at that vertex. Example: a path along +X gives normal
                // (0,1); if sideDir returns (0,-1), the dot product is -1 and the offset point
                // lands at y - t.
                double nx = -ty / len, ny = tx / len;
                Vector3d outDir = sideDir(path[i]);
                double side = (nx * outDir.X + ny * outDir.Y) >= 0.0 ? 1.0 : -1.0;
                // Z is set to 0 here because StripSolid replaces every height with zb or zt.
                off.Add(new Point3d(path[i].X + nx * t * side, path[i].Y + ny * t * side, 0));
            }
            return StripSolid(path, off, zb, zt, closed, dbg, tag);
        }

        private static Brep StripSolid(List<Point3d> path, List<Point3d> off, double zb, double zt, bool closed, List<string> dbg, string tag)
        {
            // Sets every point to height z and, for a closed strip, repeats the first point so the
            // polyline closes.
            List<Point3d> Wrap(List<Point3d> pp, double z)
            {
                var q = pp.Select(p => new Point3d(p.X, p.Y, z)).ToList();
                if (closed) q.Add(q[0]);
                return q;
            }
            var pathBot = new PolylineCurve(Wrap(path, zb));
            Curve pathTop = new PolylineCurve(Wrap(path, zt));
            Curve offBot = new PolylineCurve(Wrap(off, zb));
            Curve offTop = new PolylineCurve(Wrap(off, zt));
            var faces = new List<Brep>();
            void Loft(Curve a, Curve b)
            {
                Brep[] br = null;
                try { br = Brep.CreateFromLoft(new[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false); }
                catch { br = null; }
                if (br != null) faces.AddRange(br);
            }
            // Lofts the whole path and offset polylines directly, with no per-span degeneracy
            // check as in BuildRailFanSplit.
            Loft(pathBot, pathTop);
            Loft(offBot, offTop);
            Loft(pathTop, offTop);
            Loft(pathBot, offBot);
            // Caps are made only for open strips; a null cap is left out.
            if (!closed)
            {
                int last = path.Count - 1;
                var capStart = Brep.CreateFromCornerPoints(
                    new Point3d(path[0].X, path[0].Y, zb), new Point3d(path[0].X, path[0].Y, zt),
                    new Point3d(off[0].X, off[0].Y, zt), new Point3d(off[0].X, off[0].Y, zb), Tol);
                var capEnd = Brep.CreateFromCornerPoints(
                    new Point3d(path[last].X, path[last].Y, zb), new Point3d(path[last].X, path[last].Y, zt),
                    new Point3d(off[last].X, off[last].Y, zt), new Point3d(off[last].X, off[last].Y, zb), Tol);
                if (capStart != null) faces.Add(capStart);
                if (capEnd != null) faces.Add(capEnd);
            }
            if (faces.Count == 0) { dbg.Add("STRIP " + tag + ": loft fail"); return null; }
            var joined = Brep.JoinBreps(faces, JoinTol);
            if (joined == null || joined.Length == 0) joined = Brep.JoinBreps(faces, JoinTol2);
            if (joined == null || joined.Length == 0) { dbg.Add("STRIP " + tag + ": join fail"); return null; }
            // A result that is not solid is still returned, with only a debug note.
            var b = joined.OrderByDescending(x => x.IsSolid).ThenByDescending(x => x.Faces.Count).First();
            if (!b.IsSolid) dbg.Add("STRIP " + tag + ": not solid (faces=" + b.Faces.Count + ")");
            return b;
        }

        private static double JumpBase => Units.L(5000); // 5 m 이내 점프는 체인 분리 금지

        private static List<(List<Point3d> chain, List<Point3d> normals)> BuildChains(
            List<List<List<Point3d>>> rings, List<string> dbg, int ti)
        {
            int fc = rings.Count;
            var result = new List<(List<Point3d>, List<Point3d>)>();
            // rings[fi] holds the polylines of frame fi. Fewer than two frames gives no chains.
            if (fc < 2) return result;
            // 열린 링의 엔드포인트 + 이웃점
            var endPts = new List<List<EndPt>>(fc);
            for (int fi = 0; fi < fc; fi++)
            {
                var eps = new List<EndPt>();
                foreach (var ring in rings[fi])
                {
                    // Closed rings and rings of fewer than two points contribute no endpoints. An
                    // open ring adds both ends, each paired with its adjacent point as nb.
                    if (ring.Count < 2 || SeatLogic.IsClosedPts(ring)) continue;
                    eps.Add(new EndPt { p = ring[0], nb = ring[1] });
                    eps.Add(new EndPt { p = ring[ring.Count - 1], nb = ring[ring.Count - 2] });
                }
                endPts.Add(eps);
            }
            dbg.Add("SIDE t" + ti + ": rings=" + fc + " eps=[" + string.Join(",", endPts.Select(l => l.Count)) + "]");
            // 0프레임 엔드포인트로 체인 시드
            var chains = new List<List<Point3d>>();
            var chNrm = new List<List<Point3d>>();
            var chLen = new List<double>();
            var chAlive = new List<bool>();
            foreach (var ep in endPts[0])
            {
                // Chains are seeded from the endpoints of frame 0, flattened to Z=0.
                chains.Add(new List<Point3d> { new Point3d(ep.p.X, ep.p.Y, 0) });
                chNrm.Add(new List<Point3d> { new Point3d(ep.nb.X, ep.nb.Y, 0) });
                chLen.Add(0);
                chAlive.Add(true);
            }
            for (int fi = 1; fi < fc; fi++)
            {
                var cur = endPts[fi];
                var used = new HashSet<int>();
                while (true)
                {
                    // Each pass picks the globally nearest pair of a live chain tail (not yet
                    // extended this frame) and an unused endpoint of the current frame. Each chain
                    // therefore takes at most one endpoint per frame.
                    int bestCh = -1; EndPt bestE = null; double bestD = double.MaxValue;
                    for (int ci = 0; ci < chains.Count; ci++)
                    {
                        if (!chAlive[ci] || used.Contains(ci)) continue;
                        var tail = chains[ci][chains[ci].Count - 1];
                        foreach (var e in cur)
                        {
                            if (e.used) continue;
                            double dd = Dist2(e.p, tail);
                            if (dd < bestD) { bestD = dd; bestCh = ci; bestE = e; }
                        }
                    }
                    if (bestCh < 0 || bestE == null) break;
                    double dist = Math.Sqrt(bestD);
                    // If a chain's previous step was d, a jump up to max(JumpBase, 4d) is
                    // accepted. A chain's first extension (chLen 0) is never limited.
                    double limit = Math.Max(JumpBase, chLen[bestCh] * 4);
                    // A jump that is too long ends that chain. The endpoint stays unused, and the
                    // search repeats for the other chains.
                    if (chLen[bestCh] > 0 && dist > limit) { chAlive[bestCh] = false; continue; }
                    bestE.used = true;
                    used.Add(bestCh);
                    chains[bestCh].Add(new Point3d(bestE.p.X, bestE.p.Y, 0));
                    chNrm[bestCh].Add(new Point3d(bestE.nb.X, bestE.nb.Y, 0));
                    // chLen holds the length of the latest step, not the total chain length.
                    chLen[bestCh] = dist;
                }
                for (int ci = 0; ci < chains.Count; ci++)
                {
                    // A chain that got no endpoint in this frame ends for good. Chains therefore
                    // always span consecutive frames starting at frame 0.
                    if (chAlive[ci] && !used.Contains(ci)) chAlive[ci] = false;
                }
            }
            for (int c = 0; c < chains.Count; c++)
                if (chains[c].Count >= 2) result.Add((chains[c], chNrm[c]));
                else dbg.Add("SIDE t" + ti + ": chain " + chains[c].Count + "p — too short, skipped");
            dbg.Add("SIDE t" + ti + ": chains=" + result.Count + " lengths=[" + string.Join(",", result.Select(l => l.Item1.Count)) + "]");
            return result;
        }

        private static bool TryOpeningBoundary(
            List<Point3d> chain, List<Point3d> kept,
            List<(List<Point3d> pts, int toStoreIdx)> openFps, out int rowTo, out int fpIdx)
        {
            rowTo = int.MinValue;
            fpIdx = -1;
            int n = chain.Count;
            if (n < 2) return false;
            // The probe is built at the middle vertex. For n=5, mid=2 and the tangent runs from
            // vertex 1 to 3; for n=2, mid=1 and it runs from 0 to 1. kept must have at least mid+1
            // points.
            int mid = n / 2;
            int prev = Math.Max(0, mid - 1), next = Math.Min(n - 1, mid + 1);
            double tx = chain[next].X - chain[prev].X, ty = chain[next].Y - chain[prev].Y;
            double len = Math.Sqrt(tx * tx + ty * ty);
            if (len < 1e-9) return false;
            double nx = -ty / len, ny = tx / len;
            // sign is -1 when the normal points toward kept[mid], so the probe always goes to the
            // side away from kept.
            double sign = (nx * (kept[mid].X - chain[mid].X) + ny * (kept[mid].Y - chain[mid].Y)) >= 0 ? -1.0 : 1.0;
            double tx2 = chain[mid].X + nx * Units.L(300) * sign; // kept 반대편 300 탐침점
            double ty2 = chain[mid].Y + ny * Units.L(300) * sign;
            // The first polygon in openFps containing the probe wins. Its toStoreIdx and list
            // index are returned through the out parameters.
            for (int k = 0; k < openFps.Count; k++)
            {
                if (!InPoly(openFps[k].pts, tx2, ty2)) continue;
                rowTo = openFps[k].toStoreIdx;
                fpIdx = k;
                return true;
            }
            return false;
        }

        /// <summary>flat: segments whose length is not counted in the parameter.</summary>
        private static double[] ArcParam(List<Point3d> p, bool[] flat, out double tot)
        {
            if (flat == null) return ArcParam(p, out tot);
            int n = p.Count;
            var a = new double[n];
            // Segment i-1→i adds nothing when flat[i-1] is true; segments beyond the end of flat
            // always count. Example: points at x = 0, 1, 3 with flat = {true, false} give 0, 0, 2,
            // and after dividing by tot=2 they give 0, 0, 1.
            for (int i = 1; i < n; i++) a[i] = a[i - 1] + (i - 1 < flat.Length && flat[i - 1] ? 0 : Math.Sqrt(Dist2(p[i], p[i - 1])));
            tot = a[n - 1];
            // If all counted length is below 1e-9, the plain arc-length version is used instead,
            // ignoring flat.
            if (tot < 1e-9) return ArcParam(p, out tot);
            for (int i = 0; i < n; i++) a[i] /= tot;
            return a;
        }

        private static double[] ArcParam(List<Point3d> p, out double tot)
        {
            int n = p.Count;
            var a = new double[n];
            for (int i = 1; i < n; i++) a[i] = a[i - 1] + Math.Sqrt(Dist2(p[i], p[i - 1]));
            tot = a[n - 1];
            // When every point coincides, the parameters are spaced evenly as i/(n-1) and tot is
            // reported as 0. A single point gets 0.
            if (tot < 1e-9) { for (int i = 0; i < n; i++) a[i] = (double)i / Math.Max(1, n - 1); tot = 0; return a; }
            for (int i = 0; i < n; i++) a[i] /= tot;
            return a;
        }

        // ── Geometry ──────────────────────────────────────────────────────────────

        private static bool IsCurvedPath(List<Point3d> p)
        {
            double total = 0;
            int cnt = 0;
            // Averages the XY turning angle over interior vertices, skipping any next to a
            // near-zero segment. The result is false for fewer than three points, and true when
            // the mean exceeds 0.02 radians.
            for (int i = 1; i + 1 < p.Count; i++)
            {
                double ax = p[i].X - p[i - 1].X, ay = p[i].Y - p[i - 1].Y;
                double bx = p[i + 1].X - p[i].X, by = p[i + 1].Y - p[i].Y;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la < 1e-6 || lb < 1e-6) continue;
                // The clamp keeps Acos defined when rounding pushes the cosine slightly past ±1.
                double cos = Math.Max(-1, Math.Min(1, (ax * bx + ay * by) / (la * lb)));
                total += Math.Acos(cos);
                cnt++;
            }
            return cnt > 0 && total / cnt > 0.02; // ~1.1° 평균 이상이면 곡선
        }

        private static double Dist2(Point3d a, Point3d b)
        {
            // Squared distance in XY only; Z is ignored. Callers compare it against squared
            // thresholds such as Degen * Degen.
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        internal static Brep ExtrudeSolid(List<Point3d> poly, double zBase, double h)
        {
            // Needs a height above Tol and at least three points. The profile is set to zBase and
            // closed if its ends differ by more than Tol.
            if (h <= Tol || poly.Count < 3) return null;
            var pts = poly.Select(p => new Point3d(p.X, p.Y, zBase)).ToList();
            if (pts[0].DistanceTo(pts[pts.Count - 1]) > Tol) pts.Add(pts[0]);
            var c = new PolylineCurve(pts);
            var ext = Extrusion.Create(c, h, true);
            if (ext == null) return null;
            var b = ext.ToBrep();
            var bb = b.GetBoundingBox(false);
            // If the capped extrusion's top is not at zBase+h within Units.L(1), it is rebuilt
            // with -h. Null is returned if that also misses.
            if (Math.Abs(bb.Max.Z - (zBase + h)) > Units.L(1))
            {
                ext = Extrusion.Create(c, -h, true);
                if (ext == null) return null;
                b = ext.ToBrep();
                bb = b.GetBoundingBox(false);
                if (Math.Abs(bb.Max.Z - (zBase + h)) > Units.L(1)) return null;
            }
            return b;
        }
    }
}
