/*
 * Holds the shared state and helpers for a cut over seat layouts. A ChainNode tree over a
 * polyline's segments serves arc lookups, and RingTreeCache keeps one such tree per list instance.
 * JudgeSeatRuns finds short runs of kept seats that sit next to removed seats on the same level
 * and flags them. Planar helpers (point in polygon, sampled coverage, point-to-polyline distance)
 * feed WarnUpstreamCutOverlaps, which warns when new footprints repeat removals that already
 * happened. CutRun holds one cut's inputs and per-stage state, and Run drives its stages in a
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic {
  public partial class Cut001Logic {
    private static readonly string[] HeadTags = { "[MISMATCH]", "[INFO]", "[HINT]" };
    private sealed class AxisBnd { public double b0, span; public (double, double) loP, hiP; public (double, double)? loD, hiD; public double wLo, wHi; public int sLo, sHi; public bool mLo, mHi; }
    /// <summary>
    /// One polyline prepared for arc lookups: its points, the `cum` array and `total` that go with
    /// them, the root of a ChainNode tree over its segments, and whether the polyline closes.
    /// </summary>
    private sealed class CutChain { public List<Point3d> pts; public double[] cum; public double total; public ChainNode root; public bool closed; }
    /// <summary>
    /// Node of a bounding-box tree over a polyline. It holds the XY box of the segment index range
    /// i0..i1; callers build it over segment indices 0..Count-2, one index per segment.
    /// </summary>
    internal sealed class ChainNode { public double minX, minY, maxX, maxY; public int i0, i1; public ChainNode left, right; }
    private sealed class RingClip { public List<Point3d> kept; public List<List<Point3d>> keptAll = new List<List<Point3d>>(); public int segFrom = -1, segTo = -1; public int nPiecesDropped; public int missRemoved, missKeep, missOutside; public int nHits, nPieces, nRmv; }
    /// <summary>
    /// Keyed by list reference, not contents: two equal lists each get their own tree, and a list
    /// changed after its first Get keeps the old tree. Lists with fewer than two points have no
    /// segment and give null.
    /// </summary>
    internal sealed class RingTreeCache { private readonly Dictionary<List<Point3d>, ChainNode> _m = new Dictionary<List<Point3d>, ChainNode>(ReferenceEqualityComparer.Instance); public ChainNode Get(List<Point3d> pts) { if (pts == null || pts.Count < 2) return null; if (!_m.TryGetValue(pts, out var t)) { t = BuildChainTree(pts, 0, pts.Count - 2); _m[pts] = t; } return t; } }
    /// <summary>
    /// Orders each level's seats by arc position along the tier's front ring and splits the kept
    /// seats into runs wherever neighbours are more than `along` apart. A run counts as enclosed
    /// when a removed seat lies within `along` of it. Enclosed runs shorter than seatMin are
    /// flagged in the returned array, which is separate from `removed`. The call also fills NaN
    /// entries of the caller's seatArc in place.
    /// </summary>
    internal static (bool[] newlyRemoved, int nSplit) JudgeSeatRuns(SeatResult sr, bool[] removed, double[] seatArc,
        Dictionary<int, (List<Point3d> pts, double[] cum, double total, bool closed)> frontOf,
        double seatW, double seatD, int seatMin, List<string> warnings, List<string> dbg) {
      int nAll = sr.seat_planes.Count; var newlyRemoved = new bool[nAll]; int nSplit = 0;
      // Largest XY gap between plane origins that still counts as adjacent: seatW scaled by
      // AdjFactor.
      double along = seatW * AdjFactor;
      var shortRuns = new Dictionary<int, (int n, int seats, int shortest)>();
      var levels = new Dictionary<(int tier, long z), List<int>>();
      var sTreeOf = new Dictionary<int, ChainNode>();
      for (int i = 0; i < nAll; i++) {
        // Seats share a level when they share a tier and Z rounds to the same multiple of ZKey. A
        // seat with no seat_tier entry falls into tier 0.
        var key = (tier: sr.seat_tier.ElementAtOrDefault(i), z: (long)Math.Round(sr.seat_planes[i].Origin.Z / ZKey));
        if (!levels.TryGetValue(key, out var lst)) levels[key] = lst = new List<int>();
        lst.Add(i);
      }
      foreach (var kv in levels) {
        int tier = kv.Key.tier;
        // A level with no removed seat, or with no kept seat, has no run to judge.
        if (!kv.Value.Any(i => removed[i])) continue;
        if (!kv.Value.Any(i => !removed[i])) continue;
        // Without a front ring no arc positions can be found, so the whole level is skipped, not
        // guessed.
        if (!frontOf.TryGetValue(tier, out var fr)) { dbg.Add($"JUDGE tier={tier}: no front ring — skip"); continue; }
        // The tree is built once per tier and reused for every level of that tier.
        if (!sTreeOf.TryGetValue(tier, out var sTree)) sTreeOf[tier] = sTree = BuildChainTree(fr.pts, 0, fr.pts.Count - 2);
        // NaN marks an arc position not yet computed. Positions that are filled stay in seatArc
        // for the caller.
        foreach (int i in kv.Value) if (double.IsNaN(seatArc[i])) {
          var pl = sr.seat_planes[i];
          // The seat centre is the plane origin plus half the seat width along XAxis and half the
          // depth along YAxis, with per-seat sizes from SeatLogic.
          double cx = pl.Origin.X + pl.XAxis.X * SeatLogic.SeatW(sr, i, seatW) * 0.5 + pl.YAxis.X * SeatLogic.SeatD(sr, i, seatD) * 0.5;
          double cy = pl.Origin.Y + pl.XAxis.Y * SeatLogic.SeatW(sr, i, seatW) * 0.5 + pl.YAxis.Y * SeatLogic.SeatD(sr, i, seatD) * 0.5;
          seatArc[i] = ArcPosTree(fr.pts, fr.cum, sTree, cx, cy).Arc;
        }
        var order = kv.Value.OrderBy(i => seatArc[i]).ToList();
        var groups = new List<(List<int> group, bool enclosed)>(); var cur = new List<int>(); bool curEnc = false; int removedSeen = -1;
        foreach (int i in order) {
          if (removed[i]) {
            // A removed seat does not end the current run. If it lies within `along` of the run's
            // last kept seat, it marks that run as enclosed.
            if (cur.Count > 0 && Dist2d(sr.seat_planes[cur[cur.Count - 1]], sr.seat_planes[i]) <= along) curEnc = true;
            removedSeen = i;
            continue;
          }
          // The gap is measured between kept seats, so a removed seat between them only splits the
          // run when the two kept seats are more than `along` apart.
          if (cur.Count > 0 && Dist2d(sr.seat_planes[cur[cur.Count - 1]], sr.seat_planes[i]) > along) { groups.Add((cur, curEnc)); cur = new List<int>(); curEnc = false; }
          // removedSeen is never reset, so a kept seat is also tested against the last removed
          // seat met before it, even across several runs.
          if (removedSeen >= 0 && Dist2d(sr.seat_planes[i], sr.seat_planes[removedSeen]) <= along) curEnc = true;
          cur.Add(i);
        }
        if (cur.Count > 0) groups.Add((cur, curEnc));
        // On a closed ring the first and last runs meet across the start of the arc. They are
        // merged when their facing ends are within `along`, and the merged run is enclosed if
        // either part was.
        if (fr.closed && groups.Count > 1) {
          var first = groups[0]; var last = groups[groups.Count - 1];
          if (Dist2d(sr.seat_planes[first.group[0]], sr.seat_planes[last.group[last.group.Count - 1]]) <= along) {
            groups.RemoveAt(groups.Count - 1); groups.RemoveAt(0);
            var merged = new List<int>(last.group); merged.AddRange(first.group);
            groups.Add((merged, first.enclosed || last.enclosed));
          }
        }
        foreach (var (group, enclosed) in groups) {
          // Example with seatMin 3, order A,B,R,C,D,E,F, R removed, B–C more than `along`: [A,B]
          // is enclosed and has 2 seats, so both are flagged; [C..F] is enclosed but has 4 seats
          // and stays.
          if (!enclosed || group.Count >= seatMin) continue;
          foreach (int i in group) if (!newlyRemoved[i]) { newlyRemoved[i] = true; nSplit++; }
          // The seed minimum int.MaxValue lets the first run's size become the shortest.
          var cur2 = shortRuns.TryGetValue(tier, out var ex) ? ex : (0, 0, int.MaxValue);
          shortRuns[tier] = (cur2.Item1 + 1, cur2.Item2 + group.Count, Math.Min(cur2.Item3, group.Count));
        }
      }
      // Tiers are reported in ascending order and shown 1-based.
      foreach (var kv in shortRuns.OrderBy(k => k.Key))
        warnings.Add($"[INFO] tier {kv.Key + 1}: cut leaves {kv.Value.n} run(s) shorter than seat_min({seatMin}) " +
                     $"({kv.Value.seats} seats, shortest {kv.Value.shortest}) — marked poor.");
      return (newlyRemoved, nSplit);
    }
    internal static double MetaD(Dictionary<string, object> meta, string key, double fallback, List<string> warnings = null) {
      if (meta != null && meta.TryGetValue(key, out var v)) {
        try { return Convert.ToDouble(v); } catch { warnings?.Add($"[HINT] metadata '{key}' is not a number - the default {SeatLogic.F(fallback, "0.###")} was used."); return fallback; }
      }
      warnings?.Add($"[HINT] metadata '{key}' is missing - the default {SeatLogic.F(fallback, "0.###")} was used.");
      return fallback;
    }
    /// <summary>
    /// Even-odd ray cast in XY, with Z ignored. Each edge crossed by the horizontal ray from (px,
    /// py) toward +X flips the result. Points exactly on an edge may land on either side.
    /// </summary>
    internal static bool PointInPolyXy(List<Point3d> poly, double px, double py) {
      bool inside = false;
      int n = poly.Count;
      // A closing point within Units.L(1.0) of the first is dropped so the closing edge is not
      // counted twice.
      if (n >= 2 && poly[0].DistanceTo(poly[n - 1]) < Units.L(1.0)) n--;
      for (int i = 0, j = n - 1; i < n; j = i++) {
        double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
        // The straddle test guarantees yi != yj, so the division never divides by zero.
        if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
      }
      return inside;
    }
    /// <summary>
    /// Joins the first and last seat curves into one outline: `a` forward, then `b` run back toward
    /// a's start. Returns null with fewer than two curves or a curve under two points. The result
    /// is not closed with a repeated point.
    /// </summary>
    private static List<Point3d> OpenTierBand(Stand2DTier t) {
      if (t.seat_curves.Count < 2) return null;
      var a = SeatLogic.PolylinePts(t.seat_curves[0]);
      var b = SeatLogic.PolylinePts(t.seat_curves[t.seat_curves.Count - 1]);
      if (a == null || b == null || a.Count < 2 || b.Count < 2) return null;
      // If b starts nearer a's start than b's end does, b is reversed, so the outline does not
      // cross itself.
      bool aToB = a[0].DistanceTo(b[0]) <= a[0].DistanceTo(b[b.Count - 1]);
      var band = new List<Point3d>(a);
      if (aToB) for (int i = b.Count - 1; i >= 0; i--) band.Add(b[i]); else band.AddRange(b);
      return band;
    }
    /// <summary>
    /// Shortest XY distance from q to any segment. With fewer than two points no segment exists and
    /// the result is sqrt(double.MaxValue).
    /// </summary>
    private static double DistToPts(List<Point3d> pl, Point3d q) {
      double best = double.MaxValue;
      for (int s = 0; s + 1 < pl.Count; s++) {
        double dx = pl[s + 1].X - pl[s].X, dy = pl[s + 1].Y - pl[s].Y, L2 = dx * dx + dy * dy;
        // t is q's projection clamped to the segment. Near-zero-length segments use their start
        // point.
        double t = L2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((q.X - pl[s].X) * dx + (q.Y - pl[s].Y) * dy) / L2));
        double ex = q.X - (pl[s].X + dx * t), ey = q.Y - (pl[s].Y + dy * t);
        best = Math.Min(best, ex * ex + ey * ey);
      }
      return Math.Sqrt(best);
    }
    /// <summary>
    /// Percent of a's vertices plus edge midpoints that fall inside b. Example: a square with 2
    /// vertices and 3 midpoints inside b scores 5/8 = 62.5%. The measure is not symmetric, and
    /// outlines under three distinct points score 0.
    /// </summary>
    internal static double CoverPctXy(List<Point3d> a, List<Point3d> b) {
      int n = a.Count;
      if (n >= 2 && a[0].DistanceTo(a[n - 1]) < Units.L(1.0)) n--;
      if (n < 3) return 0.0;
      int hits = 0, samples = 0;
      for (int k = 0; k < n; k++) {
        var p = a[k]; var q = a[(k + 1) % n];
        if (PointInPolyXy(b, p.X, p.Y)) hits++;
        if (PointInPolyXy(b, 0.5 * (p.X + q.X), 0.5 * (p.Y + q.Y))) hits++;
        samples += 2;
      }
      return samples > 0 ? 100.0 * hits / samples : 0.0;
    }
    /// <summary>
    /// Checks each new, non-inverted footprint against existing footprints on the same tier and
    /// warns when more than 50% repeats an earlier removal. Overlaps with footprints at index
    /// ownFrom and later are reported as this cut's own earlier curves. Debug lines are written for
    /// every footprint checked.
    /// </summary>
    internal static void WarnUpstreamCutOverlaps(SeatResult sr,
        List<Curve> fpNew, List<int> fpTierNew, List<bool> fpInvNew, string comp,
        List<string> warnings, List<string> dbg, int ownFrom = -1) {
      if (sr.cut_footprints == null || sr.cut_footprints.Count == 0 || fpNew.Count == 0) return;
      int nUp = 0, nSelf = 0; double worst = 0, worstSelf = 0;
      var tierUp = new SortedSet<int>(); var tierSelf = new SortedSet<int>();
      for (int li = 0; li < fpNew.Count; li++) {
        // Inverted new footprints are not checked.
        if (li < fpInvNew.Count && fpInvNew[li]) continue;
        int tier = li < fpTierNew.Count ? fpTierNew[li] : 0;
        var a = SeatLogic.PolylinePts(fpNew[li]); if (a == null || a.Count < 4) continue;
        double best = 0; string bestTag = ""; bool bestSelf = false;
        int nCutCmp = 0, nKeepCmp = 0; double bestKeep = -1;
        for (int bi = 0; bi < sr.cut_footprints.Count; bi++) {
          if (sr.cut_fp_tier.ElementAtOrDefault(bi) != tier) continue;
          var b = SeatLogic.PolylinePts(sr.cut_footprints[bi]); if (b == null || b.Count < 4) continue;
          // Inverted existing footprints mark kept spans. Only how far the new footprint lies
          // inside them is tracked, as bestKeep.
          if (bi < sr.cut_fp_invert.Count && sr.cut_fp_invert[bi]) {
            nKeepCmp++;
            bestKeep = Math.Max(bestKeep, CoverPctXy(a, b));
            continue;
          }
          nCutCmp++;
          // Coverage is taken both ways, so a small footprint inside a large one, or a large one
          // around a small one, both score high.
          double pct = Math.Max(CoverPctXy(a, b), CoverPctXy(b, a));
          bool selfFp = ownFrom >= 0 && bi >= ownFrom;
          if (pct > best) { best = pct; bestTag = selfFp ? "an earlier curve of this cut" : "an upstream removal footprint"; bestSelf = selfFp; }
        }
        // The part outside every kept span counts as overlap. Example: 30% inside the best kept
        // span gives 70, which beats a lower cut overlap and is reported as upstream.
        if (nKeepCmp > 0 && bestKeep >= 0 && 100.0 - bestKeep > best) { best = 100.0 - bestKeep; bestTag = "outside the kept span"; bestSelf = false; }
        dbg.Add($"OVERLAP-CHK {comp} fp[{li}] tier={tier} upN={sr.cut_footprints.Count} upCuts={nCutCmp} upKeeps={nKeepCmp} worst={best:F1}{(bestTag.Length > 0 ? " via=" + bestTag : "")}");
        // Over 50% is the threshold for a warning.
        if (best > 50.0) {
          if (bestSelf) { nSelf++; tierSelf.Add(tier); if (best > worstSelf) worstSelf = best; }
          else { nUp++; tierUp.Add(tier); if (best > worst) worst = best; }
        }
      }
      if (nUp > 0) {
        dbg.Add($"OVERLAP {comp}: 상류 겹침 경고 {nUp}건 worst={worst:F1}");
        warnings.Add($"{nUp} new cut(s) on tier {string.Join(",", tierUp.Select(x => x + 1))} overlap an area already removed upstream " +
                     $"(up to {worst:F0}%), so the upstream cut wins and they do nothing there - put instructions for the same area in one component.");
      }
      if (nSelf > 0) {
        dbg.Add($"OVERLAP {comp}: 같은 컴포 앞 커브와 겹침 {nSelf}건 worst={worstSelf:F1}");
        warnings.Add($"{nSelf} new cut(s) on tier {string.Join(",", tierSelf.Select(x => x + 1))} overlap an area an earlier curve in " +
                     $"this Cut already removed (up to {worstSelf:F0}%), so they do nothing there - the curves are applied in turn; redraw or drop the overlapping curve.");
      }
    }
    /// <summary>
    /// XY distance between plane origins, Z ignored.
    /// </summary>
    private static double Dist2d(Plane a, Plane b) {
      double dx = a.Origin.X - b.Origin.X, dy = a.Origin.Y - b.Origin.Y; return Math.Sqrt(dx * dx + dy * dy);
    }
    /// <summary>
    /// Static, so the lock and this cache are shared by every run in the process.
    /// </summary>
    private static readonly object _chainLock = new object();
    private static readonly List<(double[] verts, List<Point3d> pts)> _chainCache = new List<(double[], List<Point3d>)>();
    private sealed partial class CutRun {
      /// <summary>
      /// srIn keeps the constructor's result. sr is writable and is assigned by the stages.
      /// </summary>
      private readonly SeatResult srIn;
      private SeatResult sr;
      private readonly Curve cutCurve;
      private readonly List<int> axisFromL;
      private readonly List<int> axisToL;
      private readonly bool keepSide;
      private readonly bool endAisle;
      private readonly bool keepSpan;
      private readonly List<bool> tierEnabled;
      private readonly string cutCombine;
      private readonly List<double> fromOffL;
      private readonly List<double> toOffL;
      private readonly string endMode;
      private readonly int ownFpFrom;
      private Stopwatch swAll, sw;
      private long msCache, msAxes, msSeats, msJudge, msRects, msRings, msOut, tA1, tA2, tA3, tConv, tExt;
      private double seatW, seatD, aisleW;
      private int seatMin;
      private double lineExt;
      private bool canonical;
      private bool axisMode;
      private List<(double x, double y)> baseAnchors;
      private List<(double x, double y)?> axDirs;
      private CutChain chain;
      private bool bowlBbDone;
      private double nCutLineTrim;
      private List<(int fromT, int toT)> axisSpecs;
      private List<(double f, double t)> axisOffs;
      private bool closedAx, anyOff;
      private List<((double x, double y) fr, (double x, double y) @to, (double x, double y)? Db, (double x, double y)? De)> specGeo;
      private List<(double fp, double tp)> specExt;
      private List<(bool app, bool ape)> specMoved;
      private List<((double, double) fr, (double, double) to)> specShown;
      private HashSet<(int, int)> extBlocked;
      private Dictionary<int, List<(double a, double b)?>> keptSpansOf;
      private Dictionary<int, bool> sameDirOf;
      private Dictionary<int, List<AxisBnd>> bndCtxsOf;
      private int nSeatCorner;
      private readonly List<string> warnings = new List<string>();
      /// <summary>
      /// The first debug line tags the stage that produced the log.
      /// </summary>
      private readonly List<string> dbg = new List<string> { "STAGE=cut001-v6-multispan" };
      private readonly List<Curve> removedRects = new List<Curve>();
      private readonly List<Curve> cutLines = new List<Curve>();
      private readonly List<Curve> railNew = new List<Curve>();
      private readonly List<int> railTierNew = new List<int>();
      private readonly List<string> railKindNew = new List<string>();
      private readonly List<string> recordsText = new List<string>();
      private readonly List<string> axisInfo = new List<string>();
      private readonly List<Point3d> axisPts = new List<Point3d>();
      private string chainHow = "";
      private string axisSrc = "";
      private string combine = "";
      private string mode = "";
      private string graceSum = "";
      private List<Curve> fpNew; private List<int> fpTierNew; private List<int> fpRowToNew;
      private List<string> fpKindNew; private List<bool> fpInvertNew; private List<int> fpSplitNew;
      private bool fpComplete; private int nFpFail;
      private int nSeat;
      private bool[] removed;
      private double[] seatArc;
      private bool[] poorNew;
      private int nPoorNew;
      private readonly Dictionary<int, (List<Point3d> pts, double[] cum, double total, bool closed)> frontOf = new Dictionary<int, (List<Point3d>, double[], double, bool)>();
      private readonly Dictionary<int, (List<Point3d> pts, double[] cum, double total, bool closed)> topOf = new Dictionary<int, (List<Point3d>, double[], double, bool)>();
      private readonly Dictionary<int, ChainNode> frontTreeOf = new Dictionary<int, ChainNode>();
      private readonly List<int> tierRingFail = new List<int>();
      private Rhino.Geometry.BoundingBox bowlBb = Rhino.Geometry.BoundingBox.Empty;
      private double bndEps;
      /// <summary>
      /// True for an open cut curve whose chain was built, which hit no ring and had no miss on the
      /// removed side, yet missed at least one ring, so it touched nothing.
      /// </summary>
      public bool CurveInert => chain != null && cutCurve != null && !cutCurve.IsClosed &&
        nCurveRingHit == 0 && nMissRemovedSide == 0 && nCurveRingMiss > 0;
      private List<Curve> vomKept;
      private List<int> vomTierKept;
      private List<double> vomShiftKept;
      private List<int> vomGroupKept, vomStKept, vomEndKept;
      private List<List<int>> vomKindKept;
      private List<Dictionary<string, object>> vomDescKept;
      private int nVomRemoved, nVomStraddle, nVomKeptStraddle, nVomCustomStraddle, nVomCustomClipped;
      private int nVomClipPieces, nVomClipApprox;
      private double vomClipApproxMax;
      private List<string> vomClipDiag;
      private int nVomGoneWhole, nVomGoneEmpty, nVomGoneFail;
      private int clipWhy;
      private List<Curve> stepKept;
      private List<int> stepTierKept, stepRowKept, stepSubKept, stepNKept;
      private int nStepRemoved, nStepVomOrphan, nStepTopN;
      private bool hasStepMeta;
      private List<SeatAisleAxis> axesKept;
      private int nAxisRemoved;
      private List<(int ti, double cx, double cy, Curve rect)> vomGone;
      private List<Plane> fillPlanes;
      private List<int> fillTier, fillRow;
      private List<Curve> newCells;
      private List<int> newCellTier, newCellRow, newCellSub, newCellN;
      private int nFillSeats, nFillCells, nFillVoms, nFillCut, nFillNoRing;
      private List<CutRecord> newRecords;
      private Dictionary<(int, int, int), CutEndInfo> endCollector;
      private int nExtEndSkip;
      private Dictionary<(int, int, int), double> extOffOf;
      private Stand2DResult s2Out;
      private int nRingClipped, nTierClipped;
      private SortedSet<int> tierAxisClipFail;
      private SortedSet<int> curveCutTiers;
      private int nCurveRingHit, nCurveRingMiss;
      private int nMissRemovedSide, nMissKeepSide, nMissMixed, nMissOutside, nCurveMultiKept, nTinyDropped, nRowAllRemoved, nFragOut, nMissCrossed;
      private List<string> missRemovedWhere;
      private List<string> rowsRemovedWhere;
      public int MissCrossed => nMissCrossed;
      public bool AxisSpanUsed => axisMode;
      private const double ClipSin = 0.02;
      /// <summary>
      /// Only stores inputs. No work is done until Run.
      /// </summary>
      public CutRun(SeatResult sr, Curve cutCurve, List<int> axisFromL, List<int> axisToL, bool keepSide,
                    bool endAisle, bool keepSpan, List<bool> tierEnabled, string cutCombine,
                    List<double> fromOffL, List<double> toOffL, string endMode, int ownFpFrom = -1) {
        this.srIn = sr; this.cutCurve = cutCurve; this.axisFromL = axisFromL; this.axisToL = axisToL;
        this.keepSide = keepSide; this.endAisle = endAisle; this.keepSpan = keepSpan;
        this.tierEnabled = tierEnabled; this.cutCombine = cutCombine;
        this.fromOffL = fromOffL; this.toOffL = toOffL; this.endMode = endMode;
        this.ownFpFrom = ownFpFrom;
      }
      /// <summary>
      /// Prepare may return a finished result, and then the remaining stages do not run. Otherwise
      /// the stages run in turn and Emit builds the returned tuple.
      /// </summary>
      public (SeatResult sr, List<Curve> dbgCrv, List<Point3d> dbgPts, List<string> dbg, List<string> dbgW, List<Curve> mirCrv, List<string> dbgR, string mode, List<string> warns, List<Curve> axisCrv, List<Curve> ptCrv, List<Curve> drawCrv, string aired) Run() {
        { var pre = Prepare(); if (pre.HasValue) return pre.Value; }
        // These stages take no arguments and pass state through the fields, so each relies on
        // fields set by the ones before it, and reordering them breaks that flow.
        Spans();
        Footprints();
        FilterSeats();
        Judge();
        FilterRects();
        ClipRings();
        return Emit();
      }
    }
  }
}
