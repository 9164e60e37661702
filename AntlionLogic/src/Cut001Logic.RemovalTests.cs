/*
 * Decides whether points, rectangles and cells fall on the removed side of a cut, and clips
 * rectangles against a closed cut chain into four-vertex pieces. A point is first tested against
 * the chain with RemovedPt; in axis mode it is then tested against per-tier kept spans along a
 * front polyline, using the point's arc position on that front. The tier data lives in
 * keptSpansOf, frontOf, bndCtxsOf and frontTreeOf, keyed by tier index, and keepSpan decides
 * whether spans mark what is kept or what is removed. Clipping goes through ClipCustomRect, then
 * CleanPoly and the recursive QuadSplit, and records clipWhy, vomClipDiag and the approximation
 * counters as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class Cut001Logic
    {
        private sealed partial class CutRun
        {
            /// <summary>
            /// A null or empty tierEnabled turns every tier on; otherwise the index is clamped into
            /// the list, so with three flags ti=5 reads flag 2 and ti=-1 reads flag 0.
            /// </summary>
            private bool TierOn(int ti)
            {
                if (tierEnabled == null || tierEnabled.Count == 0) return true;
                return tierEnabled[Math.Max(0, Math.Min(ti, tierEnabled.Count - 1))];
            }
            // 방향 dp 가 있으면 선-링 교차로, 없거나 교차가 없으면 최근접 아크 위치로 폴백
            private double BndArc((List<Point3d> listPts, double[] cumArc, double totLen, bool isRing) f,
                                  (double px, double py) bp, (double dx, double dy)? dp)
            {
                if (dp != null) {
                    var h = LineRingHit(f.listPts, f.cumArc, bp.px, bp.py, dp.Value.dx, dp.Value.dy, lineExt);
                    if (h != null) return h.Value.Item1;
                }
                // Item1 of ArcPos is taken as the arc position of the closest point on the front.
                return ArcPos(f.listPts, f.cumArc, bp.px, bp.py).Item1;
            }
            /// <summary>
            /// Wraps a into [0, t) for positive t, also for negative input: a=-3, t=10 gives (-3 +
            /// 10) % 10 = 7.
            /// </summary>
            private double Mod2(double a, double t) => (a % t + t) % t;
            // span 포함 판정 — 경계 컨텍스트가 있으면 경계선 부호로, 없으면 아크 구간으로 판정
            private bool SpanMember(int ti, int si, double px, double py, double arc, double eps,
                                    out bool valid, bool axisMargin = false)
            {
                // valid is cleared before the early exits, so callers can tell a missing tier,
                // front or span apart from a point that is simply outside the span; RemovedArc
                // depends on this.
                valid = false;
                if (!keptSpansOf.TryGetValue(ti, out var spans) || !frontOf.TryGetValue(ti, out var f)
                    || si >= spans.Count) return false;
                var span = spans[si];
                if (span == null) return false;
                valid = true;
                bndCtxsOf.TryGetValue(ti, out var bndL);
                AxisBnd bctx = bndL != null && si < bndL.Count ? bndL[si] : null;
                // With axisMargin on and mLo set, the tolerance at the low end is capped at
                // SeatLogic.Tol; otherwise it stays eps. eH below does the same for the high end
                // with mHi.
                double eM = axisMargin && bctx != null && bctx.mLo ? Math.Min(eps, SeatLogic.Tol) : eps;
                double eH = axisMargin && bctx != null && bctx.mHi ? Math.Min(eps, SeatLogic.Tol) : eps;
                bool sd = false, choseLo = false;
                if (bctx != null)
                {
                    // Arc position of the span's end, which is start plus length, wrapped by the
                    // total length on a ring: length 100 and span (90, 20) give 10.
                    double segTreeLen = (f.Item4 ? (span.Value.Item1 + span.Value.Item2) % f.Item3 : span.Value.Item1 + span.Value.Item2);
                    double dLo = Cut001Logic.ArcDist(arc, span.Value.Item1, f.Item3, f.Item4);
                    double dHi = Cut001Logic.ArcDist(arc, segTreeLen, f.Item3, f.Item4);
                    // The low boundary line is used only when the point is nearer the span start
                    // than the end, the start has a direction, the point is within wLo of it, and
                    // it is less than half the span length from it. At most one boundary line is
                    // therefore tested.
                    if (dLo <= dHi && bctx.loD != null && dLo <= bctx.wLo && dLo < span.Value.Item2 * 0.5)
                    {
                        double nrm = Math.Sqrt(bctx.loD.Value.Item1*bctx.loD.Value.Item1 + bctx.loD.Value.Item2*bctx.loD.Value.Item2);
                        // Signed perpendicular distance from the boundary line through loP along
                        // loD, computed as the cross product over the direction length. For
                        // loD=(1,0), loP=(0,0) and point (3,2), dev=2 and the sign is +1. A
                        // near-zero norm divides by 1 instead.
                        double dev = (bctx.loD.Value.Item1*(py - bctx.loP.Item2) - bctx.loD.Value.Item2*(px - bctx.loP.Item1)) / (nrm > 1e-12 ? nrm : 1);
                        // A deviation within eM counts as lying on the line, and the decision
                        // falls through to the arc test below.
                        int dv = Math.Abs(dev) <= eM ? 0 : Math.Sign(dev);
                        // Membership is decided by whether the side sign matches sLo; sd marks
                        // that the boundary line settled it.
                        if (dv != 0) { choseLo = dv == bctx.sLo; sd = true; }
                    }
                    else if (dHi < dLo && bctx.hiD != null && dHi <= bctx.wHi && dHi < span.Value.Item2 * 0.5)
                    {
                        double nrm = Math.Sqrt(bctx.hiD.Value.Item1*bctx.hiD.Value.Item1 + bctx.hiD.Value.Item2*bctx.hiD.Value.Item2);
                        double dev = (bctx.hiD.Value.Item1*(py - bctx.hiP.Item2) - bctx.hiD.Value.Item2*(px - bctx.hiP.Item1)) / (nrm > 1e-12 ? nrm : 1);
                        int dv = Math.Abs(dev) <= eH ? 0 : Math.Sign(dev);
                        if (dv != 0) { choseLo = dv == bctx.sHi; sd = true; }
                    }
                }
                // Arc-interval fallback. When no margin changed the tolerances, InKeptSpan gets
                // eps with a sign set by keepSpan. Otherwise the span is widened by eM/eH when
                // keeping and narrowed when removing.
                if (!sd)
                {
                    if (eM == eps && eH == eps) // 둘 다 axisMargin 미적용
                        choseLo = Cut001Logic.InKeptSpan(arc, span.Value.Item1, span.Value.Item2, f.Item3, f.Item4,
                                                         keepSpan ? eps : -eps);
                    else if (keepSpan)
                        choseLo = Cut001Logic.InKeptSpan(arc, span.Value.Item1 - eM, span.Value.Item2 + eM + eH, f.Item3,
                                                         f.Item4, 0);
                    else
                    {
                        // Narrowed span: span (10, 4) with eM=eH=1 tests from 11 over length 2.
                        // With eM=eH=3, inner is -2 and nothing is a member.
                        double inner = span.Value.Item2 - eM - eH;
                        choseLo = inner > 0 && Cut001Logic.InKeptSpan(arc, span.Value.Item1 + eM, inner, f.Item3,
                                                                      f.Item4, 0);
                    }
                }
                return choseLo;
            }
            // 아크 위치가 어느 span 경계(lo/hi)에 thr(+경계 폭) 이내로 가까운지
            private bool NearSpanBoundary(int ti, double arc, double thr)
            {
                // Reports true at the first span whose start lies within thr+wLo, or whose end
                // lies within thr+wHi, of the arc position. Null spans are skipped, and with no
                // boundary context the widths count as 0.
                if (!keptSpansOf.TryGetValue(ti, out var spans) || !frontOf.TryGetValue(ti, out var f)) return false;
                bndCtxsOf.TryGetValue(ti, out var bndL);
                for (int s = 0; s < spans.Count; s++)
                {
                    if (spans[s] == null) continue;
                    AxisBnd bctx = bndL != null && s < bndL.Count ? bndL[s] : null;
                    double segTreeLen = f.Item4 ? (spans[s].Value.Item1 + spans[s].Value.Item2) % f.Item3 : spans[s].Value.Item1 + spans[s].Value.Item2;
                    if (Cut001Logic.ArcDist(arc, spans[s].Value.Item1, f.Item3, f.Item4)
                            <= thr + (bctx != null ? bctx.wLo : 0)) return true;
                    if (Cut001Logic.ArcDist(arc, segTreeLen, f.Item3, f.Item4)
                            <= thr + (bctx != null ? bctx.wHi : 0)) return true;
                }
                return false;
            }
            /// <summary>
            /// Stops at the first span that contains the point. any records whether at least one
            /// span was valid, and without one nothing counts as removed. With keepSpan, a point
            /// outside every kept span is removed; without it, spans mark removed regions, so
            /// membership means removed.
            /// </summary>
            private bool RemovedArc(int ti, double px, double py, double arc, double eps, bool axisMargin = false)
            {
                if (!keptSpansOf.TryGetValue(ti, out var spans)) return false;
                bool any = false, kpt = false;
                for (int s = 0; s < spans.Count && !kpt; s++)
                {
                    bool member = SpanMember(ti, s, px, py, arc, eps, out bool v, axisMargin);
                    if (v) { any = true; if (member) kpt = true; }
                }
                if (!any) return false;
                return keepSpan ? !kpt : kpt;
            }
            private bool SpanHasPt(int ti, int si, double px, double py)
            {
                if (!frontOf.TryGetValue(ti, out var f)) return false;
                // Uses the tree lookup when the tier has one, otherwise the linear ArcPos, and
                // tests with SeatLogic.Tol and no axis margin.
                double arc = frontTreeOf.TryGetValue(ti, out var rt) ? Cut001Logic.ArcPosTree(f.Item1, f.Item2, rt, px, py).Item1 : Cut001Logic.ArcPos(f.Item1, f.Item2, px, py).Item1;
                return SpanMember(ti, si, px, py, arc, SeatLogic.Tol, out _);
            }

            private double FrontArc(int ti, (List<Point3d> listPts, double[] cumArc, double totLen, bool isRing) f,
                                    double px, double py)
            {
                // Same tree-or-linear choice as SpanHasPt, returning only the arc position.
                return frontTreeOf.TryGetValue(ti, out var rt) ? Cut001Logic.ArcPosTree(f.listPts, f.cumArc, rt, px, py).Item1
                                                               : Cut001Logic.ArcPos(f.listPts, f.cumArc, px, py).Item1;
            }

            /// <summary>
            /// Disabled tiers never remove. A chain hit returns at once, and a chain miss still
            /// lets the axis-span test run when axisMode is on and the tier has a front.
            /// </summary>
            private bool RemovedPoint2(int ti, double px, double py, double eps, double touch = 0, bool axisMargin = false)
            {
                if (!TierOn(ti)) return false;
                if (chain != null && Cut001Logic.RemovedPt(chain, px, py, keepSide, endAisle, aisleW, touch))
                    return true;
                if (!axisMode || !frontOf.TryGetValue(ti, out var f)) return false;
                return RemovedArc(ti, px, py, FrontArc(ti, f, px, py), eps, axisMargin);
            }
            // 꼭짓점 중 일부는 제거, 일부는 보존 측이면 true
            private bool RectStraddles(int ti, Curve rect)
            {
                if (!TierOn(ti)) return false;
                var pts = SeatLogic.PolylinePts(rect);
                if (pts == null || pts.Count < 3) return false;
                // A closed point list repeats its first point at the end, and that duplicate is
                // left out of the corner count.
                int n = SeatLogic.IsClosedPts(pts) ? pts.Count - 1 : pts.Count;
                bool a = false, b = false;
                for (int i = 0; i < n; i++)
                {
                    // CornerTouchTol serves both as the span tolerance and as the chain touch
                    // distance for each corner.
                    if (RemovedPoint2(ti, pts[i].X, pts[i].Y, Cut001Logic.CornerTouchTol, Cut001Logic.CornerTouchTol)) a = true; else b = true;
                    if (a && b) return true;
                }
                return false;
            }
            /// <summary>
            /// The chain test uses the whole rectangle curve; the axis test judges only its centre,
            /// with bndEps and the axis margin on.
            /// </summary>
            private bool RemovedRect2(int ti, Curve rect)
            {
                if (!TierOn(ti)) return false;
                if (chain != null && Cut001Logic.RemovedRectCurve(chain, rect, keepSide, endAisle, aisleW))
                    return true;
                if (!axisMode || !frontOf.TryGetValue(ti, out var f)) return false;
                var (x, y) = Cut001Logic.RectCenter(rect);
                return RemovedArc(ti, x, y, FrontArc(ti, f, x, y), bndEps, axisMargin: true);
            }
            // 중심이 span 경계 근처일 때만, 꼭짓점 하나라도 제거 측이면 true
            private bool RemovedRectCorners(int ti, Curve rect)
            {
                if (!TierOn(ti) || !axisMode || !frontOf.TryGetValue(ti, out var f)) return false;
                var pts = SeatLogic.PolylinePts(rect);
                if (pts == null || pts.Count < 3) return false;
                int n = SeatLogic.IsClosedPts(pts) ? pts.Count - 1 : pts.Count;
                double perim = SeatLogic.Tol;
                for (int i = 0; i < n; i++) perim += 0.5 * pts[i].DistanceTo(pts[(i + 1) % n]);
                var (gx, gy) = Cut001Logic.RectCenter(rect);
                if (!NearSpanBoundary(ti, FrontArc(ti, f, gx, gy), perim)) return false;
                for (int i = 0; i < n; i++)
                    if (RemovedArc(ti, pts[i].X, pts[i].Y, FrontArc(ti, f, pts[i].X, pts[i].Y),
                                   Cut001Logic.CornerTouchTol)) return true;
                return false;
            }
            // 셀 중심에서 다음 두 seat curve 사이의 tread 위 점들이 제거 측에 놓이는지
            private bool LandsOnRemovedTread(int ti, int row, Curve cell)
            {
                if (mode == "none" || !TierOn(ti) || row < 0) return false;
                var tier = TierOf(ti);
                if (tier == null || row + 2 >= tier.seat_curves.Count) return false;
                var body = tier.seat_curves[row + 1];
                var tail = tier.seat_curves[row + 2];
                if (body == null || tail == null) return false;
                var (cx, cy) = Cut001Logic.RectCenter(cell);
                // The centre is given the body curve's start Z before projection, and a failed
                // closest-point search counts as not removed.
                if (!body.ClosestPoint(new Point3d(cx, cy, body.PointAtStart.Z), out double t)) return false;
                var P = body.PointAt(t);
                if (!tail.ClosestPoint(P, out double tt)) return false;
                var P2 = tail.PointAt(tt);
                // Samples the tread at 10% and 50% of the way from the body point to the tail
                // point; either sample being removed is enough.
                foreach (double frac in new[] {0.1, 0.5})
                {
                    var M = P + (P2 - P) * frac;
                    if (RemovedPoint2(ti, M.X, M.Y, SeatLogic.Tol)) return true;
                }
                return false;
            }

            /// <summary>
            /// Length tolerance shared by containment, the boolean operations, polyline conversion,
            /// CleanPoly and QuadSplit.
            /// </summary>
            private static double ClipTol => Units.L(1.000);
            // 사각형을 cut 체인으로 자르고(보존 꼭짓점이 체인 안이면 교집합, 밖이면 차집합) 결과를 사각형 조각으로 분할.
            // clipWhy: 1 open chain | 2 보존 꼭짓점 없음 | 3 boolean 공집합
            private List<(List<Point3d> pts, List<int> kinds)> ClipCustomRect(List<Point3d> rect,
                                                                              List<int> kinds0, int rectIdx)
            {
                // clipWhy starts at 2 and becomes 3 when there is no chain or fewer than four
                // corners, or 1 when the chain is open.
                var r = new List<(List<Point3d> pts, List<int> kinds)>();
                clipWhy = 2;
                if (chain == null || rect.Count < 4) { clipWhy = 3; return r; }
                if (!chain.closed) { clipWhy = 1; vomClipDiag.Add($"#{rectIdx} open chain — no clip"); return r; }
                double z = rect[0].Z;
                bool fullKinds = kinds0.Count == 4;
                // Both the chain and the first four rectangle corners, closed back to corner 0,
                // are flattened to the rectangle's Z so the 2D boolean works in one plane.
                var strip = new PolylineCurve(chain.pts.Select(p => new Point3d(p.X, p.Y, z)));
                var poly  = new PolylineCurve(rect.Take(4).Append(rect[0]).Select(p => new Point3d(p.X, p.Y, z)));
                bool? inside = null;
                // The first corner that the chain does not remove decides the operation: inside
                // the chain selects intersection, outside selects difference. Corners on the chain
                // boundary give neither result, so the search moves on.
                for (int q = 0; q < 4 && !inside.HasValue; q++)
                {
                    if (Cut001Logic.RemovedPt(chain, rect[q].X, rect[q].Y, keepSide, endAisle, aisleW, Cut001Logic.CornerTouchTol)) continue;
                    var pc = strip.Contains(new Point3d(rect[q].X, rect[q].Y, z), Plane.WorldXY, ClipTol);
                    if (pc == PointContainment.Inside) inside = true;
                    else if (pc == PointContainment.Outside) inside = false;
                }
                if (!inside.HasValue) { vomClipDiag.Add($"#{rectIdx} no kept corner — no clip"); return r; }
                Curve[] bre = null;
                // An exception from the boolean call is treated the same as an empty result.
                try { bre = inside.Value ? Curve.CreateBooleanIntersection(poly, strip, ClipTol)
                                         : Curve.CreateBooleanDifference(poly, strip, ClipTol); }
                catch { bre = null; }
                if (bre == null || bre.Length == 0) { clipWhy = 3; vomClipDiag.Add($"#{rectIdx} boolean {(inside.Value ? "∩" : "−")} → none"); return r; }
                int na0 = nVomClipApprox; int nLoops = 0;
                foreach (var c in bre)
                {
                    var pl = SeatLogic.PolylinePts(c);
                    if (pl == null)
                    {
                        // Curves that are not already polylines are converted within ClipTol.
                        // Pieces that still give fewer than three points are skipped.
                        var plc = c.ToPolyline(0, 0, 0, 0, 0, ClipTol, 0, 0, true);
                        pl = plc != null ? SeatLogic.PolylinePts(plc) : null;
                    }
                    if (pl == null || pl.Count < 3) continue;
                    // Drops the closing duplicate so each vertex appears once; tag[i] then
                    // describes the edge from vertex i to vertex i+1.
                    if (SeatLogic.IsClosedPts(pl)) pl.RemoveAt(pl.Count - 1);
                    if (pl.Count < 3) continue;
                    var tag = new List<int>();
                    for (int i = 0; i < pl.Count; i++)
                    {
                        // Edge kinds: VomEdge.Cut means an edge created by the clip. An edge whose
                        // two ends lie within 2·ClipTol of rectangle side e inherits kinds0[e], or
                        // -1 when kinds0 does not hold exactly four kinds.
                        var a = pl[i]; var b = pl[(i + 1) % pl.Count]; int k = VomEdge.Cut; // 기본 = 내부 변
                        for (int e = 0; e < 4; e++)
                            if (DistToSeg2d(a, rect[e], rect[(e + 1) % 4]) <= 2 * ClipTol
                                && DistToSeg2d(b, rect[e], rect[(e + 1) % 4]) <= 2 * ClipTol) { k = fullKinds ? kinds0[e] : -1; break; }
                        tag.Add(k);
                    }
                    nLoops++;
                    (List<Point3d> pts, List<int> kinds) cp = CleanPoly(pl.Select(p => new Point3d(p.X, p.Y, z)).ToList(), tag);
                    var ptsL = cp.pts; var kindsL = cp.kinds;
                    if (ptsL.Count >= 3) QuadSplit(ptsL, kindsL, r, 0);
                }
                vomClipDiag.Add($"#{rectIdx} {(inside.Value ? "∩" : "−")} loops={nLoops} quads={r.Count} approx={nVomClipApprox - na0}");
                return r;
            }
            /// <summary>
            /// Clamps the projection parameter to [0,1], and a degenerate segment measures from a.
            /// For a=(0,0), b=(10,0), p=(12,3), u is clamped from 1.2 to 1 and the result is the
            /// distance to (10,0), about 3.61.
            /// </summary>
            private static double DistToSeg2d(Point3d p, Point3d a, Point3d b)
            {
                double ax = b.X - a.X, ay = b.Y - a.Y, len2 = ax * ax + ay * ay;
                double u = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ax + (p.Y - a.Y) * ay) / len2));
                double dx = a.X + ax * u, dy = a.Y + ay * u;
                return Math.Sqrt((p.X - dx) * (p.X - dx) + (p.Y - dy) * (p.Y - dy));
            }
            // 길이 0 변과 같은 종류 변 사이의 거의 직선인 꼭짓점 제거
            private static (List<Point3d> pts, List<int> kinds) CleanPoly(List<Point3d> pts0, List<int> kinds0)
            {
                // Works on copies and makes up to four passes, ending early after a pass that
                // changes nothing.
                var pts = new List<Point3d>(pts0); var kinds = new List<int>(kinds0);
                for (int iter = 0; iter < 4 && pts.Count >= 3; iter++)
                {
                    bool chg = false;
                    for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                    { int j = (i + 1) % pts.Count; if (pts[i].DistanceTo(pts[j]) < ClipTol) { if (j == 0) { pts.RemoveAt(i); kinds.RemoveAt(i); } else { pts.RemoveAt(j); kinds.RemoveAt(i); } chg = true; i--; } }
                    for (int i = 0; i < pts.Count && pts.Count >= 4; i++)
                    {
                        int a = (i + pts.Count - 1) % pts.Count, c = (i + 1) % pts.Count;
                        if (kinds[a] != kinds[i]) continue;
                        double ux = pts[i].X - pts[a].X, uy = pts[i].Y - pts[a].Y, vx = pts[c].X - pts[i].X, vy = pts[c].Y - pts[i].Y;
                        double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
                        if (lu < ClipTol || lv < ClipTol) continue;
                        // Removes vertex i when its incoming and outgoing edges share a kind,
                        // their turn has a sine below ClipSin, and they point the same way
                        // (positive dot product). Folds back are kept, and the count never drops
                        // below three.
                        if (Math.Abs(ux * vy - uy * vx) / (lu * lv) < ClipSin && ux * vx + uy * vy > 0)
                        { pts.RemoveAt(i); kinds.RemoveAt(i); chg = true; i--; }
                    }
                    if (!chg) break;
                }
                return (pts, kinds);
            }
            // 다각형을 오목 꼭짓점에서 광선으로 재귀 분할해 사각형 조각으로; 실패하거나 깊이 8 이상이면 최단 변을 접어 근사
            private void QuadSplit(List<Point3d> pts, List<int> kinds,
                                   List<(List<Point3d> pts, List<int> kinds)> outList, int depth)
            {
                // A triangle becomes a four-vertex piece by inserting the midpoint of its longest
                // edge; for edges 3, 4 and 5 the split edge is the 5. Both halves keep that edge's
                // kind.
                int n = pts.Count;
                if (n < 3) return;
                if (n == 3)
                {
                    int best = 0; double bestLen = -1;
                    for (int i = 0; i < 3; i++) { double l = pts[i].DistanceTo(pts[(i + 1) % 3]); if (l > bestLen) { bestLen = l; best = i; } }
                    var mid = (pts[best] + pts[(best + 1) % 3]) * 0.5;
                    pts.Insert(best + 1, mid); kinds.Insert(best + 1, kinds[best]);
                    outList.Add((pts, kinds)); return;
                }
                if (n == 4) { outList.Add((pts, kinds)); return; }
                double area = 0;
                // Shoelace sum giving twice the signed area; its sign sets the orientation that
                // the reflex test below uses.
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; area += pts[i].X * pts[j].Y - pts[j].X * pts[i].Y; }
                int sgn = area >= 0 ? 1 : -1;
                // Below depth 8, the loop looks for the first reflex vertex and cuts the polygon
                // there with a ray.
                if (depth < 8)
                for (int i = 0; i < n; i++)
                {
                    int ip = (i + n - 1) % n, ic = (i + 1) % n;
                    double ox = pts[i].X - pts[ip].X, oy = pts[i].Y - pts[ip].Y;
                    double cx2 = pts[ic].X - pts[i].X, cy2 = pts[ic].Y - pts[i].Y;
                    double cross = (ox * cy2 - oy * cx2) * sgn;
                    double lo = Math.Sqrt(ox * ox + oy * oy), lc = Math.Sqrt(cx2 * cx2 + cy2 * cy2);
                    if (lo < ClipTol || lc < ClipTol) continue;
                    // Skips vertices that are convex or within ClipSin of straight; only a clear
                    // turn against the orientation counts as reflex.
                    if (cross >= -ClipSin * lo * lc) continue;
                    double dx, dy;
                    // Extends the incoming edge forward, except when only the outgoing edge is a
                    // Cut edge. In that case the outgoing edge is extended backward.
                    if (kinds[ip] == VomEdge.Cut || kinds[i] != VomEdge.Cut) { dx = ox / lo; dy = oy / lo; }
                    else { dx = -cx2 / lc; dy = -cy2 / lc; }
                    int bestE = -1; double bestT = double.MaxValue; Point3d bestHit = Point3d.Unset;
                    // Takes the nearest hit farther than ClipTol on every edge except the two that
                    // meet at i.
                    for (int e = 0; e < n; e++)
                    {
                        if (e == ip || e == i) continue;
                        double t; Point3d h;
                        if (RaySeg2d(pts[i], dx, dy, pts[e], pts[(e + 1) % n], out t, out h))
                            if (t > ClipTol && t < bestT) { bestT = t; bestE = e; bestHit = h; }
                    }
                    // If a reflex vertex's ray hits nothing, splitting stops and the shortest-edge
                    // collapse below takes over.
                    if (bestE < 0) break;
                    var loopA = new List<Point3d>(); var kA = new List<int>();
                    int x = i;
                    while (true) { loopA.Add(pts[x]); kA.Add(kinds[x]); if (x == bestE) break; x = (x + 1) % n; }
                    // The new cut edge is given kind VomEdge.Inner on both sides.
                    loopA.Add(bestHit); kA.Add(VomEdge.Inner);
                    // The hit lies on edge bestE, so the piece from the hit to pts[bestE+1] keeps
                    // kinds[bestE].
                    var loopB = new List<Point3d> { bestHit }; var kB = new List<int> { kinds[bestE] };
                    x = (bestE + 1) % n;
                    while (true) { loopB.Add(pts[x]); kB.Add(x == i ? VomEdge.Inner : kinds[x]); if (x == i) break; x = (x + 1) % n; }
                    (List<Point3d> pts, List<int> kinds) ra = CleanPoly(loopA, kA);
                    (List<Point3d> pts, List<int> kinds) rb = CleanPoly(loopB, kB);
                    var pA = ra.pts; var kA2 = ra.kinds;
                    var pB = rb.pts; var kB2 = rb.kinds;
                    // Each half is handled at depth+1, so recursion is bounded.
                    if (pA.Count >= 3) QuadSplit(pA, kA2, outList, depth + 1);
                    if (pB.Count >= 3) QuadSplit(pB, kB2, outList, depth + 1);
                    return;
                }
                // Collapses the shortest edge until four vertices remain. Its first endpoint moves
                // to where the neighbouring edges' lines cross, and its second endpoint is
                // removed.
                while (pts.Count > 4)
                {
                    int nn = pts.Count; int bi = 0; double bl = double.MaxValue;
                    for (int i = 0; i < nn; i++) { double len = pts[i].DistanceTo(pts[(i + 1) % nn]); if (len < bl) { bl = len; bi = i; } }
                    int a0 = (bi + nn - 1) % nn, a1 = bi, b0 = (bi + 1) % nn, b1 = (bi + 2) % nn;
                    Point3d X;
                    // Falls back to the edge midpoint when the neighbouring lines are near
                    // parallel, or when their crossing lies farther than 5·bl+ClipTol from that
                    // midpoint; for bl=1 the limit is 5+ClipTol.
                    if (!LineLine2d(pts[a0], pts[a1], pts[b0], pts[b1], out X) || X.DistanceTo((pts[a1] + pts[b0]) * 0.5) > 5 * bl + ClipTol)
                        X = (pts[a1] + pts[b0]) * 0.5;
                    pts[a1] = new Point3d(X.X, X.Y, pts[a1].Z);
                    // Copying kinds[b0] into a1 and removing b0 keeps kinds aligned: the merged vertex a1 keeps its
                    // incoming kind, and its outgoing edge takes the kind of the old b0→b1 edge.
                    kinds[a1] = kinds[b0]; pts.RemoveAt(b0); kinds.RemoveAt(b0);
                    // Counts each collapse and keeps the longest collapsed edge, for the
                    // diagnostics line.
                    nVomClipApprox++; vomClipApproxMax = Math.Max(vomClipApproxMax, bl);
                }
                if (pts.Count == 4) outList.Add((pts, kinds));
            }
            /// <summary>
            /// Solves o + t·(dx,dy) = c + s·(d−c). It rejects parallel lines, hits behind the
            /// origin, and s outside [0,1] beyond a 1e-9 slack. QuadSplit passes unit directions,
            /// so t is a distance.
            /// </summary>
            private static bool RaySeg2d(Point3d o, double dx, double dy, Point3d c, Point3d d, out double t, out Point3d hit)
            {
                double sx = d.X - c.X, sy = d.Y - c.Y, den = dx * sy - dy * sx;
                t = 0; hit = Point3d.Unset;
                if (Math.Abs(den) < 1e-12) return false;
                double ex = c.X - o.X, ey = c.Y - o.Y;
                t = (ex * sy - ey * sx) / den; double s = (ex * dy - ey * dx) / den;
                if (t < 0 || s < -1e-9 || s > 1 + 1e-9) return false;
                hit = new Point3d(o.X + dx * t, o.Y + dy * t, o.Z);
                return true;
            }
            /// <summary>
            /// Crossing of the two infinite lines. Lines are rejected when either is degenerate or
            /// |den|/(la·lb), the sine of the angle between them, is below EndEps. The result takes
            /// a0's Z.
            /// </summary>
            private static bool LineLine2d(Point3d a0, Point3d a1, Point3d b0, Point3d b1, out Point3d x)
            {
                double ax = a1.X - a0.X, ay = a1.Y - a0.Y, bx = b1.X - b0.X, by = b1.Y - b0.Y, den = ax * by - ay * bx;
                x = Point3d.Unset;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la < 1e-9 || lb < 1e-9 || Math.Abs(den) < EndEps * la * lb) return false;
                double ex = b0.X - a0.X, ey = b0.Y - a0.Y, s = (ex * by - ey * bx) / den;
                x = new Point3d(a0.X + ax * s, a0.Y + ay * s, a0.Z);
                return true;
            }
        }
    }
}
