/*
 * Builds the locator trust-wall geometry for a seat result. RunBuild001 passes its inputs and the
 * default slab thickness to a BuildRun and returns what Execute produces. Alongside it sits a
 * bounded cache of Boolean results, keyed by BrepSig fingerprints and shared across threads under
 * BoolCacheLock, with per-key use ticks kept in BoolCacheUse. The planar helpers turn ring data
 * into footprints: KeepPoly joins the front ring, both end chains and the back ring into one
 * closed loop pushed outward, and KeepPrism extrudes that loop. BuildExtendStrip and
 * ExpandGlobalFp move outlines outward to make extension solids and a wider footprint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Antlion.Contract;
using static Antlion.Logic.SeatLogic;
using static Antlion.Logic.Cut001Logic;

namespace Antlion.Logic {

/// <summary>Locator/build-001: 从 SeatResult 生产 locator trust-wall Brep。</summary>
public partial class Build001Logic {

    // === 常量 ===
    static double Tol      => Units.Tol;
    static double JoinTol  => Units.Tol;
    static double JoinTol2 => Units.Loose(10);
    /// <summary>
    /// Slab thickness that RunBuild001 hands to the core run.
    /// </summary>
    static double SlabDefault => Units.Norm(150, 6);
    static double Degen    => Units.L(1);

    // ANTLION_DBG_DUMP 非空时为真（诊断模式）
    static bool ExactDiagBox => !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("ANTLION_DBG_DUMP"));

    const bool MergeAfterClean = true;
    /// <summary>
    /// ThreadStatic gives each thread its own value, so concurrent builds do not overwrite each
    /// other's value.
    /// </summary>
    [ThreadStatic] static string lastWallHow;

    // MergeCoplanarFaces 共面面合并；原为实体而合并后不再是实体则撤销，返回合并前的副本
    static Brep MergeCoplanarGuarded(Brep b, double tol, out int dropped, out bool reverted) {
        reverted = false; dropped = 0;
        bool wasSolid = false;
        // Both the IsSolid reads and the merge are wrapped, so a brep that throws counts as
        // non-solid or unmerged instead of aborting the build.
        try { wasSolid = b.IsSolid; } catch { }
        // A copy is taken only for a solid, because only a solid can be reverted.
        var backup = wasSolid ? b.DuplicateBrep() : null;
        int before = b.Faces.Count;
        try { b.MergeCoplanarFaces(tol); } catch { }
        bool isSolid = false;
        try { isSolid = b.IsSolid; } catch { }
        if (wasSolid && !isSolid && backup != null) {
            reverted = true;
            // The merged brep is discarded here, so it goes to StandCleanLogic.EvictValue before
            // the untouched copy is returned, and dropped stays 0.
            StandCleanLogic.EvictValue(b);
            return backup;
        }
        // For example, 12 faces before the merge and 8 after give dropped = 4.
        dropped = before - b.Faces.Count;
        return b;
    }
    // 布尔结果缓存：上限 24 条，按最近使用淘汰，命中时克隆返回。
    const int BoolCacheCap = 24;
    /// <summary>
    /// Each touch stamps its key with the next tick, so a smaller tick means the key was used
    /// longer ago. Both callers increment it only inside BoolCacheLock.
    /// </summary>
    static long _boolTick;
    static void BoolTouch(object cache, string key) {
        // The age table for each cache is created on first use.
        if (!BoolCacheUse.TryGetValue(cache, out var ages)) BoolCacheUse.Add(cache, ages = new Dictionary<string, long>());
        ages[key] = ++_boolTick;
    }
    // 淘汰最久未用的已记账键；无可淘汰者时整表清空
    static void BoolMakeRoom<T>(Dictionary<string, T> cache) {
        BoolCacheUse.TryGetValue(cache, out var ages);
        // The loop runs until Count drops below the cap, so a full cache of 24 loses its single
        // oldest key and the new key fits as the 24th.
        while (cache.Count >= BoolCacheCap) {
            string v = null; long va = long.MaxValue;
            // Aged keys that are no longer in the cache are skipped.
            if (ages != null) foreach (var kv in ages) if (kv.Value < va && cache.ContainsKey(kv.Key)) { va = kv.Value; v = kv.Key; }
            // With no age table, or no aged key still present, nothing can be ranked, so the whole
            // cache and its ages are dropped.
            if (v == null) { cache.Clear(); ages?.Clear(); return; }
            cache.Remove(v); ages.Remove(v);
        }
    }
    /// <summary>
    /// Produces the fingerprint string that keys the Boolean cache.
    /// </summary>
    public static string BrepSig(Brep b) { var sb = new System.Text.StringBuilder(); SigBrep(sb, b); return sb.ToString(); }
    /// <summary>
    /// With a step of 0.1, 12.34 and 12.36 quantize to 123 and 124, while 12.34 and 12.3400001
    /// share 123.
    /// </summary>
    static long Q(double v) { return (long)Math.Round(v / Units.L(0.1)); } // 按 0.1mm 量化，吸掉浮点毛刺
    // 指纹=面/边/顶点数 + 包围盒 + 顶点坐标和 + 量化坐标序列哈希
    static void SigBrep(StringBuilder sb, Brep b) {
        // A null brep still adds its own token, so lists that differ only in where a null sits
        // give different keys.
        if (b == null) { sb.Append("n;"); return; }
        var bb = b.GetBoundingBox(false);
        // The hash is seeded with 17 and multiplied by 31 for each coordinate in vertex order, so
        // the same vertices in another order hash differently. Overflow wraps in the default
        // unchecked context.
        double sx = 0, sy = 0, sz = 0; long h = 17;
        foreach (var v in b.Vertices) { var p = v.Location; sx += p.X; sy += p.Y; sz += p.Z;
            h = h * 31 + Q(p.X); h = h * 31 + Q(p.Y); h = h * 31 + Q(p.Z); }
        sb.Append(b.Faces.Count).Append(',').Append(b.Edges.Count).Append(',').Append(b.Vertices.Count).Append(',')
          .Append(Q(bb.Min.X)).Append(',').Append(Q(bb.Min.Y)).Append(',').Append(Q(bb.Min.Z)).Append(',')
          .Append(Q(bb.Max.X)).Append(',').Append(Q(bb.Max.Y)).Append(',').Append(Q(bb.Max.Z)).Append(',')
          .Append(Q(sx)).Append(',').Append(Q(sy)).Append(',').Append(Q(sz)).Append(',').Append(h).Append(';');
    }
    // 命中时返回 breps / warns 的私有副本，调用方可随意修改
    static bool BoolCacheGet(Dictionary<string, (List<Brep> breps, List<string> warns)> cache, string key, out List<Brep> breps, out List<string> warns) {
        // The hit path runs under the lock and refreshes the key's age, so recently read entries
        // survive eviction.
        lock (BoolCacheLock) { if (cache.TryGetValue(key, out var v)) { BoolTouch(cache, key);
            System.Threading.Interlocked.Increment(ref S._cacheHit); var sw = Stopwatch.StartNew();
            breps = v.breps.Select(b => b.DuplicateBrep()).ToList(); warns = new List<string>(v.warns);
            // The time spent duplicating is accumulated atomically alongside the hit count.
            System.Threading.Interlocked.Add(ref S._tkDup, sw.ElapsedTicks);
            return true; } }
        System.Threading.Interlocked.Increment(ref S._cacheMiss);
        // On a miss the out lists are fresh and empty, never null.
        breps = new List<Brep>(); warns = new List<string>(); return false;
    }
    // 非 "[INFO]"/"[HINT]" 开头的 warn 即视为失败
    static bool HasFailWarn(List<string> warns) => warns.Any(w => !w.StartsWith("[INFO]", StringComparison.Ordinal) && !w.StartsWith("[HINT]", StringComparison.Ordinal));
    static void BoolCachePut(Dictionary<string, (List<Brep> breps, List<string> warns)> cache, string key, List<Brep> breps, List<string> warns) {
        // Cloning before the lock means later edits to the caller's breps cannot reach the cache,
        // and the lock covers only the dictionary update.
        var clone = breps.Select(b => b.DuplicateBrep()).ToList();
        // Overwriting an existing key does not grow the count, so eviction is skipped for it.
        lock (BoolCacheLock) { if (!cache.ContainsKey(key)) BoolMakeRoom(cache); // 仅新键插入时淘汰
            cache[key] = (clone, new List<string>(warns)); BoolTouch(cache, key); }
    }

    public static (BuildResult result, List<Brep> display, List<Plane> planes, List<int> planeTier, List<Brep> wallSolids, List<int> wallTier, List<Brep> deckCutters, (List<int> status, List<string> cap, string bbox, List<string> trace)) RunBuild001(SeatResult sr, List<bool> tierEnabled, StandResult standBody, int wcDeckMode = 0) {
        return RunBuild001Core(sr, SlabDefault, tierEnabled, standBody, wcDeckMode);
    }
    /// <summary>
    /// Example: with frontCutOf[ti] = 2, jOrig 5 becomes 3. With ti absent it stays 5, and -1 stays
    /// -1.
    /// </summary>
    static int Surv(Dictionary<int, int> frontCutOf, int ti, int jOrig) {
        if (jOrig < 0) return jOrig; // 负值标记原样返回
        return jOrig - (frontCutOf.TryGetValue(ti, out int v) ? v : 0); // 减去前侧被切掉的数量
    }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds using the timer frequency.
    /// </summary>
    static double Ms(long ticks)=>ticks*1000.0/Stopwatch.Frequency;

    static (BuildResult, List<Brep>, List<Plane>, List<int>, List<Brep>, List<int>, List<Brep>, (List<int> status, List<string> cap, string bbox, List<string> trace)) RunBuild001Core(SeatResult sr, double slab, List<bool> tierEnabled, StandResult standBody, int wcDeckMode) {
        return new BuildRun(sr, slab, tierEnabled, standBody, wcDeckMode).Execute();
    }
    /// <summary>
    /// Walks rings 0..M and takes one outer endpoint of each ring's cut pieces, flattened to z = 0.
    /// Side 0 starts from the start of the first piece and side 1 from the end of the last piece.
    /// Returns null as soon as a ring has no pieces or an empty first piece.
    /// </summary>
    static List<Point3d> EndChain(List<RingW> rings, int M, int side) {
        var path = new List<Point3d>(); Point3d? prev = null;
        for (int i = 0; i <= M; i++) {
            var pieces = rings[i].cutPieces;
            if (pieces.Count == 0 || pieces[0].Count == 0) return null;
            Point3d e = side == 0 ? pieces[0][0] : pieces[pieces.Count - 1][pieces[pieces.Count - 1].Count - 1];
            Point3d f = side == 0 ? pieces[pieces.Count - 1][pieces[pieces.Count - 1].Count - 1] : pieces[0][0];
            // Choosing the end nearer the previous pick keeps the chain continuous even when a
            // ring's pieces run in the opposite direction.
            Point3d pick = prev == null ? e : (Dist2(e, prev.Value) <= Dist2(f, prev.Value) ? e : f); // 首帧取 e；后续帧取离上帧近的端点
            path.Add(new Point3d(pick.X, pick.Y, 0));
            prev = pick;
        }
        return path;
    }
    // 无闭合 ring，且链上每帧点都贴近对应 ring 原始点列的首端或尾端（≤L(1)）时为真
    static bool ChainIsRingOpenEnds(List<Point3d> chain, List<RingW> rings, int M) {
        double t2 = Units.L(1) * Units.L(1); int ok = 0;
        for (int i = 0; i <= M && i < rings.Count && i < chain.Count; i++) {
            if (rings[i].closed0) return false;
            var pts = rings[i].pts0; if (pts.Count == 0) continue;
            var p0 = new Point3d(pts[0].X, pts[0].Y, 0);
            var p1 = new Point3d(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, 0);
            ok++;
            if (Dist2(chain[i], p0) > t2 && Dist2(chain[i], p1) > t2) return false;
        }
        // Rings with no points are skipped. If no ring was checked at all, the chain is not
        // treated as matching.
        return ok > 0;
    }
    // 把面外环离散为多段线，按 gs 逐点推移后成实体；推不成时退为沿首站切向的单向外延，最后沿与外延方向垂直的水平法向回移 ovl。
    static Brep BuildExtendStrip(BrepFace bf, GraceStrip gs, double ovl,
        out string why, out bool oneDir, List<GeometryBase> dump = null) {
        why = ""; oneDir = false;
        try {
            var loop = bf.OuterLoop?.To3dCurve();
            if (loop == null || !loop.IsClosed) { why = loop == null ? "loop=null" : "loop-open"; return null; }
            // The loop is discretized with an L(1) length tolerance and an angle tolerance of
            // 0.01. A closed triangle already gives 4 points, because the start point repeats at
            // the end.
            var crv0 = loop.ToPolyline(Units.L(1), 0.01, 0, 0);
            if (crv0 == null || !crv0.TryGetPolyline(out var pl0) || pl0.Count < 4) {
                why = $"poly(n={crv0?.PointCount ?? -1})"; return null; }
            double len = Math.Sqrt(gs.dx * gs.dx + gs.dy * gs.dy);
            if (len < 1e-9) { why = "dir=0"; return null; }
            double ux = gs.dx / len, uy = gs.dy / len;
            int nSt = Math.Min(gs.stations.Count, Math.Min(gs.tx.Count, gs.ty.Count));
            // The overlap stretches the per-station moves proportionally: offset 100 and ovl 20
            // give scale 1.2. An offset at or below Tol gives scale 1.
            double scale = gs.offset > Tol ? (gs.offset + ovl) / gs.offset : 1.0;
            var plB = new Polyline();
            foreach (var p in pl0) {
                // Each point's signed distance along the unit direction, measured from the anchor
                // (ax, ay), chooses how StripMove displaces it.
                var (dX, dY) = StripMove(gs, ovl, nSt, scale, (p.X - gs.ax) * ux + (p.Y - gs.ay) * uy);
                plB.Add(new Point3d(p.X + dX, p.Y + dY, p.Z));
            }
            var parts = new List<Brep>(); int nQuadNull = 0;
            Brep[] capA = null, capB = null;
            Brep[] res = StripSolid(plB, pl0, nSt, scale, ref parts, ref nQuadNull, ref capA, ref capB);
            // The single-direction fallback is tried only when there is more than one station.
            if (!StripOk(res) && nSt > 1) {
                why = StripFail(res, pl0, plB, nSt, parts, nQuadNull, capA, capB);
                // The first attempt's pieces and caps are saved so that, if the fallback also
                // fails, the diagnostics and dump describe the first attempt.
                var parts0 = parts; int nQuadNull0 = nQuadNull; var capA0 = capA; var capB0 = capB;
                var plF = new Polyline();
                // Every outline point moves by the first station's tangent times scale, giving one
                // uniform translation.
                foreach (var p in pl0) plF.Add(new Point3d(p.X + gs.tx[0] * scale, p.Y + gs.ty[0] * scale, p.Z));
                var res1 = StripSolid(plF, pl0, nSt, scale, ref parts, ref nQuadNull, ref capA, ref capB);
                if (StripOk(res1)) { res = res1; oneDir = true; }
                else { parts = parts0; nQuadNull = nQuadNull0; capA = capA0; capB = capB0; why = why + " one-dir=open"; }
            }
            if (!StripOk(res)) {
                // This branch can fail without a reason set, for example when there is only one
                // station, so the reason is built here.
                if (why.Length == 0) why = StripFail(res, pl0, plB, nSt, parts, nQuadNull, capA, capB);
                if (dump != null) {
                    dump.Add(bf.DuplicateFace(false));
                    dump.Add(new PolylineCurve(pl0));
                    dump.Add(new PolylineCurve(plB));
                    foreach (var p in parts) dump.Add(p);
                }
                return null;
            }
            var solid = res[0];
            // Flipping an inward-facing result makes the returned solid face outward.
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            double fx = uy, fy = -ux; // 与外延方向垂直的水平法向
            double firstTx = nSt > 0 ? gs.tx[0] : gs.sx, firstTy = nSt > 0 ? gs.ty[0] : gs.sy;
            // The shift along (fx, fy) runs against the first tangent. With direction (1, 0), (fx,
            // fy) is (0, -1); a tangent of (0, 5) gives sgn = -1 and a translation of (0, -ovl).
            double sgn = firstTx * fx + firstTy * fy >= 0 ? 1.0 : -1.0;
            solid.Transform(Transform.Translation(new Vector3d(-fx * sgn * ovl, -fy * sgn * ovl, 0)));
            if (!solid.IsValid) { why = "invalid"; return null; }
            return solid;
        } catch (Exception ex) { why = "ex " + ex.GetType().Name; return null; }
    }
    static List<Point3d> ExpandGlobalFp(List<Point3d> fpp, List<RingW> rings, int M, int split, out int kAUsed, out bool bySplit) {
        kAUsed = -1; bySplit = false;
        var r0 = rings[0].pts0;
        int rc = IsClosedPts(r0) ? r0.Count - 1 : r0.Count;
        // The hub is the average of ring 0's points, leaving out the closing duplicate.
        double hcx = 0, hcy = 0; for (int i = 0; i < rc; i++) { hcx += r0[i].X; hcy += r0[i].Y; } hcx /= rc; hcy /= rc;
        double push = Units.L(3000); // 外推距离 3m
        bool closed = fpp.Count >= 2 && fpp[0].DistanceTo(fpp[fpp.Count - 1]) < Units.L(1);
        // Open or closed, fewer than 4 distinct points are returned unchanged.
        int n = closed ? fpp.Count - 1 : fpp.Count; if (n < 4) return fpp;
        int k; // A/B 分段点
        // A split between 1 and n-3 keeps at least one interior point on each side of the pair k,
        // k+1.
        if (split >= 1 && split <= n - 3) { k = split; bySplit = true; }
        else {
            // This is the absolute turn angle at vertex i, from atan2(cross, dot), and lies in
            // 0..π.
            double TurnAt(int i) { double ax2 = fpp[i].X - fpp[i - 1].X, ay2 = fpp[i].Y - fpp[i - 1].Y, bx2 = fpp[i + 1].X - fpp[i].X, by2 = fpp[i + 1].Y - fpp[i].Y; return Math.Abs(Math.Atan2(ax2 * by2 - ay2 * bx2, ax2 * bx2 + ay2 * by2)); }
            int bi = 1; double bt = -1;
            for (int i = 1; i <= n - 2; i++) { double a1 = TurnAt(i); if (a1 > bt) { bt = a1; bi = i; } }
            double prev = bi > 1 ? TurnAt(bi - 1) : -1, next = bi < n - 2 ? TurnAt(bi + 1) : -1; // 后一拐角不小于前一拐角取 bi，否则取 bi-1
            // If bi = 5 with turns 0.3 at 4 and 0.5 at 6, then k = 5. If the turn at 6 is 0.1,
            // then k = 4. The result is then clamped to 1..n-3.
            k = next >= prev ? bi : bi - 1; k = Math.Max(1, Math.Min(k, n - 3));
        }
        kAUsed = k;
        // 按绕向定外推方向
        double area = 0; for (int i = 0; i < n; i++) { var a = fpp[i]; var b = fpp[(i + 1) % n]; area += a.X * b.Y - b.X * a.Y; }
        // Below L(1)² the winding is treated as unknown.
        bool cwKnown = Math.Abs(area) > Units.L(1) * Units.L(1);
        double K = area > 0 ? -1.0 : 1.0; // 逆时针（面积>0）取 K=-1
        var outPts = new List<Point3d>(fpp.Count);
        for (int i = 0; i < n; i++) {
            var P = fpp[i];
            // Points 0..k form side A and the rest side B.
            bool toA = i <= k;
            double ox, oy;
            // The two ends and the split pair are pushed away from their neighbour across the gap:
            // 0 away from n-1, n-1 away from 0, k away from k+1, and k+1 away from k. This makes
            // the two sides spread apart at the split.
            if (i == 0 || i == n - 1 || i == k || i == k + 1) {
                // 首尾点及分段点 k/k+1：沿与相邻点的连线方向外推
                var prev = i == 0 ? fpp[n - 1] : (i == n - 1 ? fpp[0] : (i == k ? fpp[k + 1] : fpp[k]));
                ox = P.X - prev.X; oy = P.Y - prev.Y;
            } else {
                double nx = fpp[i + 1].X - fpp[i - 1].X, ny = fpp[i + 1].Y - fpp[i - 1].Y, nl = Math.Sqrt(nx * nx + ny * ny);
                // A zero central-difference tangent leaves the point where it is.
                if (nl < 1e-9) { outPts.Add(P); continue; }
                double rx = -ny / nl, ry = nx / nl;
                // 绕向已知用 K，否则按法向是否指向中心及所在段决定符号
                double S = rx * (hcx - P.X) + ry * (hcy - P.Y), KK = cwKnown ? K : (S >= 0 == toA ? 1.0 : -1.0);
                ox = rx * KK; oy = ry * KK;
            }
            double ol = Math.Sqrt(ox * ox + oy * oy);
            // Each moved point lands exactly push units from its original position.
            outPts.Add(ol > 1e-9 ? new Point3d(P.X + ox / ol * push, P.Y + oy / ol * push, 0) : P);
        }
        // A closed input is closed again with the moved first point.
        if (closed) outPts.Add(outPts[0]);
        return outPts;
    }
    internal static Brep ExtrudeSolid(List<Point3d> poly, double zBase, double h) => Rail001Logic.ExtrudeSolid(poly, zBase, h);
    /// <summary>
    /// Returns null whenever KeepPoly cannot build a loop. The prism spans from z0 up to z1.
    /// </summary>
    static Brep KeepPrism(List<RingW> rings, int M, double z0, double z1, List<Brep> avoid = null, List<List<Point3d>> cutPolys = null) {
        var poly = KeepPoly(rings, M, avoid, cutPolys); if (poly == null) return null;
        return ExtrudeSolid(poly, z0, z1 - z0);
    }
    static int NudgeOffFaces(List<Point3d> poly, List<Brep> avoid, double d) {
        int n = 0;
        var cand = new List<(Plane pl, Brep br)>();
        // Only planar faces with a near-horizontal normal (|Nz| < 0.01) are candidates, meaning
        // near-vertical walls.
        foreach (var br in avoid) foreach (var bf in br.Faces) { if (bf.TryGetPlane(out Plane pl, Tol)) { if (Math.Abs(pl.Normal.Z) < 0.01) cand.Add((pl, br)); } }
        if (cand.Count == 0) return 0;
        for (int i = 0; i < poly.Count; i++) {
            var p = poly[i];
            foreach (var (pl, br) in cand) {
                // Distance is measured to the infinite plane, not the face bounds. Each vertex
                // moves at most once, for the first plane within 10·Tol.
                if (Math.Abs(pl.DistanceTo(p)) > Tol * 10) continue;
                var dir = new Vector3d(pl.Normal.X, pl.Normal.Y, 0); dir.Unitize();
                var cand2 = p + dir * d;
                // If stepping along the normal lands inside the brep, the vertex steps the other
                // way. Z is kept.
                if (br.IsPointInside(cand2, Tol, true)) cand2 = p - dir * d;
                poly[i] = new Point3d(cand2.X, cand2.Y, p.Z); n++; break;
            }
        }
        // The loop is closed, so the last point copies the possibly moved first point.
        if (n > 0) poly[poly.Count - 1] = poly[0]; // 保持闭合
        return n;
    }
    // 前环外推 + 尾端链 + 后环外推 + 首端链反向围成闭合多边形；外推距离从 5000 减半到 150 直到无自交，仍自交则退凸包
    static List<Point3d> KeepPoly(List<RingW> rings, int M, List<Brep> avoid = null, List<List<Point3d>> cutPolys = null) {
        if (rings[0].cutPieces.Count == 0 || rings[M].cutPieces.Count == 0) return null;
        var frontRing = rings[0].cutPieces[0];
        var backRing = rings[M].cutPieces[rings[M].cutPieces.Count - 1];
        if (frontRing.Count < 2 || backRing.Count < 2) return null;
        var endStart = EndChain(rings, M, 0); var endEnd = EndChain(rings, M, 1);
        if (endStart == null || endEnd == null) return null;
        // 有切割多段线时，端链改沿切割线取两端之间的点
        if (cutPolys != null && cutPolys.Count > 0) {
            // When a cut polyline fits both ends of a chain, the chain follows that polyline.
            // Otherwise the ring-based chain is kept.
            endStart = CurveChainBetween(cutPolys, endStart[0], endStart[endStart.Count - 1]) ?? endStart;
            endEnd = CurveChainBetween(cutPolys, endEnd[0], endEnd[endEnd.Count - 1]) ?? endEnd;
        }
        var phead = rings[0].pts0;
        int nph = IsClosedPts(phead) ? phead.Count - 1 : phead.Count;
        double hcx = 0, hcy = 0;
        for (int i = 0; i < nph; i++) { hcx += phead[i].X; hcy += phead[i].Y; } hcx /= nph; hcy /= nph;
        // 后环从离尾端链末点近的一端起头
        var backRev = new List<Point3d>(backRing);
        var bs = endEnd[endEnd.Count - 1];
        // Example: if the back ring's last point is nearer the end chain's final point than its
        // first point is, the ring is reversed.
        if (Dist2(backRev[0], bs) > Dist2(backRev[backRev.Count - 1], bs)) backRev.Reverse();
        var poly = new List<Point3d>(frontRing);
        poly.AddRange(endEnd);
        poly.AddRange(backRev);
        // The loop order is front ring, ring 0→M end chain, back ring, then the other end chain
        // walked M→0.
        for (int i = endStart.Count - 1; i >= 0; i--) poly.Add(endStart[i]);
        // 有向面积定外推方向；面积近零时不给全局方向
        double sgArea = 0;
        for (int i = 0; i < poly.Count; i++) { var a = poly[i]; var b = poly[(i + 1) % poly.Count]; sgArea += a.X * b.Y - b.X * a.Y; }
        // Counter-clockwise gives -1. A near-zero area gives null, so offsetting gets no global
        // sign.
        double? globK = Math.Abs(sgArea) > Units.L(1) * Units.L(1) ? (sgArea > 0 ? -1.0 : 1.0) : (double?)null;
        List<Point3d> ext = null; // 最后一轮的结果
        // The push halves each round, starting at L(5000), and stops once it would fall below
        // L(150). The end chains are never offset.
        for (double push = Units.L(5000); push >= Units.L(150); push *= 0.5) {
        var quad = new List<Point3d>();
        for (int i = 0; i < frontRing.Count; i++) quad.Add(OffsetLocalNormal(frontRing, i, true, hcx, hcy, push, globK));
        for (int i = 0; i < endEnd.Count; i++) quad.Add(new Point3d(endEnd[i].X, endEnd[i].Y, 0));
        for (int i = 0; i < backRev.Count; i++) quad.Add(OffsetLocalNormal(backRev, i, false, hcx, hcy, push, globK));
        for (int i = endStart.Count - 1; i >= 0; i--) quad.Add(new Point3d(endStart[i].X, endStart[i].Y, 0));
        quad.Add(quad[0]);
        if (avoid != null && avoid.Count > 0) NudgeOffFaces(quad, avoid, Units.L(50));
        ext = quad;
        if (PolySelfX(quad) == 0) return quad; // 本轮无自交即返回
        }
        if (ext != null && PolySelfX(ext) > 0) {
            // As a last resort, the convex hull of the smallest-push attempt is used, without its
            // closing point. If the hull has fewer than 4 points, that attempt is returned as it
            // is.
            var hull = ConvexHull2D(ext.Take(ext.Count - 1).ToList());
            if (hull.Count >= 4) return hull;
        }
        return ext;
    }
    // 在首条能贴上 from/to 两端（≤L(1)）的多段线上，取两点之间的顶点链
    static List<Point3d> CurveChainBetween(List<List<Point3d>> polys, Point3d from, Point3d to) {
        double tol = Units.L(1);
        foreach (var poly in polys) {
            if (poly == null || poly.Count < 2) continue;
            // Vertices are placed by cumulative arc length so that the from and to points can be
            // ordered along the polyline.
            var (cum, _) = BuildCum(poly);
            var pa = ArcPos(poly, cum, from.X, from.Y);
            var pb = ArcPos(poly, cum, to.X, to.Y);
            var fp = RingAt(poly, cum, pa.Arc); var tpt = RingAt(poly, cum, pb.Arc);
            // A polyline is used only if both projected points lie within L(1) of the targets in
            // XY.
            if (Dist2(new Point3d(fp.X, fp.Y, 0), new Point3d(from.X, from.Y, 0)) > tol * tol
                || Dist2(new Point3d(tpt.X, tpt.Y, 0), new Point3d(to.X, to.Y, 0)) > tol * tol) continue;
            var seq = new List<Point3d> { new Point3d(from.X, from.Y, 0) };
            // The walk runs forward or backward to follow from toward to. Vertices within tol of
            // either end are left out so that they do not duplicate the endpoints.
            if (pa.Arc <= pb.Arc) {
                for (int j = 0; j < poly.Count; j++) if (cum[j] > pa.Arc + tol && cum[j] < pb.Arc - tol) seq.Add(new Point3d(poly[j].X, poly[j].Y, 0));
            } else {
                for (int j = poly.Count - 1; j >= 0; j--) if (cum[j] < pa.Arc - tol && cum[j] > pb.Arc + tol) seq.Add(new Point3d(poly[j].X, poly[j].Y, 0));
            }
            seq.Add(new Point3d(to.X, to.Y, 0));
            return seq;
        }
        return null;
    }

}

} // namespace Antlion.Logic
