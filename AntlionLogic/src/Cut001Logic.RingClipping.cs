/*
 * Clips each tier's seat rows of the 2D stand against axis lines and, when a chain is set, against
 * that cut chain. The result is a copied Stand2DResult whose rows keep a duplicate of their
 * original curve and carry clipped polyline pieces, plus per-tier CutRecords and many diagnostic
 * counters. ClipRings goes tier by tier and row by row. For each row it gathers pieces, runs the
 * axis-span pass when axisMode is set and then the chain pass when chain is non-null, and finally
 * marks the row as passthrough, clipped or wholly removed (null pieces). BowlBoxXy lazily caches
 * the XY union box of all seat curves, and ClipPtsToBox with SegInBox trims a polyline to such a
 * box by Liang–Barsky segment clipping.
 */
using System.Text.Json;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Cut001Logic
{
    private sealed partial class CutRun
    {
        private void ClipRings()
        {
            // The stopwatch is restarted here and read into msRings at the end, then restarted
            // again, so the timing covers only this clipping stage.
            sw.Restart();
            // Every run-level output and counter is replaced rather than appended to, so each call
            // discards records, end info and diagnostics from an earlier call.
            newRecords = new List<CutRecord>();
            endCollector = new Dictionary<(int, int, int), CutEndInfo>();
            nExtEndSkip = 0;
            extOffOf = new Dictionary<(int, int, int), double>();
            s2Out = null;
            nRingClipped = 0; nTierClipped = 0;
            tierAxisClipFail = new SortedSet<int>(); curveCutTiers = new SortedSet<int>();
            nCurveRingHit = 0; nCurveRingMiss = 0;
            nMissRemovedSide = 0; nMissKeepSide = 0; nMissMixed = 0; nMissOutside = 0; nMissCrossed = 0;
            missRemovedWhere = new List<string>();
            nCurveMultiKept = 0; nTinyDropped = 0; nRowAllRemoved = 0;
            rowsRemovedWhere = new List<string>();
            nFragOut = 0;
            // Without a 2D stand, s2Out stays null and only the freshly reset counters remain.
            if (sr.stand2d != null)
            {
                // The metadata dictionaries are new dictionaries built from the input's, so adding
                // or removing keys on the output leaves the input's dictionaries unchanged; the
                // stored values are shared.
                s2Out = new Stand2DResult
                {
                    tier_count = sr.stand2d.tier_count,
                    metadata = new Dictionary<string, object>(sr.stand2d.metadata)
                };
                foreach (var t in sr.stand2d.tiers)
                {
                    // Null tiers are copied as null entries so output tier positions stay aligned
                    // with input positions.
                    if (t == null) { s2Out.tiers.Add(null); continue; }
                    var nt = new Stand2DTier
                    {
                        tier_index = t.tier_index,
                        metadata = new Dictionary<string, object>(t.metadata)
                    };
                    // A tier absent from sameDirOf defaults to the same direction (true).
                    bool sameDir = !sameDirOf.TryGetValue(t.tier_index, out bool sd) || sd;
                    // 비활성 티어 = 패스스루(컷팅 경로 전체 생략, hot-path 부하 0).
                    bool tierOn = TierOn(t.tier_index);
                    if (!tierOn && mode != "none")
                        dbg.Add($"CLIP tier={t.tier_index} disabled(tier_enabled) — passthrough");
                    // The segment range tMin..tMax and the row range tOMin..tOMax start inverted
                    // and only become valid once some row widens them, which gates the CutRecord
                    // below.
                    int tMin = int.MaxValue, tMax = int.MinValue, tOMin = int.MaxValue, tOMax = int.MinValue;
                    // Counts the rows of this tier that end up marked clipped.
                    int tKept = 0;
                    var newPieces = new List<List<Curve>>();
                    // Decides whether the tier gets a piece list at all; if no row sets it,
                    // seat_curve_pieces becomes null.
                    bool anyRemoved = false;
                    for (int ri = 0; ri < t.seat_curves.Count; ri++)
                    {
                        var crv = t.seat_curves[ri];
                        bool mode1 = mode != "none" && tierOn;     // mode none / 비활성 티어 = 전부 무변경 패스스루
                        // 행의 조각(다중 곡선 피스) — 구멍·다중도형 행도 유지, 피스별로 클립
                        var pieces = new List<List<Point3d>>();
                        bool isMulti = false;
                        // An explicitly removed row keeps a duplicate of its original curve and a
                        // null piece entry, the same form used below for rows whose pieces all
                        // vanish.
                        if (t.RowRemoved(ri))       // 명시 행 제거(제거 구간·베이크): 무변경 유지
                        {
                            nt.seat_curves.Add(crv?.DuplicateCurve());
                            newPieces.Add(null);
                            anyRemoved = true;
                            continue;
                        }
                        // Stored pieces are used only when the row index exists in
                        // seat_curve_pieces; a piece that converts to fewer than two points is
                        // skipped.
                        var rawPieces = t.seat_curve_pieces != null && ri < t.seat_curve_pieces.Count
                            ? t.seat_curve_pieces[ri] : null;
                        if (rawPieces != null && rawPieces.Count > 0)
                        {
                            foreach (var pc in rawPieces)
                            {
                                var pl = SeatLogic.PolylinePts(pc);
                                if (pl != null && pl.Count >= 2) pieces.Add(pl);
                            }
                            isMulti = pieces.Count > 0;
                        }
                        // Fallback: the row's own curve becomes the only piece and isMulti stays
                        // false.
                        if (pieces.Count == 0)
                        {
                            var pl0 = SeatLogic.PolylinePts(crv);
                            if (pl0 != null) pieces.Add(pl0);
                        }
                        // In passthrough a multi-piece row still has its pieces rebuilt as
                        // polyline curves and marks anyRemoved, so its piece structure survives; a
                        // single-curve row gets an empty list.
                        if (!mode1 || pieces.Count == 0)
                        {
                            nt.seat_curves.Add(crv?.DuplicateCurve());
                            newPieces.Add(isMulti
                                ? pieces.Select(pl => (Curve)new PolylineCurve(pl)).ToList() : new List<Curve>());
                            if (isMulti) anyRemoved = true;
                            continue;
                        }
                        bool rowClipped = false;
                        if (axisMode)      // ---- 축 모드: 라인 2개 이상 → 라인별 스팬 컷팅 ----
                        {
                            var surv = new List<List<Point3d>>();
                            foreach (var pl in pieces)
                            {
                                // cum and len give the arc positions that every helper below
                                // (RingAt, ArcPos, UnionArcs, BuildArcPiece) works in.
                                var (cum, len) = BuildCum(pl);
                                bool closed = SeatLogic.IsClosedPts(pl);
                                var spans = new List<(double s0, double s1)>();      // 조각이 걸친 스팬 회전구간
                                // Each split keeps the arc position of a line crossing, the axis
                                // spec index, the anchor and the extension offset, and is handed
                                // to RecordCutEnds for the pieces made from this one.
                                var splits = new List<(double L, int axIdx, (double x, double y) P, double off)>();
                                bool anyTouch = false;
                                // Each specGeo entry has a start anchor a0 with optional second
                                // point n0 and an end anchor a1 with optional n1; a hit is sought
                                // only on a side that has its second point.
                                for (int k = 0; k < specGeo.Count; k++)
                                {
                                    var (a0, a1, n0, n1) = specGeo[k];
                                    var pre = n0.HasValue ? LineRingHit(pl, cum, a0.Item1, a0.Item2, n0.Value.Item1, n0.Value.Item2, lineExt) : null;
                                    var nxt = n1.HasValue ? LineRingHit(pl, cum, a1.Item1, a1.Item2, n1.Value.Item1, n1.Value.Item2, lineExt) : null;
                                    // 열린 조각: 음의 방향으로 닿는 히트는 버린다
                                    if (!closed)
                                    {
                                        if (pre.HasValue && pre.Value.Item3 < -SeatLogic.Tol) pre = null;
                                        if (nxt.HasValue && nxt.Value.Item3 < -SeatLogic.Tol) nxt = null;
                                    }
                                    // An open piece missing a hit is judged by zone membership
                                    // only when both second points exist; otherwise it falls
                                    // through to the anchor-based path below.
                                    if (!closed && !(pre.HasValue && nxt.HasValue))
                                    {
                                        if (n0.HasValue && n1.HasValue)
                                        {
                                            // 한쪽(또는 양쪽) 히트가 없는 열린 조각 — 히트점 앞뒤 점의 구역 소속으로 스팬 판정
                                            anyTouch = true;
                                            if (!pre.HasValue && !nxt.HasValue)
                                            {
                                                // 히트 없음: 조각 중간점이 이 라인 구역 안이면 조각 전체가 스팬
                                                var mid = RingAt(pl, cum, len * 0.5);
                                                if (!SpanHasPt(t.tier_index, k, mid.X, mid.Y)) continue;
                                                spans.Add((0, len)); continue;
                                            }
                                            var hit = pre ?? nxt.Value;
                                            // The two probe points sit dd either side of the hit:
                                            // with len 100, hit at 30 and seatW 5, dd is min(5,
                                            // 15) = 5, probing 25 and 35; with seatW 20, dd is 15,
                                            // probing 15 and 45.
                                            double dd = Math.Min(seatW, Math.Min(hit.Item1, len - hit.Item1) * 0.5);
                                            var pA0 = RingAt(pl, cum, hit.Item1 - dd);
                                            var pA1 = RingAt(pl, cum, hit.Item1 + dd);
                                            bool mA0 = SpanHasPt(t.tier_index, k, pA0.X, pA0.Y);
                                            bool mA1 = SpanHasPt(t.tier_index, k, pA1.X, pA1.Y);
                                            // Only the side that lies in the line's zone becomes a
                                            // span; when both probes agree there is no boundary at
                                            // this hit, so no split is recorded.
                                            if (mA0 && !mA1) spans.Add((0, hit.Item1));
                                            else if (mA1 && !mA0) spans.Add((hit.Item1, len));
                                            else if (mA0 && mA1) spans.Add((0, len));
                                            if (mA0 == mA1) continue;
                                            // 경계 분리점 등록
                                            splits.Add((hit.Item1, pre.HasValue ? axisSpecs[k].Item1 : axisSpecs[k].Item2,
                                                        pre.HasValue ? a0 : a1, ExtAt(t.tier_index, k, pre.HasValue)));
                                            // The hit's segment index widens the segment range and
                                            // this row widens the row range used by the CutRecord.
                                            tMin = Math.Min(tMin, hit.Item2); tMax = Math.Max(tMax, hit.Item2);
                                            tOMin = Math.Min(tOMin, ri); tOMax = Math.Max(tOMax, ri);
                                            continue;
                                        }
                                    }
                                    // 히트가 없는 쪽은 라인 앵커의 조각 위 위치로 대신한다
                                    (double pos, int seg) atPre, atNxt;
                                    if (pre.HasValue) atPre = (pre.Value.Item1, pre.Value.Item2);
                                    else
                                    {
                                        // ArcPos places the anchor on the piece and supplies the
                                        // position and segment that stand in for the missing hit.
                                        var ap = ArcPos(pl, cum, a0.Item1, a0.Item2);
                                        atPre = (ap.Item1, ap.Item2);
                                    }
                                    if (nxt.HasValue) atNxt = (nxt.Value.Item1, nxt.Value.Item2);
                                    else
                                    {
                                        var an = ArcPos(pl, cum, a1.Item1, a1.Item2);
                                        atNxt = (an.Item1, an.Item2);
                                    }
                                    double s0, s1;
                                    if (closed)      // 닫힌 조각: 진행 방향(sameDir)대로 회전구간
                                    {
                                        // Arc length from start to end in the travel direction,
                                        // wrapped into 0..len: with len 100, atPre 90 and atNxt
                                        // 10, sameDir gives 20 (s0 90, s1 110, past len),
                                        // otherwise 80 (s0 10, s1 90).
                                        double arc = sameDir
                                            ? ((atNxt.pos - atPre.pos) % len + len) % len
                                            : ((atPre.pos - atNxt.pos) % len + len) % len;
                                        // An arc of almost zero or almost the whole loop yields no
                                        // span for this line.
                                        if (arc < SeatLogic.Tol || len - arc < SeatLogic.Tol) continue;
                                        s0 = sameDir ? atPre.pos : atNxt.pos;
                                        s1 = s0 + arc;
                                    }
                                    else
                                    {
                                        // On an open piece the span is simply the interval between
                                        // the two positions, whatever their order.
                                        s0 = Math.Min(atPre.pos, atNxt.pos);
                                        s1 = Math.Max(atPre.pos, atNxt.pos);
                                        if (s1 - s0 < SeatLogic.Tol) continue;
                                    }
                                    spans.Add((s0, s1));
                                    if (pre.HasValue)
                                        splits.Add((atPre.pos, axisSpecs[k].Item1, a0, ExtAt(t.tier_index, k, true)));
                                    if (nxt.HasValue)
                                        splits.Add((atNxt.pos, axisSpecs[k].Item2, a1, ExtAt(t.tier_index, k, false)));
                                    tMin = Math.Min(tMin, Math.Min(atPre.seg, atNxt.seg));
                                    tMax = Math.Max(tMax, Math.Max(atPre.seg, atNxt.seg));
                                    tOMin = Math.Min(tOMin, ri); tOMax = Math.Max(tOMax, ri);
                                }
                                // No span and no zone test means the piece could not be judged, so
                                // it is kept whole and the tier is listed in tierAxisClipFail.
                                if (spans.Count == 0 && !anyTouch)
                                {
                                    surv.Add(pl);                        // 판정 불능 폴백: 원본 유지
                                    tierAxisClipFail.Add(t.tier_index);
                                    dbg.Add($"AXIS t{t.tier_index}r{ri}: no valid span on piece — kept");
                                }
                                else if (spans.Count == 0 && keepSpan)
                                {
                                    // 스팬 밖 열린 조각 — 어느 라인에도 속하지 않는다 → 드롭
                                    rowClipped = true; nFragOut++;
                                    // A dropped piece still widens the row range so this tier's
                                    // CutRecord covers the row.
                                    tOMin = Math.Min(tOMin, ri); tOMax = Math.Max(tOMax, ri);
                                    dbg.Add($"AXIS t{t.tier_index}r{ri}: open piece wholly outside every span — dropped");
                                }
                                else if (spans.Count == 0) surv.Add(pl);
                                else
                                {
                                    // UnionArcs merges the spans (wrapping on closed pieces) and
                                    // reports through wholeP whether they cover the whole piece.
                                    var union = UnionArcs(spans, len, closed, out bool wholeP);
                                    // With keepSpan the merged spans survive, otherwise their
                                    // complement does; the checks that follow keep the piece
                                    // whole, drop it, or rebuild it from the surviving intervals.
                                    var cuts = keepSpan ? union : ComplementArcs(union, len, closed);
                                    if (keepSpan && wholeP) surv.Add(pl);    // r.c: 조각 전체가 스팬 → 그대로 유지
                                    else if (!keepSpan && wholeP) rowClipped = true;   // (X): 조각 통째 → 행 제거
                                    else if (cuts.Count == 0) rowClipped = true;
                                    else if (cuts.Sum(iv => iv.Item2 - iv.Item1) >= len - SeatLogic.Tol) surv.Add(pl);
                                    else
                                    {
                                        // Each surviving interval is rebuilt as its own piece, and
                                        // RecordCutEnds logs that piece's ends against the splits
                                        // found above.
                                        bool any = false;
                                        foreach (var iv in cuts)               // 회전구간 마스크 → 조각 재생성
                                        {
                                            var seg = BuildArcPiece(pl, cum, len, closed, iv.Item1, iv.Item2);
                                            if (seg.Count < 2) continue;
                                            surv.Add(seg);
                                            any = true;
                                            RecordCutEnds(t.tier_index, ri, pl, cum, len, closed, iv.Item1, iv.Item2, seg, splits);
                                        }
                                        // If every interval collapsed below two points, the
                                        // original piece is kept and the tier is flagged in
                                        // tierAxisClipFail.
                                        if (any) rowClipped = true;
                                        else { surv.Add(pl); tierAxisClipFail.Add(t.tier_index);
                                            dbg.Add($"AXIS t{t.tier_index}r{ri}: clip degenerate — piece kept(safety)"); }
                                    }
                                }
                            }
                            // The chain pass below works on the pieces that survived the axis
                            // pass.
                            pieces = surv;
                        }
                        if (chain != null)
                        {
                            var outPls = new List<List<Point3d>>();
                            foreach (var pl in pieces)
                            {
                                // ClipRing yields segFrom/segTo for the cut, keptAll pieces on the
                                // keep side, crossing and piece counts, and, when no crossing was
                                // found, miss tallies split into removed side, keep side and
                                // outside.
                                var cl = ClipRing(pl, chain, keepSide, dbg, $"t{t.tier_index}r{ri}");
                                dbg.Add($"CLIPDIAG t{t.tier_index}r{ri}: pts={pl.Count} len={BuildCum(pl).Item2:F0} hits={cl.nHits} " +
                                        $"pieces={cl.nPieces} rmv={cl.nRmv} keptAll={cl.keptAll.Count} segFrom={cl.segFrom} " +
                                        $"kept={(cl.kept == null ? "null" : cl.kept.Count.ToString())} miss(r/k/o)={cl.missRemoved}/{cl.missKeep}/{cl.missOutside}");
                                // A piece with no usable crossing is dropped only when its misses
                                // point solely to the removed side; any keep-side or outside miss
                                // keeps it.
                                bool dropPiece = (cl.segFrom < 0 || cl.kept == null)
                                                 && cl.missRemoved > 0 && cl.missKeep == 0 && cl.missOutside == 0;
                                if (cl.segFrom >= 0 && cl.kept != null)
                                {
                                    nCurveRingHit++;
                                    curveCutTiers.Add(t.tier_index);
                                    if (cl.nPiecesDropped > 0)  // 제거측 조각이 있던 다중행 — 유지측 조각 '전부' 유지
                                    {
                                        nCurveMultiKept++;
                                        dbg.Add($"CLIP t{t.tier_index}r{ri}: kept pieces={cl.keptAll.Count} — 전부 유지(B안, 인접 병합 뒤)");
                                    }
                                    // 유지 조각 길이가 행 깊이 미만이면 제거(소수행 방지)
                                    double rowDepth = RowDepth(sr, t.tier_index, ri);
                                    // Kept pieces shorter than the row depth are discarded: with
                                    // rowDepth 300, a 250-long piece is dropped and a 320-long one
                                    // stays; a depth of 0 or less turns the check off.
                                    int kept = 0;
                                    foreach (var kp in cl.keptAll)
                                    {
                                        if (kp.Count < 2) continue;
                                        double kl = BuildCum(kp).Item2;
                                        if (rowDepth > 0 && kl < rowDepth)
                                        {
                                            nTinyDropped++;
                                            dbg.Add($"CLIP t{t.tier_index}r{ri}: kept piece {kl:F0} < row depth {rowDepth:F0} — removed(한 행 미만)");
                                            continue;
                                        }
                                        outPls.Add(kp); kept++;
                                    }
                                    // The row counts as clipped even if every kept piece was
                                    // discarded, in which case it may end with no pieces and be
                                    // removed below.
                                    rowClipped = true;
                                    if (kept > 0)
                                    {
                                        // The ranges widen only when at least one kept piece
                                        // survived.
                                        tMin = Math.Min(tMin, cl.segFrom); tMax = Math.Max(tMax, cl.segTo);
                                        tOMin = Math.Min(tOMin, ri); tOMax = Math.Max(tOMax, ri);
                                    }
                                    else if (cl.keptAll.Count == 0)
                                        dbg.Add($"CLIP t{t.tier_index}r{ri}: piece fully removed — dropped(조각 모델)");
                                }
                                else
                                {
                                    nCurveRingMiss++;
                                    if (cl.nHits > 0) nMissCrossed++;    // 링과 교차했으나 원 넘김 못 잡음
                                    if (dropPiece)              // 제거측 조각·행 소멸(모델 규정)
                                    {
                                        nMissRemovedSide++;
                                        missRemovedWhere.Add($"t{t.tier_index}r{ri}");
                                        rowClipped = true;
                                        tOMin = Math.Min(tOMin, ri); tOMax = Math.Max(tOMax, ri);
                                        dbg.Add($"CLIP t{t.tier_index}r{ri}: no crossing but wholly on the removed side — piece dropped");
                                    }
                                    else
                                    {
                                        // Misses that are not dropped are tallied as keep-side
                                        // only, mixed, or neither.
                                        if (cl.missKeep > 0 && cl.missRemoved == 0) nMissKeepSide++;
                                        else if (cl.missRemoved > 0 || cl.missKeep > 0) nMissMixed++;
                                        else nMissOutside++;
                                        // The piece is carried through unchanged.
                                        outPls.Add(pl);
                                    }
                                }
                            }
                            // Surviving pieces from both passes become the row's final pieces.
                            pieces = outPls;
                        }
                        // tKept counts clipped rows, including those that end fully removed.
                        if (rowClipped) tKept++;
                        if (pieces.Count == 0)          // 행 통째 소멸 = 행 제거: 원본 곡선 유지 + 조각 null
                        {
                            nt.seat_curves.Add(crv?.DuplicateCurve());    // 원본 곡선(무변경)
                            newPieces.Add(null);
                            anyRemoved = true;
                            // Rows removed here are counted and listed separately from explicit
                            // removals, which never reach this point.
                            nRowAllRemoved++;
                            rowsRemovedWhere.Add($"t{t.tier_index}r{ri}");
                            dbg.Add($"CLIP t{t.tier_index}r{ri}: all pieces removed — row removed(null)");
                        }
                        else
                        {
                            nt.seat_curves.Add(crv?.DuplicateCurve());       // 원본 곡선(ResTree 참조용으로도 보존)
                            // A single unclipped piece from a single-curve row gets an empty list;
                            // any other outcome stores the pieces as polyline curves and marks the
                            // tier.
                            if (pieces.Count > 1 || rowClipped || isMulti)
                            {
                                newPieces.Add(pieces.Select(pl => (Curve)new PolylineCurve(pl)).ToList());
                                anyRemoved = true;
                            }
                            else newPieces.Add(new List<Curve>());
                        }
                    }
                    // Tiers where no row changed shape carry no piece list.
                    nt.seat_curve_pieces = anyRemoved ? newPieces : null;
                    if (tKept > 0)
                    {
                        nRingClipped += tKept; nTierClipped++;
                        // A record is emitted only when both ranges were widened; row indices
                        // shift down by one and clamp at zero, so rows 0..4 give row_from 0 and
                        // row_to 3.
                        if (tMin <= tMax && tOMin <= tOMax)
                        newRecords.Add(new CutRecord
                        {
                            tier_index = t.tier_index,
                            seg_from = tMin, seg_to = tMax,
                            row_from = Math.Max(0, tOMin - 1), row_to = Math.Max(0, tOMax - 1), kind = "GLOBAL"
                        });
                    }
                    // Every input tier, clipped or not, gets an output tier at the same position.
                    s2Out.tiers.Add(nt);
                }
            }
            // Elapsed time for this stage is stored before the stopwatch restarts for the next
            // one.
            msRings = sw.ElapsedMilliseconds;
            sw.Restart();
        }

        // ==================================================================
        // 그릇 본체 2D bbox(지연·캐시) — 모든 티어 좌석 곡선 bbox 의 XY 합집합.
        // ==================================================================
        private BoundingBox BowlBoxXy()
        {
            // bowlBbDone is set before the null check, so even missing stand data fixes the cached
            // box and later calls never recompute it.
            if (bowlBbDone) return bowlBb;          // 한 번만 계산(캐시)
            bowlBbDone = true;
            if (sr?.stand2d?.tiers == null) return bowlBb;
            foreach (var t in sr.stand2d.tiers)
            {
                if (t == null) continue;
                foreach (var c in t.seat_curves)
                {
                    if (c == null) continue;
                    // The true flag asks Rhino for a tight box of the curve instead of a
                    // control-point box.
                    BoundingBox b = c.GetBoundingBox(true);
                    if (!b.IsValid) continue;
                    // Only the XY corners are unioned, with Z set to 0, so all tiers flatten into
                    // one plan box.
                    bowlBb.Union(new Point3d(b.Min.X, b.Min.Y, 0.0)); bowlBb.Union(new Point3d(b.Max.X, b.Max.Y, 0.0));
                }
            }
            return bowlBb;
        }

        // 헬퍼 — 그릇 본체 XY bbox 로 폴라인(행)을 잘라냄. Liang–Barsky clip + 길이차.
        //   반환 = 잘라진 폴라인, trimmed = 잘려 나간 길이. bbox 가 무효(=IsValid 실패)면 원본 반환(가드비활성).
        //   박스에 걸친 첫 선분부터 마지막 선분까지를 한 조각으로 남긴다.
        private static List<Point3d> ClipPtsToBox(List<Point3d> pts, BoundingBox bb, out double trimmed)
        {
            trimmed = 0.0;
            // Too few points or an invalid box returns the input unchanged (an empty list for
            // null) with trimmed 0.
            if (pts == null || pts.Count < 2 || !bb.IsValid) return pts ?? new List<Point3d>();
            double PlLen(List<Point3d> l) { double s = 0; for (int i = 0; i + 1 < l.Count; i++) s += l[i].DistanceTo(l[i + 1]); return s; }
            // Only the first and last segments that overlap the box matter; their clipped ends
            // bound the result.
            int firstIn = -1, lastIn = -1;
            Point3d first1 = Point3d.Origin, last1 = Point3d.Origin;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // For points (-10,0),(10,0),(30,0) and a box spanning x 0..20, segment 0 clips to
                // (0,0)-(10,0) and segment 1 to (10,0)-(20,0).
                if (!SegInBox(pts[i], pts[i + 1], bb, out Point3d qa, out Point3d qb)) continue;
                if (firstIn < 0) { firstIn = i; first1 = qa; }
                lastIn = i; last1 = qb;
            }
            // A polyline that never meets the box is returned whole with trimmed 0.
            if (firstIn < 0) return pts;                 // 완전히 박스 밖: 가드 비활성(원본 유지)
            var o2 = new List<Point3d> { first1 };
            // Vertices between the first and last overlapping segments are copied as they are,
            // even where a middle stretch leaves the box.
            for (int i = firstIn + 1; i <= lastIn; i++) o2.Add(pts[i]);
            o2.Add(last1);
            if (o2.Count < 2) return pts;
            // In the example above the result is (0,0),(10,0),(20,0), so trimmed is 40 - 20 = 20;
            // the clamp keeps it from going negative.
            trimmed = Math.Max(0.0, PlLen(pts) - PlLen(o2));
            return o2;
        }

        // Liang–Barsky: 선분이 본체 box(XY) 안에 겹치는 구간 [t0,t1] (0..1) 의 양 끝점
        private static bool SegInBox(Point3d a, Point3d b, BoundingBox bb, out Point3d pa, out Point3d pb)
        {
            pa = a;
            pb = b;
            // Only X and Y bound the clip; Z follows the same parameters, so clipped ends stay on
            // the 3D segment.
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double t0 = 0.0, t1 = 1.0;
            (double p, double q)[] cs = new[] { (-dx, a.X - bb.Min.X), (dx, bb.Max.X - a.X),
                (-dy, a.Y - bb.Min.Y), (dy, bb.Max.Y - a.Y) };
            // Each (p, q) pair is one box side, and the point at parameter t lies inside that side
            // when p·t ≤ q.
            foreach (var c in cs)
            {
                double p = c.p, q = c.q;
                // A segment parallel to a side is rejected when it lies outside that side (q < 0)
                // and otherwise ignores that side.
                if (Math.Abs(p) < 1e-12) { if (q < 0) return false; continue; } // 평행 & 밖
                double t = q / p;
                // Negative p means the segment enters across this side and can raise t0; positive
                // p means it leaves and can lower t1; once t0 would pass t1 there is no overlap.
                if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            // For a = (-10,0), b = (10,0) and a box spanning x 0..20, y -1..1, t0 becomes 0.5 and
            // t1 stays 1, giving (0,0) and (10,0).
            pa = new Point3d(a.X + dx * t0, a.Y + dy * t0, a.Z + dz * t0);
            pb = new Point3d(a.X + dx * t1, a.Y + dy * t1, a.Z + dz * t1);
            return true;
        }
    }
}
