/*
 * Builds the plan outlines of one tier's seat zones and provides the boolean and ring-lookup
 * helpers that this work uses. BuildZoneRegions starts from the area between the front ring and
 * the rear ring, flattened to z = 0. It then cuts that area in a fixed order: aisle strips, the
 * front ring, vom outlines, inverted GLOBAL footprints, other footprints, chain cut curves, and
 * the deferred front ring. After that it merges loose grace bands and drops pieces smaller than
 * one seat. SubtractAll and BoolOne run the boolean differences and intersections, skipping
 * regions whose bounding boxes miss and running per-region work in parallel. PreClip can shrink an
 * operand before BoolOne uses it. FindRegion locates the region that holds a point. RingScan and
 * its static helpers cache ring polylines and test whether seats lie in the depth band between two
 * rings. Diagnostic counters and tick totals are shared fields; inside Parallel.For they are
 * updated with Interlocked.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Input.Custom;
using Antlion.Contract;
using System.Text.Json;
using System.Diagnostics;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        private sealed partial class SeatMapRun
        {
            /// <summary>한 계단참(tier)의 좌석 영역을 만든다: 앞 ring~뒷 ring 사이 면에서 통로 띠·입구(vom)·절단 발자국을 빼고,
            /// 체인 절단 곡선으로 가르고, 좌석 하나보다 작은 조각을 버린다.</summary>
            private System.Collections.Generic.List<Curve> BuildZoneRegions(
                Stand2DTier st, SeatResult sr, int tier,
                Dictionary<int, List<Point3d>> seatsByRing,
                List<Point3d> wcPts, double seatW, double seatD)
            {
                // A null result means the tier gets no zones; at least two ring curves are needed
                // to have a front and a rear.
                if (st == null || sr == null || st.seat_curves == null || st.seat_curves.Count < 2) return null;
                Polyline poly0 = RingPolyline(st, 0);
                Polyline poly1 = null;
                // Ring 0 is the front. The rear is the last ring from the end, stopping at ring 1,
                // whose polyline can be built, so trailing rings that fail are skipped.
                for (int r = st.seat_curves.Count - 1; r >= 1; r--)
                {
                    poly1 = RingPolyline(st, r);
                    if (poly1 != null) break;
                }
                if (poly0 == null || poly1 == null) return null;
                // The band is treated as closed only when both rings are closed; a mix of closed
                // and open is handled as an open arc band.
                bool closed = poly0.IsClosed && poly1.IsClosed;
                double tol = Units.L(1);
                long tk = Stopwatch.GetTimestamp();
                // Only the returned strips shape the zones; nRaw and nAxes feed nothing but the
                // diagnostic line below.
                List<Curve> aisles = AisleAreas(st, sr, tier, seatsByRing, wcPts, seatW, tol, out int nRaw, out int nAxes);

                _tkStrips += Stopwatch.GetTimestamp() - tk;
                // These per-tier counts only feed the log line, and tfpN also feeds the reDerive
                // decision. Entries whose index runs past the tier list are ignored.
                int axisN = 0; foreach (var ax in sr.aisle_axes) if (ax != null && ax.tier_index == tier) axisN++;
                int tvomN = 0;
                for (int i = 0; i < sr.vom_rects.Count; i++)
                    if (i < sr.vom_tier.Count && sr.vom_tier[i] == tier && sr.vom_rects[i] != null) tvomN++;
                int tfpN = 0;
                for (int i = 0; i < sr.cut_footprints.Count; i++)
                    if (i < sr.cut_fp_tier.Count && sr.cut_fp_tier[i] == tier && sr.cut_footprints[i] != null) tfpN++;
                bool hasCurveCut = sr.metadata != null && sr.metadata.TryGetValue("cut_curve_pts", out var ccp0)
                                   && ccp0 is List<List<Point3d>> ccp0L && ccp0L.Count > 0;
                // 닫힌 링에 통로 띠가 없으면 절단 발자국이나 절단 곡선이 있을 때만 살리고, 앞 ring 빼기를 절단 뒤로 미룬다.
                bool reDerive = closed && aisles.Count == 0 && (tfpN > 0 || hasCurveCut);
                _tierInfo.Add($"t{tier}: axes={axisN} strips={aisles.Count}{(nRaw > 0 ? $" raw={nRaw}" : "")} voms={tvomN} cutfp={tfpN} closed={closed} run_ends={nAxes}" + (closed && aisles.Count == 0 ? (reDerive ? " ->CUT(열린 호 — 앞 링 빼기를 절단 뒤로)" : " ->NULL(환형)") : ""));
                // A closed ring with no strips and no cut would stay a single unbroken annulus, so
                // the tier yields no zones.
                if (closed && aisles.Count == 0 && !reDerive) return null;

                List<Curve> regions;
                if (closed)
                {
                    // The closed case starts from the whole rear-ring disk; the front disk is
                    // subtracted later to leave the annulus.
                    regions = new List<Curve> { new PolylineCurve(poly1.Select(p => new Point3d(p.X, p.Y, 0))) };
                }
                else
                {
                    // 열린 호 — 앞 ring에 뒤집은 뒷 ring을 이어 닫힌 띠를 만든다.
                    var ringBand = poly0.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
                    var rearRing = poly1.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
                    rearRing.Reverse();
                    ringBand.AddRange(rearRing);
                    ringBand.Add(ringBand[0]);
                    regions = new List<Curve> { new PolylineCurve(ringBand) };
                }
                // These keep the largest front and rear vertex counts seen across tiers, for
                // diagnostics.
                _vFront = Math.Max(_vFront, poly0.Count); _vRear = Math.Max(_vRear, poly1.Count);

                long tkBool = Stopwatch.GetTimestamp();
                // Aisle strips are removed first, so every later cut works on pieces that already
                // have their aisle gaps.
                regions = SubtractAll(regions, aisles, tol);
                _tkStrips += Stopwatch.GetTimestamp() - tkBool;
                _nAisleAreas += aisles.Count;
                tkBool = Stopwatch.GetTimestamp();
                // Unless reDerive is set, this turns the closed disk into an annulus now; with
                // reDerive, the subtraction waits until after the cuts.
                if (closed && !reDerive) regions = SubtractAll(regions, new List<Curve> { new PolylineCurve(poly0.Select(p => new Point3d(p.X, p.Y, 0))) }, tol);
                _tkFront += Stopwatch.GetTimestamp() - tkBool;

                // Each source curve is duplicated before projection, so the curves held in sr keep
                // their z values.
                Transform toXY = Transform.PlanarProjection(Plane.WorldXY);
                List<Curve> vom2d = new List<Curve>();
                for (int i = 0; i < sr.vom_rects.Count; i++)
                {
                    var c = sr.vom_rects[i];
                    if (i >= sr.vom_tier.Count || sr.vom_tier[i] != tier || c == null) continue;
                    var c2 = c.DuplicateCurve(); c2.Transform(toXY);
                    // Vom outlines that are still open after projection cannot be subtracted and
                    // are skipped.
                    if (c2.IsClosed) vom2d.Add(SimplifyForBool(c2, tol));
                }
                tkBool = Stopwatch.GetTimestamp();
                regions = SubtractAll(regions, vom2d, tol);
                _tkVom += Stopwatch.GetTimestamp() - tkBool;
                long tkB = Stopwatch.GetTimestamp();
                // The grace bands are built with a width of Units.L(50); selfXN is only reported
                // in the log line.
                List<Curve> graceBands = GraceBands(sr, tier, tol, Units.L(50.0), out int selfXN);
                // 반전(INV)된 GLOBAL 절단 발자국은 영역을 그 안으로 한정한다.
                var spanCut = new List<Curve>();
                for (int i = 0; i < sr.cut_footprints.Count; i++)
                {
                    if (i >= sr.cut_fp_tier.Count || sr.cut_fp_tier[i] != tier || sr.cut_footprints[i] == null) continue;
                    if (!(i < sr.cut_fp_invert.Count && sr.cut_fp_invert[i])) continue;
                    // Only inverted GLOBAL footprints are collected here, and the later loop skips
                    // exactly these, so each footprint is counted once in _nCutFp.
                    if (FpKind(sr, i) != "GLOBAL") continue;
                    var cc = sr.cut_footprints[i].DuplicateCurve(); cc.Transform(toXY);
                    if (cc.IsClosed) { spanCut.Add(SimplifyForBool(cc, tol)); _nCutFp++; _nCutInv++; }
                }
                // 유예 띠가 있으면 발자국과의 합집합 외곽으로 한정하고, 합집합이 실패하면 발자국만 쓴다.
                int cSpan = 0, cMfail = 0;
                if (spanCut.Count > 0)
                {
                    List<Curve> cutShell = spanCut;
                    if (graceBands.Count > 0)
                    {
                        // The clamp shell is used only if the union gives at least one piece and
                        // every piece is closed; otherwise cMfail grows and the footprints alone
                        // bound the regions.
                        Curve[] shell = Curve.CreateBooleanUnion(spanCut.Concat(graceBands), tol);
                        if (shell != null && shell.Length > 0 && shell.All(c => c != null && c.IsClosed)) cutShell = shell.ToList();
                        else cMfail++;
                    }
                    // cSpan is the counter that the log line below reports as the span failure
                    // count.
                    regions = KeepWithin(regions, cutShell, tol, ref cSpan, false);
                }

                // Only GLOBAL_CURVE bands are collected here, with their inversion flag, for
                // MergeLooseBands later.
                var nonInvBands = new List<(Curve band, bool inv)>();
                for (int i = 0; i < sr.cut_footprints.Count; i++)
                {
                    if (i >= sr.cut_fp_tier.Count || sr.cut_fp_tier[i] != tier || sr.cut_footprints[i] == null) continue;
                    bool isInv = i < sr.cut_fp_invert.Count && sr.cut_fp_invert[i];
                    var fpKind = FpKind(sr, i);
                    // This case was already handled as a clamp above.
                    if (isInv && fpKind == "GLOBAL") continue;
                    var band = sr.cut_footprints[i].DuplicateCurve(); band.Transform(toXY);
                    if (!band.IsClosed) continue;
                    band = SimplifyForBool(band, tol);
                    _nCutFp++; if (isInv) _nCutInv++;
                    if (fpKind == "GLOBAL_CURVE") nonInvBands.Add((band, isInv));
                    long tFp = Stopwatch.GetTimestamp(); int fwBool = _nBool;
                    if (!isInv)
                    {
                        // GLOBAL_CURVE bands, or any band when there are no grace bands, are
                        // subtracted whole; otherwise the cut is what MinusBands returns for the
                        // band and the grace bands.
                        var cut = fpKind == "GLOBAL_CURVE" || graceBands.Count == 0 ? new List<Curve> { band } : MinusBands(band, graceBands, tol, ref cMfail);
                        regions = SubtractAll(regions, cut, tol);
                    }
                    else
                    {
                        // 반전 발자국: 영역을 발자국과 교차시키고, 닿지 않는 영역은 그대로 둔다.
                        var bb = band.GetBoundingBox(true); bb.Inflate(tol * 10.0);
                        double xpad = tol * 10.0;
                        // The segment grid is built only when XCullEnabled is set; without it only
                        // the box test culls.
                        var grid = XCullEnabled ? SegGrid.Build(band) : null;
                        var ixs = new Curve[regions.Count][]; var cull = new bool[regions.Count];
                        Parallel.For(0, regions.Count, k =>
                        {
                            // Each task writes only its own slot k in ixs and cull, so the arrays
                            // need no locking.
                            if (!Overlap2D(bb, regions[k].GetBoundingBox(true)))
                            { cull[k] = true; Interlocked.Increment(ref _nBoolSkip); return; }
                            Polyline pk;
                            // If no band segment comes near the region and the region does not
                            // contain the band's first vertex, the outlines cannot cross, and the
                            // region is kept unchanged.
                            if (grid != null && !MayTouch(grid, regions[k], xpad) && regions[k].TryGetPolyline(out pk) && !PointInPolyXY(pk, grid.Pl[0]))
                            { cull[k] = true; Interlocked.Increment(ref _nXCull); return; }
                            Interlocked.Increment(ref _nBool);
                            ixs[k] = BoolOne(regions[k], band, tol, intersect: true);
                        });
                        // A culled region, a failed intersection (null) and an empty intersection
                        // all keep the region as it was.
                        var next = new List<Curve>();
                        for (int k = 0; k < regions.Count; k++)
                            if (cull[k]) next.Add(regions[k]);
                            else if (ixs[k] == null || ixs[k].Length == 0) next.Add(regions[k]);
                            else next.AddRange(ixs[k]);
                        regions = next;
                    }
                    double fp_ms = Ms(Stopwatch.GetTimestamp() - tFp);
                    // Only the slowest footprint so far is kept, as a text tag for diagnostics.
                    if (fp_ms > _worstFpMs) { _worstFpMs = fp_ms; _cutWorst = $"t{tier}/fp{i}{(isInv ? "/INV" : "")} {CurveId(band)} regions={regions.Count} bool={_nBool - fwBool} {fp_ms:F0}ms"; }
                }

                // 체인 절단 곡선이 이 계단참을 가로지르면 곡선을 경계로 영역을 가른다.
                int cOpenN = 0, cOpenS = 0, cOpenF = 0;
                var onSplits = new List<(List<Point3d> pts, int side)>();
                // Chain cuts need two parallel metadata lists, point chains and one removed point
                // per chain; cut_curve_tiers is an optional list of comma-separated tier numbers
                // per chain.
                if (sr.metadata != null && sr.metadata.TryGetValue("cut_curve_pts", out var ccpO)
                    && ccpO is List<List<Point3d>> ccpOL && sr.metadata.TryGetValue("cut_curve_removed", out var ccrO)
                    && ccrO is List<Point3d> crsO)
                {
                    var ccTypesO = sr.metadata.TryGetValue("cut_curve_tiers", out var ccaO) ? ccaO as List<string> : null;
                    // The loop stops at the shorter of the two lists, so a chain without a removed
                    // point is never used.
                    for (int pi = 0; pi < ccpOL.Count && pi < crsO.Count; pi++)
                    {
                        var pts = ccpOL[pi]; if (pts == null || pts.Count < 2) continue;
                        if (!crsO[pi].IsValid) continue;
                        // 시작·끝이 같은 곡선은 닫힌 링이라 절단으로 쓰지 않는다.
                        if (pts[0].DistanceTo(pts[pts.Count - 1]) <= Units.L(1)) continue;
                        string typesStr = ccTypesO != null && pi < ccTypesO.Count ? ccTypesO[pi] : "";
                        // An empty tier string applies the chain to every tier. For example, with
                        // "0,2", tier 2 passes and tier 1 skips the chain; entries that are not
                        // numbers never match.
                        if (typesStr.Length > 0 && !typesStr.Split(',').Any(x => int.TryParse(x, out int tt2) && tt2 == tier)) continue;
                        // 곡선이 이 계단참 높이 링을 가로지르지 않으면 절단이 아니다.
                        if (!ChainCrossesTier(st, pts, tol)) continue;
                        // The side is taken from the removed point relative to the chain; 0 means
                        // the side is undecided, and the chain is skipped.
                        int side = Build001Logic.OpenChainSide(pts, crsO[pi].X, crsO[pi].Y);
                        if (side == 0) continue;
                        // The chain and side are kept in onSplits so that MergeLooseBands can take
                        // the splits into account.
                        regions = SplitByChain(regions, pts, side, tol, ref cOpenS, ref cOpenF);
                        onSplits.Add((pts, side)); cOpenN++; _nCutFp++;
                    }
                }
                if (cOpenN > 0) _tierInfo.Add($"t{tier}: opencut={cOpenN} split={cOpenS} fail={cOpenF}");

                // The front ring is removed only here, after the footprints and chains have split
                // the annulus.
                if (reDerive)
                {
                    long tkF = Stopwatch.GetTimestamp();
                    regions = SubtractAll(regions, new List<Curve> { new PolylineCurve(poly0.Select(p => new Point3d(p.X, p.Y, 0))) }, tol);
                    _tkFront += Stopwatch.GetTimestamp() - tkF;
                }

                int mMerged = 0, mLoose = 0;
                // Merging is skipped when there are no grace bands, so regions stay exactly as the
                // cuts left them.
                if (graceBands.Count > 0)
                    regions = MergeLooseBands(regions, graceBands, aisles, vom2d, nonInvBands, onSplits, tol, ref mMerged, ref mLoose);

                if (spanCut.Count > 0 || graceBands.Count > 0 || selfXN > 0)
                    _tierInfo.Add($"t{tier}: span_keep={spanCut.Count} fail={cSpan} grace_bands={graceBands.Count} selfx={selfXN} band_fail={cMfail} merged={mMerged} loose={mLoose}");
                _tkCut += Stopwatch.GetTimestamp() - tkB;

                // 좌석 하나(seatW×seatD)보다 작은 조각은 버린다.
                var kept = new List<Curve>();
                foreach (var r in regions)
                    if (r != null && r.IsClosed)
                    {
                        // If AreaMassProperties gives null, the piece is kept. With seatW 0.5 and
                        // seatD 0.8, any piece under 0.4 square units is dropped.
                        var amp = AreaMassProperties.Compute(r);
                        if (amp != null && Math.Abs(amp.Area) < seatW * seatD) continue;
                        kept.Add(r);
                    }
                // A tier with no surviving piece returns null, not an empty list, matching the
                // earlier early exits.
                return kept.Count > 0 ? kept : null;
            }

            /// <summary>빼야 할 띠들을 하나씩 부울차로 뺀다 — 상자가 겹치지 않는 영역은 건너뛴다.</summary>
            private List<Curve> SubtractAll(List<Curve> regions, List<Curve> subtractors, double tol)
            {
                // 빼는 띠의 상자를 tol×10 만큼 부풀려 닿을 수 있는 영역만 부울 연산한다.
                double tapTol = tol * 10.0;
                // boxes stays index-aligned with regions; only new pieces get a freshly computed
                // box.
                var boxes = regions.Select(c => c.GetBoundingBox(true)).ToList();
                // Subtractors are applied one after another, each to the result of the one before,
                // so the pieces multiply as cuts go on.
                foreach (var s in subtractors)
                {
                    if (s == null) continue;
                    var sb = s.GetBoundingBox(true);
                    sb.Inflate(tapTol);
                    var diffs = new Curve[regions.Count][];
                    var culled = new bool[regions.Count];
                    // Regions are processed in parallel for one subtractor; each task writes only
                    // diffs[i] and culled[i].
                    Parallel.For(0, regions.Count, i =>
                    {
                        if (!Overlap2D(sb, boxes[i])) { culled[i] = true; Interlocked.Increment(ref _nBoolSkip); return; }
                        Interlocked.Increment(ref _nBool);
                        diffs[i] = BoolOne(regions[i], s, tol, intersect: false);
                    });
                    var next = new List<Curve>();
                    var nextBoxes = new List<BoundingBox>();
                    for (int i = 0; i < regions.Count; i++)
                    {
                        var r = regions[i];
                        if (culled[i]) { next.Add(r); nextBoxes.Add(boxes[i]); continue; }
                        var d = diffs[i];
                        // A null result means the boolean gave nothing usable, so the region is
                        // kept; an empty array drops the region; open pieces in a result are
                        // discarded.
                        if (d == null) { next.Add(r); nextBoxes.Add(boxes[i]); continue; }
                        if (d.Length == 0) continue;
                        foreach (var c in d) if (c != null && c.IsClosed) { next.Add(c); nextBoxes.Add(c.GetBoundingBox(true)); }
                    }
                    regions = next; boxes = nextBoxes;
                }
                return regions;
            }

            /// <summary>영역과 곡선 하나의 부울 차(또는 교차). PreClip이 켜져 있으면 잘린 피연산자로 먼저 하고,
            /// 결과가 비면 전체로 다시 한다. verify 모드는 전체 결과를 내고 불일치만 센다.</summary>
            private Curve[] BoolOne(Curve region, Curve d, double tol, bool intersect)
            {
                var tk = Stopwatch.GetTimestamp();
                Curve[] res;
                // PreClip returns null when clipping is off or does not apply, and then the full
                // operand is used.
                Curve clipped = PreClipOn ? PreClip(region, d, tol) : null;
                if (clipped == null)
                {
                    res = FullPath();
                }
                else
                {
                    var tkc = Stopwatch.GetTimestamp();
                    res = intersect
                        ? Curve.CreateBooleanIntersection(region, clipped, tol)
                        : Curve.CreateBooleanDifference(region, clipped, tol);
                    Interlocked.Add(ref _tkPreClip, Stopwatch.GetTimestamp() - tkc);
                    // An empty result from the clipped operand is not trusted; the full operand is
                    // tried once more.
                    if (res == null || res.Length == 0)
                    {
                        // 잘린 피연산자로 결과가 비면 전체로 한 번 더
                        Interlocked.Increment(ref _nPreClipFb);
                        res = FullPath();
                    }
                    else Interlocked.Increment(ref _nPreClip);
                    // In verify mode both results are compared by piece signature, and only a
                    // mismatch count is kept; the full result is what the method returns.
                    if (PreClipMode == "verify")
                    {
                        var tkf = Stopwatch.GetTimestamp();
                        var fulls = FullPath();
                        Interlocked.Add(ref _tkPreFull, Stopwatch.GetTimestamp() - tkf);
                        string a = CmapCommon.PiecesSig(fulls), b = CmapCommon.PiecesSig(res);
                        if (a != b) Interlocked.Increment(ref _nPreClipBad);
                        res = fulls;  // verify는 전체 피연산자 결과를 내보낸다
                    }
                }
                long bms = Stopwatch.GetTimestamp() - tk;
                Interlocked.Add(ref _boolTkSum, bms); Interlocked.Increment(ref _boolN);
                // This is a lock-free maximum. It retries when another thread changes _boolTkMax
                // between the read and the exchange, and stops once the stored value is at least
                // bms.
                for (; ; ) { long m = Volatile.Read(ref _boolTkMax); long seen = m; if (m >= bms || Interlocked.CompareExchange(ref _boolTkMax, bms, seen) == seen) break; }
                return res;

                // The local function captures region, d, tol and intersect, so the fallback and
                // verify paths repeat the exact full-operand call.
                Curve[] FullPath() => intersect
                    ? Curve.CreateBooleanIntersection(region, d, tol)
                    : Curve.CreateBooleanDifference(region, d, tol);
            }

            /// <summary>피연산자 폴리라인을 region 상자+tol×10 로 잘라 부울 연산할 꼭짓점을 줄인다.
            /// 닫힌 폴리라인이 아니거나 꼭짓점이 임계보다 적으면(verify 제외) null.</summary>
            private Curve PreClip(Curve region, Curve d, double tol)
            {
                // Only closed polyline operands can be clipped; any other curve goes the
                // full-operand path.
                if (!d.TryGetPolyline(out var pl) || !pl.IsClosed) return null;
                // verify는 꼭짓점 수 임계를 무시한다.
                if (pl.Count < PreClipMinVerts && PreClipMode != "verify") return null;
                var rb = region.GetBoundingBox(true);
                double tap = tol * 10.0;
                Interlocked.Add(ref _vPreBefore, pl.Count);
                // The clip rectangle is the region box padded by tol × 10 on each side. For
                // example, with tol 1 and a box from x 0 to x 100, the clip runs from x −10 to x
                // 110.
                var cp = CmapCommon.ClipToRect(pl, rb.Min.X - tap, rb.Max.X + tap, rb.Min.Y - tap, rb.Max.Y + tap);
                // A failed clip counts as a fallback and returns null, so BoolOne uses the full
                // operand.
                if (cp == null) { Interlocked.Increment(ref _nPreClipFb); return null; }
                Interlocked.Add(ref _vPreAfter, cp.Count);
                return new PolylineCurve(cp);
            }

            /// <summary>부울용 단순화 자리 — 지금은 꼭짓점 수만 세고 곡선을 그대로 돌려준다.</summary>
            private Curve SimplifyForBool(Curve c, double tol)
            {
                if (c == null || !c.TryGetPolyline(out var pl)) return c;
                _vSimpBefore += pl.Count; _vSimpAfter += pl.Count;
                return c;
            }

            /// <summary>pt를 포함하는 영역(상자+1 단위 여유)을 찾고, 없으면 곡선까지 가장 가까운 영역을 돌려준다.
            /// nearD는 그때의 거리, 포함으로 찾았거나 못 찾으면 -1.</summary>
            private int FindRegion(List<Curve> regions, List<BoundingBox> boxes, Point3d pt, out double nearD)
            {
                // nearD stays −1 when a containing region is found or no region qualifies; it is
                // set only on the nearest-curve fallback.
                nearD = -1;
                double pad = Units.L(1);
                for (int i = 0; i < regions.Count; i++)
                {
                    var r = regions[i];
                    if (r == null || !r.IsClosed) continue;
                    var bb = boxes[i];
                    // The padded box test comes before the containment test, and the two counters
                    // record how often the costlier test was avoided.
                    if (pt.X < bb.Min.X - pad || bb.Max.X + pad < pt.X || pt.Y < bb.Min.Y - pad || bb.Max.Y + pad < pt.Y)
                    { _nContainsSkip++; continue; }
                    _nContains++;
                    // Regions are checked in list order, and the first one that contains the point
                    // wins, even if a later region also contains it.
                    if (InsideXY(r, pt, pad)) return i;
                }
                double best = double.MaxValue; int bi = -1;
                for (int i = 0; i < regions.Count; i++)
                {
                    var r = regions[i];
                    if (r == null || !r.IsClosed) continue;
                    // Regions where ClosestPoint fails are left out of the nearest search.
                    if (!r.ClosestPoint(pt, out double tC)) continue;
                    double d = r.PointAt(tC).DistanceTo(pt);
                    if (d < best) { best = d; bi = i; }
                }
                if (bi >= 0) nearD = best;
                return bi;
            }

            // One tier's ring lookups: its rings, their plan polylines (cached per ring, nulls too),
            // and the seats and wheelchair places that stop an aisle run.
            internal struct RingScan
            {
                /// <summary>
                /// The xy dictionary is a reference, so lookups cached through one RingScan value
                /// are seen by every copy that shares it.
                /// </summary>
                public Stand2DTier st;
                public Dictionary<int, Polyline> xy;
                public Dictionary<int, List<Point3d>> seatsByRing;
                public List<Point3d> wcPts;
                public double side, tol;
            }

            /// <summary>
            /// A full circle is tagged FC even if it also wraps; W marks a run that only wraps.
            /// </summary>
            internal static string RunTag(Run x) => $"r{x.row}/{x.seats.Count}s u[{x.uMin:F2},{x.uMax:F2}]" + (x.fullCircle ? "FC" : x.wraps ? "W" : "");

            internal static Polyline RingXY(int r, ref RingScan a)
            {
                // A cached null is returned as is, so a ring whose polyline cannot be built is not
                // looked up again.
                if (a.xy.TryGetValue(r, out var cached)) return cached;
                var rl = RingPolyline(a.st, r);
                var pl = rl == null ? null : new Polyline(rl.Select(q => new Point3d(q.X, q.Y, 0))); a.xy[r] = pl; return pl;
            }

            // ring r 위에서 c에 가장 가까운 점까지의 깊이(n 방향) — ring이 없으면 NaN.
            internal static double RingDepth(int r, Point3d c, Vector3d n, ref RingScan a)
            {
                // The depth is the offset from c to the ring's closest point, projected on n. For
                // example, a closest point 2 units along n from c gives a depth of 2.
                var pl = RingXY(r, ref a); return pl == null ? double.NaN : (pl.ClosestPoint(c) - c) * n;
            }

            // 점이 깊이 [lo, hi] 안이고 u 방향으로 (uMin − side, uMax + side) 안에 있는가.
            internal static bool InBand(Point3d q, Point3d c, Vector3d u, Vector3d n, double uMin, double uMax, double lo, double hi, ref RingScan a)
            {
                var d = q - c; double m = d * u, de = d * n;
                // The depth bounds include their ends, while the u bounds exclude theirs and are
                // widened by side on both ends.
                return de >= lo && de <= hi && m > uMin - a.side && m < uMax + a.side;
            }

            // ring r과 r+1 사이 깊이 띠에 좌석(또는 휠체어 자리)이 놓여 있으면 브리지 대상이다.
            internal static bool BridgeTarget(int r, Point3d c, Vector3d u, Vector3d n, double uMin, double uMax, ref RingScan a)
            {
                // The two ring depths can come in either order, so the band is taken as their min
                // and max, widened by tol. For example, depths 3 and 1 with tol 0.01 give the band
                // [0.99, 3.01].
                double lo = RingDepth(r, c, n, ref a), hi = RingDepth(r + 1, c, n, ref a);
                if (double.IsNaN(lo) || double.IsNaN(hi)) return false;
                double dMin = Math.Min(lo, hi) - a.tol, dMax = Math.Max(lo, hi) + a.tol;
                // Only the seats listed under ring r are tested, but every wheelchair point is
                // tested, whatever its ring.
                if (a.seatsByRing.TryGetValue(r, out var rr))
                    foreach (var q in rr)
                        if (InBand(q, c, u, n, uMin, uMax, dMin, dMax, ref a)) return true;
                foreach (var q in a.wcPts)
                    if (InBand(q, c, u, n, uMin, uMax, dMin, dMax, ref a)) return true;
                return false;
            }
        }
    }
}
