/*
 * Cleans up Breps whose faces have been cut into many small pieces, merging coplanar pieces back
 * into larger planar faces and rejoining them into one body. RunStandClean001 keys each input with
 * TopoSig and checks a static cache. Inputs not in the cache go through CleanOne in parallel.
 * CleanOne first splits curved faces at kinked knots (SpanSplitPieces) and, if that fails or gives
 * a non-solid body, splits with SplitKinkyFaces instead. Both paths run CleanCore, which groups
 * pieces by plane, rebuilds each group, joins, caps planar holes and joins again. Results are
 * stored in the cache under an LRU order with face and vertex totals, and Evict trims it once per
 * batch.
 */
using System.Diagnostics;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>STD-STAND-CLEAN-001 — 잘게 분할된 Brep 면을 평면별로 병합해 깨끗한 솔리드 Brep으로 정리.</summary>
public partial class StandCleanLogic
{
    /// <summary>
    /// One degree in radians; SpanSplitPieces uses it as the largest allowed turn of the derivative
    /// across a knot, and KinkySplitPieces passes it to SplitKinkyFaces.
    /// </summary>
    private static readonly double KinkTol = Math.PI / 180.0;

    /// <summary>세션/입력 간 캐시 — 키=위상 시그니처 → cleanup 결과.</summary>
    private static readonly Dictionary<(int, int, int, double, double, double, double,
        (double, double, double, double, double, double, long)), Brep> CleanCache = new();

    /// <summary>캐시 엔트리 상한 (기본 48). ANTLION_CLEAN_CACHE_CAP 환경변수로 조정.</summary>
    private static readonly int CacheCapEntries = ReadCapEnv(48);
    /// <summary>캐시 면 수 상한 — 엔트리당 8333면.</summary>
    private static readonly long CacheCapFaces = CacheCapEntries * 8333L;
    /// <summary>
    /// Cache keys ordered most recently used first: index 0 is the newest and the last item is the
    /// next to evict. Lookups are linear scans.
    /// </summary>
    private static readonly List<(int, int, int, double, double, double, double,
        (double, double, double, double, double, double, long))> CacheLru = new();
    /// <summary>
    /// Face and vertex counts per cached body, so that _cacheFaces and _cacheVerts can be reduced
    /// by the exact amount when an entry leaves.
    /// </summary>
    private static readonly Dictionary<(int, int, int, double, double, double, double,
        (double, double, double, double, double, double, long)), (int F, int V)> CacheSize = new();

    /// <summary>
    /// Default tolerance for plane tests and for the whole batch.
    /// </summary>
    private static double Tol => Units.Tol;
    private static int ReadCapEnv(int dflt)
    {
        // A value that is missing, does not parse, or is zero or negative falls back to the
        // default, so "abc" and "0" both give 48.
        return int.TryParse(Environment.GetEnvironmentVariable("ANTLION_CLEAN_CACHE_CAP"), out var v) && v > 0 ? v : dflt;
    }

    public static (int Entries, long Faces, long Verts) CacheStats()
    {
        // The count and both totals are read under the same lock that guards every cache change,
        // so they agree with each other.
        lock (CleanCache) { return (CleanCache.Count, _cacheFaces, _cacheVerts); }
    }

    /// <summary>
    /// Running sums of CacheSize, changed only while CleanCache is locked.
    /// </summary>
    static long _cacheFaces, _cacheVerts;
    /// <summary>
    /// Stage times are summed from parallel CleanOne calls, so ticks are added atomically.
    /// </summary>
    private static void Add(ref long slot, long ticks) => Interlocked.Add(ref slot, ticks);

    // ── 단계 계측 ──
    static long _sSpan, _sKink, _sGroup, _sRebuild, _sJoin1, _sCap, _sJoin2;
    /// <summary>
    /// Counts are summed across all CleanOne calls. _sGridMax and _sGrpMax hold maxima and are
    /// raised with compare-exchange loops.
    /// </summary>
    static int _sPieces, _sGroups, _sNonplanar, _sFaces, _sPlain, _sSplitU, _sSplitV, _sGridMax;
    static int _sGrpMax, _sGrp1, _sGrp2, _sGrpBig, _sGrpBigPieces;

    public static (double SpanMs, double KinkMs, double GroupMs, double RebuildMs,
        double Join1Ms, double CapMs, double Join2Ms,
        (int Pieces, int Groups, int Nonplanar, int Faces, int Plain, int SplitU, int SplitV,
         (int GridMax, int GrpMax, int Grp1, int Grp2, int GrpBig, int GrpBigPieces)))
        StageStats()
    {
        // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000, a total of
        // 25,000,000 ticks gives 2500 ms.
        double M(long tk) => tk * 1000.0 / Stopwatch.Frequency;
        return (M(_sSpan), M(_sKink), M(_sGroup), M(_sRebuild), M(_sJoin1), M(_sCap), M(_sJoin2),
                (_sPieces, _sGroups, _sNonplanar, _sFaces, _sPlain, _sSplitU, _sSplitV,
                 (_sGridMax, _sGrpMax, _sGrp1, _sGrp2, _sGrpBig, _sGrpBigPieces)));
    }

    /// <summary>
    /// Counters keep accumulating over every batch until this zeroes them.
    /// </summary>
    public static void StageReset()
    {
        _sSpan = _sKink = _sGroup = _sRebuild = _sJoin1 = _sCap = _sJoin2 = 0;
        _sPieces = _sGroups = _sNonplanar = _sFaces = _sPlain = _sSplitU = _sSplitV = 0;
        _sGridMax = _sGrpMax = _sGrp1 = _sGrp2 = _sGrpBig = _sGrpBigPieces = 0;
    }

    private static void Touch((int, int, int, double, double, double, double,
        (double, double, double, double, double, double, long)) key)
    {
        lock (CleanCache)
        {
            // A key already at index 0 stays there. A key found further back moves to the front,
            // and a key not yet listed is inserted at the front.
            var i = CacheLru.IndexOf(key);
            if (i > 0) { CacheLru.RemoveAt(i); CacheLru.Insert(0, key); }
            else if (i < 0) { CacheLru.Insert(0, key); }
        }
    }

    /// <summary>면 수 기준 축출 시에도 남겨 둘 최소 엔트리 수.</summary>
    static int MinEntries => Math.Min(12, CacheCapEntries);

    /// <summary>
    /// Makes two passes, both under the cache lock. The first drops the oldest entries until the
    /// entry cap holds. The second keeps dropping while the face total exceeds CacheCapFaces, but
    /// stops at MinEntries. With the default cap of 48, the face cap is 399,984 and at least 12
    /// entries are kept.
    /// </summary>
    private static void Evict()
    {
        lock (CleanCache)
        {
            while (CacheLru.Count > 0 && CleanCache.Count > CacheCapEntries) EvictOldest();
            while (CacheLru.Count > 0 && _cacheFaces > CacheCapFaces && CleanCache.Count > MinEntries)
                EvictOldest();
        }
    }

    /// <summary>주어진 Brep 인스턴스를 값으로 가진 캐시 엔트리를 모두 폐기.</summary>
    internal static void EvictValue(Brep b)
    {
        // Matches by reference because several keys can map to the same Brep instance.
        lock (CleanCache)
        {
            var dead = new List<(int, int, int, double, double, double, double,
                (double, double, double, double, double, double, long))>();
            // Keys are collected first and removed afterwards, since the dictionary cannot change
            // while it is being enumerated.
            foreach (var kv in CleanCache)
                if (ReferenceEquals(kv.Value, b)) dead.Add(kv.Key);
            foreach (var key in dead)
            {
                CacheLru.Remove(key);
                // Size totals are reduced only when a size was recorded, which keeps the sums
                // equal to the remaining entries.
                if (CacheSize.TryGetValue(key, out var sz))
                {
                    _cacheFaces -= sz.F;
                    _cacheVerts -= sz.V;
                    CacheSize.Remove(key);
                }
                CleanCache.Remove(key);
            }
        }
    }

    /// <summary>
    /// Callers must hold the cache lock and ensure CacheLru is not empty. The last list item is the
    /// least recently used.
    /// </summary>
    private static void EvictOldest()
    {
        var oldest = CacheLru[^1];
        CacheLru.RemoveAt(CacheLru.Count - 1);
        if (CacheSize.TryGetValue(oldest, out var sz))
        {
            _cacheFaces -= sz.F;
            _cacheVerts -= sz.V;
            CacheSize.Remove(oldest);
        }
        CleanCache.Remove(oldest);
    }

    /// <summary>
    /// The result list matches the input by index, with null where an input was null.
    /// </summary>
    public static (List<Brep?> Breps, string Report) CleanBreps(List<Brep> breps)
    {
        var (r, report, _, _, _, _) = RunStandClean001(breps);
        return (r, report);
    }

    /// <summary>
    /// Same as the longer overload, but the eviction count is discarded.
    /// </summary>
    public static (List<Brep?> Breps, string Report) CleanBreps(
        List<Brep> breps, out int usedOriginalCount, out int spanFallbackCount,
        out string spanWhy)
        => CleanBreps(breps, out usedOriginalCount, out spanFallbackCount,
            out spanWhy, out _);

    /// <summary>
    /// usedOriginalCount receives the batch warning count. spanFallbackCount counts freshly cleaned
    /// inputs that carried a span failure reason, and spanWhy holds the first such reason.
    /// </summary>
    public static (List<Brep?> Breps, string Report) CleanBreps(
        List<Brep> breps, out int usedOriginalCount, out int spanFallbackCount,
        out string spanWhy, out int evictedCount)
    {
        var (r, report, used, fallback, why, evicted) = RunStandClean001(breps);
        usedOriginalCount = used;
        spanFallbackCount = fallback;
        spanWhy = why;
        evictedCount = evicted;
        return (r, report);
    }

    /// <summary>
    /// Edges with exactly one adjacent face; a closed body gives 0.
    /// </summary>
    private static int NakedCount(Brep body)
        => body.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);

    /// <summary>
    /// Builds the cache key from face, edge and vertex counts, the bounding box rounded to 3
    /// decimals, vertex coordinate sums rounded to 1 decimal, the tolerance rounded to 6 decimals,
    /// and a rolling hash of vertex coordinates. The tuple is nested because value tuples hold at
    /// most seven direct elements.
    /// </summary>
    private static (int, int, int, double, double, double, double,
        (double, double, double, double, double, double, long)) TopoSig(Brep b, double tol)
    {
        double R(double v) => Math.Round(v, 3);
        var bb = b.GetBoundingBox(true);
        double sx = 0, sy = 0, sz = 0;
        long h = 17;
        // Coordinates are snapped to steps of Units.L(0.1) before hashing, so shifts smaller than
        // about half a step do not change the hash.
        double q = 1.0 / Units.L(0.1);
        foreach (var v in b.Vertices)
        {
            var p = v.Location;
            sx += p.X; sy += p.Y; sz += p.Z;
            // The hash depends on vertex order and wraps on overflow in the default unchecked
            // context.
            h = h * 31 + (long)Math.Round(p.X * q);
            h = h * 31 + (long)Math.Round(p.Y * q);
            h = h * 31 + (long)Math.Round(p.Z * q);
        }
        return (b.Faces.Count, b.Edges.Count, b.Vertices.Count,
                R(bb.Min.X), R(bb.Min.Y), R(bb.Min.Z), R(bb.Max.X),
                (R(bb.Max.Y), R(bb.Max.Z), Math.Round(sx, 1), Math.Round(sy, 1),
                 Math.Round(sz, 1), Math.Round(tol, 6), h));
    }

    // ────────────────────────────────────────────────────────────── core

    private static bool NegTuple(double x, double y, double z)
    {
        // Reports whether the first nonzero component is negative. (0,-1,0) gives true and (0,0,0)
        // gives false.
        if (x != 0.0) return x < 0;
        if (y != 0.0) return y < 0;
        return z < 0;
    }

    /// <summary>
    /// Sorts pieces by their first face. Planar faces are grouped by a key made of a unit normal
    /// with a fixed sign and a quantized plane offset, and all other faces are listed as nonplanar.
    /// Every piece must have at least one face.
    /// </summary>
    private static (Dictionary<(double, double, double, double), List<int>>, List<int>)
    GroupPieces(List<Brep> pieces, double tol)
    {
        int Dec = 4;
        // A tolerance that is not positive is replaced by Tol, so the offset division always has a
        // positive divisor.
        double t = tol > 0 ? tol : Tol;
        var groups = new Dictionary<(double, double, double, double), List<int>>();
        var nonplanar = new List<int>();
        for (int i = 0; i < pieces.Count; i++)
        {
            var face = pieces[i].Faces[0];
            if (!face.TryGetPlane(out var pl, tol))
            {
                nonplanar.Add(i);
                continue;
            }
            var n = pl.Normal; n.Unitize();
            // The sign is chosen from the rounded components, so noise around zero cannot split
            // opposite-facing coplanar pieces. A normal of (0,0,-1) becomes (0,0,1).
            if (NegTuple(Math.Round(n.X, Dec), Math.Round(n.Y, Dec), Math.Round(n.Z, Dec)))
                n = new Vector3d(-n.X, -n.Y, -n.Z);
            var o = pl.Origin;
            // The offset is computed after the flip, so its sign agrees with the stored normal.
            double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
            // The offset is counted in tolerance steps. With t = 0.01, d = 2.004 gives 200 and d =
            // 2.006 gives 201.
            var key = (Math.Round(n.X, Dec), Math.Round(n.Y, Dec), Math.Round(n.Z, Dec),
                       Math.Round(d / t));
            if (!groups.TryGetValue(key, out var l)) groups[key] = l = new List<int>();
            l.Add(i);
        }
        return (groups, nonplanar);
    }

    /// <summary>
    /// Tries a boolean union of the closed loops first. If that throws or returns nothing, it falls
    /// back to joining the curves, and returns null if both fail.
    /// </summary>
    private static Curve[]? BoolUnion(List<Curve> crvs, double tol)
    {
        Curve[]? outc = null;
        try { outc = Curve.CreateBooleanUnion(crvs, tol); } catch { outc = null; }
        if (outc != null && outc.Length > 0) return outc;
        try
        {
            var jc = Curve.JoinCurves(crvs, tol);
            if (jc != null && jc.Length > 0) return jc;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Exceptions and empty arrays both become null, so callers test only one failure case.
    /// </summary>
    private static List<Brep>? PlanarBreps(IEnumerable<Curve> crvs, double tol)
    {
        Brep[]? bs = null;
        try { bs = Brep.CreatePlanarBreps(crvs, tol); } catch { bs = null; }
        return (bs != null && bs.Length > 0) ? bs.ToList() : null;
    }

    private static double? LoopArea(Curve loop)
    {
        if (loop == null) return null;
        // For polylines, this sums cross-product terms, and half the length of the summed vector
        // is the area of a planar polygon in any orientation. The closed polyline repeats its
        // first point, so the loop covers every edge. For the unit square, Z gets 2, giving area
        // 1.
        if (loop.TryGetPolyline(out var pl) && pl.Count >= 3)
        {
            var v = Vector3d.Zero;
            for (int i = 0; i < pl.Count - 1; i++)
            {
                var a = pl[i]; var b = pl[i + 1];
                v.X += (a.Y - b.Y) * (a.Z + b.Z);
                v.Y += (a.Z - b.Z) * (a.X + b.X);
                v.Z += (a.X - b.X) * (a.Y + b.Y);
            }
            return v.Length * 0.5;
        }
        // Loops that are not polylines use the area mass computation; failure gives null.
        try { return AreaMassProperties.Compute(loop)?.Area; }
        catch { return null; }
    }

    /// <summary>
    /// Computes the outer loop area minus the area of each inner loop. If any loop cannot be
    /// measured, the result is null, so RebuildGroup keeps its original pieces.
    /// </summary>
    private static double? FaceArea(BrepFace f)
    {
        var a = LoopArea(f.OuterLoop?.To3dCurve());
        if (a == null) return null;
        double area = a.Value;
        foreach (var L in f.Loops)
        {
            if (L.LoopType != BrepLoopType.Inner) continue;
            var l = LoopArea(L.To3dCurve());
            if (l == null) return null;
            area -= l.Value;
        }
        return area;
    }

    /// <summary>
    /// Merges one coplanar group into fewer planar faces and reports whether that worked. A single
    /// piece is returned unchanged and counts as success. Every failure returns the original pieces
    /// with false, which CleanCore counts as a fallback.
    /// </summary>
    private static (List<Brep>, bool) RebuildGroup(List<Brep> all, List<int> idxs, double tol)
    {
        if (idxs.Count == 1) return (new List<Brep> { all[idxs[0]] }, true);

        var crvs = new List<Curve>();
        foreach (var i in idxs)
        {
            // Only outer loops are united; holes re-enter the result only through the area check
            // below.
            var oc = all[i].Faces[0].OuterLoop.To3dCurve();
            if (oc != null) crvs.Add(oc);
        }
        var originals = idxs.Select(i => all[i]).ToList();
        if (crvs.Count == 0) return (originals, false);

        var outCurves = BoolUnion(crvs, tol);
        if (outCurves == null) return (originals, false);
        var rebuilt = PlanarBreps(outCurves, tol);
        if (rebuilt == null) return (originals, false);

        double expect = 0;
        foreach (var i in idxs)
        {
            var a = FaceArea(all[i].Faces[0]);
            if (a == null) return (originals, false);
            expect += a.Value;
        }
        double got = 0;
        foreach (var body in rebuilt)
            foreach (var f in body.Faces)
            {
                var a = FaceArea(f);
                if (a == null) return (originals, false);
                got += a.Value;
            }
        // Accepts the rebuild only if its total area matches the sum of the original face areas.
        // The allowed gap is 1e-4 of the expected area plus Units.L(1) squared, so for an expected
        // area of 100 it is 0.01 plus that square.
        if (Math.Abs(got - expect) > expect * 1e-4 + Units.L(1) * Units.L(1))
            return (originals, false);

        return (rebuilt, true);
    }

    // ── span split pieces ──

    private static List<Brep>? SpanSplitPieces(Brep brep, out string? why)
    {
        // Planar faces are copied whole. Curved faces are cut along knots where the surface turns
        // by more than KinkTol. Returning null sends CleanOne to the SplitKinkyFaces path.
        why = null;
        var pieces = new List<Brep>();
        foreach (var face in brep.Faces)
        {
            if (face.TryGetPlane(out _, Tol)) { pieces.Add(face.DuplicateFace(false)); continue; }

            var us = face.UnderlyingSurface();
            // Local functions below capture ns; the null test on it comes before any of them run.
            var ns = us as NurbsSurface ?? us.ToNurbsSurface();

            bool IsKink(int dir, double t)
            {
                var other = ns.Domain(1 - dir);
                return IsKinkRange(dir, t, other.Min, other.Max);
            }

            // Checks three positions across the other direction, at 2%, 50% and 98%. At each, it
            // compares first derivatives just before and after t. A failed evaluation, a zero
            // derivative or a turn above KinkTol counts as a kink.
            bool IsKinkRange(int dir, double t, double w0, double w1)
            {
                // The step is 1e-7 of the domain length but never below 1e-9, so a domain of
                // length 10 gives h = 1e-6.
                double h = Math.Max(ns.Domain(dir).Length * 1e-7, 1e-9);
                foreach (var z in new[] { w0 + (w1 - w0) * 0.02, (w0 + w1) * 0.5, w0 + (w1 - w0) * 0.98 })
                {
                    double aa = t - h;
                    double ac = t + h;
                    if (!ns.Evaluate(dir == 0 ? aa : z, dir == 0 ? z : aa, 1, out _, out var d0)) return true;
                    if (!ns.Evaluate(dir == 0 ? ac : z, dir == 0 ? z : ac, 1, out _, out var d1)) return true;
                    // Derivative index 0 is along U and index 1 along V, so d[dir] follows the
                    // direction being cut.
                    var v0 = d0[dir];
                    var v1 = d1[dir];
                    if (!v0.Unitize() || !v1.Unitize()) return true;
                    if (Vector3d.VectorAngle(v0, v1) > KinkTol) return true;
                }
                return false;
            }

            List<double> Splits(int dir)
            {
                var cuts = new List<double>();
                var knots = dir == 0 ? ns.KnotsU : ns.KnotsV;
                int degree = ns.Degree(dir);
                var dom = ns.Domain(dir);
                double last = double.NaN;
                for (int k = 0; k < knots.Count; k++)
                {
                    double kv = knots[k];
                    // Skips knots at the domain ends and repeats of the previous value, so each
                    // interior knot is tested once.
                    if (kv <= dom.Min + 1e-12 || kv >= dom.Max - 1e-12 || kv == last) continue;
                    last = kv;
                    // Only knots where continuity can drop to position alone are tested: every
                    // knot of a degree 1 surface, or knots whose multiplicity reaches the degree.
                    // For degree 3, a knot must appear three times.
                    if (degree == 1 || knots.KnotMultiplicity(k) >= degree)
                        if (IsKink(dir, kv)) cuts.Add(kv);
                }
                return cuts;
            }

            if (ns == null) { why = "face has no NurbsSurface"; return null; }
            var splitsU = Splits(0);
            var splitsV = Splits(1);
            Interlocked.Increment(ref _sFaces);
            Interlocked.Add(ref _sSplitU, splitsU.Count);
            Interlocked.Add(ref _sSplitV, splitsV.Count);
            int grid = (splitsU.Count + 1) * (splitsV.Count + 1);
            int cur;
            // Lock-free maximum: it retries until grid is no larger than the stored value or the
            // swap succeeds.
            do { cur = _sGridMax; } while (grid > cur && Interlocked.CompareExchange(ref _sGridMax, grid, cur) != cur);

            if (splitsU.Count == 0 && splitsV.Count == 0)
            {
                Interlocked.Increment(ref _sPlain);
                pieces.Add(face.DuplicateFace(false));
                continue;
            }
            // Trimmed faces cannot be cut as a plain grid, so the whole Brep leaves this path with
            // why still null.
            if (!face.IsSurface) return null;

            // Cut boundaries per direction. Two U cuts and one V cut give 3 by 2 intervals, which
            // makes 6 pieces.
            var starts = new List<double> { ns.Domain(0).Min };
            starts.AddRange(splitsU);
            starts.Add(ns.Domain(0).Max);
            var ends = new List<double> { ns.Domain(1).Min };
            ends.AddRange(splitsV);
            ends.Add(ns.Domain(1).Max);

            for (int z = 0; z + 1 < starts.Count; z++)
                for (int y = 0; y + 1 < ends.Count; y++)
                {
                    var s = ns.Trim(new Interval(starts[z], starts[z + 1]), new Interval(ends[y], ends[y + 1]));
                    // One failed trim or a piece that is not a single face abandons the whole
                    // Brep.
                    if (s == null) return null;
                    var p = Brep.CreateFromSurface(s);
                    if (p == null || p.Faces.Count != 1) return null;
                    pieces.Add(p);
                }
        }
        return pieces.Count > 0 ? pieces : null;
    }

    private static List<Brep> KinkySplitPieces(Brep brep, out int nSplit)
    {
        // Splits a copy so the input Brep is left unchanged. A failed split is ignored, leaving
        // the faces as they were.
        Brep b = brep.DuplicateBrep();
        try { b.Faces.SplitKinkyFaces(KinkTol, true); } catch { }
        nSplit = b.Faces.Count;
        var outList = new List<Brep>(b.Faces.Count);
        foreach (var f in b.Faces)
            outList.Add(f.DuplicateFace(false));
        return outList;
    }

    // ──────────────────────────────────────────────────────── single-body cleanup

    private static (Brep?, int, int, bool, int) CleanCore(List<Brep> pieces0, double tol)
    {
        // One stopwatch is restarted for each stage: grouping, rebuild, first join, cap and second
        // join.
        var swSpan = Stopwatch.StartNew();
        var (groups, nonplanar) = GroupPieces(pieces0, tol);
        Add(ref _sGroup, swSpan.ElapsedTicks);
        Interlocked.Add(ref _sPieces, pieces0.Count);
        Interlocked.Add(ref _sGroups, groups.Count);
        Interlocked.Add(ref _sNonplanar, nonplanar.Count);
        foreach (var ixs in groups.Values)
        {
            int n = ixs.Count;
            if (n == 1) Interlocked.Increment(ref _sGrp1);
            else if (n == 2) Interlocked.Increment(ref _sGrp2);
            if (n >= 8) { Interlocked.Increment(ref _sGrpBig); Interlocked.Add(ref _sGrpBigPieces, n); }
            int cur;
            do { cur = _sGrpMax; } while (n > cur && Interlocked.CompareExchange(ref _sGrpMax, n, cur) != cur);
        }

        var newPieces = new List<Brep>();
        int fallback = 0;
        swSpan.Restart();
        
        var gList = groups.Values.ToList();
        var gRes = new (List<Brep>, bool)[gList.Count];
        
        // Parallel only for 32 or more groups. Each group writes its own slot, so the output order
        // does not depend on scheduling.
        if (gList.Count >= 32)
        {
            System.Threading.Tasks.Parallel.For(0, gList.Count, gi =>
            {
                gRes[gi] = RebuildGroup(pieces0, gList[gi], tol);
            });
        }
        else
        {
            for (int gi = 0; gi < gList.Count; gi++)
            {
                gRes[gi] = RebuildGroup(pieces0, gList[gi], tol);
            }
        }
        
        foreach (var (added, ok) in gRes)
        {
            newPieces.AddRange(added);
            if (!ok) fallback++;
        }
        // Nonplanar pieces are added after all rebuilt groups, without changes.
        foreach (int i in nonplanar) newPieces.Add(pieces0[i]);
        Add(ref _sRebuild, swSpan.ElapsedTicks);

        swSpan.Restart();
        var j1 = Brep.JoinBreps(newPieces, tol);
        Add(ref _sJoin1, swSpan.ElapsedTicks);
        // If the first join yields nothing, the loose pieces go on to capping.
        var oneBrep = (j1 != null && j1.Length > 0) ? j1.ToList() : newPieces;

        var list2 = new List<Brep>();
        swSpan.Restart();
        foreach (var body in oneBrep)
        {
            // A null from capping keeps the body as it was.
            var capped = body.CapPlanarHoles(tol);
            list2.Add(capped ?? body);
        }
        Add(ref _sCap, swSpan.ElapsedTicks);
        Brep[]? j2 = null;
        swSpan.Restart();
        j2 = Brep.JoinBreps(list2, tol);
        Add(ref _sJoin2, swSpan.ElapsedTicks);

        Brep? final = null;
        if (j2 != null && j2.Length > 0)
        {
            // Keeps the body with the most faces; on a tie, the first one wins.
            final = j2[0];
            foreach (var b in j2)
                if (b.Faces.Count > final.Faces.Count) final = b;
        }
        else
        {
            final = list2.Count > 0 ? list2[0] : null;
        }

        bool solid = final != null && final.IsSolid;
        // Returns the body, its face count, the failed group count, whether it is solid, and its
        // naked edge count.
        return (final, final?.Faces.Count ?? 0, fallback, solid, final != null ? NakedCount(final) : 0);
    }

    /// <summary>
    /// Returns the result body, input face count, piece count, result face count, fallback groups,
    /// the solid flag, the naked edge count, and a tuple holding the warning flag, the report text
    /// and the span failure reason.
    /// </summary>
    private static (Brep, int, int, int, int, bool, int, (bool UsedOriginal, string Text, string? SpanWhy)) CleanOne(
        Brep brep, double tol)
    {
        int used = brep.Faces.Count;
        var swAll = Stopwatch.StartNew();

        List<Brep>? spans = null;
        string? spanWhy = null;
        {
            var tc = Stopwatch.GetTimestamp();
            try { spans = SpanSplitPieces(brep, out spanWhy); }
            catch (Exception ex) { spans = null; spanWhy = ex.GetType().Name; }
            Add(ref _sSpan, Stopwatch.GetTimestamp() - tc);
        }
        if (spans != null)
        {
            long spanMs = swAll.ElapsedMilliseconds;
            var (spanBrep, spanFaces, spanFallback, spanSolid, spanNaked) = CleanCore(spans, tol);
            // The span result is used only if it is solid. Otherwise its reason is replaced and
            // the kinky-split path runs.
            if (spanBrep != null && spanSolid)
                return (spanBrep, used, spans.Count, spanFaces, spanFallback, true, spanNaked,
                    (false, $"SPAN(split={spanMs} total={swAll.ElapsedMilliseconds})",
                     null));
            spanWhy = "span result not solid";
        }
        
        // Restarted so that the reported split time covers only the kinky-split path.
        swAll.Restart();
        var tk = Stopwatch.GetTimestamp();
        var pieces0 = KinkySplitPieces(brep, out int nSplit);
        Add(ref _sKink, Stopwatch.GetTimestamp() - tk);
        long splitMs = swAll.ElapsedMilliseconds;
        var (merged, faces, fallback, solid, naked) = CleanCore(pieces0, tol);

        // If neither path gives a solid body, the input Brep itself is returned and flagged. Face
        // and naked counts come from the merged body when one exists.
        if (merged == null || !solid)
        {
            return (brep, used, nSplit, merged?.Faces.Count ?? used, fallback,
                    merged != null && solid,
                    merged != null ? NakedCount(merged) : NakedCount(brep),
                    (true, $"LEGACY(split={splitMs} why={spanWhy ?? "-"})",
                     spanWhy));
        }
        return (merged, used, nSplit, merged.Faces.Count, fallback, true,
                NakedCount(merged), (false, $"LEGACY(split={splitMs} why={spanWhy ?? "-"})",
                                     spanWhy));
    }

    // ─────────────────────────────────────────────────────────── public

    private static (List<Brep?>, string, int, int, string?, int) RunStandClean001(List<Brep> breps)
    {
        // A null list is treated as empty.
        var src = breps ?? new List<Brep>();
        if (src.Count == 0)
            return (new List<Brep?>(), "breps 입력 없음(빈 리스트).", 0, 0, null, 0);

        double tol = Tol;
        var results = new List<Brep?>();
        var report = new List<string> { $"STD-STAND-CLEAN-001  tol={tol}  inputs={src.Count}" };
        int totalBefore = 0, totalAfter = 0;
        double totalDt = 0;
        int cacheHits = 0, warns = 0, evicted = 0;
        int fb = 0;
        string? fbWhy = null;

        // — (위상 시그니처, 바운딩+합계+좌표 해시)로 배치 내·세션 캐시화 —
        var keys = new (int, int, int, double, double, double, double,
            (double, double, double, double, double, double, long))?[src.Count];
        var done = new List<int>();
        // Null inputs get no key. Inputs whose key is not cached go into done, which is the list
        // to process; two equal keys in one batch are both processed.
        for (int i = 0; i < src.Count; i++)
        {
            if (src[i] == null) continue;
            keys[i] = TopoSig(src[i], tol);
            bool has;
            lock (CleanCache) { has = CleanCache.ContainsKey(keys[i].Value); }
            if (!has) done.Add(i);
        }
        var missRes = new (Brep body, int used, int pieces, int faces,
                           int fallback, bool solid, int naked,
                           (bool warn, string text, string? why) rest)?[src.Count];
        var missDt = new double[src.Count];
        var totalSw = Stopwatch.StartNew();
        // Each uncached input is cleaned on its own thread and writes only its own array slot.
        Parallel.ForEach(done, i =>
        {
            var swb = Stopwatch.StartNew();
            missRes[i] = CleanOne(src[i], tol);
            missDt[i] = swb.Elapsed.TotalMilliseconds;
        });
        double wallMs = totalSw.Elapsed.TotalMilliseconds;

        // The report and results are assembled sequentially in input order.
        for (int i = 0; i < src.Count; i++)
        {
            if (src[i] == null)
                { results.Add(null); report.Add($"brep{i}: None 입력 — skip."); continue; }

            var sw_i = Stopwatch.StartNew();
            var key = keys[i]!.Value;
            // A non-null input with no fresh result was a cache hit when the keys were checked.
            bool cached = missRes[i] == null;
            Brep body; int used, faces, fallback, naked;
            int? npieces;
            double dtMs;
            bool solid, warn;
            string rest = "";
            if (cached)
            {
                bool race = false;
                lock (CleanCache)
                {
                    // The entry may have been removed between the key check and here, for example
                    // by EvictValue. The input is then returned as is and counted as evicted.
                    if (!CleanCache.TryGetValue(key, out var hit))
                    { hit = src[i]; race = true; }
                    body = hit;
                }
                Touch(key);
                sw_i.Stop();
                dtMs = sw_i.Elapsed.TotalMilliseconds;
                used = src[i].Faces.Count;
                faces = body.Faces.Count;
                solid = body.IsSolid;
                naked = NakedCount(body);
                fallback = 0; npieces = null;
                // A hit is flagged when the cached body is the input instance itself, or has the
                // same face count and is not solid.
                warn = !race && (ReferenceEquals(body, src[i])
                                 || (faces == used && !solid));
                if (race) { evicted++; rest = " ⚠캐시축출(미정리 원본)"; }
                results.Add(body);
                cacheHits++;
            }
            else
            {
                var r = missRes[i]!.Value;
                int in_ = r.body.Faces.Count, cv = r.body.Vertices.Count;
                lock (CleanCache)
                {
                    // When a key is stored again, its old size is subtracted first so that the
                    // totals stay exact.
                    if (CacheSize.TryGetValue(key, out var old))
                    { _cacheFaces -= old.F; _cacheVerts -= old.V; }
                    CacheSize[key] = (in_, cv);
                    _cacheFaces += in_; _cacheVerts += cv;
                    CleanCache[key] = r.body;
                }
                Touch(key);
                dtMs = missDt[i];
                body = r.body;
                used = r.used; npieces = r.pieces; faces = r.faces; naked = r.naked;
                solid = r.solid;
                fallback = r.fallback;
                warn = r.rest.warn;
                rest = " " + r.rest.text;
                // Counts fresh results that carry a span failure reason and keeps only the first
                // reason.
                if (r.rest.why != null)
                {
                    fb++;
                    if (fbWhy == null) fbWhy = r.rest.why;
                }
                results.Add(body);
            }
            totalBefore += used;
            totalAfter += faces;
            totalDt += dtMs;
            string cn = cached ? " [CACHE]" : "";
            string xt = "";
            if (warn) { xt = "  ⚠원본반환(IsSolid실패)"; warns++; }
            else if (fallback > 0) xt = $"  ⚠fallback_groups={fallback}";
            // Fresh results show the piece count as the starting face count. With 120 input faces,
            // 340 pieces and 18 result faces, the line reads "split 120->340  faces 340->18
            // (-322)".
            string sp = npieces == null ? "" : $"split {used}->{npieces}  "; int rd = npieces ?? used;
            report.Add($"brep{i}: {sp}faces {rd}->{faces} (-{rd - faces}) IsSolid={solid} " +
                       $"naked={naked} dt={dtMs:F1}ms{cn}{rest}{xt}");
        }

        // Trimming happens once per batch, so the cache can exceed its caps while a batch is
        // running.
        Evict();
        report.Add($"TOTAL: faces {totalBefore}->{totalAfter} (-{totalBefore - totalAfter}) " +
                   $"dt={totalDt:F1}ms wall={wallMs:F1}ms(병렬) cache_hits={cacheHits}/{src.Count} warns={warns} " +
                   $"cache_size={CleanCache.Count}" + (evicted > 0 ? $" evicted={evicted}" : ""));
        return (results, string.Join("\n", report), warns, fb, fbWhy, evicted);
    }
}
